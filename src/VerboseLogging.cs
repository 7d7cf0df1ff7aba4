/*
 * Debug log handlers that Plugin subscribes to the saving, restore, sync and round-start events
 * when verbose logging is on, and none of them change state. Each one turns the event's item, pose
 * or extra data into readable lines, choosing its wording from the pose's parent kind. Restore
 * handlers label the message Host or Client from the network manager's server flag. Fractions such
 * as battery charge are printed as percentages.
 */
using System.Linq;
using BasedItemSaving.Saving;
using Dawn.Internal;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using static MelM.PocketLib.MelShipBoundsCheck;

namespace BasedItemSaving;

internal static class VerboseLogging {
    /// <summary>
    /// Reads the same extra-data keys the saver writes. A removal marker ends the method early, so
    /// a removed item's pose and values are not logged.
    /// </summary>
    internal static void ItemSaved(GrabbableObject item, JObject extraData) {
        string name = item.itemProperties.itemName;
        // Keys are converted with ToString to match the string property names in the JObject.
        var removed = extraData[ShipItemSaving.RemoveOnLoadKey.ToString()];
        if (removed != null) {
            Log.Debug($"Marked {name} for removal on load because it is {removed.Value<string>()}");
            return;
        }

        var poseData = extraData[ShipItemSaving.PoseKey.ToString()];
        if (poseData != null) {
            // Deserializes the stored JSON back into a SavedItemPose just to read its parent kind
            // and coordinates.
            var pose = poseData.ToObject<SavedItemPose>();
            if (pose.parentKind == ItemParentKind.BeltBag) {
                Log.Debug($"Saving {name} inside a belt bag");
            }
            else if (pose.parentKind == ItemParentKind.Cruiser) {
                Log.Debug($"Saving {name} inside the cruiser at local position {pose.localPosition:F3} with rotation {pose.localRotation.eulerAngles:F1}");
            }
            else if (pose.parentKind == ItemParentKind.Furniture) {
                Log.Debug($"Saving {name} on {pose.furnitureKey} at local position {pose.localPosition:F3} with rotation {pose.localRotation.eulerAngles:F1} and parent path '{pose.furnitureParentPath}'");
            }
            else {
                Log.Debug($"Saving {name} at {pose.worldPosition:F3} with rotation {pose.worldRotation.eulerAngles:F1}");
            }
        }
        else if (item.deactivated) {
            Log.Debug($"Skipped position saving for {name} because it is deactivated");
        }
        else if (item.itemUsedUp) {
            Log.Debug($"Skipped position saving for {name} because it is used up");
        }

        if (extraData.TryGetValue(ShipItemSaving.MeshVariantKey.ToString(), out var meshVariant)) {
            Log.Debug($"Saving mesh variant {meshVariant} for {name}");
        }

        if (extraData.TryGetValue(ShipItemSaving.MaterialVariantKey.ToString(), out var materialVariant)) {
            Log.Debug($"Saving material variant {materialVariant} for {name}");
        }

        if (extraData.TryGetValue(ShipItemSaving.BatteryChargeKey.ToString(), out var batteryCharge)) {
            // Stored as a fraction, so 0.5 prints as 50.0%.
            Log.Debug($"Saving battery charge for {name} at {batteryCharge.Value<float>() * 100f:F1}%");
        }

        if (extraData.TryGetValue(ShipItemSaving.ChemicalFuelKey.ToString(), out var fuel)) {
            Log.Debug($"Saving TZP fuel for {name} at {fuel.Value<float>() * 100f:F1}%");
        }

        if (extraData.TryGetValue(ShipItemSaving.SprayPaintTankKey.ToString(), out var spray)) {
            Log.Debug($"Saving spray paint/weed killer fuel for {name} at {spray.Value<float>() * 100f:F1}%");
        }
    }

    internal static void ItemRemoved(GrabbableObject item, string reason) {
        Log.Debug($"Host removing saved {item.itemProperties.itemName} because it was {reason}");
    }

    internal static void ItemPositionSkipped(GrabbableObject item, string reason) {
        Log.Debug($"Skipped position saving for {item.itemProperties.itemName} because {reason}");
    }

    internal static void ItemReturningToShip(GrabbableObject item, SavedItemPose pose) {
        string side = "Client";
        if (NetworkManager.Singleton.IsServer) {
            side = "Host";
        }

        // The default reason covers ship poses, while cruiser and furniture poses get their own
        // explanation.
        string reason = "its saved position is outside the item saving bounds";
        if (pose.parentKind == ItemParentKind.Cruiser) {
            reason = "its saved cruiser could not be used";
        }
        else if (pose.parentKind == ItemParentKind.Furniture) {
            reason = "its saved furniture or parent could not be found";
        }

        // Logs the pose's world position before PlaceShipPose overwrites it with the fallback
        // spot.
        Log.Debug($"{side} returning {item.itemProperties.itemName} from {pose.worldPosition:F3} to the middle of the ship because {reason}");
    }

    internal static void ItemRestored(GrabbableObject item, SavedItemPose pose, Collider? collider) {
        string side = "Client";
        if (NetworkManager.Singleton.IsServer) {
            side = "Host";
        }

        // Belt bag items are reported without a position or collider.
        if (pose.parentKind == ItemParentKind.BeltBag) {
            Log.Debug($"{side} restored {item.itemProperties.itemName} inside a belt bag");
            return;
        }

        string location = "in the ship";
        if (pose.parentKind == ItemParentKind.Furniture) {
            location = $"on {pose.furnitureKey}";
        }
        else if (pose.parentKind == ItemParentKind.Cruiser) {
            location = "in the cruiser";
        }
        // Empty unless a saving collider was matched, so the suffix appears only then.
        string boundsName = string.Empty;
        if (collider != null) {
            boundsName = $" inside {collider.name}";
        }
        // Uses the item's actual transform after placement, not the saved pose.
        Log.Debug($"{side} restored {item.itemProperties.itemName} {location} at {item.transform.position:F3} with rotation {item.transform.eulerAngles:F1}{boundsName}");
    }

