/*
 * Reads this plugin's settings through BepInEx and keeps a parsed set of excluded unlockable keys
 * in step with the exclusion setting. Bind must run after the log source exists, because parsing
 * can warn through Log. It parses the list at once and again whenever that entry changes, so other
 * code can use ExcludedUnlockables and the two flags only after Bind.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Dawn;

namespace BasedItemSaving;

internal static class ConfigManager {
    /// <summary>
    /// Rebuilt from scratch on each parse, and as a set it holds a key listed twice only once.
    /// </summary>
    internal static readonly HashSet<NamespacedKey<DawnUnlockableItemInfo>> ExcludedUnlockables = [];

    internal static ConfigEntry<bool> SaveCruiserItems = null!;
    internal static ConfigEntry<bool> VerboseLogging = null!;

    internal static void Bind(ConfigFile config) {
        VerboseLogging = config.Bind(
            "Internal",
            "Verbose Logging",
            false,
            "Enables verbose logging for debugging purposes"
        );
        SaveCruiserItems = config.Bind(
            "Item Saving",
            "Save Cruiser Items",
            true,
            "Save and restore items inside the company cruiser"
        );
        ConfigEntry<string> exclusions = config.Bind(
            "Item Saving",
            "Excluded Unlockables",
            "misideitems:houseteleporter,melaniepocketroom:melmstockroomzero, melaniepocketroom:melmbedroomzero, melaniepocketroom:melmbedroomone, unknown_lib:basement, unknown_lib:house, unknown_lib:poolroom, unknown_lib:garden, " +
            " melaniecrafting:workbench, melaniecrafting:crucible, " +
            " melaniemeliciouscooked:grinder, melaniemeliciouscooked:blender, melaniemeliciouscooked:crockpot, melaniemeliciouscooked:toasteroven, melaniemeliciouscooked:portablegrill, melaniemeliciouscooked:oven, melaniemeliciouscooked:minifridge, melaniemeliciouscooked:plantera, melaniemeliciouscooked:planterb, melaniemeliciouscooked:planterc, melaniemeliciouscooked:trellisa, melaniemeliciouscooked:trellisb, melaniemeliciouscooked:plantershelfa, " +
            " melaniemeliciouscooked:barrela, melaniemeliciouscooked:barrelb, melaniemeliciouscooked:wineracka, melaniemeliciouscooked:beeboxa, melaniemeliciouscooked:pota, melaniemeliciouscooked:icecreammaker, melaniemeliciouscooked:seedmaker",
            "Unlockables that should be ignored and excluded from item reparenting"
        );
        ReadExclusions(exclusions.Value);
        // Reparses whenever the entry changes, so edits made while the game runs take effect
        // without a restart.
        exclusions.SettingChanged += (_, _) => ReadExclusions(exclusions.Value);
    }

    private static void ReadExclusions(string value) {
        // Clearing first makes keys deleted from the setting drop out instead of lingering.
        ExcludedUnlockables.Clear();
        // RemoveEmptyEntries drops zero-length pieces, such as the one after a trailing comma, and
        // the spaces around each key are trimmed below.
        foreach (string namespacedKey in value.Split(',', System.StringSplitOptions.RemoveEmptyEntries)) {
            var trimmed = namespacedKey.Trim();
            if (NamespacedKey.TryParse(trimmed, out var parsed)) {
                ExcludedUnlockables.Add(parsed.AsTyped<DawnUnlockableItemInfo>());
            }
            else {
                // A bad key is logged and skipped, so the rest of the list still applies.
                Log.Warn($"Skipped invalid excluded unlockable key {trimmed}");
            }
        }
    }
}
