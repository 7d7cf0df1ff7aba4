/*
 * Builds a small scene of the host game's objects and fills it with items. The constructor makes
 * each top-level object through Root, so Destroy can remove them all later. It shapes trigger
 * volumes through Box and registers each item kind through Define in the catalog that Spawn and
 * RestingRotation look up by display name. PlaceNewGameItems then puts one item in each kind of
 * place the ship has: the floor, the cabinet shelf, the cruiser, a belt bag, and the optional
 * cupboard and pocket room.
 */
using System;
using System.Collections.Generic;
using Dawn;
using Dawn.Internal;
using MelM.PocketLib;
using SelfSortingStorage.Cupboard;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BasedItemSaving.Example;

/// <summary>
/// The small ship that the game builds on every run: the round, the ship room, one placed cabinet,
/// an attached cruiser, the item kinds, and, when those mods are installed, a SelfSortingStorage
/// cupboard and a PocketRoomsLib room. It is built in the same order on host and client, so both
/// give each piece the same network id.
/// </summary>
public sealed class Ship {
    public const string AnimatedItem = "Clock";
    public const string CupboardItem = "Flashlight";
    public const string PocketRoomItem = "Gift box";
    /// <summary>
    /// Maps a display name to its Item and the component type Spawn adds. Define fills it in the
    /// constructor, and a name not defined there makes Spawn and RestingRotation throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, (Item Item, Type Kind)> catalog = new();
    /// <summary>
    /// Holds every GameObject made through Root. The callers shown parent every item somewhere
    /// below one of these, so the items go when Destroy removes the roots.
    /// </summary>
    private readonly List<GameObject> roots = new();

    public Ship(bool selfSortingStorage, bool pocketRooms) {
        // Adding StartOfRound runs its Awake at once, so StartOfRound.Instance points at this
        // round from here on.
        Round = Root("StartOfRound").AddComponent<StartOfRound>();
        Round.gameObject.AddComponent<NetworkObject>();
        Elevator = Root("HangarShip").transform;
        Round.elevatorTransform = Elevator;
        // The elevator sits at the origin, so this box spans x -6 to 6, y 0 to 4 and z -16 to 2.
        // Every floor spot in PlaceNewGameItems lies inside it.
        Round.shipInnerRoomBounds = Box("ShipInnerRoomBounds", Elevator, new Vector3(0f, 0f, 0f), new Vector3(0f, 2f, -7f), new Vector3(12f, 4f, 18f));
        // The ladder box spans x -9.5 to -6.5, just outside the inner room's x -6 edge.
        ItemSaveDataHandler.ValidItemSpawningColliders.Add(Box("ShipLadderBounds", Elevator, new Vector3(-8f, 0f, -6f), new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 3f)));
        Round.NetworkObject.Spawn();

        GameObject cabinet = Root("Cabinet");
        cabinet.transform.SetParent(Elevator);
        cabinet.transform.SetPositionAndRotation(new Vector3(4.5f, 0f, -8f), Quaternion.Euler(0f, 270f, 0f));
        var cabinetObject = cabinet.AddComponent<NetworkObject>();
        Cabinet = cabinet.AddComponent<PlaceableShipObject>();
        Cabinet.parentObject = cabinet.AddComponent<AutoParentToShip>();
        // The shelf's origin is the cabinet's own position. With the centre at (0, 1, 0) and a
        // height of 0.1, its top is at y 1.05, the height PlaceNewGameItems gives the toy cube.
        var shelf = Box("CabinetShelf", cabinet.transform, cabinet.transform.position, new Vector3(0f, 1f, 0f), new Vector3(1.2f, 0.1f, 0.6f));
        var surface = shelf.gameObject.AddComponent<PlaceableObjectsSurface>();
        surface.parentTo = cabinetObject;
        surface.placeableBounds = shelf;
        var unlockable = new UnlockableItem { unlockableName = "Cabinet" };
        // The id is the list's count before the Add, so it indexes this unlockable: an empty list
        // gives the cabinet 0. Swapping these two lines would point one past it.
        Cabinet.unlockableID = Round.unlockablesList.unlockables.Count;
        Round.unlockablesList.unlockables.Add(unlockable);
        DawnContent.Register(unlockable, NamespacedKey.From("basedship", "cabinet"));
        UnlockableSaveDataHandler.placeableShipObjects.Add(Cabinet);
        cabinetObject.Spawn();

