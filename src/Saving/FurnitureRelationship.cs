/*
 * Links a held item to the ship furniture it rests on, and resolves that link again when items are
 * loaded. FromItem starts at the item's parent transform, finds the enclosing network object,
 * picks the surface there that parents to that transform, and records the furniture's typed key
 * plus a path from the furniture's root transform to the parent. RestoreParent finds an active
 * ship object with the same key, follows the stored path back to a transform, and decides whether
 * the surface at the saved position allows automatic saving. Both methods use SurfaceAt to match
 * surfaces to a parent transform.
 */
using BasedItemSaving.API;
using Dawn;
using Dawn.Internal;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace BasedItemSaving.Saving {
internal class FurnitureRelationship {
    public FurnitureRelationship(PlaceableObjectsSurface surface, PlaceableShipObject shipObject, Transform itemParent, NamespacedKey<DawnUnlockableItemInfo> furnitureKey, string parentPath) {
        Surface = surface;
        ShipObject = shipObject;
        ItemParent = itemParent;
        FurnitureKey = furnitureKey;
        ParentPath = parentPath;
    }

    internal PlaceableObjectsSurface Surface { get; }
    internal PlaceableShipObject ShipObject { get; }
    internal Transform ItemParent { get; }
    internal NamespacedKey<DawnUnlockableItemInfo> FurnitureKey { get; }
    internal string ParentPath { get; }

    /// <summary>
    /// Any missing link returns null. surfaceFound is true whenever at least one surface targets
    /// the item's parent, even if a later check then returns null.
    /// </summary>
    internal static FurnitureRelationship FromItem(GrabbableObject item, out bool surfaceFound) {
        surfaceFound = false;

        Transform itemParent = item.transform.parent;
        if (itemParent == null) { return null; }
        NetworkObject networkObject = itemParent.GetComponentInParent<NetworkObject>();
        if (networkObject == null) { return null; }

        PlaceableObjectsSurface surface = SurfaceAt(itemParent, item, item.transform.position, networkObject.GetComponentsInChildren<PlaceableObjectsSurface>(), out surfaceFound);
        if (surface == null) { return null; }

        PlaceableShipObject shipObject = surface.parentTo.GetComponentInChildren<PlaceableShipObject>(includeInactive: true);
        if (shipObject == null || shipObject.parentObject == null) { return null; }

        StartOfRound round = StartOfRound.Instance;
        int unlockableID = shipObject.unlockableID;
        // The uint cast turns a negative ID into a huge value, so one comparison rejects both
        // negative and out-of-range IDs; -1 becomes 4294967295.
        if ((uint)unlockableID >= (uint)round.unlockablesList.unlockables.Count) { return null; }

        UnlockableItem unlockableItem = round.unlockablesList.unlockables[unlockableID];
        // Furniture in storage yields no relationship.
        if (unlockableItem.inStorage) { return null; }

        DawnUnlockableItemInfo unlockableInfo = unlockableItem.GetDawnInfo();
        string parentPath = Utility.FurnitureParentPath(shipObject.parentObject.transform, itemParent);
        if (unlockableInfo == null || parentPath == null) { return null; }

        return new FurnitureRelationship(surface, shipObject, itemParent, unlockableInfo.TypedKey, parentPath);
    }

    /// <summary>
    /// Returns true only when a parent transform is resolved and saving is allowed. An unparsable
    /// key, or furniture or a path that cannot be found, sets unresolved; an excluded key returns
    /// false with unresolved still false. shipObject may be set even when false is returned.
    /// </summary>
    internal static bool RestoreParent(
        StartOfRound round,
        GrabbableObject item,
        SavedItemPose pose,
        out PlaceableShipObject shipObject,
        out Transform parent,
        out bool unresolved) {
        shipObject = null;
        parent = null;
        unresolved = false;

        if (!NamespacedKey.TryParse(pose.furnitureKey, out NamespacedKey key)) {
            unresolved = true;
            return false;
        }

        NamespacedKey<DawnUnlockableItemInfo> furnitureKey = key.AsTyped<DawnUnlockableItemInfo>();
        if (ConfigManager.ExcludedUnlockables.Contains(furnitureKey)) { return false; }

        // The first active match wins, so if several objects share the key, list order decides
        // which one is used.
        shipObject = UnlockableSaveDataHandler.placeableShipObjects.FirstOrDefault(candidate => {
            if (!candidate.gameObject.activeInHierarchy) { return false; }
            int unlockableID = candidate.unlockableID;
            if ((uint)unlockableID >= (uint)round.unlockablesList.unlockables.Count) { return false; }
            DawnUnlockableItemInfo info = round.unlockablesList.unlockables[unlockableID].GetDawnInfo();
            return info != null && info.TypedKey.Equals(furnitureKey);
        });
        // parent is assigned inside this condition, and only after every earlier check has passed.
        if (shipObject == null
            || shipObject.parentObject == null
            || !shipObject.parentObject.IsSpawned
            || round.unlockablesList.unlockables[shipObject.unlockableID].inStorage
            || (parent = Utility.FurnitureParentFromPath(shipObject.parentObject.transform, pose.furnitureParentPath)) == null) {
            unresolved = true;
            return false;
        }

        // The saved local position is turned back into world space through the resolved parent
        // before surface matching.
        PlaceableObjectsSurface parentSurface = SurfaceAt(parent, item, parent.TransformPoint(pose.localPosition), shipObject.parentObject.GetComponentsInChildren<PlaceableObjectsSurface>(includeInactive: true), out _);
        // Saving is allowed when no surface matches, when the surface has no registration, or when
        // its registration permits it.
        return parentSurface == null || !PlaceableObjectsSurfaceRegistry.TryGet(parentSurface, out PlaceableObjectsSurfaceRegistrationAPI surfaceRegistration) || surfaceRegistration.AllowAutomaticSaving;
    }

    /// <summary>
    /// A surface matches when its parentTo transform equals parent. If that transform has an active
    /// PlayerPhysicsRegion that allows dropping items and has a physicsTransform, that
    /// physicsTransform is compared instead.
    /// </summary>
    private static PlaceableObjectsSurface SurfaceAt(Transform parent, GrabbableObject item, Vector3 position, PlaceableObjectsSurface[] surfaces, out bool found) {
        PlaceableObjectsSurface[] candidates = surfaces.Where(surface => {
            if (surface.parentTo == null) { return false; }
            Transform parentTarget = surface.parentTo.transform;
            PlayerPhysicsRegion region = parentTarget.GetComponentsInChildren<PlayerPhysicsRegion>().FirstOrDefault(candidate => candidate.isActiveAndEnabled);
            if (region != null && region.allowDroppingItems && region.physicsTransform != null) { parentTarget = region.physicsTransform; }
            return parentTarget == parent;
        }).ToArray();
        found = candidates.Length > 0;
        // Zero or one candidate is returned directly, without needing bounds.
        if (candidates.Length < 2) { return candidates.FirstOrDefault(); }

        // Among several candidates, surfaces without bounds are dropped. The one whose collider is
        // closest to the position, lowered by the item's vertical offset along that collider's up
        // axis, is chosen. If none has bounds, null is returned while found is still true.
        float offset = item.itemProperties.verticalOffset;
        return candidates
            .Where(surface => surface.placeableBounds != null)
            .OrderBy(surface => {
                Collider collider = surface.placeableBounds;
                Vector3 offsetPosition = position - collider.transform.up * offset;
                return (collider.ClosestPoint(offsetPosition) - offsetPosition).sqrMagnitude;
            })
            .FirstOrDefault();
    }
}
}
