using BasedItemSaving.Compat;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dawn.Internal;
using HarmonyLib;

namespace BasedItemSaving;

[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.teamxiaolan.dawnlib.dusk", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("LordaVex.Lib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("zigzag.SelfSortingStorage", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MelanieMelicious.pocketRoomLib", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("scandal.v55cruiser", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(ModGuid, ModName, ModVersion)]
internal class Plugin : BaseUnityPlugin {
    private const string ModGuid = "LordaVex.BasedItemSaving";
    private const string ModName = "BasedItemSaving";
    private const string ModVersion = "1.1.1";
    private const string SelfSortingStorageGuid = "zigzag.SelfSortingStorage";
    private const string PocketRoomsLibGuid = "MelanieMelicious.pocketRoomLib";
    private const string V55CruiserGuid = "scandal.v55cruiser";

    internal static ManualLogSource Mls = null!;
    /// <summary>
    /// Evaluated once when Plugin is first touched, from what the chainloader has already
    /// registered.
    /// </summary>
    internal static readonly bool HasSelfSortingStorage = Chainloader.PluginInfos.ContainsKey(SelfSortingStorageGuid);
    internal static readonly bool HasPocketRoomsLib = Chainloader.PluginInfos.ContainsKey(PocketRoomsLibGuid);
    internal static readonly bool HasV55Cruiser = Chainloader.PluginInfos.ContainsKey(V55CruiserGuid);

    /// <summary>
    /// The log source is created first so the early-exit error below can be written.
    /// </summary>
    private void Awake() {
        Mls = BepInEx.Logging.Logger.CreateLogSource(ModGuid);
        // This add-on needs DawnLib item saving, so with it off nothing is bound, patched or
        // initialised.
        if (DawnConfig.DisableDawnItemSaving.Value) {
            Log.Error("BasedItemSaving could not start because DawnLib item saving is disabled");
            return;
        }
        ConfigManager.Bind(Config);
        // Compatibility patches are applied only when the optional plugin is present, so its types
        // are never touched otherwise.
        if (HasSelfSortingStorage) {
            new Harmony(ModGuid).PatchAll(typeof(SelfSortingStorageCompat));
            Log.Info("SelfSortingStorage compatibility enabled");
        }
        if (HasPocketRoomsLib) {
            Log.Info("PocketRoomsLib compatibility enabled");
        }
        Saving.ShipItemSaving.Init();
        Log.Info($"{ModName} {ModVersion} loaded");
    }
}
