// Stand-in for the game's grab types (PhysGrabObject, PhysGrabber, StaticGrabObject, PhysGrabCart,
// PhysGrabObjectImpactDetector). Not the game: plain holding, aiming by raycast, carts that know
// what lies in them, and breaks that cost a valuable its value.

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>An object players can pick up (valuables, items, carts).</summary>
public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    /// <summary>The player who grabbed it last (stays after release).</summary>
    public PlayerAvatar lastPlayerGrabbing;
    public bool grabbed;
    public PhotonView photonView;
    public PhysGrabObjectImpactDetector impactDetector;
    /// <summary>Spin given to a freshly spawned object (SetSpawnTorque).</summary>
    public Vector3 spawnTorque;
    public bool isCart;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        isCart = GetComponent<PhysGrabCart>() != null;
        playerGrabbing = new List<PhysGrabber>();
    }

    public void GrabStarted(PhysGrabber player)
    {
        if (player == null)
        {
            return;
        }
        if (!playerGrabbing.Contains(player))
        {
            playerGrabbing.Add(player);
        }
        lastPlayerGrabbing = player.playerAvatar;
        grabbed = true;
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        playerGrabbing.RemoveAll(grabber => grabber == null);
        grabbed = playerGrabbing.Count > 0;
    }
}

/// <summary>A player's grab beam: what it aims at and what it holds.</summary>
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public StaticGrabObject grabbedStaticGrabObject;
    public Transform grabbedObjectTransform;
    public float grabRange = 4f;
    /// <summary>0 nothing, 1 a physics object, 2 a static grab object.</summary>
    public int grabState;
    public Transform physGrabPoint;
    public Vector3 localGrabPosition;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;
    public StaticGrabObject currentlyLookingAtStaticGrabObject;
    public Vector3 currentlyLookingAtPoint;
    /// <summary>The hold came from the grab input, so letting go of the input ends it.</summary>
    public bool grabbedByInput;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatar = GetComponent<PlayerAvatar>();
        if (physGrabPoint == null)
        {
            GameObject point = new GameObject("Phys Grab Point");
            point.transform.SetParent(transform, false);
            physGrabPoint = point.transform;
        }
    }

    private void Update()
    {
        if (playerAvatar != null && playerAvatar.isDisabled)
        {
            ReleaseObject();
            return;
        }
        if (!isLocal)
        {
            return;
        }
        RayCheck();
        bool hold = SemiFunc.InputHold(InputKey.Grab);
        if (hold && !grabbed)
        {
            if (currentlyLookingAtPhysGrabObject != null)
            {
                StartGrabbingPhysObject(currentlyLookingAtPhysGrabObject);
                grabbedByInput = grabbed;
            }
            else if (currentlyLookingAtStaticGrabObject != null)
            {
                StartGrabbingStaticObject(currentlyLookingAtStaticGrabObject, currentlyLookingAtPoint);
                grabbedByInput = grabbed;
            }
        }
        else if (!hold && grabbed && grabbedByInput)
        {
            ReleaseObject();
        }
    }

    /// <summary>Aims along the local camera: the nearest grabbable hit within grabRange.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck()
    {
        currentlyLookingAtPhysGrabObject = null;
        currentlyLookingAtStaticGrabObject = null;
        Transform eye = playerAvatar != null && playerAvatar.localCamera != null
            ? playerAvatar.localCamera.GetOverrideTransform()
            : transform;
        RaycastHit[] hits = Physics.RaycastAll(new Ray(eye.position, eye.forward), grabRange);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.transform.IsChildOf(transform))
            {
                continue;
            }
            PhysGrabObject physObject = hit.collider.GetComponentInParent<PhysGrabObject>();
            StaticGrabObject staticObject = hit.collider.GetComponentInParent<StaticGrabObject>();
            if (physObject == null && staticObject == null)
            {
                if (!hit.collider.isTrigger)
                {
                    return;
                }
                continue;
            }
            currentlyLookingAtPhysGrabObject = physObject;
            currentlyLookingAtStaticGrabObject = physObject == null ? staticObject : null;
            currentlyLookingAtPoint = hit.point;
            return;
        }
    }

    /// <summary>Starts holding a physics object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGrabbingPhysObject(PhysGrabObject _physGrabObject)
    {
        if (_physGrabObject == null)
        {
            return;
        }
        if (grabbed)
        {
            ReleaseObject();
        }
        grabbed = true;
        grabState = 1;
        grabbedByInput = false;
        grabbedPhysGrabObject = _physGrabObject;
        grabbedObjectTransform = _physGrabObject.transform;
        physGrabPoint.position = _physGrabObject.transform.position;
        localGrabPosition = Vector3.zero;
        _physGrabObject.GrabStarted(this);
    }

    /// <summary>Starts holding a static grab object (a button, a screen) at a point on it.</summary>
    public void StartGrabbingStaticObject(StaticGrabObject staticObject, Vector3 point)
    {
        if (staticObject == null)
        {
            return;
        }
        if (grabbed)
        {
            ReleaseObject();
        }
        grabbed = true;
        grabState = 2;
        grabbedByInput = false;
        grabbedStaticGrabObject = staticObject;
        staticObject.GrabLink(photonView != null ? photonView.ViewID : 0, point);
        staticObject.GrabStarted(this);
    }

    /// <summary>Lets go of whatever is held.</summary>
    public void ReleaseObject()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.GrabEnded(this);
        }
        if (grabbedStaticGrabObject != null)
        {
            grabbedStaticGrabObject.GrabEnded(this);
        }
        grabbed = false;
        grabState = 0;
        grabbedByInput = false;
        grabbedPhysGrabObject = null;
        grabbedStaticGrabObject = null;
        grabbedObjectTransform = null;
    }
}

