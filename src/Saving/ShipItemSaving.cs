/*
 * Saves and restores the exact pose of ship items (ship floor, cruiser, furniture or belt bag)
 * together with mesh and material variant indices, battery charge, chemical fuel and spray tank
 * level, and marks deactivated or spent items for removal on load. On save, SaveItem writes these
 * values into each item's extra JSON data and, on the host, also records an ItemAssignment in
 * hostItems under the item's network id. On load, ReadItem checks each stored value and queues it
 * in pending and pendingItemValues. After ship items load, the RestoreHost coroutine places each
 * queued item, holding animated items until their animators settle, applies the stored values and
 * sends the result to clients. Clients ask for assignments at round start and again once
 * unlockables sync, and they place items only after that sync. RoundCleared stops the coroutine
 * and empties all shared static state on disconnect or destroy.
 */
using BasedItemSaving.Compat;
using BasedItemSaving.API;
using Dawn;
using Dawn.Internal;
using HarmonyLib;
using HatLib;
using HatLib.Tools;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace BasedItemSaving.Saving;

/// <summary>
/// All state is static and shared by the host and client paths, and -1 marks every variant index or
/// amount that has no value.
/// </summary>
internal static class ShipItemSaving
{
    /// <summary>
    /// Subscribes every handler with +=, so a second call would subscribe each handler twice and
    /// run every save and load step twice.
    /// </summary>
    internal static void Init()
    {
        DawnItemSaveEvents.OnCollectExtraSaveData += (item, extraData) =>
        {
            // AllShipItems is passed so that SaveItem can find the belt bag that holds this item.
            SaveItem(item, extraData, ItemSaveDataHandler.AllShipItems);
            // The same JObject that was just filled is kept so that GameSaved can count which keys
            // this save wrote.
            collectedItems[item] = extraData;
        };
        DawnItemSaveEvents.OnLoadExtraSaveData += ReadItem;
        RoundEvents.OnRoundStart += RoundStarted;
        RoundEvents.OnShipItemsLoaded += ItemsLoaded;
        RoundEvents.OnShipUnlockablesSynced += UnlockablesSynced;
        RoundEvents.OnGameSaved += GameSaved;
        RoundEvents.OnLocalDisconnect += RoundCleared;
        RoundEvents.OnDestroy += RoundCleared;
        // Assignment messages are handled on clients and request messages on the server, which
        // forms a request and reply pair between RequestAssignments and SendAssignments.
        HatNet.AddClientHandler(AssignmentKey, AssignmentsReceived);
        HatNet.AddServerHandler(RequestKey, AssignmentsRequested);
    }

    #region Game save

    /// <summary>
    /// Writes the item's pose and values into extraData. On a spawned server item it also replaces
    /// the item's entry in hostItems. The method runs for real saves and also from SendAssignments,
    /// where extraData is a throwaway JObject used only to rebuild hostItems. It returns early in
    /// three cases: for deactivated or spent items, for items inside a belt bag, and for items that
    /// get no pose.
    /// </summary>
    private static void SaveItem(GrabbableObject item, JObject extraData, GrabbableObject[] items)
    {
        // The amount is clamped to 0..1 before it is written, so a fuel value of 1.3 is saved as
        // 1. It stays -1 when the item is not a chemical item.
        float chemicalFuel = -1f;
        if (item is TetraChemicalItem chemical)
        {
            chemicalFuel = Mathf.Clamp01(chemical.fuel);
            extraData[ChemicalFuelKey.ToString()] = chemicalFuel;
        }

        float sprayPaintTank = -1f;
        if (item is SprayPaintItem sprayPaint)
        {
            sprayPaintTank = Mathf.Clamp01(sprayPaint.sprayCanTank);
            extraData[SprayPaintTankKey.ToString()] = sprayPaintTank;
        }

        // A deactivated item is always marked for removal. A spent item is marked only when it has
        // no fuel or tank value. A used-up spray can with tank 0 is therefore kept and reloads
        // with tank 0.
        if (item.deactivated || item.itemUsedUp)
        {
            if (item.deactivated)
            {
                extraData[RemoveOnLoadKey.ToString()] = "deactivated";
            }
            else if (chemicalFuel < 0f && sprayPaintTank < 0f)
            {
                extraData[RemoveOnLoadKey.ToString()] = "used up";
            }
            // Drop any pose or variant that an earlier save left in the data, so a kept spent can
            // loads where the game itself puts it.
            extraData.Remove(PoseKey.ToString());
            extraData.Remove(MeshVariantKey.ToString());
            extraData.Remove(MaterialVariantKey.ToString());
            // Forget clears any earlier host entry first, so a stale assignment or surface
            // membership does not survive this save.
            Forget(item);
            // Only fuel-bearing items keep a values-only host entry here, with mesh, material and
            // battery set to -1, so clients still get their fuel level.
            if (NetworkManager.Singleton.IsServer && item.NetworkObject.IsSpawned && (chemicalFuel >= 0f || sprayPaintTank >= 0f))
            {
                hostItems[item.NetworkObjectId] = new(item, -1, -1, -1f, chemicalFuel, sprayPaintTank);
            }
            return;
        }

        // The save-time network id is stored as a string. On load, ReadItem maps it to the newly
        // loaded item, so a belt-bagged item can find its bag through the bag's saved id.
        extraData[ItemIdKey.ToString()] = item.NetworkObjectId.ToString();
        Mesh[] meshVariants = item.itemProperties.meshVariants;
        Material[] materialVariants = item.itemProperties.materialVariants;
        int meshVariant = -1;
        if (meshVariants != null && item.TryGetComponent(out MeshFilter meshFilter))
        {
            // IndexOf returns -1 when the current shared mesh is not one of the listed variants,
            // and in that case no key is written.
            meshVariant = System.Array.IndexOf(meshVariants, meshFilter.sharedMesh);
            if (meshVariant >= 0)
            {
                extraData[MeshVariantKey.ToString()] = meshVariant;
            }
        }

        int materialVariant = -1;
        if (materialVariants != null && item.TryGetComponent(out MeshRenderer meshRenderer))
        {
            // Works like the mesh lookup, but compares the renderer's shared material against the
            // item's material variants.
            materialVariant = System.Array.IndexOf(materialVariants, meshRenderer.sharedMaterial);
            if (materialVariant >= 0)
            {
                extraData[MaterialVariantKey.ToString()] = materialVariant;
            }
        }

        float batteryCharge = -1f;
        // Charge is saved only for items that require a battery and currently have one inserted.
        if (item.itemProperties.requiresBattery && item.insertedBattery != null)
        {
            batteryCharge = Mathf.Clamp01(item.insertedBattery.charge);
            extraData[BatteryChargeKey.ToString()] = batteryCharge;
        }

        // Finds the first belt bag in the passed array whose contents include this item. A bagged
        // item is saved relative to its bag and never as a world pose.
        BeltBagItem beltBag = items.OfType<BeltBagItem>()
            .FirstOrDefault(candidate => candidate.objectsInBag.Contains(item));
        if (beltBag != null)
        {
            SavedItemPose beltBagPose = new()
            {
                parentKind = ItemParentKind.BeltBag,
                parentItemId = beltBag.NetworkObjectId.ToString()
            };
            // The pose goes through JsonUtility and is then parsed, so it is stored as a nested
            // JSON object and not as a string.
            extraData[PoseKey.ToString()] = JObject.Parse(JsonUtility.ToJson(beltBagPose));
            Forget(item);
            // The entry is recorded only when both the item and the bag are spawned, because the
            // client resolves the bag through parentNetworkId.
            if (NetworkManager.Singleton.IsServer && item.NetworkObject.IsSpawned && beltBag.NetworkObject.IsSpawned)
            {
                hostItems[item.NetworkObjectId] = new(item, beltBagPose, null)
                {
                    parentNetworkId = beltBag.NetworkObjectId,
                    meshVariant = meshVariant,
                    materialVariant = materialVariant,
                    batteryCharge = batteryCharge,
                    chemicalFuel = chemicalFuel,
                    sprayPaintTank = sprayPaintTank
                };
            }
            return;
        }

        // A null pose means the position must not be saved. The reason has already been reported
        // through ItemPositionSkipped.
        SavedItemPose pose = PoseFor(item, out FurnitureRelationship furniture, out VehicleController cruiser);
        if (pose == null)
        {
            // Removes any pose left over from an earlier save, so the item loads where the game
            // places it and not at an outdated spot.
            extraData.Remove(PoseKey.ToString());
            Forget(item);
            // Variants and amounts are still synced as a values-only entry when at least one of
            // them is set.
            if (NetworkManager.Singleton.IsServer && item.NetworkObject.IsSpawned
                && (meshVariant >= 0 || materialVariant >= 0 || batteryCharge >= 0f
                    || chemicalFuel >= 0f || sprayPaintTank >= 0f))
            {
                hostItems[item.NetworkObjectId] = new(
                    item,
                    meshVariant,
                    materialVariant,
                    batteryCharge,
                    chemicalFuel,
                    sprayPaintTank);
            }
            return;
        }

        extraData[PoseKey.ToString()] = JObject.Parse(JsonUtility.ToJson(pose));
        if (NetworkManager.Singleton.IsServer && item.NetworkObject.IsSpawned)
        {
            // The item gets a full host entry that carries both the pose and all values.
            ItemAssignment hostAssignment = new(item, pose, furniture)
            {
                meshVariant = meshVariant,
                materialVariant = materialVariant,
                batteryCharge = batteryCharge,
                chemicalFuel = chemicalFuel,
                sprayPaintTank = sprayPaintTank
            };
            // For cruiser poses, clients resolve their parent through the cruiser's network id.
            if (cruiser != null)
            {
                hostAssignment.parentNetworkId = cruiser.NetworkObjectId;
            }
            hostItems[item.NetworkObjectId] = hostAssignment;
            // Items with a saved ship, cruiser or furniture pose join BasedItems on the host.
            // Belt-bagged items never do.
            PlaceableObjectsSurfaceRegistry.BasedItems.Add(item);
        }
    }

