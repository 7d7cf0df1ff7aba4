using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dawn;
using Dawn.Internal;
using HarmonyLib;
using HatLib;
using MelM.PocketLib;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

namespace BasedItemSaving.Example;

/// <summary>
/// The part that the mod loader and the game play in the real world, and no more: it lists the
/// installed plug-ins, loads BasedItemSaving through the stand-in loader so that Plugin.Awake runs,
/// then plays the game's steps: a new game saved, a saved game loaded as host, one client served
/// and played, with the messages between them carried by hand.
/// </summary>
public sealed class Game {
    public const string SelfSortingStorageGuid = "zigzag.SelfSortingStorage";
    public const string PocketRoomsLibGuid = "MelanieMelicious.pocketRoomLib";
    public const string V55CruiserGuid = "scandal.v55cruiser";
    private static readonly string[] RequiredGuids = ["com.github.teamxiaolan.dawnlib", "com.github.teamxiaolan.dawnlib.dusk", "LordaVex.Lib"];
    /// <summary>What a client running the plug-in sends the host to ask for the item state.</summary>
    public static readonly NamespacedKey RequestKey = NamespacedKey.From("baseditemsaving", "item_assignments_request");
    private readonly List<(Vector3 Position, GrabbableObject Item, JObject Data)> loaded = new();
    private readonly bool selfSortingStorage;
    private readonly bool pocketRooms;
    private NetworkManager network;

    private Game(string folder, BaseUnityPlugin plugin, string[] guids) {
        Folder = folder;
        Plugin = plugin;
        selfSortingStorage = guids.Contains(SelfSortingStorageGuid);
        pocketRooms = guids.Contains(PocketRoomsLibGuid);
    }

    public string Folder { get; }
    public string SavePath => Path.Combine(Folder, "save.json");
    public BaseUnityPlugin Plugin { get; }
    public Ship Ship { get; private set; }

    /// <summary>
    /// Starts the game process with the plug-in installed beside DawnLib and HatLib and the other
    /// plug-ins named. Nothing of an earlier game in this process stays.
    /// </summary>
    public static Game Start(string folder, params string[] guids) {
        Frames.StopAll();
        NetworkManager.Singleton?.Shutdown();
        // By owner, not by patch method: each load of the plug-in is a copy with the same module id,
        // which Harmony cannot tell apart when it looks patch methods up again.
        var harmony = new Harmony("BasedItemSaving.Example");
        foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToList()) {
            harmony.Unpatch(original, HarmonyPatchType.All, "*");
        }
        DawnItemSaveEvents.OnCollectExtraSaveData = null;
        DawnItemSaveEvents.OnLoadExtraSaveData = null;
        RoundEvents.OnRoundStart = RoundEvents.OnShipItemsLoaded = RoundEvents.OnShipUnlockablesSynced = null;
        RoundEvents.OnLocalDisconnect = RoundEvents.OnDestroy = null;
        RoundEvents.OnGameSaved = null;
        HatNet.Outbox.Clear();
        ItemSaveDataHandler.ValidItemSpawningColliders.Clear();
        UnlockableSaveDataHandler.placeableShipObjects.Clear();
        MelShipBoundsCheck.roomBounds.Clear();
        Chainloader.PluginInfos.Clear();