    internal static void ItemValueRestored(GrabbableObject item, string kind, float value) {
        string side = "Client";
        if (NetworkManager.Singleton.IsServer) {
            side = "Host";
        }

        // Variant indexes print as whole numbers, for example 3. Every other kind is a fraction
        // printed as a percentage, for example 0.25 as 25.0%.
        if (kind == "mesh variant" || kind == "material variant") {
            Log.Debug($"{side} restored {kind} {value:F0} for {item.itemProperties.itemName}");
            return;
        }

        Log.Debug($"{side} restored {kind} for {item.itemProperties.itemName} to {value * 100f:F1}%");
    }

    /// <summary>
    /// sent is true on the host side, where a null clientId means the list went to all clients and
    /// a value names one client. Received lists always say they came from the host.
    /// </summary>
    internal static void ItemsSynced(ItemAssignmentList assignments, ulong? clientId, bool sent) {
        string label = "Received";
        string destination = "from the host";
        if (sent) {
            label = "Sent";
            destination = "to all clients";
            if (clientId.HasValue) {
                destination = $"to client {clientId.Value}";
            }
        }

        // Poses are logged only for items, and the next loop covers values for both lists.
        foreach (var item in assignments.items) {
            SavedItemPose pose = item.pose;
            if (pose.parentKind == ItemParentKind.BeltBag) {
                Log.Debug($"{label} {item.itemName} inside a belt bag {destination}");
            }
            else if (pose.parentKind == ItemParentKind.Cruiser) {
                Log.Debug($"{label} {item.itemName} inside the cruiser at local position {pose.localPosition:F3} with rotation {pose.localRotation.eulerAngles:F1} {destination}");
            }
            else if (pose.parentKind == ItemParentKind.Furniture) {
                Log.Debug($"{label} {item.itemName} on {pose.furnitureKey} at local position {pose.localPosition:F3} with rotation {pose.localRotation.eulerAngles:F1} and parent path '{pose.furnitureParentPath}' {destination}");
            }
            else {
                Log.Debug($"{label} {item.itemName} position {pose.worldPosition:F3} with rotation {pose.worldRotation.eulerAngles:F1} {destination}");
            }
        }

        foreach (var item in assignments.items.Concat(assignments.variants)) {
            // Negative values mean the field was not set, so each line appears only for values
            // that were actually carried.
            if (item.meshVariant >= 0) {
                Log.Debug($"{label} mesh variant {item.meshVariant} for {item.itemName} {destination}");
            }

            if (item.materialVariant >= 0) {
                Log.Debug($"{label} material variant {item.materialVariant} for {item.itemName} {destination}");
            }

            if (item.batteryCharge >= 0f) {
                Log.Debug($"{label} battery charge for {item.itemName} at {item.batteryCharge * 100f:F1}% {destination}");
            }

            if (item.chemicalFuel >= 0f) {
                Log.Debug($"{label} TZP fuel for {item.itemName} at {item.chemicalFuel * 100f:F1}% {destination}");
            }

            if (item.sprayPaintTank >= 0f) {
                Log.Debug($"{label} spray paint/weed killer fuel for {item.itemName} at {item.sprayPaintTank * 100f:F1}% {destination}");
            }
        }
    }

    /// <summary>
    /// Lists the saving areas found at round start, using the same conditions as SavingColliderAt
    /// and CruiserAt, so the log shows what placement will test.
    /// </summary>
    internal static void CollidersFound(StartOfRound round) {
        Collider ship = round.shipInnerRoomBounds;
        Log.Debug($"Found ship bounds {ship.name} at {ship.bounds.center:F3} with size {ship.bounds.size:F3}");
        foreach (Collider collider in ItemSaveDataHandler.ValidItemSpawningColliders) {
            if (collider != null) {
                Log.Debug($"Found DawnLib item saving bounds {collider.name} at {collider.bounds.center:F3} with size {collider.bounds.size:F3}");
            }
        }
        VehicleController cruiser = round.attachedVehicle;
        if (cruiser != null && cruiser.IsSpawned && ConfigManager.SaveCruiserItems.Value) {
            // Same exclusion as CruiserAt: vehicle 0 is skipped when the optional cruiser mod is
            // loaded.
            if (cruiser.vehicleID != 0 || !Plugin.HasV55Cruiser) {
                Collider? cruiserCollider = cruiser.physicsRegion.itemDropCollider;
                if (cruiserCollider != null) {
                    Log.Debug($"Found cruiser {cruiser.vehicleID} item saving bounds {cruiserCollider.name} at {cruiserCollider.bounds.center:F3} with size {cruiserCollider.bounds.size:F3}");
                }
            }
        }
    }

    /// <summary>
    /// NoInlining keeps the reference to the pocket rooms library's roomBounds inside this method.
    /// That type is therefore resolved only when the method is compiled, which happens only after
    /// Plugin confirms the library is loaded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void PocketRoomsCollidersFound(StartOfRound round) {
        foreach (Collider collider in roomBounds) {
            if (collider != null) {
                Log.Debug($"Found PocketRoomsLib item saving bounds {collider.name} at {collider.bounds.center:F3} with size {collider.bounds.size:F3}");
            }
        }
    }
}
