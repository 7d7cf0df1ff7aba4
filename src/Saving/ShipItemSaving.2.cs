using System.Collections;
using System.Linq;
using System;
using System.Collections.Generic;
using BasedItemSaving.API;
using BasedItemSaving.Compat;
using Dawn;
using Dawn.Internal;
using HatLib;
using HatLib.Tools;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

#pragma warning disable 618

namespace BasedItemSaving.Saving;

/// <summary>
/// Host-side store for item positions and values. It fills from Dawn save events, restores after
/// the ship items load, and answers client requests with the current state.
/// </summary>
internal static class ShipItemSaving {
    private static readonly WaitForSecondsRealtime waitForSecondsRealtime1625 = new(16.25f);
    private static readonly WaitForSeconds waitForSeconds05 = new(0.5f);

    private static readonly NamespacedKey PoseKey = NamespacedKey.From("baseditemsaving", "exact_pose");
    private static readonly NamespacedKey ItemIdKey = NamespacedKey.From("baseditemsaving", "item_id");
    private static readonly NamespacedKey MeshVariantKey = NamespacedKey.From("baseditemsaving", "mesh_variant");
    private static readonly NamespacedKey MaterialVariantKey = NamespacedKey.From("baseditemsaving", "material_variant");
    private static readonly NamespacedKey BatteryChargeKey = NamespacedKey.From("baseditemsaving", "battery_charge");
    private static readonly NamespacedKey ChemicalFuelKey = NamespacedKey.From("baseditemsaving", "chemical_fuel");
    private static readonly NamespacedKey SprayPaintTankKey = NamespacedKey.From("baseditemsaving", "spray_paint_tank");
    private static readonly NamespacedKey AssignmentKey = NamespacedKey.From("baseditemsaving", "item_assignments");
    private static readonly NamespacedKey RequestKey = NamespacedKey.From("baseditemsaving", "item_assignments_request");
    /// <summary>
    /// These host-only tables are filled by ReadItem and emptied when RestoreHost ends or the round
    /// is cleared. Destroyed items stay as keys until then, so the loops skip null keys.
    /// </summary>
    private static readonly Dictionary<GrabbableObject, SavedItemPose> pending = [];
    /// <summary>
    /// A value of -1 means "nothing saved". Variant indices are only valid when 0 or more, and
    /// amounts only when between 0 and 1.
    /// </summary>
    private static readonly Dictionary<GrabbableObject, (int meshVariant, int materialVariant, float batteryCharge, float chemicalFuel, float sprayPaintTank)> pendingItemValues = [];
    /// <summary>
    /// Maps the network id written at save time to the item loaded from it, so that belt bag poses
    /// can find their bag by its old id.
    /// </summary>
    private static readonly Dictionary<string, GrabbableObject> loadedItems = [];
    /// <summary>
    /// Keyed by network id. An item has at most one assignment, and a later write replaces the
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<ulong, ItemAssignment> hostItems = [];
    /// <summary>
    /// Keeps each save event's JObject so GameSaved can count what was written. It is cleared after
    /// every save.
    /// </summary>
    private static readonly Dictionary<GrabbableObject, JObject> collectedItems = [];
    private static Coroutine? _restoreCoroutine;
    private static bool _unlockablesSynced;

    internal static void Init() {
        DawnItemSaveEvents.OnCollectExtraSaveData += (item, extraData) => {
            SaveItem(item, extraData);
            collectedItems[item] = extraData;
        };
        DawnItemSaveEvents.OnLoadExtraSaveData += ReadItem;
        RoundEvents.OnRoundStart += RoundStarted;
        RoundEvents.OnShipItemsLoaded += ItemsLoaded;
        RoundEvents.OnShipUnlockablesSynced += UnlockablesSynced;
        RoundEvents.OnGameSaved += GameSaved;
        RoundEvents.OnLocalDisconnect += RoundCleared;
        RoundEvents.OnDestroy += RoundCleared;
        HatNet.AddClientHandler(AssignmentKey, AssignmentsReceived);
        HatNet.AddServerHandler(RequestKey, AssignmentsRequested);
    }

