// Stand-in for the game's player types (PlayerAvatar, PlayerController, PlayerDeathHead,
// PlayerAvatarVisuals, PlayerLocalCamera, Aim). Not the game: plain players the host adds with
// GameHost.AddPlayer, that can die (PlayerDeath) and be revived (Revive).

using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName = "Player";
    public bool isLocal;
    /// <summary>Down (dead): the avatar is out of play until revived.</summary>
    public bool isDisabled;
    public bool deadSet;
    public int playerHealth = 100;
    public PlayerDeathHead playerDeathHead;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerAvatarVisuals playerAvatarVisuals;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabber = GetComponent<PhysGrabber>();
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    private void OnDestroy()
    {
        if (playerDeathHead != null)
        {
            Destroy(playerDeathHead.gameObject);
        }
    }

    /// <summary>The player dies: it is disabled, lets go of what it holds and leaves its head where it fell.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet)
        {
            return;
        }
        deadSet = true;
        isDisabled = true;
        playerHealth = 0;
        if (physGrabber != null)
        {
            physGrabber.ReleaseObject();
        }
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position;
            playerDeathHead.gameObject.SetActive(true);
        }
    }

    /// <summary>Brings a dead player back where its head lies (or, from the truck, in place).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet)
        {
            return;
        }
        if (!_revivedByTruck && playerDeathHead != null)
        {
            transform.position = playerDeathHead.transform.position;
        }
        if (playerDeathHead != null)
        {
            playerDeathHead.gameObject.SetActive(false);
        }
        deadSet = false;
        isDisabled = false;
        playerHealth = 1;
    }
}

/// <summary>The local player's movement controller (its transform is the local player's position).</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The head a dead player leaves behind; revives bring the player back here.</summary>
public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    /// <summary>Anchor on top of the head (crowns and name tags go here).</summary>
    public Transform attachPointTopHeadMiddle;
}

/// <summary>The local player's camera rig; its transform is the eye the aim ray starts from.</summary>
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform()
    {
        return transform;
    }
}

/// <summary>The crosshair: its state tells what the player aims at.</summary>
public class Aim : MonoBehaviour
{
    public enum State
    {
        GrabForbidden,
    }

    public static Aim instance;

    private void Awake()
    {
        instance = this;
    }

    // Nothing here draws the crosshair or reads its state back.
    public void SetState(State state)
    {
    }
}