        GameObject cruiser = Root("CompanyCruiser");
        cruiser.transform.SetPositionAndRotation(new Vector3(0f, 0f, -22f), Quaternion.Euler(0f, 180f, 0f));
        cruiser.AddComponent<NetworkObject>();
        Cruiser = cruiser.AddComponent<VehicleController>();
        // The drop area stays axis-aligned (see Box). Around the cruiser at z -22 it spans x -1.5
        // to 1.5, y 0 to 2 and z -24.5 to -19.5, behind the inner room's z -16 edge.
        BoxCollider dropArea = Box("CruiserItemDropArea", cruiser.transform, cruiser.transform.position, new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 5f));
        Cruiser.physicsRegion = dropArea.gameObject.AddComponent<PlayerPhysicsRegion>();
        Cruiser.physicsRegion.allowDroppingItems = true;
        Cruiser.physicsRegion.physicsTransform = dropArea.transform;
        Cruiser.physicsRegion.itemDropCollider = dropArea;
        Round.attachedVehicle = Cruiser;
        Cruiser.NetworkObject.Spawn();

        if (selfSortingStorage) {
            GameObject cupboard = Root("SmartCupboard");
            cupboard.transform.SetParent(Elevator);
            cupboard.transform.SetPositionAndRotation(new Vector3(-5.5f, 0f, -2f), Quaternion.Euler(0f, 90f, 0f));
            cupboard.AddComponent<NetworkObject>();
            Cupboard = cupboard.AddComponent<SmartCupboard>();
            Cupboard.placePositions = new Transform[3];
            for (int index = 0; index < Cupboard.placePositions.Length; index++) {
                Cupboard.placePositions[index] = new GameObject($"PlacePosition{index}").transform;
                Cupboard.placePositions[index].SetParent(cupboard.transform);
                // The slot heights are 0.5 + index * 0.6, giving 0.5, 1.1 and 1.7. They are set
                // after SetParent because they are local values; set before, they would be kept as
                // world points by the reparenting.
                Cupboard.placePositions[index].SetLocalPositionAndRotation(new Vector3(0f, 0.5f + index * 0.6f, 0f), Quaternion.identity);
            }
            Cupboard.NetworkObject.Spawn();
        }
        if (pocketRooms) {
            // The pocket room is its own root, well away from the ship: its box spans x 17 to 23,
            // y -30 to -26 and z -11 to -5.
            PocketRoom = Box("PocketRoomBounds", Root("PocketRoom").transform, new Vector3(20f, -30f, -8f), new Vector3(0f, 2f, 0f), new Vector3(6f, 4f, 6f));
            MelShipBoundsCheck.roomBounds.Add(PocketRoom);
        }

        Define("Large axle", typeof(PhysicsProp)).restingRotation = new Vector3(0f, 0f, 90f);
        Define("Pro-flashlight", typeof(PhysicsProp)).requiresBattery = true;
        Define("TZP-Inhalant", typeof(TetraChemicalItem));
        Define("Spray paint", typeof(SprayPaintItem));
        Item mug = Define("Coffee mug", typeof(PhysicsProp));
        // Spawn reads materialVariants[0] whenever meshVariants is set, so any kind given meshes
        // needs at least one material too.
        mug.meshVariants = [new Mesh { name = "MugPlain" }, new Mesh { name = "MugChipped" }, new Mesh { name = "MugTall" }];
        mug.materialVariants = [new Material { name = "White" }, new Material { name = "Orange" }, new Material { name = "Teal" }, new Material { name = "Striped" }];
        Define("Belt bag", typeof(BeltBagItem));
        Define("Key", typeof(PhysicsProp));
        Define("Toy cube", typeof(PhysicsProp));
        Define("Whoopie cushion", typeof(PhysicsProp));
        Define(AnimatedItem, typeof(PhysicsProp));
        Define(CupboardItem, typeof(PhysicsProp)).requiresBattery = true;
        Define(PocketRoomItem, typeof(PhysicsProp));
    }

    public StartOfRound Round { get; }
    public Transform Elevator { get; }
    public PlaceableShipObject Cabinet { get; }
    public VehicleController Cruiser { get; }
    public SmartCupboard? Cupboard { get; }
    public BoxCollider? PocketRoom { get; }
    public List<GrabbableObject> Items { get; } = new();

    /// <summary>The items of a new game, each with its own pose, variant, charge or fuel.</summary>
    public void PlaceNewGameItems() {
        Spawn("Large axle", new Vector3(-3f, 0.1f, -5f), Quaternion.Euler(0f, 35f, 90f));
        // Spawn has already given full charge, fuel or tank and run the network spawn. These lines
        // then overwrite those values with 0.42, 0.3 and 0.65.
        Spawn("Pro-flashlight", new Vector3(2.5f, 0.1f, -10f), Quaternion.Euler(0f, 120f, 90f)).insertedBattery = new Battery(false, 0.42f);
        ((TetraChemicalItem)Spawn("TZP-Inhalant", new Vector3(-1f, 0.1f, -12f), Quaternion.Euler(0f, 200f, 0f))).fuel = 0.3f;
        ((SprayPaintItem)Spawn("Spray paint", new Vector3(1f, 0.1f, -1f), Quaternion.Euler(0f, 300f, 0f))).sprayCanTank = 0.65f;
        GrabbableObject mug = Spawn("Coffee mug", new Vector3(-4.5f, 0.1f, -14f), Quaternion.Euler(0f, 75f, 0f));
        // Spawn set variant 0 of each array. Indexes 2 and 3 exist only because the mug was
        // defined with three meshes and four materials.
        mug.GetComponent<MeshFilter>().sharedMesh = mug.itemProperties.meshVariants[2];
        mug.GetComponent<MeshRenderer>().sharedMaterial = mug.itemProperties.materialVariants[3];
        var bag = (BeltBagItem)Spawn("Belt bag", new Vector3(3f, 0.1f, -6f), Quaternion.Euler(0f, 10f, 0f));
        bag.PutObjectInBagLocalClient(Spawn("Key", bag.transform.position, Quaternion.identity));
        Transform cabinet = Cabinet.transform;
        // The cabinet is at (4.5, 0, -8), turned 270 degrees about Y, which maps local x to world
        // +z and local z to world -x. So (0.2, 1.05, -0.1) lands at (4.6, 1.05, -7.8), on top of
        // the shelf.
        Spawn("Toy cube", cabinet.TransformPoint(new Vector3(0.2f, 1.05f, -0.1f)), cabinet.rotation * Quaternion.Euler(0f, 30f, 0f), cabinet);
        Transform cruiser = Cruiser.transform;
        // The cruiser is turned 180 degrees, so local (0.5, 0.3, 1) lands at world (-0.5, 0.3,
        // -23), inside the drop area.
        Spawn("Whoopie cushion", cruiser.TransformPoint(new Vector3(0.5f, 0.3f, 1f)), cruiser.rotation * Quaternion.Euler(0f, 45f, 0f), cruiser);
        Spawn(AnimatedItem, new Vector3(0f, 0.1f, -3f), Quaternion.Euler(0f, 90f, 0f));
        if (Cupboard != null) {
            Cupboard.placedItems[0] = Spawn(CupboardItem, Cupboard.placePositions[0].position, Cupboard.placePositions[0].rotation, Cupboard.placePositions[0]);
            Cupboard.placedItems[0].insertedBattery = new Battery(false, 0.8f);
        }
        if (PocketRoom != null) {
            // The pocket room box keeps the world's rotation, so the offset adds directly to give
            // (21, -29.9, -6), inside its bounds.
            Spawn(PocketRoomItem, PocketRoom.transform.TransformPoint(new Vector3(1f, 0.1f, 2f)), Quaternion.Euler(0f, 60f, 0f), PocketRoom.transform);
        }
    }

    /// <summary>Spawns a fresh item of that kind, with the next network id or the given one.</summary>
    public GrabbableObject Spawn(string name, Vector3 position, Quaternion rotation, Transform? parent = null, ulong? networkObjectId = null) {
        (Item item, Type kind) = catalog[name];
        var gameObject = new GameObject(name);
        gameObject.AddComponent<NetworkObject>();
        var grabbable = (GrabbableObject)gameObject.AddComponent(kind);
        grabbable.itemProperties = item;
        grabbable.originalScale = Vector3.one;
        // Both flags are set for every item, even those spawned in the cruiser or the pocket room.
        grabbable.isInElevator = true;
        grabbable.isInShipRoom = true;
        if (item.requiresBattery) {
            grabbable.insertedBattery = new Battery(false, 1f);
        }
        if (grabbable is TetraChemicalItem chemical) {
            chemical.fuel = 1f;
        }
        if (grabbable is SprayPaintItem sprayPaint) {
            sprayPaint.sprayCanTank = 1f;
        }
        if (item.meshVariants != null) {
            gameObject.AddComponent<MeshFilter>().sharedMesh = item.meshVariants[0];
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = item.materialVariants[0];
        }
        if (name == AnimatedItem) {
            var pendulum = new GameObject("Pendulum");
            pendulum.transform.SetParent(gameObject.transform);
            pendulum.AddComponent<Animator>().clipLength = 1.5f;
        }
        // With no parent the item goes under the elevator. The pose is set after parenting, so
        // position and rotation are world values whatever the parent is.
        gameObject.transform.SetParent(parent ?? Elevator);
        gameObject.transform.SetPositionAndRotation(position, rotation);
        grabbable.NetworkObject.Spawn(networkObjectId);
        Items.Add(grabbable);
        return grabbable;
    }

    /// <summary>The rotation that the game gives an item of that kind when it spawns one.</summary>
    public Quaternion RestingRotation(string name) => Quaternion.Euler(catalog[name].Item.restingRotation);

    /// <summary>
    /// Only the objects made through Root are destroyed; Items and the catalog keep their entries.
    /// </summary>
    public void Destroy() {
        foreach (GameObject root in roots) {
            Object.Destroy(root);
        }
    }

    private Item Define(string name, Type kind) {
        var item = new Item { name = name, itemName = name, verticalOffset = 0.1f };
        // A key is the lower-cased name with spaces turned into underscores: "Large axle" becomes
        // "large_axle", while "TZP-Inhalant" keeps its hyphen.
        DawnContent.Register(item, NamespacedKey.From("basedship", name.ToLowerInvariant().Replace(' ', '_')));
        catalog[name] = (item, kind);
        return item;
    }

    private GameObject Root(string name) {
        var root = new GameObject(name);
        roots.Add(root);
        return root;
    }

    /// <summary>
    /// SetParent keeps the new object's world pose, so position is a world point and the collider
    /// stays axis-aligned even under a turned parent; centre and size are measured in that unturned
    /// frame.
    /// </summary>
    private static BoxCollider Box(string name, Transform parent, Vector3 position, Vector3 center, Vector3 size) {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent);
        gameObject.transform.position = position;
        var box = gameObject.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }
}