    /// <summary>
    /// Runs for each loaded item that has extra data. Every peer reads and checks the values, so
    /// warnings appear everywhere, but only the server queues them for RestoreHost. A remove flag
    /// skips all other keys.
    /// </summary>
    private static void ReadItem(GrabbableObject item, JObject extraData)
    {
        JToken removeOnLoad = extraData[RemoveOnLoadKey.ToString()];
        if (removeOnLoad != null)
        {
            if (NetworkManager.Singleton.IsServer)
            {
                string reason = removeOnLoad.Value<string>();
                // Any reason other than "deactivated" is treated as used up.
                if (reason == "deactivated")
                {
                    item.deactivated = true;
                }
                else
                {
                    item.itemUsedUp = true;
                }
                // Despawning waits until the object is ready under its network id. ItemRemoved
                // fires first, so listeners still see a live object.
                StartOfRound.Instance.WhenReady<GrabbableObject>(item.NetworkObjectId, removedItem =>
                {
                    ItemRemoved?.Invoke(removedItem, reason);
                    removedItem.NetworkObject.Despawn();
                }, 8f, 4);
            }
            return;
        }

        Mesh[] meshVariants = item.itemProperties.meshVariants;
        Material[] materialVariants = item.itemProperties.materialVariants;
        int meshVariant = -1;
        if (meshVariants != null)
        {
            meshVariant = ReadVariantIndex(item, extraData, MeshVariantKey, meshVariants.Length, "mesh");
        }
        int materialVariant = -1;
        if (materialVariants != null)
        {
            materialVariant = ReadVariantIndex(item, extraData, MaterialVariantKey, materialVariants.Length, "material");
        }
        float batteryCharge = ReadAmount(item, extraData, BatteryChargeKey, "battery charge");
        float chemicalFuel = -1f;
        if (item is TetraChemicalItem)
        {
            chemicalFuel = ReadAmount(item, extraData, ChemicalFuelKey, "TZP fuel");
        }
        float sprayPaintTank = -1f;
        if (item is SprayPaintItem)
        {
            sprayPaintTank = ReadAmount(item, extraData, SprayPaintTankKey, "spray paint");
        }
        if (!NetworkManager.Singleton.IsServer)
        {
            return;
        }
        // The entry is queued even when every value is -1. RestoreHost only turns entries with at
        // least one value into assignments.
        pendingItemValues[item] = (meshVariant, materialVariant, batteryCharge, chemicalFuel, sprayPaintTank);
        string itemId = extraData[ItemIdKey.ToString()]?.ToObject<string>();
        if (!string.IsNullOrWhiteSpace(itemId))
        {
            // Maps the saved id to this load's item, so a belt-bag pose's parentItemId resolves to
            // the bag as loaded now.
            loadedItems[itemId] = item;
        }

        JToken poseToken = extraData[PoseKey.ToString()];
        if (poseToken == null)
        {
            return;
        }

        try
        {
            SavedItemPose pose = JsonUtility.FromJson<SavedItemPose>(poseToken.ToString());
            // Accepts only the four kinds this class can restore. A null or unknown kind leaves
            // the item where the game put it.
            if (pose == null || pose.parentKind is not (ItemParentKind.Ship or ItemParentKind.Cruiser or ItemParentKind.Furniture or ItemParentKind.BeltBag))
            {
                return;
            }
            pending[item] = pose;
            if (pose.parentKind != ItemParentKind.BeltBag)
            {
                // Matches SaveItem: belt-bagged items are kept out of BasedItems.
                PlaceableObjectsSurfaceRegistry.BasedItems.Add(item);
            }
        }
        catch (System.ArgumentException)
        {
            Log.Warn("Skipped unreadable saved position for " + item.itemProperties.itemName);
        }
    }

    /// <summary>
    /// Returns the saved index or -1. The token must be a JSON integer within 0..variantCount-1.
    /// With 3 variants, a saved 3 logs a warning and yields -1. A saved 1.0 is a float token and is
    /// also rejected.
    /// </summary>
    private static int ReadVariantIndex(GrabbableObject item, JObject extraData, NamespacedKey key, int variantCount, string kind)
    {
        JToken token = extraData[key.ToString()];
        if (token == null)
        {
            return -1;
        }
        if (token.Type != JTokenType.Integer)
        {
            Log.Warn("Skipped invalid saved " + kind + " variant data for " + item.itemProperties.itemName);
            return -1;
        }
        int variant = token.ToObject<int>();
        if (variant < 0 || variant >= variantCount)
        {
            Log.Warn($"Skipped invalid saved {kind} variant index {variant} for {item.itemProperties.itemName}");
            return -1;
        }
        return variant;
    }