    private static void SaveItem(GrabbableObject item, JObject extraData) {
        // The id is written as a string. It is only used at load to match belt bag parents through
        // loadedItems.
        extraData[ItemIdKey.ToString()] = item.NetworkObjectId.ToString();
        var meshVariants = item.itemProperties.meshVariants;
        var materialVariants = item.itemProperties.materialVariants;
        var meshVariant = -1;
        if (meshVariants != null && item.TryGetComponent<MeshFilter>(out var meshFilter)) {
            // IndexOf compares references, so a mesh that is not one of the listed variants gives
            // -1 and nothing is saved.
            meshVariant = Array.IndexOf(meshVariants, meshFilter.sharedMesh);
            if (meshVariant >= 0) {
                extraData[MeshVariantKey.ToString()] = meshVariant;
            }
        }

        var materialVariant = -1;
        if (materialVariants != null && item.TryGetComponent<MeshRenderer>(out var meshRenderer)) {
            materialVariant = Array.IndexOf(materialVariants, meshRenderer.sharedMaterial);
            if (materialVariant >= 0) {
                extraData[MaterialVariantKey.ToString()] = materialVariant;
            }
        }

        var batteryCharge = -1f;
        if (item.itemProperties.requiresBattery && item.insertedBattery != null) {
            // The value is clamped so ReadAmount, which rejects anything outside 0 to 1, accepts
            // it when it is read back.
            batteryCharge = Mathf.Clamp01(item.insertedBattery.charge);
            extraData[BatteryChargeKey.ToString()] = batteryCharge;
        }

        var chemicalFuel = -1f;
        if (item is TetraChemicalItem tetraChemicalItem) {
            chemicalFuel = Mathf.Clamp01(tetraChemicalItem.fuel);
            extraData[ChemicalFuelKey.ToString()] = chemicalFuel;
        }

        var sprayPaintTank = -1f;
        if (item is SprayPaintItem sprayPaintItem) {
            sprayPaintTank = Mathf.Clamp01(sprayPaintItem.sprayCanTank);
            extraData[SprayPaintTankKey.ToString()] = sprayPaintTank;
        }

        // This searches every belt bag in the scene for each saved item, so the cost grows with
        // bags times items.
        var heldInBelt = Object.FindObjectsByType<BeltBagItem>(FindObjectsSortMode.None).FirstOrDefault(candidate => candidate.objectsInBag.Contains(item));
        SavedItemPose? pose;
        if (heldInBelt != null) {
            var beltPose = new SavedItemPose {
                parentKind = ItemParentKind.BeltBag,
                parentItemId = heldInBelt.NetworkObjectId.ToString()
            };
            // Belt bag poses store only the parent kind and the bag id. The bag's contents decide
            // where the item ends up, so no transform is saved.
            extraData[PoseKey.ToString()] = JObject.Parse(JsonUtility.ToJson(beltPose));
            // Any furniture or ship entry left over from an earlier save is dropped before the
            // belt bag entry is recorded.
            Forget(item);
            // Assignments need spawned network ids on both sides, because clients resolve them
            // with NetworkRefs.
            if (NetworkManager.Singleton.IsServer && item.NetworkObject.IsSpawned && heldInBelt.NetworkObject.IsSpawned) {
                hostItems[item.NetworkObjectId] = new ItemAssignment(item, beltPose) {
                    parentNetworkId = heldInBelt.NetworkObjectId,
                    meshVariant = meshVariant,
                    materialVariant = materialVariant,
                    batteryCharge = batteryCharge,
                    chemicalFuel = chemicalFuel,
                    sprayPaintTank = sprayPaintTank
                };
            }
            return;
        }

        pose = PoseFor(item, out var furniture, out var cruiser);
        if (pose == null) {
            // A key left from an earlier save in a reused JObject would otherwise restore a
            // position that no longer applies.
            extraData.Remove(PoseKey.ToString());
            Forget(item);
            // With no pose, the item is recorded as values only, and only if at least one value
            // was captured.
            if (NetworkManager.Singleton.IsServer && item.NetworkObject.IsSpawned &&
                (meshVariant >= 0 || materialVariant >= 0 || batteryCharge >= 0f || chemicalFuel >= 0f || sprayPaintTank >= 0f)) {
                hostItems[item.NetworkObjectId] = new ItemAssignment(item, meshVariant, materialVariant, batteryCharge, chemicalFuel, sprayPaintTank);
            }
            return;
        }
        extraData[PoseKey.ToString()] = JObject.Parse(JsonUtility.ToJson(pose));
        // Clients and unspawned items still write the save data, but they do not record
        // assignments.
        if (!NetworkManager.Singleton.IsServer || !item.NetworkObject.IsSpawned) return;
        var assignment = new ItemAssignment(item, pose, furniture) {
            meshVariant = meshVariant,
            materialVariant = materialVariant,
            batteryCharge = batteryCharge,
            chemicalFuel = chemicalFuel,
            sprayPaintTank = sprayPaintTank
        };
        // A cruiser parent is only set when PoseFor returned the cruiser it found.
        if (cruiser != null) assignment.parentNetworkId = cruiser.NetworkObjectId;
        hostItems[item.NetworkObjectId] = assignment;
        PlaceableObjectsSurfaceRegistry.BasedItems.Add(item);
    }

    /// <summary>
    /// This runs for each loaded item. All of them are validated, but only the host queues the
    /// values and pose for RestoreHost.
    /// </summary>
    private static void ReadItem(GrabbableObject item, JObject extraData) {
        var meshVariants = item.itemProperties.meshVariants;
        var materialVariants = item.itemProperties.materialVariants;
        var meshVariant = -1;
        if (meshVariants != null) {
            meshVariant = ReadVariantIndex(item, extraData, MeshVariantKey, meshVariants.Length, "mesh");
        }
        var materialVariant = -1;
        if (materialVariants != null) {
            materialVariant = ReadVariantIndex(item, extraData, MaterialVariantKey, materialVariants.Length, "material");
        }
        // Battery charge is read for every item type. RestoreItemValues replaces the battery
        // whenever the value is valid.
        var batteryCharge = ReadAmount(item, extraData, BatteryChargeKey, "battery charge");
        var chemicalFuel = item is TetraChemicalItem ? ReadAmount(item, extraData, ChemicalFuelKey, "TZP fuel") : -1f;
        var sprayPaintTank = item is SprayPaintItem ? ReadAmount(item, extraData, SprayPaintTankKey, "spray paint") : -1f;

        if (!NetworkManager.Singleton.IsServer) return;

        pendingItemValues[item] = (meshVariant, materialVariant, batteryCharge, chemicalFuel, sprayPaintTank);
        var itemId = extraData[ItemIdKey.ToString()]?.ToObject<string>();
        if (!string.IsNullOrWhiteSpace(itemId)) loadedItems[itemId] = item;

        var poseToken = extraData[PoseKey.ToString()];
        if (poseToken == null) return;
        try {
            var pose = JsonUtility.FromJson<SavedItemPose>(poseToken.ToString());
            // Rejects parent kinds outside the enum range Ship..BeltBag, which can come from a
            // hand-edited or foreign save.
            if (pose == null || (int)pose.parentKind < (int)ItemParentKind.Ship ||
                (int)pose.parentKind > (int)ItemParentKind.BeltBag) return;
            pending[item] = pose;
            // Belt bag items are left out of BasedItems, the same as when saving.
            if (pose.parentKind != ItemParentKind.BeltBag)
                PlaceableObjectsSurfaceRegistry.BasedItems.Add(item);
        }
        catch (ArgumentException) {
            Log.Warn($"Skipped unreadable saved position for {item.itemProperties.itemName}");
        }
    }

