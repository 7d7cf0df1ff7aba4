/*
 * Decides where restored items may sit and places them. Ship poses go through PlaceShipPose and
 * furniture poses through PlaceFurniturePose, and either one falls back to a fixed spot in the
 * ship when the saved spot lies outside every saving area. SavingColliderAt checks the cruiser,
 * the ship room, Dawn's item spawning colliders and, when present, pocket rooms, and returns the
 * first one that contains the point. Each successful placement adds to counters on the shared
 * ItemAssignmentList and raises ItemRestored.
 */
using System;
using System.Collections.Generic;
using BasedItemSaving.Compat;
using BasedItemSaving.Saving;
using Dawn.Internal;
using HatLib.Tools;
using UnityEngine;

namespace BasedItemSaving;

internal static class Utility {
    /// <summary>
    /// Raised after each successful placement, with the matching saving collider or null.
    /// </summary>
    internal static Action<GrabbableObject, SavedItemPose, Collider>? ItemRestored;
    internal static Action<GrabbableObject, SavedItemPose>? ItemReturningToShip;

    /// <summary>
    /// Order matters: the cruiser's drop collider is tested before the ship bounds, so a point
    /// inside both counts as cruiser.
    /// </summary>
    private static Collider? SavingColliderAt(Vector3 position) {
        VehicleController? cruiser = CruiserAt(position);
        if (cruiser != null) {
            return cruiser.physicsRegion.itemDropCollider;
        }

        Collider shipBounds = StartOfRound.Instance.shipInnerRoomBounds;
        if (shipBounds.enabled && shipBounds.gameObject.activeInHierarchy && shipBounds.bounds.Contains(position)) {
            return shipBounds;
        }

        foreach (Collider collider in ItemSaveDataHandler.ValidItemSpawningColliders) {
            if (collider != null && collider.enabled &&
                collider.gameObject != null && collider.gameObject.activeInHierarchy &&
                collider.bounds.Contains(position)) {
                return collider;
            }
        }

        if (Plugin.HasPocketRoomsLib) {
            Collider? pocketRoomCollider = PocketRoomsLibCompat.SavingColliderAt(position);
            if (pocketRoomCollider != null) {
                return pocketRoomCollider;
            }
        }

        return null;
    }

    internal static VehicleController? CruiserAt(Vector3 position, Transform? itemTransform = null) {
        VehicleController cruiser = StartOfRound.Instance.attachedVehicle;
        if (cruiser == null || !cruiser.IsSpawned) {
            return null;
        }
        // With the optional cruiser mod loaded, vehicle 0 is not used. Because && binds tighter
        // than ||, the disabled setting alone is enough to return null.
        if (!ConfigManager.SaveCruiserItems.Value || cruiser.vehicleID == 0 && Plugin.HasV55Cruiser) {
            return null;
        }

        // If the item has a transform, check if it's a child of the cruiser.
        if (itemTransform != null) {
            // When a transform is given, parenting decides the answer and the position is ignored.
            return itemTransform.IsChildOf(cruiser.transform) ? cruiser : null;
        }

        // Otherwise, check if the item position is closest to the cruiser.
        var cruiserCollider = cruiser.physicsRegion.itemDropCollider;
        // ClosestPoint returns the point itself when it lies inside the collider, so equality
        // means the position is within it.
        return cruiserCollider != null && cruiserCollider.ClosestPoint(position) == position ? cruiser : null;
    }