    /// <summary>
    /// Returns an amount in 0..1 inclusive, or -1. Both float and integer tokens are accepted, so
    /// an integer 1 becomes 1f. A value of 1.5 or -0.2 logs a warning and yields -1. A missing key
    /// yields -1 without a warning.
    /// </summary>
    private static float ReadAmount(GrabbableObject item, JObject extraData, NamespacedKey key, string kind)
    {
        JToken token = extraData[key.ToString()];
        if (token == null)
        {
            return -1f;
        }
        if (token.Type is not JTokenType.Float and not JTokenType.Integer)
        {
            Log.Warn("Skipped invalid saved " + kind + " data for " + item.itemProperties.itemName);
            return -1f;
        }
        float amount = token.ToObject<float>();
        if (amount < 0f || amount > 1f)
        {
            Log.Warn($"Skipped invalid saved {kind} value {amount} for {item.itemProperties.itemName}");
            return -1f;
        }
        return amount;
    }

    private static void ItemsLoaded(StartOfRound round)
    {
        if (round.IsServer)
        {
            // The handle is kept so that RoundCleared can stop a restore that is still running
            // when the round ends.
            _restoreCoroutine = round.StartCoroutine(RestoreHost(round));
        }
    }

    #endregion

    #region Host synchronisation

    /// <summary>
    /// Clients request assignments right away. If the reply arrives before unlockables sync,
    /// AssignmentsReceived only registers items and does not place them. UnlockablesSynced then
    /// sets the flag and requests the assignments again.
    /// </summary>
    private static void RoundStarted(StartOfRound round)
    {
        _unlockablesSynced = false;
        if (!round.IsServer)
        {
            RequestAssignments();
        }
    }

    /// <summary>
    /// Host only. It counts which keys this save wrote for items still listed as ship items, then
    /// clears collectedItems so the next save starts fresh.
    /// </summary>
    private static void GameSaved()
    {
        if (!NetworkManager.Singleton.IsHost)
        {
            return;
        }

        // Only items whose data was collected in this save cycle are counted. Null entries are
        // skipped.
        var collectedData = ItemSaveDataHandler.AllShipItems
            .Where(item => item != null && collectedItems.ContainsKey(item))
            .Select(item => collectedItems[item])
            .ToArray();
        int positionCount = collectedData.Count(extraData => extraData[PoseKey.ToString()] != null);
        int meshCount = collectedData.Count(extraData => extraData[MeshVariantKey.ToString()] != null);
        int materialCount = collectedData.Count(extraData => extraData[MaterialVariantKey.ToString()] != null);
        int batteryCount = collectedData.Count(extraData => extraData[BatteryChargeKey.ToString()] != null);
        int chemicalCount = collectedData.Count(extraData => extraData[ChemicalFuelKey.ToString()] != null);
        int sprayPaintCount = collectedData.Count(extraData => extraData[SprayPaintTankKey.ToString()] != null);
        // Nothing is logged when no item carries any of these keys.
        if (positionCount > 0
            || meshCount > 0
            || materialCount > 0
            || batteryCount > 0
            || chemicalCount > 0
            || sprayPaintCount > 0)
        {
            Log.Info($"Saved {positionCount} item positions, {meshCount} mesh variants, {materialCount} material variants, {batteryCount} battery charges, {chemicalCount} TZP fuel, and {sprayPaintCount} spray paint fuel");
        }
        collectedItems.Clear();
    }

    #endregion

    #region Host restoration

