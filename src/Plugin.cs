/*
 * BepInEx entry point that sets up logging and refuses to start when the Dawn item saving it
 * builds on is switched off. Otherwise it binds config, patches the optional storage mod and
 * starts ship item saving. The dependency attributes make the hard dependencies, and any present
 * soft ones, load first, so the static presence flags read the chainloader's plugin table after
 * those plugins are registered. Debug handlers are wired onto the saving and round events only
 * when verbose logging is on at startup.
 */
using BasedItemSaving.Compat;
using BasedItemSaving.Saving;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dawn;
using Dawn.Internal;
using HarmonyLib;
using HatLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BasedItemSaving;

[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.teamxiaolan.dawnlib.dusk", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("LordaVex.Lib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(SelfSortingStorageGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(PocketRoomsLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(V55CruiserGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(ModGuid, ModName, ModVersion)]
internal class Plugin : BaseUnityPlugin {
    private const string ModGuid = "LordaVex.BasedItemSaving";
    private const string ModName = "BasedItemSaving";
    private const string ModVersion = "1.2.1";
    private const string SelfSortingStorageGuid = "zigzag.SelfSortingStorage";
    private const string PocketRoomsLibGuid = "MelanieMelicious.pocketRoomLib";
    private const string V55CruiserGuid = "scandal.v55cruiser";

    /// <summary>
    /// Evaluated once at type initialization, and other classes check these before touching an
    /// optional mod's types.
    /// </summary>
    internal static readonly bool HasSelfSortingStorage = Chainloader.PluginInfos.ContainsKey(SelfSortingStorageGuid);
    internal static readonly bool HasPocketRoomsLib = Chainloader.PluginInfos.ContainsKey(PocketRoomsLibGuid);
    internal static readonly bool HasV55Cruiser = Chainloader.PluginInfos.ContainsKey(V55CruiserGuid);
    /// <summary>
    /// Assigned first in Awake, because Log calls made before that would hit null.
    /// </summary>
    internal static ManualLogSource Mls = null!;

    private void Awake() {
        Mls = BepInEx.Logging.Logger.CreateLogSource(ModGuid);

        // Returning here leaves ConfigManager unbound and ShipItemSaving uninitialized.
        if (DawnConfig.DisableDawnItemSaving.Value) {
            Log.Error("BasedItemSaving could not start because DawnLib item saving is disabled");
            return;
        }

        ConfigManager.Bind(Config);
        if (HasSelfSortingStorage) {
            // PatchAll with a type applies only the patches declared on that class, and only when
            // the mod is present.
            new Harmony(ModGuid).PatchAll(typeof(SelfSortingStorageCompat));
            Log.Info("SelfSortingStorage compatibility enabled");
        }
        if (HasPocketRoomsLib) {
            Log.Info("PocketRoomsLib compatibility enabled");
        }

        ShipItemSaving.Init();

        // Verbose logging
        if (ConfigManager.VerboseLogging.Value) {
            DawnItemSaveEvents.OnCollectExtraSaveData += VerboseLogging.ItemSaved;
            RoundEvents.OnRoundStart += VerboseLogging.CollidersFound;
            Utility.ItemRestored += VerboseLogging.ItemRestored;
            Utility.ItemReturningToShip += VerboseLogging.ItemReturningToShip;
            ShipItemSaving.ItemPositionSkipped += VerboseLogging.ItemPositionSkipped;
            ShipItemSaving.ItemRemoved += VerboseLogging.ItemRemoved;
            ShipItemSaving.ItemValueRestored += VerboseLogging.ItemValueRestored;
            ShipItemSaving.ItemsSynced += VerboseLogging.ItemsSynced;
            if (HasPocketRoomsLib) {
                RoundEvents.OnRoundStart += VerboseLogging.PocketRoomsCollidersFound;
            }
        }
        Log.Info($"BasedItemSaving {ModVersion} loaded");
    }
}