        Paths.ConfigPath = Path.Combine(folder, "config");
        foreach (string guid in RequiredGuids.Concat(guids)) {
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        }
        BaseUnityPlugin plugin = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BasedItemSaving.dll")).Single();
        return new Game(folder, plugin, guids);
    }

    /// <summary>A new game as host: the ship and its items, and the round started.</summary>
    public void NewGame() {
        StartNetwork(host: true);
        Ship.PlaceNewGameItems();
        RoundEvents.OnRoundStart?.Invoke(Ship.Round);
    }

    /// <summary>
    /// Writes each ship item's name, the position the game saves and its extra data. A loaded item
    /// hands on the extra data it was loaded with, as the game keeps it.
    /// </summary>
    public void Save() {
        var saved = new JArray();
        foreach (GrabbableObject item in ItemSaveDataHandler.AllShipItems) {
            JObject extraData = loaded.FirstOrDefault(entry => entry.Item == item).Data ?? new JObject();
            DawnItemSaveEvents.OnCollectExtraSaveData?.Invoke(item, extraData);
            Vector3 position = item.transform.position;
            saved.Add(new JObject { ["name"] = item.itemProperties.itemName, ["position"] = new JArray(position.x, position.y, position.z), ["data"] = extraData });
        }
        Directory.CreateDirectory(Folder);
        File.WriteAllText(SavePath, saved.ToString());
        RoundEvents.OnGameSaved?.Invoke();
    }

    /// <summary>
    /// Loads the saved game as host: each item spawns where the game saved it and gets its extra
    /// data, SelfSortingStorage reloads its cupboard, then the round starts and the items count as
    /// loaded. The host's restore runs in the frames that follow.
    /// </summary>
    public void LoadGame() {
        StartNetwork(host: true);
        foreach (JToken entry in JArray.Parse(File.ReadAllText(SavePath))) {
            string name = entry["name"]!.Value<string>()!;
            JToken saved = entry["position"]!;
            var position = new Vector3(saved[0]!.Value<float>(), saved[1]!.Value<float>(), saved[2]!.Value<float>());
            GrabbableObject item = Ship.Spawn(name, position, Ship.RestingRotation(name));
            var extraData = (JObject)entry["data"]!;
            loaded.Add((position, item, extraData));
            DawnItemSaveEvents.OnLoadExtraSaveData?.Invoke(item, extraData);
        }
        ReloadCupboard();
        RoundEvents.OnRoundStart?.Invoke(Ship.Round);
        RoundEvents.OnShipItemsLoaded?.Invoke(Ship.Round);
    }

    /// <summary>A client connects and asks for the item state; returns what the host sent it.</summary>
    public HatMessage ServeClient(ulong clientId) {
        network.ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };
        HatNet.Deliver(new HatMessage(RequestKey, true, null, string.Empty), clientId);
        Frames.Run(1f);
        HatMessage answer = null;
        while (HatNet.Outbox.TryDequeue(out HatMessage message)) {
            if (message.ClientId == clientId) {
                answer = message;
            }
        }
        return answer;
    }

    /// <summary>
    /// Plays the client that the host answered: the round is cleared, the client spawns the same
    /// items with the host's ids where the game loaded them, and gets the host's answer after the
    /// unlockables sync. Its requests wait in the outbox, which the host has already answered.
    /// </summary>
    public void PlayClient(HatMessage answer) {
        RoundEvents.OnLocalDisconnect?.Invoke(Ship.Round);
        var hostItems = loaded.Where(entry => entry.Item != null)
            .Select(entry => (entry.Item.itemProperties.itemName, entry.Position, entry.Item.NetworkObjectId)).ToList();
        network.Shutdown();
        StartNetwork(host: false);
        foreach ((string name, Vector3 position, ulong networkObjectId) in hostItems) {
            Ship.Spawn(name, position, Ship.RestingRotation(name), null, networkObjectId);
        }
        ReloadCupboard();
        RoundEvents.OnRoundStart?.Invoke(Ship.Round);
        RoundEvents.OnShipUnlockablesSynced?.Invoke(Ship.Round);
        if (answer != null) {
            HatNet.Deliver(answer, NetworkManager.ServerClientId);
        }
    }

    public void PrintItems(string side) {
        foreach (GrabbableObject item in Ship.Items.Where(item => item != null)) {
            Console.WriteLine($"{side}: {item.itemProperties.itemName} at {item.transform.position:F3} rotation {item.transform.eulerAngles:F1} on {item.transform.parent?.name}");
        }
    }

    private void StartNetwork(bool host) {
        Ship?.Destroy();
        network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (host) {
            network.StartHost();
        }
        else {
            network.StartClient();
        }
        Ship = new Ship(selfSortingStorage, pocketRooms);
    }

    /// <summary>SelfSortingStorage puts the item it saved back into its cupboard.</summary>
    private void ReloadCupboard() {
        if (Ship.Cupboard == null) {
            return;
        }
        GrabbableObject cupboardItem = Ship.Items.FirstOrDefault(item => item.itemProperties.itemName == Ship.CupboardItem);
        if (cupboardItem != null) {
            Ship.Cupboard.placedItems[0] = cupboardItem;
            Ship.Cupboard.StartCoroutine(Ship.Cupboard.ReloadPlacedItems());
        }
    }
}
