// Stand-in for the host game's round, ship, furniture, cruiser and player classes, holding only the
// fields that the plug-in reads.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour {
    public static StartOfRound Instance { get; private set; }

    public Collider shipInnerRoomBounds;
    public Transform elevatorTransform;
    public VehicleController attachedVehicle;
    public UnlockablesList unlockablesList = new();

    private void Awake() => Instance = this;
}

public class UnlockablesList {
    public List<UnlockableItem> unlockables = new();
}

public class UnlockableItem {
    public string unlockableName;
    public bool inStorage;
}

public class VehicleController : NetworkBehaviour {
    public int vehicleID;
    public PlayerPhysicsRegion physicsRegion;
}

public class PlayerPhysicsRegion : MonoBehaviour {
    public bool allowDroppingItems;
    public Transform physicsTransform;
    public Collider itemDropCollider;
}

public class PlaceableShipObject : MonoBehaviour {
    public int unlockableID;
    public AutoParentToShip parentObject;
}

public class AutoParentToShip : NetworkBehaviour { }

public class PlaceableObjectsSurface : NetworkBehaviour {
    public NetworkObject parentTo;
    public Collider placeableBounds;
}

namespace GameNetcodeStuff {
    /// <summary>
    /// This stub's player class is empty, unlike the game's player controller, which holds the
    /// player's state and behaviour.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour { }
}