/// <summary>A fixed thing players hold (buttons, the truck screen).</summary>
public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public Transform colliderTransform;
    public bool dead;
    public PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerGrabbing = new List<PhysGrabber>();
        if (colliderTransform == null)
        {
            colliderTransform = transform;
        }
    }

    private void Update()
    {
        playerGrabbing.RemoveAll(grabber => grabber == null);
    }

    /// <summary>A grabber starts holding this (an RPC to every client in the game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (dead || player == null)
        {
            return;
        }
        if (!playerGrabbing.Contains(player))
        {
            playerGrabbing.Add(player);
        }
        grabbed = true;
    }

    /// <summary>A grabber lets go (an RPC to every client in the game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }

    /// <summary>Ties the grabber with this PhotonView id to a point on this object (an RPC in the game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabLink(int playerPhotonID, Vector3 point)
    {
        PhotonView view = PhotonView.Find(playerPhotonID);
        PhysGrabber grabber = view != null ? view.GetComponent<PhysGrabber>() : null;
        if (grabber == null)
        {
            return;
        }
        grabber.physGrabPoint.position = point;
        grabber.localGrabPosition = colliderTransform.InverseTransformPoint(point);
        grabber.grabbedObjectTransform = colliderTransform;
        grabber.grabbed = true;
    }
}

/// <summary>A cart: knows which physics objects lie in its basket.</summary>
public class PhysGrabCart : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    /// <summary>Half size of the basket around the cart's position (world axes).</summary>
    public Vector3 basketExtents = new Vector3(0.8f, 0.8f, 1.2f);

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        itemsInCart = new List<PhysGrabObject>();
    }

    private void Update()
    {
        ObjectsInCart();
    }

    /// <summary>Recomputes the basket's contents; objects entering or leaving are told (InCartRPC).</summary>
    public void ObjectsInCart()
    {
        List<PhysGrabObject> now = new List<PhysGrabObject>();
        foreach (PhysGrabObject grabObject in FindObjectsOfType<PhysGrabObject>())
        {
            if (grabObject == null || grabObject == physGrabObject || grabObject.isCart || !InBasket(grabObject.transform.position))
            {
                continue;
            }
            now.Add(grabObject);
        }
        foreach (PhysGrabObject left in itemsInCart)
        {
            if (left != null && !now.Contains(left) && left.impactDetector != null && left.impactDetector.currentCart == this)
            {
                left.impactDetector.currentCart = null;
                left.impactDetector.InCartRPC(false);
            }
        }
        foreach (PhysGrabObject entered in now)
        {
            if (!itemsInCart.Contains(entered) && entered.impactDetector != null)
            {
                entered.impactDetector.currentCart = this;
                entered.impactDetector.InCartRPC(true);
            }
        }
        itemsInCart = now;
    }

    public bool InBasket(Vector3 position)
    {
        Vector3 d = position - transform.position;
        return Mathf.Abs(d.x) <= basketExtents.x && Mathf.Abs(d.y) <= basketExtents.y && Mathf.Abs(d.z) <= basketExtents.z;
    }
}

/// <summary>Impacts of a physics object: cart membership and breaks (a valuable loses value).</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabCart currentCart;
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        valuableObject = GetComponent<ValuableObject>();
    }

    /// <summary>The object entered or left a cart (an RPC in the game).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InCartRPC(bool inCartState)
    {
        if (!inCartState)
        {
            currentCart = null;
        }
    }

    /// <summary>A hard impact: a valuable loses this much value, and is destroyed at nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost)
    {
        ValuableObject valuable = valuableObject != null ? valuableObject : GetComponent<ValuableObject>();
        if (valuable == null)
        {
            return;
        }
        valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
        if (valuable.dollarValueCurrent <= 0f)
        {
            Destroy(gameObject);
        }
    }
}