    private static int ReadVariantIndex(GrabbableObject item, JObject extraData, NamespacedKey key, int variantCount, string kind) {
        var token = extraData[key.ToString()];
        if (token == null) return -1;
        // Float or string tokens are rejected instead of being truncated into an index.
        if (token.Type != JTokenType.Integer) {
            Log.Warn($"Skipped invalid saved {kind} variant data for {item.itemProperties.itemName}");
            return -1;
        }
        var index = token.ToObject<int>();
        // For example, with 3 variants only 0, 1 and 2 are accepted. A saved index of 3 is logged
        // and ignored.
        if (index >= 0 && index < variantCount) return index;
        Log.Warn($"Skipped invalid saved {kind} variant index {index} for {item.itemProperties.itemName}");
        return -1;
    }

    private static float ReadAmount(GrabbableObject item, JObject extraData, NamespacedKey key, string kind) {
        var token = extraData[key.ToString()];
        if (token == null) return -1f;
        // Integer tokens are allowed because a charge of exactly 0 or 1 can be written as a whole
        // number.
        if (token.Type is not JTokenType.Integer and not JTokenType.Float) {
            Log.Warn($"Skipped invalid saved {kind} data for {item.itemProperties.itemName}");
            return -1f;
        }
        var value = token.ToObject<float>();
        if (value >= 0f && value <= 1f) return value;
        Log.Warn($"Skipped invalid saved {kind} value {value} for {item.itemProperties.itemName}");
        return -1f;
    }

    private static void ItemsLoaded(StartOfRound round) {
        if (round.IsServer) _restoreCoroutine = round.StartCoroutine(RestoreHost(round));
    }

    private static void RoundStarted(StartOfRound round) {
        _unlockablesSynced = false;
        // Clients ask once here. UnlockablesSynced asks again, because placement needs furniture
        // to exist and only runs after that sync.
        if (!round.IsServer) RequestAssignments();
    }

    private static void GameSaved() {
        // GameSaved is the one place collectedItems is cleared, so on a client the table keeps
        // whatever save events add to it.
        if (!NetworkManager.Singleton.IsHost) return;
        // Only items that went through the collect event this save are counted, so stale entries
        // for removed items are ignored.
        var savedItems = Dawn.Internal.ItemSaveDataHandler.AllShipItems
            .Where(item => item != null && item.itemProperties.GetDawnInfo() != null && collectedItems.ContainsKey(item))
            .Select(item => collectedItems[item])
            .ToArray();
        var savedPoses = savedItems.Count(extraData => extraData[PoseKey.ToString()] != null);
        var savedMeshVariants = savedItems.Count(extraData => extraData[MeshVariantKey.ToString()] != null);
        var savedMaterialVariants = savedItems.Count(extraData => extraData[MaterialVariantKey.ToString()] != null);
        var savedBatteryCharges = savedItems.Count(extraData => extraData[BatteryChargeKey.ToString()] != null);
        var savedChemicalFuel = savedItems.Count(extraData => extraData[ChemicalFuelKey.ToString()] != null);
        var savedSprayPaintFuel = savedItems.Count(extraData => extraData[SprayPaintTankKey.ToString()] != null);
        if (savedPoses > 0 || savedMeshVariants > 0 || savedMaterialVariants > 0 || savedBatteryCharges > 0 || savedChemicalFuel > 0 || savedSprayPaintFuel > 0) {
            Log.Info($"Saved {savedPoses} item positions, {savedMeshVariants} mesh variants, {savedMaterialVariants} material variants, {savedBatteryCharges} battery charges, {savedChemicalFuel} TZP fuel, and {savedSprayPaintFuel} spray paint fuel");
        }
        collectedItems.Clear();
    }

