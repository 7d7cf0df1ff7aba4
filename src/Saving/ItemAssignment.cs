using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace BasedItemSaving.Saving;

/// <summary>
/// Saved pose of an item, together with what it was attached to.
/// </summary>
[System.Serializable]
internal class SavedItemPose
{
    /// <summary>
    /// What kind of parent the item was attached to when it was saved.
    /// </summary>
    public ItemParentKind parentKind;
    /// <summary>
    /// Key of the owning furniture, if any.
    /// </summary>
    public string furnitureKey = string.Empty;
    /// <summary>
    /// Hierarchy path under the furniture root. An empty path means the furniture root itself.
    /// </summary>
    public string furnitureParentPath = string.Empty;
    /// <summary>
    /// Id of the parent item when the item was attached to another item.
    /// </summary>
    public string parentItemId = string.Empty;
    /// <summary>
    /// Both world and local values are kept so the pose can be placed in world space or relative to
    /// the restored parent.
    /// </summary>
    public Vector3 worldPosition;
    public Vector3 localPosition;
    public Quaternion worldRotation;
    public Quaternion localRotation;
}

/// <summary>
/// One saved item record.
/// </summary>
[System.Serializable]
internal class ItemAssignment
{
    /// <summary>
    /// Null for records built from values only, which restore no placement.
    /// </summary>
    public SavedItemPose? pose;
    public string itemName;
    // -1 means no variant was recorded.
    public int meshVariant = -1;
    public int materialVariant = -1;
    public ulong parentNetworkId;
    public ulong itemNetworkId;
    // -1 means no value was recorded.
    public float batteryCharge = -1f;
    public float chemicalFuel = -1f;
    public float sprayPaintTank = -1f;
    // Set for records that carry values only and no pose.
    internal bool valuesOnly;
    /// <summary>
    /// Builds a placement record. parentNetworkId is set only when the furniture has a parent
    /// object, otherwise it stays 0.
    /// </summary>
    internal ItemAssignment(GrabbableObject item, SavedItemPose? pose, FurnitureRelationship? furniture = null)
    {
        itemName = item.itemProperties.itemName;
        itemNetworkId = item.NetworkObjectId;
        if (furniture != null && furniture.ShipObject.parentObject != null)
            parentNetworkId = furniture.ShipObject.parentObject.NetworkObjectId;
        this.pose = pose;
    }

    /// <summary>
    /// Builds a values-only record. Pass -1 for any variant or charge that should not be restored.
    /// </summary>
    internal ItemAssignment(GrabbableObject item, int meshVariant, int materialVariant,
                            float batteryCharge, float chemicalFuel, float sprayPaintTank)
    {
        itemName = item.itemProperties.itemName;
        itemNetworkId = item.NetworkObjectId;
        this.meshVariant = meshVariant;
        this.materialVariant = materialVariant;
        this.batteryCharge = batteryCharge;
        this.chemicalFuel = chemicalFuel;
        this.sprayPaintTank = sprayPaintTank;
        valuesOnly = true;
    }
}

/// <summary>
/// Placement data stored in a save file.
/// </summary>
[System.Serializable]
internal class ItemAssignmentList
{
    /// <summary>
    /// Placement records go here; values-only records go in variants.
    /// </summary>
    public List<ItemAssignment> items = new List<ItemAssignment>();
    public List<ItemAssignment> variants = new List<ItemAssignment>();
    /// <summary>
    /// These counters and colliderCounts are internal and not public fields, so they are not
    /// written into the save file.
    /// </summary>
    internal int placedCount;
    internal int meshVariantCount;
    internal int materialVariantCount;
    internal int batteryCount;
    internal int chemicalCount;
    internal int sprayPaintCount;
    internal int returnedToShipCount;
    internal Dictionary<string, int> colliderCounts = new Dictionary<string, int>();
}
