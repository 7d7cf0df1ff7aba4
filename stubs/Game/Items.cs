// Stand-in for the host game's items: Item, Battery and GrabbableObject with its kinds, holding only
// the fields that the plug-in reads and writes.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject {
    public string itemName;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public bool requiresBattery;
    public float verticalOffset;
    public Vector3 restingRotation;
    public int floorYOffset;
}

public class Battery {
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float charge) {
        empty = isEmpty;
        this.charge = charge;
    }
}

public class GrabbableObject : NetworkBehaviour {
    public Item itemProperties;
    public Battery insertedBattery;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool hasBeenHeld;
    public PlayerControllerB playerHeldBy;
    public bool deactivated;
    public bool itemUsedUp;
    public bool isInElevator;
    public bool isInShipRoom;
    public Vector3 originalScale;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;

    /// <summary>
    /// Drops the point (the item's own position when none is given) straight down onto the ship
    /// floor at the elevator's height, plus the item's vertical offset.
    /// </summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default) {
        if (startPosition == Vector3.zero) {
            startPosition = transform.position;
        }
        return new Vector3(startPosition.x, StartOfRound.Instance.elevatorTransform.position.y + itemProperties.verticalOffset, startPosition.z);
    }

    /// <summary>
    /// The attached vehicle's network object, with the drop point local to its physics transform,
    /// when the floor point lies in its item drop collider; else null.
    /// </summary>
    public NetworkObject GetPhysicsRegionOfDroppedObject(PlayerControllerB playerDropping, out Vector3 hitPoint, bool fromHeldPosition = false) {
        hitPoint = GetItemFloorPosition();
        VehicleController vehicle = StartOfRound.Instance.attachedVehicle;
        if (vehicle == null || vehicle.physicsRegion.itemDropCollider == null
            || vehicle.physicsRegion.itemDropCollider.ClosestPoint(hitPoint) != hitPoint) {
            return null;
        }
        hitPoint = vehicle.physicsRegion.physicsTransform.InverseTransformPoint(hitPoint);
        return vehicle.NetworkObject;
    }

    /// <summary>The game refreshes the item's power state here; nothing in this stand-in depends on it.</summary>
    public void ChargeBatteries() { }
}

public class PhysicsProp : GrabbableObject { }

public class ClipboardItem : GrabbableObject { }

public class TetraChemicalItem : GrabbableObject {
    public float fuel;
}

public class SprayPaintItem : GrabbableObject {
    public float sprayCanTank;
}

public class BeltBagItem : GrabbableObject {
    public List<GrabbableObject> objectsInBag = new();

    public void PutObjectInBagLocalClient(GrabbableObject gObject) {
        objectsInBag.Add(gObject);
        gObject.transform.SetParent(transform);
        gObject.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
    }
}