    private static IEnumerator RestoreHost(StartOfRound round) {
        // Delays the first restore pass by half a second after the items load.
        yield return waitForSeconds05;
        while (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.Reloading) yield return null;
        var restored = new ItemAssignmentList();
        if (Plugin.HasSelfSortingStorage) {
            // Items whose position SelfSortingStorage owns lose their pose here. Their look and
            // charge values are still restored and sent as values only.
            foreach (var (saved, (spriteMeshVariant, spriteMaterialVariant, spriteBatteryCharge, spriteChemicalFuel, spriteSprayPaintTank)) in pendingItemValues.ToArray()) {
                if (saved == null || !SelfSortingStorageCompat.OwnsPosition(saved)) continue;
                if (pending.Remove(saved)) {
                    Log.Debug($"Skipped saved position for {saved.itemProperties.itemName} because SelfSortingStorage owns it");
                }
                var sharedMeshVariant = spriteMeshVariant;
                var sharedMaterialVariant = spriteMaterialVariant;
                var sharedBatteryCharge = spriteBatteryCharge;
                var sharedChemicalFuel = spriteChemicalFuel;
                var sharedSprayPaintTank = spriteSprayPaintTank;
                Forget(saved);
                pendingItemValues.Remove(saved);
                if (sharedMeshVariant < 0 && sharedMaterialVariant < 0 && sharedBatteryCharge < 0f && sharedChemicalFuel < 0f && sharedSprayPaintTank < 0f) continue;
                var assignment = new ItemAssignment(saved, sharedMeshVariant, sharedMaterialVariant, sharedBatteryCharge, sharedChemicalFuel, sharedSprayPaintTank);
                RestoreItemValues(saved, assignment, restored);
                hostItems[saved.NetworkObjectId] = assignment;
                restored.variants.Add(assignment);
            }
        }
        var missingFurnitureCount = 0;
        // Animators are captured once, up front. An item with any animator must keep its transform
        // unchanged until its animations settle before its pose is applied.
        var animators = pending.Keys.Where(item => item != null).ToDictionary(item => item, item => item.GetComponentsInChildren<Animator>());
        // Takes a snapshot of the transform. Any later change, including a parent change, means
        // something else moved the item, so it is left alone.
        var itemPositions = animators.Where(entry => entry.Value.Length > 0).ToDictionary(entry => entry.Key, entry => {
            var transform = entry.Key.transform;
            return (transform.parent, transform.position, transform.rotation, transform.localPosition, transform.localRotation);
        });
        var animationFinishedAt = new Dictionary<GrabbableObject, float>();
        var processed = new HashSet<GrabbableObject>();
        var summaryAt = Time.realtimeSinceStartup + 10f;
        var progressLogged = false;
        // Each pass handles every item that is ready. The coroutine yields one frame while any
        // animated item is still waiting. There is no timeout, so an item that never settles keeps
        // the loop running.
        var waiting = true;
        while (waiting) {
            waiting = false;
            foreach (var (item, pose) in pending) {
                if (item == null || processed.Contains(item)) continue;
                var animatedItem = animators[item];
                if (animatedItem.Length > 0) {
                    // Any sign of having been held, even for a moment, counts as a pick-up. A
                    // player's move takes priority over the saved pose.
                    if (item.hasBeenHeld || item.heldByPlayerOnServer || item.isHeld || item.playerHeldBy != null || item.isHeldByEnemy) {
                        processed.Add(item);
                        Forget(item);
                        Log.Debug($"Skipped saved position for animated item {item.itemProperties.itemName} because it was picked up before restoration");
                        continue;
                    }
                    var expected = itemPositions[item];
                    var current = item.transform;
                    if (current.parent != expected.parent || current.position != expected.position || current.rotation != expected.rotation ||
                        current.localPosition != expected.localPosition || current.localRotation != expected.localRotation) {
                        processed.Add(item);
                        Forget(item);
                        var expectedParentName = expected.parent == null ? "none" : $"{expected.parent.name} ({expected.parent.GetInstanceID()})";
                        var currentParentName = current.parent == null ? "none" : $"{current.parent.name} ({current.parent.GetInstanceID()})";
                        Log.Debug($"Skipped saved position for animated item {item.itemProperties.itemName} because it moved before restoration");
                        if (current.parent != expected.parent) Log.Debug($"Animated item {item.itemProperties.itemName} parent changed from {expectedParentName} to {currentParentName}");
                        if (current.position != expected.position) Log.Debug($"Animated item {item.itemProperties.itemName} world position changed from {expected.position.ToString("F6")} to {current.position.ToString("F6")}");
                        if (current.rotation != expected.rotation) Log.Debug($"Animated item {item.itemProperties.itemName} world rotation changed from {expected.rotation.ToString("F6")} to {current.rotation.ToString("F6")}");
                        if (current.localPosition != expected.localPosition) Log.Debug($"Animated item {item.itemProperties.itemName} local position changed from {expected.localPosition.ToString("F6")} to {current.localPosition.ToString("F6")}");
                        if (current.localRotation != expected.localRotation) Log.Debug($"Animated item {item.itemProperties.itemName} local rotation changed from {expected.localRotation.ToString("F6")} to {current.localRotation.ToString("F6")}");
                        continue;
                    }
                    if (!animationFinishedAt.TryGetValue(item, out var finishedAt)) {
                        // An animator counts as settled when it is missing, disabled, paused at
                        // speed 0, or when layer 0 has played its state through once
                        // (normalizedTime 1 or more).
                        if (!animatedItem.All(animator => animator == null || !animator.isActiveAndEnabled || Mathf.Approximately(animator.speed, 0f) || animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f)) {
                            waiting = true;
                            continue;
                        }
                        // A further 0.1 second in real time lets the final animation frame apply
                        // before the snapshot is checked again.
                        finishedAt = Time.realtimeSinceStartup + 0.1f;
                        animationFinishedAt[item] = finishedAt;
                    }
                    if (Time.realtimeSinceStartup < finishedAt) {
                        waiting = true;
                        continue;
                    }
                }
                processed.Add(item);
                ItemAssignment? assignment = null;
                if (pose.parentKind == ItemParentKind.BeltBag) {
                    if (loadedItems.TryGetValue(pose.parentItemId, out var beltBag) &&
                        beltBag is BeltBagItem beltBagItem && item != beltBagItem) {
                        assignment = new ItemAssignment(item, pose) { parentNetworkId = beltBagItem.NetworkObjectId };
                        if (!beltBagItem.objectsInBag.Contains(item)) {
                            // This marks the item as held on the server before
                            // PutObjectInBagLocalClient runs.
                            item.heldByPlayerOnServer = true;
                            beltBagItem.PutObjectInBagLocalClient(item);
                        }
                    }
                }
                else if (!PlaceableObjectsSurfaceRegistry.IgnoredItems.Contains(item)) {
                    if (pose.parentKind == ItemParentKind.Ship) {
                        if (Utility.PlaceShipPose(item, pose, restored)) assignment = new ItemAssignment(item, pose);
                    }
                    else if (pose.parentKind == ItemParentKind.Cruiser) {
                        var cruiser = round.attachedVehicle;
                        // A cruiser with vehicleID 0 is not used when Plugin.HasV55Cruiser is set.
                        // Such items, and those with cruiser saving turned off, fall back to the
                        // ship pose.
                        if (cruiser != null && cruiser.IsSpawned && ConfigManager.saveCruiserItems.Value && (cruiser.vehicleID != 0 || !Plugin.HasV55Cruiser)) {
                            if (Utility.PlaceFurniturePose(item, cruiser.transform, pose, restored)) {
                                assignment = new ItemAssignment(item, pose);
                                // This check is always true in this branch, because the enclosing
                                // branch already requires a Cruiser pose.
                                if (pose.parentKind == ItemParentKind.Cruiser) {
                                    assignment.parentNetworkId = cruiser.NetworkObjectId;
                                    Log.Debug($"Restored {item.itemProperties.itemName} inside cruiser {cruiser.vehicleID}");
                                }
                                else {
                                    Log.Debug($"Returned {item.itemProperties.itemName} to ship because its cruiser position was invalid");
                                }
                            }
                        }
                        else if (Utility.PlaceShipPose(item, pose, restored)) {
                            assignment = new ItemAssignment(item, pose);
                            if (!ConfigManager.saveCruiserItems.Value) {
                                Log.Debug($"Returned {item.itemProperties.itemName} to ship because cruiser item saving is disabled");
                            }
                            else if (cruiser != null && cruiser.vehicleID == 0 && Plugin.HasV55Cruiser) {
                                Log.Debug($"Returned {item.itemProperties.itemName} to ship because v55 cruiser is installed");
                            }
                            else {
                                Log.Warn($"Returned {item.itemProperties.itemName} to ship because cruiser could not be found");
                            }
                        }
                    }
                    else if (FurnitureRelationship.RestoreParent(round, item, pose, out var furniture, out var parent, out var fallbackToShip)) {
                        if (Utility.PlaceFurniturePose(item, parent, pose, restored)) {
                            assignment = new ItemAssignment(item, pose);
                            // Only true furniture poses record a network parent, which clients
                            // need to resolve the transform again.
                            if (pose.parentKind == ItemParentKind.Furniture) assignment.parentNetworkId = furniture.parentObject.NetworkObjectId;
                        }
                    }
                    else if (fallbackToShip && Utility.PlaceShipPose(item, pose, restored)) {
                        assignment = new ItemAssignment(item, pose);
                        missingFurnitureCount++;
                    }
                }
                // A pose that failed leaves the item where the game put it, and any earlier
                // assignment is dropped.
                if (assignment == null) {
                    Forget(item);
                    continue;
                }
                // The item's values are moved into this assignment, so the values-only pass after
                // the loop does not send them a second time.
                if (pendingItemValues.TryGetValue(item, out var variant)) {
                    assignment.meshVariant = variant.meshVariant;
                    assignment.materialVariant = variant.materialVariant;
                    assignment.batteryCharge = variant.batteryCharge;
                    assignment.chemicalFuel = variant.chemicalFuel;
                    assignment.sprayPaintTank = variant.sprayPaintTank;
                    pendingItemValues.Remove(item);
                }
                RestoreItemValues(item, assignment, restored);
                hostItems[item.NetworkObjectId] = assignment;
                if (pose.parentKind != ItemParentKind.BeltBag) {
                    PlaceableObjectsSurfaceRegistry.BasedItems.Add(item);
                }
                restored.items.Add(assignment);
                if (animatedItem.Length > 0) {
                    Log.Debug($"Restored animated item {item.itemProperties.itemName} position");
                }
            }
            if (waiting) {
                // Logs the interim progress once, 10 seconds in real time after the loop starts,
                // when animations are holding up the restore.
                if (!progressLogged && Time.realtimeSinceStartup >= summaryAt) {
                    var remaining = pending.Keys.Count(item => item != null && !processed.Contains(item));
                    Log.Info($"Restored {restored.items.Count} item positions, {restored.MeshVariantCount} mesh variants, {restored.MaterialVariantCount} material variants, {restored.BatteryCount} battery charges, {restored.ChemicalCount} TZP fuel and {restored.SprayPaintCount} spray paint/weed killer fuel. Awaiting animations on {remaining} items");
                    if (restored.ColliderCounts.Count > 0) {
                        Log.Debug($"Restored {string.Join(", ", restored.ColliderCounts.Select(entry => $"{entry.Value} item positions inside {entry.Key}"))}");
                    }
                    if (restored.ReturnedToShipCount > 0) Log.Debug($"Returned {restored.ReturnedToShipCount} items to the middle of the ship");
                    foreach (var item in pending.Keys) {
                        if (item == null || processed.Contains(item)) continue;
                        if (animationFinishedAt.TryGetValue(item, out var finishedAt) && Time.realtimeSinceStartup < finishedAt) {
                            Log.Debug($"Awaiting animated item {item.itemProperties.itemName} to finish its 0.1 second settling delay");
                            continue;
                        }
                        var waitedForAnimation = false;
                        foreach (var animator in animators[item]) {
                            if (animator == null || !animator.isActiveAndEnabled) continue;
                            var state = animator.GetCurrentAnimatorStateInfo(0);
                            if (Mathf.Approximately(animator.speed, 0f) || state.normalizedTime >= 1f) continue;
                            Log.Debug($"Awaiting animated item {item.itemProperties.itemName} child {animator.name} at normalised time {state.normalizedTime:G9} with speed {animator.speed:G9}");
                            waitedForAnimation = true;
                        }
                        if (!waitedForAnimation) Log.Debug($"Awaiting animated item {item.itemProperties.itemName} for the next restoration check");
                    }
                    progressLogged = true;
                }
                yield return null;
            }
        }
        // What is left here are items whose pose was skipped, failed or never existed. They are
        // sent as values only.
        foreach (var (item, value) in pendingItemValues) {
            if (item == null || (value.meshVariant < 0 && value.materialVariant < 0 && value.batteryCharge < 0f && value.chemicalFuel < 0f && value.sprayPaintTank < 0f)) continue;
            var assignment = new ItemAssignment(item, value.meshVariant, value.materialVariant, value.batteryCharge, value.chemicalFuel, value.sprayPaintTank);
            RestoreItemValues(item, assignment, restored);
            hostItems[item.NetworkObjectId] = assignment;
            restored.variants.Add(assignment);
        }
        if (missingFurnitureCount > 0) {
            Log.Warn($"Moved {missingFurnitureCount} items to the ship because their saved furniture or parent could not be found");
        }
        if (restored.items.Count > 0 || restored.variants.Count > 0) {
            Log.Info($"Restored {restored.items.Count} item positions, {restored.MeshVariantCount} mesh variants, {restored.MaterialVariantCount} material variants, {restored.BatteryCount} battery charges, {restored.ChemicalCount} TZP fuel and {restored.SprayPaintCount} spray paint fuel");
            if (restored.ColliderCounts.Count > 0) {
                Log.Debug($"Restored {string.Join(", ", restored.ColliderCounts.Select(entry => $"{entry.Value} item positions inside {entry.Key}"))}");
            }
            if (restored.ReturnedToShipCount > 0) Log.Debug($"Returned {restored.ReturnedToShipCount} items to the middle of the ship");
            // The host broadcasts only when it restored something. Clients that join later get the
            // data through their own request.
            if (NetworkManager.Singleton.IsListening && !HatNet.SendToClients(AssignmentKey, JsonUtility.ToJson(restored))) {
                Log.Error("Restored item data could not be sent to clients");
            }
        }
        // Clearing the tables last means ReadItem output from the next load is not mixed with this
        // pass.
        pending.Clear();
        pendingItemValues.Clear();
        loadedItems.Clear();
        _restoreCoroutine = null;
    }