    /// <summary>
    /// Host-side restore after ship items load. It handles SelfSortingStorage-owned items first,
    /// then places each pending pose, then applies any leftover values, and finally sends one
    /// ItemAssignmentList to all clients and clears the load queues.
    /// </summary>
    private static IEnumerator RestoreHost(StartOfRound round)
    {
        // restoreDelay is a scaled-time wait, so it takes longer when time runs slower.
        yield return restoreDelay;
        // Waits one frame at a time until SelfSortingStorage finishes reloading, so that
        // OwnsPosition gives a settled answer.
        while (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.Reloading)
        {
            yield return null;
        }

        var restored = new ItemAssignmentList();
        // Items whose position SelfSortingStorage owns lose their saved pose, but their variants
        // and amounts are still applied as values-only assignments.
        if (Plugin.HasSelfSortingStorage)
        {
            foreach (var (item, values) in pendingItemValues.ToArray())
            {
                if (item == null || !SelfSortingStorageCompat.OwnsPosition(item))
                {
                    continue;
                }
                if (pending.Remove(item))
                {
                    Log.Debug($"Skipped saved position for {item.itemProperties.itemName} because SelfSortingStorage owns it");
                }
                Forget(item);
                pendingItemValues.Remove(item);
                if (values.meshVariant >= 0 || values.materialVariant >= 0
                    || values.batteryCharge >= 0f || values.chemicalFuel >= 0f || values.sprayPaintTank >= 0f)
                {
                    var assignment = new ItemAssignment(
                        item,
                        values.meshVariant,
                        values.materialVariant,
                        values.batteryCharge,
                        values.chemicalFuel,
                        values.sprayPaintTank);
                    RestoreItemValues(item, assignment, restored);
                    hostItems[item.NetworkObjectId] = assignment;
                    restored.variants.Add(assignment);
                }
            }
        }

        // Counts items that were moved to the ship because their furniture or parent was missing.
        int missingFurnitureCount = 0;
        // Animators are collected once, for each non-null pending item. Items with none are placed
        // on the first pass.
        Dictionary<GrabbableObject, Animator[]> animators = pending.Keys
            .Where(item => item != null)
            .ToDictionary(item => item, item => item.GetComponentsInChildren<Animator>());
        // A snapshot of each animated item's transform. Any later change, including a parent
        // change, means something else moved the item, so it is left alone.
        Dictionary<GrabbableObject, (Transform parent, Vector3 position, Quaternion rotation, Vector3 localPosition, Quaternion localRotation)> itemPositions = animators
            .Where(entry => entry.Value.Length > 0)
            .ToDictionary(entry => entry.Key, entry =>
            {
                Transform transform = entry.Key.transform;
                return (transform.parent, transform.position, transform.rotation, transform.localPosition, transform.localRotation);
            });
        // Holds, for each animated item, the real time at which its settle delay ends.
        Dictionary<GrabbableObject, float> animationFinishedAt = new();
        HashSet<GrabbableObject> processed = new();
        // A single progress report is logged once restoration has waited 10 real seconds.
        float summaryAt = Time.realtimeSinceStartup + 10f;
        bool progressLogged = false;
        bool waiting = true;
        // Each pass goes over every unprocessed pending item. Any deferred item sets waiting, and
        // the loop yields one frame before the next pass.
        while (waiting)
        {
            waiting = false;
            foreach (var (item, pose) in pending)
            {
                if (item == null || processed.Contains(item))
                {
                    continue;
                }

                Animator[] itemAnimators = animators[item];
                if (itemAnimators.Length > 0)
                {
                    // An animated item that was picked up in the meantime keeps its current place,
                    // and its saved pose is dropped.
                    if (item.hasBeenHeld || item.heldByPlayerOnServer || item.isHeld
                        || item.playerHeldBy != null || item.isHeldByEnemy)
                    {
                        processed.Add(item);
                        Forget(item);
                        Log.Debug($"Skipped saved position for animated item {item.itemProperties.itemName} because it was picked up before restoration");
                        continue;
                    }
                    var expected = itemPositions[item];
                    Transform current = item.transform;
                    if (current.parent != expected.parent || current.position != expected.position
                        || current.rotation != expected.rotation || current.localPosition != expected.localPosition
                        || current.localRotation != expected.localRotation)
                    {
                        processed.Add(item);
                        Forget(item);
                        string expectedParentName = expected.parent == null ? "none" : $"{expected.parent.name} ({expected.parent.GetInstanceID()})";
                        string currentParentName = current.parent == null ? "none" : $"{current.parent.name} ({current.parent.GetInstanceID()})";
                        Log.Debug($"Skipped saved position for animated item {item.itemProperties.itemName} because it moved before restoration");
                        if (current.parent != expected.parent)
                        {
                            Log.Debug($"Animated item {item.itemProperties.itemName} parent changed from {expectedParentName} to {currentParentName}");
                        }
                        if (current.position != expected.position)
                        {
                            Log.Debug($"Animated item {item.itemProperties.itemName} world position changed from {expected.position.ToString("F6")} to {current.position.ToString("F6")}");
                        }
                        if (current.rotation != expected.rotation)
                        {
                            Log.Debug($"Animated item {item.itemProperties.itemName} world rotation changed from {expected.rotation.ToString("F6")} to {current.rotation.ToString("F6")}");
                        }
                        if (current.localPosition != expected.localPosition)
                        {
                            Log.Debug($"Animated item {item.itemProperties.itemName} local position changed from {expected.localPosition.ToString("F6")} to {current.localPosition.ToString("F6")}");
                        }
                        if (current.localRotation != expected.localRotation)
                        {
                            Log.Debug($"Animated item {item.itemProperties.itemName} local rotation changed from {expected.localRotation.ToString("F6")} to {current.localRotation.ToString("F6")}");
                        }
                        continue;
                    }
                    if (!animationFinishedAt.TryGetValue(item, out float finishedAt))
                    {
                        // Animators count as finished when they are null, inactive, at speed 0, or
                        // at normalized time 1 or more on layer 0. One running animator defers the
                        // whole item.
                        if (!itemAnimators.All(animator =>
                            animator == null || !animator.isActiveAndEnabled
                            || Mathf.Approximately(animator.speed, 0f)
                            || animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f))
                        {
                            waiting = true;
                            continue;
                        }
                        // A 0.1 second real-time settle starts once all animators are done. If
                        // they finish at 12.30, the item is placed on the first pass at or after
                        // 12.40.
                        finishedAt = Time.realtimeSinceStartup + 0.1f;
                        animationFinishedAt[item] = finishedAt;
                    }
                    if (Time.realtimeSinceStartup < finishedAt)
                    {
                        waiting = true;
                        continue;
                    }
                }

                // The item is marked before placement, so a failed placement is not retried on
                // later passes.
                processed.Add(item);
                ItemAssignment restoredItem = null;
                if (pose.parentKind == ItemParentKind.BeltBag)
                {
                    // The bag is resolved through its saved id among this load's items. An item
                    // that names itself as its bag is not placed.
                    if (loadedItems.TryGetValue(pose.parentItemId, out GrabbableObject parentObject)
                        && parentObject is BeltBagItem beltBag && item != beltBag)
                    {
                        restoredItem = new(item, pose, null)
                        {
                            parentNetworkId = beltBag.NetworkObjectId
                        };
                        if (!beltBag.objectsInBag.Contains(item))
                        {
                            // The item is flagged as held on the server before being put in the
                            // bag locally.
                            item.heldByPlayerOnServer = true;
                            beltBag.PutObjectInBagLocalClient(item);
                        }
                        Utility.ItemRestored?.Invoke(item, pose, null);
                    }
                }
                else if (!PlaceableObjectsSurfaceRegistry.IgnoredItems.Contains(item))
                {
                    if (pose.parentKind == ItemParentKind.Ship)
                    {
                        if (Utility.PlaceShipPose(item, pose, restored))
                        {
                            restoredItem = new ItemAssignment(item, pose, null);
                        }
                    }
                    else if (pose.parentKind == ItemParentKind.Cruiser)
                    {
                        VehicleController cruiser = round.attachedVehicle;
                        // These are the same cruiser conditions PoseFor applies. If any fails, the
                        // item goes to its saved world pose on the ship instead.
                        if (cruiser != null
                            && cruiser.IsSpawned && ConfigManager.SaveCruiserItems.Value
                            && (cruiser.vehicleID != 0 || !Plugin.HasV55Cruiser))
                        {
                            if (Utility.PlaceFurniturePose(item, cruiser.transform, pose, restored))
                            {
                                restoredItem = new ItemAssignment(item, pose, null)
                                {
                                    parentNetworkId = cruiser.NetworkObjectId
                                };
                            }
                        }
                        else if (Utility.PlaceShipPose(item, pose, restored))
                        {
                            restoredItem = new ItemAssignment(item, pose, null);
                            if (!ConfigManager.SaveCruiserItems.Value)
                            {
                                Log.Debug("Returned " + item.itemProperties.itemName + " to ship because cruiser item saving is disabled");
                            }
                            else if (cruiser != null && cruiser.vehicleID == 0 && Plugin.HasV55Cruiser)
                            {
                                Log.Debug("Returned " + item.itemProperties.itemName + " to ship because v55 cruiser is installed");
                            }
                            else
                            {
                                Log.Warn("Returned " + item.itemProperties.itemName + " to ship because cruiser could not be found");
                            }
                        }
                    }
                    else if (FurnitureRelationship.RestoreParent(round, item, pose,
                        out PlaceableShipObject furniture, out Transform parent, out bool shouldMoveToShip))
                    {
                        if (Utility.PlaceFurniturePose(item, parent, pose, restored))
                        {
                            restoredItem = new ItemAssignment(item, pose, null);
                            if (pose.parentKind == ItemParentKind.Furniture)
                            {
                                // Clients find furniture by the network id of the furniture's
                                // parent object, then follow furnitureParentPath below it.
                                restoredItem.parentNetworkId = furniture.parentObject.NetworkObjectId;
                            }
                        }
                    }
                    else if (shouldMoveToShip)
                    {
                        if (Utility.PlaceShipPose(item, pose, restored))
                        {
                            restoredItem = new ItemAssignment(item, pose, null);
                            missingFurnitureCount++;
                        }
                    }
                }

                if (restoredItem == null)
                {
                    // The item's values stay in pendingItemValues, so the final pass can still
                    // apply them as values-only.
                    Forget(item);
                    continue;
                }
                // Values are merged into the placement assignment and removed from the queue, so
                // the final pass does not apply them again.
                if (pendingItemValues.TryGetValue(item, out var values))
                {
                    restoredItem.meshVariant = values.meshVariant;
                    restoredItem.materialVariant = values.materialVariant;
                    restoredItem.batteryCharge = values.batteryCharge;
                    restoredItem.chemicalFuel = values.chemicalFuel;
                    restoredItem.sprayPaintTank = values.sprayPaintTank;
                    pendingItemValues.Remove(item);
                }
                RestoreItemValues(item, restoredItem, restored);

                // The item's entry is replaced so that later client requests see the restored
                // state.
                hostItems[item.NetworkObjectId] = restoredItem;
                if (pose.parentKind != ItemParentKind.BeltBag)
                {
                    PlaceableObjectsSurfaceRegistry.BasedItems.Add(item);
                }
                restored.items.Add(restoredItem);
                if (itemAnimators.Length > 0)
                {
                    Log.Debug($"Restored animated item {item.itemProperties.itemName} position");
                }
            }

            if (waiting)
            {
                // The summary is logged only once, and only if items are still waiting after
                // summaryAt. It gives per-item detail on what each item is waiting for.
                if (!progressLogged && Time.realtimeSinceStartup >= summaryAt)
                {
                    int waitingCount = pending.Keys.Count(item => item != null && !processed.Contains(item));
                    Log.Info($"Restored {restored.items.Count} item positions, {restored.meshVariantCount} mesh variants, {restored.materialVariantCount} material variants, {restored.batteryCount} battery charges, {restored.chemicalCount} TZP fuel and {restored.sprayPaintCount} spray paint/weed killer fuel. Awaiting animations on {waitingCount} items");
                    if (restored.colliderCounts.Count > 0)
                    {
                        Log.Debug("Restored " + string.Join(", ", restored.colliderCounts.Select(entry => $"{entry.Value} item positions inside {entry.Key}")));
                    }
                    if (restored.returnedToShipCount > 0)
                    {
                        Log.Debug($"Returned {restored.returnedToShipCount} items to the middle of the ship");
                    }
                    foreach (GrabbableObject waitingItem in pending.Keys)
                    {
                        if (waitingItem == null || processed.Contains(waitingItem))
                        {
                            continue;
                        }
                        // These items have finished animating and are only waiting out the 0.1
                        // second settle.
                        if (animationFinishedAt.TryGetValue(waitingItem, out float finishedAt)
                            && Time.realtimeSinceStartup < finishedAt)
                        {
                            Log.Debug($"Awaiting animated item {waitingItem.itemProperties.itemName} to finish its 0.1 second settling delay");
                            continue;
                        }
                        bool logged = false;
                        foreach (Animator animator in animators[waitingItem])
                        {
                            if (animator == null || !animator.isActiveAndEnabled)
                            {
                                continue;
                            }
                            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                            if (Mathf.Approximately(animator.speed, 0f) || state.normalizedTime >= 1f)
                            {
                                continue;
                            }
                            Log.Debug($"Awaiting animated item {waitingItem.itemProperties.itemName} child {animator.name} at normalised time {state.normalizedTime:G9} with speed {animator.speed:G9}");
                            logged = true;
                        }
                        if (!logged)
                        {
                            Log.Debug($"Awaiting animated item {waitingItem.itemProperties.itemName} for the next restoration check");
                        }
                    }
                    progressLogged = true;
                }
                yield return null;
            }
        }

        // Applies the values of items that got no placement: items without a pose, with a failed
        // placement, or skipped while animated or held.
        foreach (var (item, values) in pendingItemValues)
        {
            if (item == null)
            {
                continue;
            }
            if (values.meshVariant >= 0 || values.materialVariant >= 0
                || values.batteryCharge >= 0f || values.chemicalFuel >= 0f || values.sprayPaintTank >= 0f)
            {
                var assignment = new ItemAssignment(
                    item,
                    values.meshVariant,
                    values.materialVariant,
                    values.batteryCharge,
                    values.chemicalFuel,
                    values.sprayPaintTank);
                RestoreItemValues(item, assignment, restored);
                hostItems[item.NetworkObjectId] = assignment;
                restored.variants.Add(assignment);
            }
        }
        if (missingFurnitureCount > 0)
        {
            // missingFurnitureCount counts only items that were actually placed on the ship after
            // their furniture was missing.
            Log.Warn($"Moved {missingFurnitureCount} items to the ship because their saved furniture or parent could not be found");
        }
        if (restored.items.Count > 0 || restored.variants.Count > 0)
        {
            Log.Info($"Restored {restored.items.Count} item positions, {restored.meshVariantCount} mesh variants, {restored.materialVariantCount} material variants, {restored.batteryCount} battery charges, {restored.chemicalCount} TZP fuel and {restored.sprayPaintCount} spray paint fuel");
            if (restored.colliderCounts.Count > 0)
            {
                Log.Debug("Restored " + string.Join(", ", restored.colliderCounts.Select(entry => $"{entry.Value} item positions inside {entry.Key}")));
            }
            if (restored.returnedToShipCount > 0)
            {
                Log.Debug($"Returned {restored.returnedToShipCount} items to the middle of the ship");
            }
            // The data is sent only when the network is running. A null client id in ItemsSynced
            // means the data went to all clients.
            if (NetworkManager.Singleton.IsListening)
            {
                if (HatNet.SendToClients(AssignmentKey, JsonUtility.ToJson(restored)))
                {
                    ItemsSynced?.Invoke(restored, null, true);
                }
                else
                {
                    Log.Error("Restored item data could not be sent to clients");
                }
            }
        }
        // Clearing these queues ends this load cycle, so a later load starts from empty queues.
        pending.Clear();
        pendingItemValues.Clear();
        loadedItems.Clear();
        _restoreCoroutine = null;
    }

