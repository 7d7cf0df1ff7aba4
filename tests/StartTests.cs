/*
 * Checks plugin startup. It binds the config, turns on SelfSortingStorage and PocketRoomsLib
 * support only when they are installed, refuses to start when DawnLib item saving is turned off,
 * and parses the Excluded Unlockables list. Tests read the plugin's config file from the test
 * folder and use Harmony patch info to see which patches were applied.
 */
using System.IO;
using System.Linq;
using BasedItemSaving.Example;
using BepInEx.Configuration;
using Dawn;
using HarmonyLib;
using SelfSortingStorage.Cupboard;
using Xunit;

namespace BasedItemSaving.Tests;

public class StartTests : GameTest {
    private string PluginConfig => File.ReadAllText(Path.Combine(Folder, "config", "LordaVex.BasedItemSaving.cfg"));

    [Fact]
    public void Start_binds_the_settings_and_patches_SelfSortingStorage_only_when_it_is_installed() {
        Start();
        Assert.Contains("[Info:LordaVex.BasedItemSaving] BasedItemSaving 1.2.1 loaded", Log);
        Assert.DoesNotContain("compatibility enabled", Log);
        // Without the SelfSortingStorage GUID, the cupboard's spawn method gets no postfix; the
        // empty list covers a method with no patch info at all.
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(SmartCupboard), nameof(SmartCupboard.OnNetworkSpawn)))?.Postfixes ?? []);

        Start(Game.SelfSortingStorageGuid, Game.PocketRoomsLibGuid);
        Assert.Contains("SelfSortingStorage compatibility enabled", Log);
        Assert.Contains("PocketRoomsLib compatibility enabled", Log);
        // With SelfSortingStorage installed, ReloadPlacedItems gets exactly one postfix, owned by
        // this plugin's ID.
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(SmartCupboard), nameof(SmartCupboard.ReloadPlacedItems)));
        Assert.Equal("LordaVex.BasedItemSaving", patches.Postfixes.Single().owner);
        Assert.Contains("Save Cruiser Items = true", PluginConfig);
        Assert.Contains("Verbose Logging = false", PluginConfig);
        Assert.Contains("Excluded Unlockables = misideitems:houseteleporter,", PluginConfig);
    }

    [Fact]
    public void Start_logs_the_error_and_starts_nothing_when_DawnLib_item_saving_is_disabled() {
        Directory.CreateDirectory(Path.Combine(Folder, "config"));
        // A DawnLib config with item saving turned off is written before Start, so it is read at
        // startup.
        File.WriteAllText(Path.Combine(Folder, "config", "com.github.teamxiaolan.dawnlib.cfg"), "[Item Saving]\nDisable Item Saving = true\n");

        Start(Game.SelfSortingStorageGuid);

        Assert.Contains("[Error:LordaVex.BasedItemSaving] BasedItemSaving could not start because DawnLib item saving is disabled", Log);
        Assert.DoesNotContain("loaded", Log);
        Assert.DoesNotContain("compatibility enabled", Log);
        Assert.DoesNotContain("Excluded Unlockables", PluginConfig);
        // When startup stops here, nothing is loaded, no compatibility is enabled, no exclusions
        // are bound and no save-data handler is hooked.
        Assert.Null(DawnItemSaveEvents.OnCollectExtraSaveData);
    }

    [Fact]
    public void Excluded_unlockables_skip_bad_keys_and_are_read_again_when_changed_while_running() {
        // "Not A Key" is skipped with a warning. The locker exclusion does not stop the cube on
        // the cabinet from being saved.
        WriteSetting("Excluded Unlockables", "Not A Key, basedship:locker");
        Game game = Start();
        Assert.Contains("[Warning:LordaVex.BasedItemSaving] Skipped invalid excluded unlockable key Not A Key", Log);
        game.NewGame();
        game.Save();
        Assert.NotNull(SavedData("Toy cube")["baseditemsaving:exact_pose"]);

        // Config.Bind returns the entry the plugin already bound, so setting Value changes the
        // setting at runtime. Each change is parsed again at once and warns about bad keys.
        ConfigEntry<string> exclusions = game.Plugin.Config.Bind("Item Saving", "Excluded Unlockables", "", "");
        exclusions.Value = "basedship:cabinet,also:bad:key";
        Assert.Contains("Skipped invalid excluded unlockable key also:bad:key", Log);
        game.Save();
        Assert.Null(SavedData("Toy cube")["baseditemsaving:exact_pose"]);

        // Clearing the list brings back saving for the cabinet.
        exclusions.Value = string.Empty;
        game.Save();
        Assert.NotNull(SavedData("Toy cube")["baseditemsaving:exact_pose"]);
    }
}
