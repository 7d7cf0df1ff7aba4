using System;
using System.Linq;
using BasedItemSaving.API;
using Dawn;
using UnityEngine;

namespace BasedItemSaving.Saving;

/// <summary>
/// Records which furniture, and which child transform of it, an item rests on, so it can be rebuilt
/// by key and path after load.
/// </summary>
internal class FurnitureRelationship {
    public FurnitureRelationship(PlaceableObjectsSurface surface, PlaceableShipObject shipObject,
                                 Transform itemParent, NamespacedKey<DawnUnlockableItemInfo> furnitureKey,
                                 string parentPath) {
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
    /// Returns null when the item is unparented, no matching surface has an owner, or the furniture
    /// is stored, out of range, unknown to DawnLib, or not an ancestor of the parent. surfaceFound
    /// reports whether any surface matched the parent.
    /// </summary>
    internal static FurnitureRelationship? FromItem(GrabbableObject item, out bool surfaceFound) {
        surfaceFound = false;
        var parent = item.transform.parent;
        if (parent == null) {
            return null;
        }
        var surface = SurfaceAt(parent, item, item.transform.position,
                                 UnityEngine.Object.FindObjectsByType<PlaceableObjectsSurface>(FindObjectsSortMode.None),
                                 out surfaceFound);
        if (surface == null || surface.parentTo == null) {
            return null;
        }
        var shipObject = surface.parentTo.GetComponentInChildren<PlaceableShipObject>(true);
        if (shipObject == null || shipObject.parentObject == null) {
            return null;
        }

        var round = StartOfRound.Instance;
        var unlockableId = shipObject.unlockableID;
        if (unlockableId < 0 || unlockableId >= round.unlockablesList.unlockables.Count) {
            return null;
        }
        var unlockable = round.unlockablesList.unlockables[unlockableId];
        if (unlockable == null || unlockable.inStorage) {
            return null;
        }
        var dawnInfo = unlockable.GetDawnInfo();
        var parentPath = Utility.FurnitureParentPath(shipObject.parentObject.transform, parent);
        if (dawnInfo == null || parentPath == null) {
            return null;
        }
        return new FurnitureRelationship(surface, shipObject, parent, dawnInfo.TypedKey, parentPath);
    }

    /// <summary>
    /// Returns true only when the item may be parented to the found furniture. Exclusions return
    /// false with unresolved left false; a bad key or missing, unspawned, stored or unreachable
    /// furniture sets unresolved.
    /// </summary>
    internal static bool RestoreParent(StartOfRound round, GrabbableObject item, SavedItemPose pose,
                                       out PlaceableShipObject? shipObject, out Transform? parent,
                                       out bool unresolved) {
        shipObject = null;
        parent = null;
        unresolved = false;
        if (!NamespacedKey.TryParse(pose.furnitureKey, out var key)) {
            unresolved = true;
            return false;
        }
        var typedKey = key.AsTyped<DawnUnlockableItemInfo>();
        // Excluded furniture is not looked up, so the caller handles the item as not on furniture.
        if (ConfigManager.excludedUnlockables.Contains(typedKey)) {
            return false;
        }
        shipObject = UnityEngine.Object.FindObjectsByType<PlaceableShipObject>(FindObjectsSortMode.None)
            .FirstOrDefault(candidate => {
                var unlockableId = candidate.unlockableID;
                if (unlockableId < 0 || unlockableId >= round.unlockablesList.unlockables.Count) {
                    return false;
                }
                var dawnInfo = round.unlockablesList.unlockables[unlockableId]?.GetDawnInfo();
                return dawnInfo != null && dawnInfo.TypedKey.Equals(typedKey);
            });
        if (shipObject == null || shipObject.parentObject == null || !shipObject.parentObject.IsSpawned
            || round.unlockablesList.unlockables[shipObject.unlockableID].inStorage
            || (parent = Utility.FurnitureParentFromPath(shipObject.parentObject.transform,
                                                         pose.furnitureParentPath)) == null) {
            unresolved = true;
            return false;
        }
        PlaceableObjectsSurface? surface = SurfaceAt(parent, item,
                                                      parent.TransformPoint(pose.localPosition),
                                                      shipObject.parentObject.GetComponentsInChildren<PlaceableObjectsSurface>(true),
                                                      out var _);
        // A surface with no registration, or no surface at all, allows saving; a registered one
        // decides through AllowAutomaticSaving.
        return surface == null || !PlaceableObjectsSurfaceRegistry.TryGet(surface, out var registration)
               || registration.AllowAutomaticSaving;
    }

    /// <summary>
    /// A surface matches when its owner, or the physics transform of its first active item-dropping
    /// region, is the item's parent.
    /// </summary>
    private static PlaceableObjectsSurface? SurfaceAt(Transform parent, GrabbableObject item, Vector3 position,
                                                      PlaceableObjectsSurface[] surfaces, out bool found) {
        var candidates = surfaces.Where(surface => {
            Transform? surfaceParent = null;
            if (surface.parentTo != null) {
                surfaceParent = surface.parentTo.transform;
            }
            var region = surfaceParent == null
                ? null
                : surfaceParent.GetComponentsInChildren<PlayerPhysicsRegion>().FirstOrDefault(candidate => candidate.isActiveAndEnabled);
            if (region != null && region.allowDroppingItems && region.physicsTransform != null) {
                surfaceParent = region.physicsTransform;
            }
            return surfaceParent == parent;
        }).ToArray();
        found = candidates.Length > 0;
        // With several matches, the nearest placeable bounds wins, measured from the position
        // lowered by the item's vertical offset; surfaces without bounds are dropped.
        if (candidates.Length < 2) {
            return candidates.FirstOrDefault();
        }
        var offset = 0f;
        if (item.itemProperties != null) {
            offset = item.itemProperties.verticalOffset;
        }
        return candidates
            .Where(surface => surface.placeableBounds != null)
            .OrderBy(surface => {
                var bounds = surface.placeableBounds!;
                var adjusted = position - bounds.transform.up * offset;
                return (bounds.ClosestPoint(adjusted) - adjusted).sqrMagnitude;
            })
            .FirstOrDefault();
    }
}