    private static SavedItemPose? PoseFor(GrabbableObject item, out FurnitureRelationship? furniture, out VehicleController? cruiser) {
        furniture = null;
        cruiser = null;
        if (PlaceableObjectsSurfaceRegistry.IgnoredItems.Contains(item)) return null;
        if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item)) return null;
        // A held item is saved where it would land if dropped, not at the hand's transform, so a
        // restore does not leave it floating.
        var floorTransform = item.heldByPlayerOnServer || item.playerHeldBy != null || (item is { isHeld: true, isHeldByEnemy: false });
        item.transform.GetPositionAndRotation(out var worldPosition, out var worldRotation);
        if (floorTransform) {
            cruiser = Utility.CruiserAt(worldPosition);
            // When the item would drop into the cruiser's physics region, its local drop point is
            // turned into a world position through that region.
            if (cruiser != null && item.GetPhysicsRegionOfDroppedObject(item.playerHeldBy, out var localPosition) == cruiser.NetworkObject) {
                worldPosition = cruiser.physicsRegion.physicsTransform.TransformPoint(localPosition);
            } else {
                worldPosition = item.GetItemFloorPosition();
            }

            var restingRotation = item.itemProperties.restingRotation;
            var rotationY = item.transform.eulerAngles.y;
            if (item.playerHeldBy != null)
                rotationY = (int)item.playerHeldBy.transform.localEulerAngles.y + item.itemProperties.floorYOffset + 90f;
            worldRotation = Quaternion.Euler(restingRotation.x, rotationY, restingRotation.z);
            Log.Debug($"Calculated floor position for held item {item.itemProperties.itemName}");
        }

        var pose = new SavedItemPose {
            parentKind = ItemParentKind.Ship,
            worldPosition = worldPosition,
            worldRotation = worldRotation
        };
        // The cruiser check is repeated on the final position, because a floor position can land
        // inside or outside the vehicle.
        cruiser = Utility.CruiserAt(worldPosition);
        if (cruiser != null) {
            pose.parentKind = ItemParentKind.Cruiser;
            pose.localPosition = cruiser.transform.InverseTransformPoint(worldPosition);
            pose.localRotation = Quaternion.Inverse(cruiser.transform.rotation) * worldRotation;
            return pose;
        }
        // Clipboards and sticky notes always keep a plain ship pose and never attach to furniture.
        if (item is ClipboardItem || (item is PhysicsProp && item.itemProperties.itemName == "Sticky note")) {
            return pose;
        }

        var relationship = FurnitureRelationship.FromItem(item, out var based);
        // An item that is not on a furniture surface keeps a ship pose.
        if (!based) {
            return pose;
        }

        // On furniture, a missing relationship, an excluded unlockable, or a surface that turns
        // off automatic saving means no pose is saved at all.
        if (relationship == null ||
            ConfigManager.excludedUnlockables.Contains(relationship.FurnitureKey) ||
            (PlaceableObjectsSurfaceRegistry.TryGet(relationship.Surface, out var surface) && !surface.AllowAutomaticSaving)) {
            return null;
        }

        furniture = relationship;
        pose.parentKind = ItemParentKind.Furniture;
        pose.furnitureKey = relationship.FurnitureKey.ToString();
        pose.furnitureParentPath = relationship.ParentPath;
        pose.localPosition = relationship.ItemParent.InverseTransformPoint(item.transform.position);
        pose.localRotation = Quaternion.Inverse(relationship.ItemParent.rotation) * item.transform.rotation;
        return pose;
    }

    /// <summary>
    /// Only the host tracks assignments. On clients this does nothing.
    /// </summary>
    private static void Forget(GrabbableObject item) {
        if (!NetworkManager.Singleton.IsServer) return;
        hostItems.Remove(item.NetworkObjectId);
        PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
    }

    private static void UnlockablesSynced(StartOfRound round) {
        // The host does not request from itself. The flag only gates client placement.
        if (round.IsServer) return;
        _unlockablesSynced = true;
        RequestAssignments();
    }

    /// <summary>
    /// The request carries no data. The server replies with the full current state for this client.
    /// </summary>
    private static void RequestAssignments() {
        if (!NetworkManager.Singleton.IsListening) return;
        if (!HatNet.SendToServer(RequestKey, string.Empty)) {
            Log.Error("Current item data could not be requested from the server");
        }
    }

    private static void AssignmentsRequested(ulong clientId, string data) {
        var round = StartOfRound.Instance;
        round.StartCoroutine(SendAssignments(round, clientId));
    }

    private static IEnumerator SendAssignments(StartOfRound round, ulong clientId) {
        while (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.Reloading) yield return null;
        var networkManager = NetworkManager.Singleton;
        // The client may have left, or the round ended, during the wait.
        if (round == null || !round.IsSpawned || !networkManager.IsListening || !networkManager.ConnectedClients.ContainsKey(clientId)) yield break;
        // The data is rebuilt from the live scene instead of the last save, so positions reflect
        // what the host sees right now. Passing [] writes to a throwaway JObject.
        hostItems.Clear();
        foreach (var item in Object.FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)) {
            if (item.itemProperties.GetDawnInfo() != null) SaveItem(item, []);
        }
        // ValuesOnly assignments carry no pose. Clients only restore their values and never move
        // them.
        var assignments = new ItemAssignmentList { items = hostItems.Values.Where(assignment => !assignment.ValuesOnly).ToList(), variants = hostItems.Values.Where(assignment => assignment.ValuesOnly).ToList() };
        var meshVariants = hostItems.Values.Count(assignment => assignment.meshVariant >= 0);
        var materialVariants = hostItems.Values.Count(assignment => assignment.materialVariant >= 0);
        var batteryCharges = hostItems.Values.Count(assignment => assignment.batteryCharge >= 0f);
        var chemicalFuel = hostItems.Values.Count(assignment => assignment.chemicalFuel >= 0f);
        var sprayPaintFuel = hostItems.Values.Count(assignment => assignment.sprayPaintTank >= 0f);
        if (HatNet.SendToClient(AssignmentKey, clientId, JsonUtility.ToJson(assignments))) {
            Log.Debug($"Sent {assignments.items.Count} item positions, {meshVariants} mesh variants, {materialVariants} material variants, {batteryCharges} battery charges, {chemicalFuel} TZP fuel, and {sprayPaintFuel} spray paint fuel to client {clientId}");
        } else {
            Log.Error($"Current item data could not be sent to client {clientId}");
        }
    }

    private static void AssignmentsReceived(ulong clientId, string data) {
        // Only messages from the server id are accepted, and the host ignores its own broadcast.
        if (NetworkManager.Singleton.IsServer || clientId != NetworkManager.ServerClientId) return;
        try {
            var assignments = JsonUtility.FromJson<ItemAssignmentList>(data);
            var round = StartOfRound.Instance;
            if (assignments?.items == null) return;
            foreach (var assignment in assignments.items.Where(assignment => assignment.pose.parentKind != ItemParentKind.BeltBag)) {
                // Items are added to BasedItems even before unlockables sync, so surface logic
                // sees them right away.
                NetworkRefs.WhenReady<GrabbableObject>(round, assignment.itemNetworkId, item => PlaceableObjectsSurfaceRegistry.BasedItems.Add(item), 8f, NetworkRefPhase.Spawn);
            }
            // Before unlockables sync, the data is used only for BasedItems. Placement waits for
            // the request sent from UnlockablesSynced.
            if (_unlockablesSynced) PlaceClientItems(round, assignments);
        }
        catch (ArgumentException) {
            Log.Error("Item data received from the server could not be read");
        }
    }

    private static void PlaceClientItems(StartOfRound round, ItemAssignmentList assignments) {
        if (assignments.items.Count == 0 && assignments.variants.Count == 0) return;
        // The counter is reset because the JSON round trip does not fill it.
        assignments.ColliderCounts = [];
        // Each item's last failure reason is kept here until it is placed, for the summary log.
        var unplaced = new Dictionary<ItemAssignment, string>();
        foreach (var assignment in assignments.variants) {
            NetworkRefs.WhenReady<GrabbableObject>(round, assignment.itemNetworkId, item => RestoreItemValues(item, assignment, assignments), 8f, NetworkRefPhase.Settled);
        }
        foreach (var assignment in assignments.items) {
            unplaced[assignment] = "the item did not become ready for placement";
            // Values are restored on every positioned item as well, not only on values-only ones.
            NetworkRefs.WhenReady<GrabbableObject>(round, assignment.itemNetworkId, item => RestoreItemValues(item, assignment, assignments), 8f, NetworkRefPhase.Settled);
            if (assignment.pose.parentKind == ItemParentKind.BeltBag) {
                unplaced[assignment] = "its belt bag could not be resolved";
                // The bag must spawn before the item is resolved. Both waits give up after 8
                // seconds.
                NetworkRefs.WhenReady<BeltBagItem>(round, assignment.parentNetworkId, beltBag => {
                    unplaced[assignment] = "the item did not become ready for placement";
                    NetworkRefs.WhenReady<GrabbableObject>(round, assignment.itemNetworkId, item => {
                        if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item)) {
                            PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
                            unplaced[assignment] = "SelfSortingStorage owns it";
                            return;
                        }
                        // An item the local client already holds is never moved.
                        if (item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null || item.isHeldByEnemy) {
                            unplaced[assignment] = "it was being held";
                            return;
                        }
                        if (!beltBag.objectsInBag.Contains(item)) beltBag.PutObjectInBagLocalClient(item);
                        assignments.PlacedCount++;
                        unplaced.Remove(assignment);
                    }, 8f, NetworkRefPhase.Settled);
                }, 8f, NetworkRefPhase.Spawn);
                continue;
            }
            if (assignment.pose.parentKind == ItemParentKind.Ship) {
                NetworkRefs.WhenReady<GrabbableObject>(round, assignment.itemNetworkId, item => {
                    if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item)) {
                        PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
                        unplaced[assignment] = "SelfSortingStorage owns it";
                        return;
                    }
                    if (item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null || item.isHeldByEnemy) {
                        unplaced[assignment] = "it was being held";
                        return;
                    }
                    if (Utility.PlaceShipPose(item, assignment.pose, assignments)) {
                        assignments.PlacedCount++;
                        unplaced.Remove(assignment);
                    } else unplaced[assignment] = "the item was no longer available when placement ran";
                }, 8f, NetworkRefPhase.Settled);
                continue;
            }
            unplaced[assignment] = assignment.pose.parentKind == ItemParentKind.Cruiser ? "its cruiser could not be resolved" : "its furniture could not be resolved";
            // The parent is resolved as a raw NetworkObject. A cruiser uses its root transform,
            // and furniture follows the saved child path from the root.
            NetworkRefs.WhenReady(round, assignment.parentNetworkId, (NetworkObject root) => {
                Transform parent;
                if (assignment.pose.parentKind == ItemParentKind.Cruiser) {
                    parent = root.transform;
                } else {
                    parent = Utility.FurnitureParentFromPath(root.transform, assignment.pose.furnitureParentPath);
                    if (parent == null) {
                        unplaced[assignment] = $"its saved parent could not be found on {root.name}";
                        return;
                    }
                }
                unplaced[assignment] = "the item did not become ready for placement";
                NetworkRefs.WhenReady<GrabbableObject>(round, assignment.itemNetworkId, item => {
                    if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item)) {
                        PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
                        unplaced[assignment] = "SelfSortingStorage owns it";
                        return;
                    }
                    if (item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null || item.isHeldByEnemy) {
                        unplaced[assignment] = "it was being held";
                        return;
                    }
                    if (Utility.PlaceFurniturePose(item, parent, assignment.pose, assignments)) {
                        assignments.PlacedCount++;
                        unplaced.Remove(assignment);
                    } else unplaced[assignment] = "the item was no longer available when placement ran";
                }, 8f, NetworkRefPhase.Settled);
            }, 8f, NetworkRefPhase.Spawn);
        }
        round.StartCoroutine(ClientPlacementSummary(round, assignments, unplaced));
    }

    private static IEnumerator ClientPlacementSummary(StartOfRound round, ItemAssignmentList assignments, Dictionary<ItemAssignment, string> unplaced) {
        // 16.25 seconds in real time covers both nested 8 second waits plus a margin, so the
        // summary reflects the final result.
        yield return waitForSecondsRealtime1625;
        if (round == null || !round.IsSpawned) yield break;
        Log.Info($"Client restored {assignments.PlacedCount} of {assignments.items.Count} item positions, {assignments.MeshVariantCount} mesh variants, {assignments.MaterialVariantCount} material variants, {assignments.BatteryCount} battery charges, {assignments.ChemicalCount} TZP fuel and {assignments.SprayPaintCount} spray paint fuel from server");
        if (assignments.ColliderCounts.Count > 0) {
            Log.Debug($"Client restored {string.Join(", ", assignments.ColliderCounts.Select(entry => $"{entry.Value} item positions inside {entry.Key}"))}");
        }
        if (assignments.ReturnedToShipCount > 0) Log.Debug($"Client returned {assignments.ReturnedToShipCount} items to the middle of the ship");
        foreach (var (assignment, reason) in unplaced) {
            Log.Debug($"Client has not restored the saved position for {assignment.itemName} because {reason}");
        }
    }

    /// <summary>
    /// Runs on both host and clients. It applies every value that is 0 or more, and counts only
    /// those that were applied.
    /// </summary>
    private static void RestoreItemValues(GrabbableObject item, ItemAssignment assignment, ItemAssignmentList assignments) {
        var meshVariants = item.itemProperties.meshVariants;
        var materialVariants = item.itemProperties.materialVariants;
        var client = NetworkManager.Singleton.IsServer ? "Host" : "Client";
        if (assignment.meshVariant >= 0) {
            // The index is checked again against the local variant list, because a client's item
            // data can differ from the host's.
            if (meshVariants != null && assignment.meshVariant < meshVariants.Length && item.TryGetComponent<MeshFilter>(out var meshFilter)) {
                meshFilter.sharedMesh = meshVariants[assignment.meshVariant];
                assignments.MeshVariantCount++;
            }
            else {
                Log.Warn($"Skipped unavailable mesh variant {assignment.meshVariant} for {item.itemProperties.itemName}");
            }
        }
        if (assignment.materialVariant >= 0) {
            if (materialVariants != null && assignment.materialVariant < materialVariants.Length && item.TryGetComponent<MeshRenderer>(out var meshRenderer)) {
                meshRenderer.sharedMaterial = materialVariants[assignment.materialVariant];
                assignments.MaterialVariantCount++;
            }
            else {
                Log.Warn($"Skipped unavailable material variant {assignment.materialVariant} for {item.itemProperties.itemName}");
            }
        }
        if (assignment.batteryCharge >= 0f) {
            // A charge of 0 or less creates the battery as empty.
            item.insertedBattery = new Battery(assignment.batteryCharge <= 0f, assignment.batteryCharge);
            item.ChargeBatteries();
            assignments.BatteryCount++;
            Log.Debug($"{client} restored battery charge for {item.itemProperties.itemName} to {assignment.batteryCharge * 100f:F1}%");
        }
        if (assignment.chemicalFuel >= 0f) {
            if (item is TetraChemicalItem tetraChemicalItem) {
                tetraChemicalItem.fuel = assignment.chemicalFuel;
                tetraChemicalItem.itemUsedUp = assignment.chemicalFuel <= 0f;
                assignments.ChemicalCount++;
                Log.Debug($"{client} restored TZP fuel for {item.itemProperties.itemName} to {assignment.chemicalFuel * 100f:F1}%");
            }
            else {
                Log.Warn($"Skipped saved TZP fuel for incompatible item {item.itemProperties.itemName}");
            }
        }
        if (assignment.sprayPaintTank >= 0f) {
            if (item is SprayPaintItem sprayPaintItem) {
                sprayPaintItem.sprayCanTank = assignment.sprayPaintTank;
                assignments.SprayPaintCount++;
                Log.Debug($"{client} restored spray paint fuel for {item.itemProperties.itemName} to {assignment.sprayPaintTank * 100f:F1}%");
            }
            else {
                Log.Warn($"Skipped saved spray paint fuel for incompatible item {item.itemProperties.itemName}");
            }
        }
    }

    private static void RoundCleared(StartOfRound round) {
        if (_restoreCoroutine != null) round.StopCoroutine(_restoreCoroutine);
        _restoreCoroutine = null;
        _unlockablesSynced = false;
        pending.Clear();
        pendingItemValues.Clear();
        loadedItems.Clear();
        hostItems.Clear();
        PlaceableObjectsSurfaceRegistry.IgnoredItems.Clear();
        PlaceableObjectsSurfaceRegistry.BasedItems.Clear();
        collectedItems.Clear();
    }
}