    internal static bool PlaceShipPose(GrabbableObject item, SavedItemPose pose, ItemAssignmentList assignments) {
        if (item == null) {
            return false;
        }
        var start = StartOfRound.Instance;
        Collider? collider = SavingColliderAt(pose.worldPosition);
        // Any non-ship pose that reaches here, or a ship pose outside all saving areas, is moved
        // to the ship.
        bool bounce = pose.parentKind != ItemParentKind.Ship || collider is null;
        if (bounce) {
            ItemReturningToShip?.Invoke(item, pose);
            pose.parentKind = ItemParentKind.Ship;
            // The pose is rewritten in place, so callers see the fallback position and the Ship
            // kind afterwards.
            pose.worldPosition = item.GetItemFloorPosition(
                start.elevatorTransform.TransformPoint(new Vector3(0f, 0f, -7f))
            );
            item.isInElevator = true;
            item.isInShipRoom = true;
            collider = SavingColliderAt(pose.worldPosition);
        }
        if (!GrabbablePlacement.Place(item, start.elevatorTransform, pose.worldPosition, pose.worldRotation)) {
            return false;
        }
        if (bounce) {
            // Counted only once placement succeeds, so a failed placement leaves the counters
            // untouched.
            assignments.returnedToShipCount += 1;
        }
        if (collider != null) {
            // A missing name leaves caught at 0, so the first item in a collider stores 1, and
            // colliders sharing a name share one count.
            assignments.colliderCounts.TryGetValue(collider.name, out int caught);
            assignments.colliderCounts[collider.name] = caught + 1;
        }
        ItemRestored?.Invoke(item, pose, collider);
        return true;
    }

    /// <summary>
    /// Example: when parent is child 2 of root's child 0, the result is "0/2". A parent equal to
    /// root gives an empty string, and a parent outside root gives null because the walk reaches a
    /// null parent first.
    /// </summary>
    internal static string? FurnitureParentPath(Transform root, Transform parent) {
        if (parent == root) {
            return string.Empty;
        }
        var indexes = new List<int>();
        Transform candidate = parent;
        while (candidate != null && candidate != root) {
            indexes.Add(candidate.GetSiblingIndex());
            candidate = candidate.parent;
        }
        if (candidate != root) {
            return null;
        }
        indexes.Reverse();
        return string.Join("/", indexes);
    }

    internal static Transform? FurnitureParentFromPath(Transform root, string path) {
        Transform current = root;
        if (string.IsNullOrWhiteSpace(path)) {
            return current;
        }
        foreach (var part in path.Split('/')) {
            // Any non-number or out-of-range index yields null instead of a wrong transform.
            if (!int.TryParse(part, out int index) || index < 0 || index >= current.childCount) {
                return null;
            }
            current = current.GetChild(index);
        }
        return current;
    }

    internal static bool PlaceFurniturePose(GrabbableObject item, Transform parent, SavedItemPose pose, ItemAssignmentList assignments) {
        if (item == null) {
            return false;
        }
        Vector3 worldPosition = parent.TransformPoint(pose.localPosition);
        Collider? collider = SavingColliderAt(worldPosition);
        // Cruiser poses are placed even with no saving collider. Any other kind goes to
        // PlaceShipPose, where the same null result moves it to the ship's fallback spot.
        if (collider == null && pose.parentKind != ItemParentKind.Cruiser) {
            pose.parentKind = ItemParentKind.Ship;
            pose.worldPosition = worldPosition;
            return PlaceShipPose(item, pose, assignments);
        }
        if (!GrabbablePlacement.Place(item, parent, worldPosition, parent.rotation * pose.localRotation)) {
            return false;
        }
        // Use local placement so furniture scale is preserved.
        item.transform.SetLocalPositionAndRotation(pose.localPosition, pose.localRotation);
        Vector3 originalScale = item.originalScale;
        if (originalScale != Vector3.zero) {
            Quaternion rotation = pose.localRotation;
            // Divides by the parent's world scale along each of the item's rotated axes, so the
            // world size equals originalScale. For example, a parent scaled 2 on all axes with
            // originalScale 1 gives localScale 0.5. A zero originalScale leaves the current scale
            // as it is.
            item.transform.localScale = new Vector3(
                originalScale.x / parent.TransformVector(rotation * Vector3.right).magnitude,
                originalScale.y / parent.TransformVector(rotation * Vector3.up).magnitude,
                originalScale.z / parent.TransformVector(rotation * Vector3.forward).magnitude
            );
        }
        item.targetFloorPosition = pose.localPosition;
        item.startFallingPosition = pose.localPosition + Vector3.up * 0.0001f;
        if (collider != null) {
            assignments.colliderCounts.TryGetValue(collider.name, out int caught);
            assignments.colliderCounts[collider.name] = caught + 1;
        }
        ItemRestored?.Invoke(item, pose, collider);
        return true;
    }
}
