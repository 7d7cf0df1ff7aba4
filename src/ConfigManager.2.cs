using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Dawn;

namespace BasedItemSaving;

/// <summary>
/// Holds settings bound from the plugin config; Bind must run before any reader touches
/// saveCruiserItems, which stays null until then.
/// </summary>
internal static class ConfigManager {
    internal static ConfigEntry<bool> saveCruiserItems = null!;

    internal static readonly HashSet<NamespacedKey<DawnUnlockableItemInfo>> excludedUnlockables = new();

    internal static void Bind(ConfigFile config) {
        saveCruiserItems = config.Bind(
            "Item Saving",
            "Save Cruiser Items",
            true,
            "Save and restore items inside the company cruiser"
        );
        // The default is one comma-separated string; entries may carry stray spaces or be empty,
        // and ReadExclusions handles both.
        var exclusions = config.Bind(
            "Item Saving",
            "Excluded Unlockables",
            "misideitems:houseteleporter,melaniepocketroom:melmstockroomzero, melaniepocketroom:melmbedroomzero, melaniepocketroom:melmbedroomone, unknown_lib:basement, unknown_lib:house, unknown_lib:poolroom, unknown_lib:garden,  melaniecrafting:workbench, melaniecrafting:crucible,  melaniemeliciouscooked:grinder, melaniemeliciouscooked:blender, melaniemeliciouscooked:crockpot, melaniemeliciouscooked:toasteroven, melaniemeliciouscooked:portablegrill, melaniemeliciouscooked:oven, melaniemeliciouscooked:minifridge, melaniemeliciouscooked:plantera, melaniemeliciouscooked:planterb, melaniemeliciouscooked:planterc, melaniemeliciouscooked:trellisa, melaniemeliciouscooked:trellisb, melaniemeliciouscooked:plantershelfa,  melaniemeliciouscooked:barrela, melaniemeliciouscooked:barrelb, melaniemeliciouscooked:wineracka, melaniemeliciouscooked:beeboxa, melaniemeliciouscooked:pota, melaniemeliciouscooked:icecreammaker, melaniemeliciouscooked:seedmaker",
            "Unlockables that should be ignored and excluded from item reparenting"
        );
        ReadExclusions(exclusions.Value);
        // Re-parses on every change so edits made while the game runs take effect without a
        // restart.
        exclusions.SettingChanged += (_, _) => ReadExclusions(exclusions.Value);
    }

    /// <summary>
    /// Rebuilds the set from scratch, so a removed entry stops being excluded. An empty string
    /// leaves the set empty; duplicates collapse in the HashSet.
    /// </summary>
    private static void ReadExclusions(string value) {
        excludedUnlockables.Clear();
        foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
            var key = raw.Trim();
            if (NamespacedKey.TryParse(key, out var typed)) {
                excludedUnlockables.Add(typed.AsTyped<DawnUnlockableItemInfo>());
            } else {
                Log.Warn($"Skipped invalid excluded unlockable key {key}");
            }
        }
    }
}
