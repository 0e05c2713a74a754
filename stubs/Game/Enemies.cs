// Stand-in for the game's enemy types (Enemy, EnemyParent, EnemyHealth, HurtCollider). Not the game:
// an enemy with health that hurt colliders damage; a killed enemy despawns and drops its orb (an
// "Enemy Valuable" valuable) where it died.

using System.Runtime.CompilerServices;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    /// <summary>Middle of the body (the orb drops here).</summary>
    public Transform CenterTransform;

    private void Awake()
    {
        Health = GetComponent<EnemyHealth>();
        CenterTransform = transform;
    }
}

/// <summary>The enemy's root: spawns and despawns it.</summary>
public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned = true;
    public string enemyName = "Enemy";
    /// <summary>Value of the orb a kill drops.</summary>
    public int orbValue = 1000;

    /// <summary>The enemy leaves play; when it was killed, its orb valuable drops where it died.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        if (!Spawned)
        {
            return;
        }
        Spawned = false;
        if (Enemy != null && Enemy.Health != null && Enemy.Health.healthCurrent <= 0)
        {
            Vector3 at = Enemy.CenterTransform != null ? Enemy.CenterTransform.position : transform.position;
            GameHost.MakeValuable("Enemy Valuable " + enemyName, at, orbValue);
        }
        if (Enemy != null)
        {
            Enemy.gameObject.SetActive(false);
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public bool dead;
    public Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    /// <summary>Takes damage; at zero the enemy dies and despawns.</summary>
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0)
        {
            return;
        }
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent > 0)
        {
            return;
        }
        dead = true;
        if (enemy != null && enemy.EnemyParent != null)
        {
            enemy.EnemyParent.Despawn();
        }
    }
}

/// <summary>Something that hurts what it touches: a thrown object, a player's weapon.</summary>
public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public PhysGrabObject parentPhysGrabObject;
    public int enemyDamage = 25;

    /// <summary>Hurts this enemy; true when the hit landed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy.Health == null || _enemy.Health.dead)
        {
            return false;
        }
        Vector3 direction = _enemy.transform.position - transform.position;
        _enemy.Health.Hurt(enemyDamage, direction.normalized);
        return true;
    }
}
