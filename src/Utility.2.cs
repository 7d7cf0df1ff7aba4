using System;
using System.Collections.Generic;
using System.Linq;
using BasedItemSaving.Compat;
using BasedItemSaving.Saving;
using Dawn.Internal;
using HatLib.Tools;
using UnityEngine;

namespace BasedItemSaving;

internal static class Utility {
    /// <summary>
    /// Checks in order cruiser, ship interior, DawnLib spawn colliders, then pocket rooms; the
    /// first match wins, and null means the spot is not saved.
    /// </summary>
    private static Collider? SavingColliderAt(Vector3 position) {
        var cruiser = CruiserAt(position);
        if (cruiser != null) {
            return cruiser.physicsRegion.itemDropCollider;
        }
        var ship = StartOfRound.Instance.shipInnerRoomBounds;
        if (ship.enabled && ship.gameObject.activeInHierarchy && ship.bounds.Contains(position)) {
            return ship;
        }
        foreach (var collider in ItemSaveDataHandler.ValidItemSpawningColliders) {
            if (collider != null && collider!.enabled && collider.gameObject is { } gameObject
                                && gameObject.activeInHierarchy && collider.bounds.Contains(position)) {
                return collider;
            }
        }
        return Plugin.HasPocketRoomsLib
            ? PocketRoomsLibCompat.SavingColliderAt(position)
            : null;
    }

    internal static VehicleController? CruiserAt(Vector3 position) {
        var vehicle = StartOfRound.Instance.attachedVehicle;
        if (vehicle == null || !vehicle.IsSpawned) {
            return null;
        }
        // A disabled cruiser setting, or vehicle ID 0 with the V55 cruiser plugin loaded, means no
        // cruiser counts here.
        if (!ConfigManager.saveCruiserItems.Value || vehicle.vehicleID == 0 && Plugin.HasV55Cruiser) {
            return null;
        }
        var collider = vehicle.physicsRegion.itemDropCollider;
        // ClosestPoint returns the point itself only when it lies inside the collider, so this is
        // a containment test.
        return collider != null && collider.ClosestPoint(position) == position ? vehicle : null;
    }

    /// <summary>
    /// Places an item in ship space, redirecting to the ship floor when the pose is not a ship pose
    /// or lies outside every saving collider. Returns false if the item is null or placement fails.
    /// </summary>
    internal static bool PlaceShipPose(GrabbableObject item, SavedItemPose pose, ItemAssignmentList assignments) {
        if (item == null) {
            return false;
        }
        var round = StartOfRound.Instance;
        var collider = SavingColliderAt(pose.worldPosition);
        var redirected = pose.parentKind != ItemParentKind.Ship || collider == null;
        if (redirected) {
            pose.parentKind = ItemParentKind.Ship;
            // Drops the item to the floor below a point 7 units back along the elevator's local Z.
            pose.worldPosition = item.GetItemFloorPosition(round.elevatorTransform.TransformPoint(new Vector3(0f, 0f, -7f)));
            item.isInElevator = true;
            item.isInShipRoom = true;
            // Looked up again so the count is charged to the collider at the new spot.
            collider = SavingColliderAt(pose.worldPosition);
        }
        if (!GrabbablePlacement.Place(item, round.elevatorTransform, pose.worldPosition, pose.worldRotation)) {
            return false;
        }
        // Counters change only after placement succeeds.
        if (redirected) {
            assignments.ReturnedToShipCount++;
        }
        if (collider != null) {
            assignments.ColliderCounts.TryGetValue(collider!.name, out var count);
            assignments.ColliderCounts[collider.name] = count + 1;
        }
        return true;
    }

    /// <summary>
    /// Encodes parent as sibling indexes from root, e.g. "2/0" for root's third child's first
    /// child; empty when parent is root, null when parent is not under root.
    /// </summary>
    internal static string? FurnitureParentPath(Transform root, Transform parent) {
        if (parent == root) {
            return string.Empty;
        }
        var indexes = new List<int>();
        Transform? current = parent;
        while (current != null && current != root) {
            indexes.Add(current.GetSiblingIndex());
            current = current.parent;
        }
        if (current != root) {
            return null;
        }
        indexes.Reverse();
        return string.Join("/", indexes);
    }

    /// <summary>
    /// Reverses FurnitureParentPath. A blank path gives root; a non-number, negative or
    /// out-of-range index gives null.
    /// </summary>
    internal static Transform? FurnitureParentFromPath(Transform root, string? path) {
        var transform = root;
        if (string.IsNullOrWhiteSpace(path)) {
            return transform;
        }
        foreach (var part in path!.Split('/')) {
            if (!int.TryParse(part, out var index) || index < 0 || index >= transform.childCount) {
                return null;
            }
            transform = transform.GetChild(index);
        }
        return transform;
    }

    internal static bool PlaceFurniturePose(GrabbableObject item, Transform parent, SavedItemPose pose,
                                            ItemAssignmentList assignments) {
        if (item == null) {
            return false;
        }
        var position = parent.TransformPoint(pose.localPosition);
        var collider = SavingColliderAt(position);
        // A point outside every saving collider falls back to ship placement at that world
        // position.
        if (collider == null) {
            pose.parentKind = ItemParentKind.Ship;
            pose.worldPosition = position;
            return PlaceShipPose(item, pose, assignments);
        }
        if (!GrabbablePlacement.Place(item, parent, position, parent.rotation * pose.localRotation)) {
            return false;
        }
        // Local values are set after Place so the pose is exact relative to the furniture, and the
        // fall targets match, so the item does not drop.
        item.transform.SetLocalPositionAndRotation(pose.localPosition, pose.localRotation);
        item.targetFloorPosition = pose.localPosition;
        item.startFallingPosition = pose.localPosition + Vector3.up * 0.0001f;
        assignments.ColliderCounts.TryGetValue(collider!.name, out var colliderCount);
        assignments.ColliderCounts[collider.name] = colliderCount + 1;
        return true;
    }
}