    /// <summary>
    /// Returns null when the position must not be saved, and reports why through
    /// ItemPositionSkipped. Otherwise it returns a ship, cruiser or furniture pose. The checks run
    /// in order: ignore list, SelfSortingStorage, held-drop position, cruiser, clipboard and sticky
    /// note, then furniture. The out parameters are set only for cruiser and furniture poses.
    /// </summary>
    private static SavedItemPose PoseFor(GrabbableObject item, out FurnitureRelationship furniture,
        out VehicleController cruiser)
    {
        furniture = null;
        cruiser = null;
        if (PlaceableObjectsSurfaceRegistry.IgnoredItems.Contains(item))
        {
            ItemPositionSkipped?.Invoke(item, "it was ignored through the API");
            return null;
        }
        if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item))
        {
            ItemPositionSkipped?.Invoke(item, "SelfSortingStorage owns it");
            return null;
        }

        // An item held only by an enemy does not count as held. Player-held or server-held items
        // do.
        bool isHeld = item.heldByPlayerOnServer || item.playerHeldBy != null
            || (item.isHeld && !item.isHeldByEnemy);
        item.transform.GetPositionAndRotation(out Vector3 position, out Quaternion rotation);
        if (isHeld)
        {
            cruiser = StartOfRound.Instance.attachedVehicle;
            // For a held item, the pose is where it would land if dropped. That point is converted
            // to world space when the drop region is the cruiser, and it is the floor position
            // otherwise.
            if (cruiser != null && cruiser.IsSpawned && ConfigManager.SaveCruiserItems.Value
                && (cruiser.vehicleID != 0 || !Plugin.HasV55Cruiser)
                && item.GetPhysicsRegionOfDroppedObject(
                    item.playerHeldBy,
                    out Vector3 localPosition,
                    true) == cruiser.NetworkObject)
            {
                position = cruiser.physicsRegion.physicsTransform.TransformPoint(localPosition);
            }
            else
            {
                cruiser = null;
                position = item.GetItemFloorPosition();
            }
            Vector3 restingRotation = item.itemProperties.restingRotation;
            float yawAngle = item.transform.eulerAngles.y;
            if (item.playerHeldBy != null)
            {
                // Yaw is taken from the holder's local Y angle, truncated to a whole number, plus
                // floorYOffset plus 90. A yaw of 37.8 with offset 0 gives 127.
                yawAngle = (int)item.playerHeldBy.transform.localEulerAngles.y
                    + item.itemProperties.floorYOffset + 90f;
            }
            rotation = Quaternion.Euler(
                restingRotation.x, yawAngle, restingRotation.z);
            Log.Debug("Calculated floor position for held item " + item.itemProperties.itemName);
        }

        SavedItemPose pose = new()
        {
            parentKind = ItemParentKind.Ship,
            worldPosition = position,
            worldRotation = rotation
        };
        if (!isHeld)
        {
            // For items not being held, any cruiser at the current position decides the parent.
            cruiser = Utility.CruiserAt(position, item.transform);
        }
        if (cruiser != null)
        {
            pose.parentKind = ItemParentKind.Cruiser;
            // The pose is stored relative to the cruiser transform, so the item follows the
            // cruiser when it is restored.
            pose.localPosition = cruiser.transform.InverseTransformPoint(position);
            pose.localRotation = Quaternion.Inverse(cruiser.transform.rotation) * rotation;
            return pose;
        }
        // Clipboards and sticky notes always keep a ship pose and are never tied to furniture.
        if (item is ClipboardItem || (item is PhysicsProp && item.itemProperties.itemName == "Sticky note"))
        {
            return pose;
        }

        FurnitureRelationship relationship = FurnitureRelationship.FromItem(item, out bool furnitureCandidate);
        // An item that is not a furniture candidate keeps its ship pose. A candidate whose
        // furniture cannot be resolved is skipped entirely.
        if (!furnitureCandidate)
        {
            return pose;
        }
        if (relationship == null)
        {
            ItemPositionSkipped?.Invoke(item, "its furniture or parent could not be found");
            return null;
        }
        if (ConfigManager.ExcludedUnlockables.Contains(relationship.FurnitureKey))
        {
            ItemPositionSkipped?.Invoke(item, $"its furniture {relationship.FurnitureKey} is excluded in the config");
            return null;
        }
        // A surface registered through the API can turn off automatic saving for all items on it.
        if (PlaceableObjectsSurfaceRegistry.TryGet(relationship.Surface, out PlaceableObjectsSurfaceRegistrationAPI surfaceRegistration)
            && !surfaceRegistration.AllowAutomaticSaving)
        {
            ItemPositionSkipped?.Invoke(item, $"{surfaceRegistration.OwnerGuid} disabled automatic saving for its surface through the API");
            return null;
        }

        furniture = relationship;
        pose.parentKind = ItemParentKind.Furniture;
        pose.furnitureKey = relationship.FurnitureKey.ToString();
        pose.furnitureParentPath = relationship.ParentPath;
        // The pose is stored relative to the furniture's item parent, which clients find again
        // through furnitureParentPath.
        pose.localPosition = relationship.ItemParent.InverseTransformPoint(item.transform.position);
        pose.localRotation = Quaternion.Inverse(relationship.ItemParent.rotation) * item.transform.rotation;
        return pose;
    }

    /// <summary>
    /// On the server, removes the item from hostItems and BasedItems. Clients keep no host entries,
    /// so it does nothing there.
    /// </summary>
    private static void Forget(GrabbableObject item)
    {
        if (!NetworkManager.Singleton.IsServer)
        {
            return;
        }
        hostItems.Remove(item.NetworkObjectId);
        PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
    }

    #endregion

    #region Client restoration

    /// <summary>
    /// Client only. Setting the flag lets the reply to the request that follows be placed.
    /// </summary>
    private static void UnlockablesSynced(StartOfRound round)
    {
        if (round.IsServer)
        {
            return;
        }
        _unlockablesSynced = true;
        RequestAssignments();
    }

    private static void RequestAssignments()
    {
        if (!NetworkManager.Singleton.IsListening)
        {
            return;
        }
        // The request carries no payload. The server replies with the full current state.
        if (!HatNet.SendToServer(RequestKey, string.Empty))
        {
            Log.Error("Current item data could not be requested from the server");
        }
    }

    /// <summary>
    /// The request data is ignored. Each request starts its own SendAssignments coroutine for that
    /// client.
    /// </summary>
    private static void AssignmentsRequested(ulong clientId, string data)
    {
        var round = StartOfRound.Instance;
        round.StartCoroutine(SendAssignments(round, clientId));
    }

    /// <summary>
    /// Rebuilds hostItems from the current game state instead of the restore results. It runs
    /// SaveItem with a throwaway JObject for every active spawned grabbable that has Dawn info,
    /// then sends the result to the one client that asked.
    /// </summary>
    private static IEnumerator SendAssignments(StartOfRound round, ulong clientId)
    {
        while (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.Reloading)
        {
            yield return null;
        }
        var networkManager = NetworkManager.Singleton;
        // Stops if the round has gone or the client disconnected while waiting for
        // SelfSortingStorage.
        if (round == null || !round.IsSpawned || !networkManager.IsListening
            || !networkManager.ConnectedClients.ContainsKey(clientId))
        {
            yield break;
        }
        hostItems.Clear();
        // The full spawned set is passed as items, so SaveItem can find belt bags among all
        // spawned objects.
        GrabbableObject[] items = networkManager.SpawnManager.SpawnedObjects.Values
            .Select(networkObject => networkObject.GetComponent<GrabbableObject>())
            .Where(item => item != null && item.gameObject.activeInHierarchy)
            .ToArray();
        foreach (GrabbableObject item in items)
        {
            if (item.itemProperties.GetDawnInfo() != null)
            {
                SaveItem(item, new JObject(), items);
            }
        }
        // Entries flagged valuesOnly carry no pose and go to variants. All other entries go to
        // items.
        var assignments = new ItemAssignmentList
        {
            items = hostItems.Values.Where(assignment => !assignment.valuesOnly).ToList(),
            variants = hostItems.Values.Where(assignment => assignment.valuesOnly).ToList()
        };
        int meshVariantCount = hostItems.Values.Count(assignment => assignment.meshVariant >= 0);
        int materialVariantCount = hostItems.Values.Count(assignment => assignment.materialVariant >= 0);
        int batteryCount = hostItems.Values.Count(assignment => assignment.batteryCharge >= 0f);
        int chemicalCount = hostItems.Values.Count(assignment => assignment.chemicalFuel >= 0f);
        int sprayPaintCount = hostItems.Values.Count(assignment => assignment.sprayPaintTank >= 0f);
        if (HatNet.SendToClient(AssignmentKey, clientId, JsonUtility.ToJson(assignments)))
        {
            Log.Debug($"Sent {assignments.items.Count} item positions, {meshVariantCount} mesh variants, {materialVariantCount} material variants, {batteryCount} battery charges, {chemicalCount} TZP fuel, and {sprayPaintCount} spray paint fuel to client {clientId}");
            ItemsSynced?.Invoke(assignments, clientId, true);
        }
        else
        {
            Log.Error($"Current item data could not be sent to client {clientId}");
        }
    }

    private static void AssignmentsReceived(ulong clientId, string data)
    {
        // Only non-server peers accept this message, and only from the server's client id.
        if (NetworkManager.Singleton.IsServer || clientId != NetworkManager.ServerClientId)
        {
            return;
        }
        try
        {
            var assignments = JsonUtility.FromJson<ItemAssignmentList>(data);
            var round = StartOfRound.Instance;
            if (assignments?.items == null)
            {
                return;
            }
            // ItemsSynced fires with false for received data, before any placement.
            ItemsSynced?.Invoke(assignments, clientId, false);
            foreach (var assignment in assignments.items)
            {
                // Items that are not in belt bags join BasedItems as soon as they are ready, even
                // before unlockables sync.
                if (assignment.pose.parentKind != ItemParentKind.BeltBag)
                {
                    round.WhenReady<GrabbableObject>(assignment.itemNetworkId,
                        item => PlaceableObjectsSurfaceRegistry.BasedItems.Add(item), 8f, 0);
                }
            }
            // Placement waits for unlockables, because furniture and cruiser parents must exist
            // first.
            if (_unlockablesSynced)
            {
                PlaceClientItems(round, assignments);
            }
        }
        catch (System.ArgumentException)
        {
            Log.Error("Item data received from the server could not be read");
        }
    }

    /// <summary>
    /// Applies values to every listed item, then places items by pose kind. Each assignment holds a
    /// reason in unplaced that is updated at each wait step and removed on success, so the summary
    /// names the last stage an item reached.
    /// </summary>
    private static void PlaceClientItems(StartOfRound round, ItemAssignmentList assignments)
    {
        if (assignments.items.Count == 0 && assignments.variants.Count == 0)
        {
            return;
        }
        // Counters on the received list are filled locally, and the summary reads them.
        assignments.colliderCounts = new Dictionary<string, int>();
        Dictionary<ItemAssignment, string> unplaced = new();
        foreach (ItemAssignment assignment in assignments.variants)
        {
            round.WhenReady<GrabbableObject>(assignment.itemNetworkId,
                item => RestoreItemValues(item, assignment, assignments), 8f, 4);
        }
        foreach (ItemAssignment assignment in assignments.items)
        {
            // The reason is set before waiting, so it stays if the item never becomes ready.
            unplaced[assignment] = "the item did not become ready for placement";
            round.WhenReady<GrabbableObject>(assignment.itemNetworkId,
                item => RestoreItemValues(item, assignment, assignments), 8f, 4);
            if (assignment.pose.parentKind == ItemParentKind.BeltBag)
            {
                unplaced[assignment] = "its belt bag could not be resolved";
                // The bag must be ready before the item. Only then does the inner wait for the
                // item start.
                round.WhenReady<BeltBagItem>(assignment.parentNetworkId, beltBag =>
                {
                    unplaced[assignment] = "the item did not become ready for placement";
                    round.WhenReady<GrabbableObject>(assignment.itemNetworkId, item =>
                    {
                        if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item))
                        {
                            PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
                            unplaced[assignment] = "SelfSortingStorage owns it";
                            return;
                        }
                        if (item.isHeld || item.heldByPlayerOnServer
                            || item.playerHeldBy != null || item.isHeldByEnemy)
                        {
                            unplaced[assignment] = "it was being held";
                            return;
                        }
                        if (!beltBag.objectsInBag.Contains(item))
                        {
                            beltBag.PutObjectInBagLocalClient(item);
                        }
                        Utility.ItemRestored?.Invoke(item, assignment.pose, null);
                        assignments.placedCount++;
                        unplaced.Remove(assignment);
                    }, 8f, 4);
                }, 8f, 0);
            }
            else if (assignment.pose.parentKind == ItemParentKind.Ship)
            {
                round.WhenReady<GrabbableObject>(assignment.itemNetworkId, item =>
                {
                    if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item))
                    {
                        PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
                        unplaced[assignment] = "SelfSortingStorage owns it";
                        return;
                    }
                    if (item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null || item.isHeldByEnemy)
                    {
                        unplaced[assignment] = "it was being held";
                        return;
                    }
                    if (Utility.PlaceShipPose(item, assignment.pose, assignments))
                    {
                        assignments.placedCount++;
                        unplaced.Remove(assignment);
                    }
                    else
                    {
                        unplaced[assignment] = "the item was no longer available when placement ran";
                    }
                }, 8f, 4);
            }
            else
            {
                // The parent NetworkObject is the cruiser itself, or furniture from which
                // furnitureParentPath leads to the item's parent.
                unplaced[assignment] = assignment.pose.parentKind == ItemParentKind.Cruiser
                    ? "its cruiser could not be resolved"
                    : "its furniture could not be resolved";
                round.WhenReady(assignment.parentNetworkId, (NetworkObject root) =>
                {
                    Transform parent = assignment.pose.parentKind == ItemParentKind.Cruiser
                        ? root.transform
                        : Utility.FurnitureParentFromPath(
                            root.transform, assignment.pose.furnitureParentPath);
                    if (parent == null)
                    {
                        unplaced[assignment] = $"its saved parent could not be found on {root.name}";
                        return;
                    }
                    unplaced[assignment] = "the item did not become ready for placement";
                    round.WhenReady<GrabbableObject>(assignment.itemNetworkId, item =>
                    {
                        if (Plugin.HasSelfSortingStorage && SelfSortingStorageCompat.OwnsPosition(item))
                        {
                            PlaceableObjectsSurfaceRegistry.BasedItems.Remove(item);
                            unplaced[assignment] = "SelfSortingStorage owns it";
                            return;
                        }
                        if (item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null || item.isHeldByEnemy)
                        {
                            unplaced[assignment] = "it was being held";
                            return;
                        }
                        if (Utility.PlaceFurniturePose(item, parent, assignment.pose, assignments))
                        {
                            assignments.placedCount++;
                            unplaced.Remove(assignment);
                        }
                        else
                        {
                            unplaced[assignment] = "the item was no longer available when placement ran";
                        }
                    }, 8f, 4);
                }, 8f, 0);
            }
        }
        // The summary runs after a fixed delay and reports whatever was placed by then.
        round.StartCoroutine(ClientPlacementSummary(round, assignments, unplaced));
    }

    private static IEnumerator ClientPlacementSummary(StartOfRound round,
        ItemAssignmentList assignments, Dictionary<ItemAssignment, string> unplaced)
    {
        // This is a real-time wait, so it is not affected by time scale.
        yield return clientSummaryDelay;
        if (round == null || !round.IsSpawned)
        {
            yield break;
        }
        Log.Info($"Client restored {assignments.placedCount} of {assignments.items.Count} item positions, {assignments.meshVariantCount} mesh variants, {assignments.materialVariantCount} material variants, {assignments.batteryCount} battery charges, {assignments.chemicalCount} TZP fuel and {assignments.sprayPaintCount} spray paint fuel from server");
        if (assignments.colliderCounts.Count > 0)
        {
            Log.Debug("Client restored " + string.Join(", ",
                assignments.colliderCounts.Select(entry => $"{entry.Value} item positions inside {entry.Key}")));
        }
        if (assignments.returnedToShipCount > 0)
        {
            Log.Debug($"Client returned {assignments.returnedToShipCount} items to the middle of the ship");
        }
        foreach (var (assignment, reason) in unplaced)
        {
            Log.Debug("Client has not restored the saved position for " + assignment.itemName + " because " + reason);
        }
    }

    /// <summary>
    /// Applies each value that is 0 or more and increments the matching counter on the list for
    /// logging. Indices are checked again against this item's variant arrays, and an index that is
    /// out of range is skipped with a warning.
    /// </summary>
    private static void RestoreItemValues(GrabbableObject item, ItemAssignment assignment, ItemAssignmentList assignments)
    {
        Mesh[] meshVariants = item.itemProperties.meshVariants;
        Material[] materialVariants = item.itemProperties.materialVariants;
        if (assignment.meshVariant >= 0)
        {
            if (meshVariants != null && assignment.meshVariant < meshVariants.Length
                && item.TryGetComponent(out MeshFilter meshFilter))
            {
                meshFilter.sharedMesh = meshVariants[assignment.meshVariant];
                assignments.meshVariantCount++;
                ItemValueRestored?.Invoke(item, "mesh variant", assignment.meshVariant);
            }
            else
            {
                Log.Warn($"Skipped unavailable mesh variant {assignment.meshVariant} for {item.itemProperties.itemName}");
            }
        }
        if (assignment.materialVariant >= 0)
        {
            if (materialVariants != null && assignment.materialVariant < materialVariants.Length
                && item.TryGetComponent(out MeshRenderer meshRenderer))
            {
                meshRenderer.sharedMaterial = materialVariants[assignment.materialVariant];
                assignments.materialVariantCount++;
                ItemValueRestored?.Invoke(item, "material variant", assignment.materialVariant);
            }
            else
            {
                Log.Warn($"Skipped unavailable material variant {assignment.materialVariant} for {item.itemProperties.itemName}");
            }
        }
        if (assignment.batteryCharge >= 0f)
        {
            // A charge of 0 or less creates an empty battery. ChargeBatteries then pushes the new
            // battery state to the item.
            item.insertedBattery = new Battery(assignment.batteryCharge <= 0f, assignment.batteryCharge);
            item.ChargeBatteries();
            assignments.batteryCount++;
            ItemValueRestored?.Invoke(item, "battery charge", assignment.batteryCharge);
        }
        if (assignment.chemicalFuel >= 0f)
        {
            if (item is TetraChemicalItem chemical)
            {
                chemical.fuel = assignment.chemicalFuel;
                // A fuel of 0 marks the item as used up, and any positive fuel clears that mark.
                chemical.itemUsedUp = assignment.chemicalFuel <= 0f;
                assignments.chemicalCount++;
                ItemValueRestored?.Invoke(item, "TZP fuel", assignment.chemicalFuel);
            }
            else
            {
                Log.Warn("Skipped saved TZP fuel for incompatible item " + item.itemProperties.itemName);
            }
        }
        if (assignment.sprayPaintTank >= 0f)
        {
            if (item is SprayPaintItem sprayPaint)
            {
                sprayPaint.sprayCanTank = assignment.sprayPaintTank;
                assignments.sprayPaintCount++;
                ItemValueRestored?.Invoke(item, "spray paint/weed killer fuel", assignment.sprayPaintTank);
            }
            else
            {
                Log.Warn("Skipped saved spray paint fuel for incompatible item " + item.itemProperties.itemName);
            }
        }
    }

    #endregion

    #region Item data

    /// <summary>
    /// Real-time wait before the client placement summary.
    /// </summary>
    private static readonly WaitForSecondsRealtime clientSummaryDelay = new(16.25f);
    /// <summary>
    /// Scaled-time wait before RestoreHost starts.
    /// </summary>
    private static readonly WaitForSeconds restoreDelay = new(0.5f);
    /// <summary>
    /// Keys in each item's extra save data. The internal ones are shared with other classes in this
    /// assembly.
    /// </summary>
    internal static readonly NamespacedKey PoseKey = NamespacedKey.From("baseditemsaving", "exact_pose");
    private static readonly NamespacedKey ItemIdKey = NamespacedKey.From("baseditemsaving", "item_id");
    internal static readonly NamespacedKey MeshVariantKey = NamespacedKey.From("baseditemsaving", "mesh_variant");
    internal static readonly NamespacedKey MaterialVariantKey = NamespacedKey.From("baseditemsaving", "material_variant");
    internal static readonly NamespacedKey BatteryChargeKey = NamespacedKey.From("baseditemsaving", "battery_charge");
    internal static readonly NamespacedKey ChemicalFuelKey = NamespacedKey.From("baseditemsaving", "chemical_fuel");
    internal static readonly NamespacedKey SprayPaintTankKey = NamespacedKey.From("baseditemsaving", "spray_paint_tank");
    internal static readonly NamespacedKey RemoveOnLoadKey = NamespacedKey.From("baseditemsaving", "remove_on_load");
    /// <summary>
    /// Message keys for the server-to-client assignments and the client-to-server request.
    /// </summary>
    private static readonly NamespacedKey AssignmentKey = NamespacedKey.From("baseditemsaving", "item_assignments");
    private static readonly NamespacedKey RequestKey = NamespacedKey.From("baseditemsaving", "item_assignments_request");
    /// <summary>
    /// Poses read by ReadItem that are waiting for RestoreHost, keyed by item.
    /// </summary>
    private static readonly Dictionary<GrabbableObject, SavedItemPose> pending = new();
    /// <summary>
    /// Saved variants and amounts waiting for RestoreHost, with -1 for none.
    /// </summary>
    private static readonly Dictionary<GrabbableObject, (int meshVariant, int materialVariant, float batteryCharge, float chemicalFuel, float sprayPaintTank)> pendingItemValues = new();
    /// <summary>
    /// Saved item id string to the item loaded under it, used to resolve belt-bag parents in this
    /// load.
    /// </summary>
    private static readonly Dictionary<string, GrabbableObject> loadedItems = new();
    private static Coroutine _restoreCoroutine;
    /// <summary>
    /// Current host-side assignment for each item, keyed by NetworkObjectId.
    /// </summary>
    private static readonly Dictionary<ulong, ItemAssignment> hostItems = new();
    /// <summary>
    /// Extra data written during the current save, kept until GameSaved counts it.
    /// </summary>
    private static readonly Dictionary<GrabbableObject, JObject> collectedItems = new();
    /// <summary>
    /// True on a client once unlockables have synced this round. Until then, received assignments
    /// are not placed.
    /// </summary>
    private static bool _unlockablesSynced;
    /// <summary>
    /// Hooks raised when a value is applied, a position is skipped, an item is removed on load, or
    /// assignments are sent or received.
    /// </summary>
    internal static System.Action<GrabbableObject, string, float> ItemValueRestored;
    internal static System.Action<GrabbableObject, string> ItemPositionSkipped;
    internal static System.Action<GrabbableObject, string> ItemRemoved;
    internal static System.Action<ItemAssignmentList, ulong?, bool> ItemsSynced;

    /// <summary>
    /// Stops any running restore and empties all shared state, including the registry's ignore list
    /// and BasedItems, so the next round starts empty.
    /// </summary>
    private static void RoundCleared(StartOfRound round)
    {
        if (_restoreCoroutine != null)
        {
            round.StopCoroutine(_restoreCoroutine);
            _restoreCoroutine = null;
        }
        _unlockablesSynced = false;
        pending.Clear();
        pendingItemValues.Clear();
        loadedItems.Clear();
        hostItems.Clear();
        PlaceableObjectsSurfaceRegistry.IgnoredItems.Clear();
        PlaceableObjectsSurfaceRegistry.BasedItems.Clear();
        collectedItems.Clear();
    }

    #endregion
}
