/*
 * Checks restoring saved items when a host loads. Saved poses and values are applied, items marked
 * for removal are despawned, and bad saved values are skipped with a warning. Items outside every
 * saving bound, or whose furniture part is missing, go to the middle of the ship. Animated items
 * wait until their animation ends and are left alone if they were moved or picked up while
 * waiting. Each test saves through SaveNewGame, sometimes edits the stored data with
 * EditSavedData, and then loads.
 */
using System.Linq;
using BasedItemSaving.Example;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BasedItemSaving.Tests;

public class LoadTests : GameTest {
    /// <summary>
    /// This is the spot that items without a usable saved place are sent to.
    /// </summary>
    private static readonly Vector3 MiddleOfShip = new(0f, 0.1f, -7f);

    [Fact]
    public void Load_restores_each_saved_pose_and_value_on_the_host_and_despawns_items_marked_for_removal() {
        // The spray paint is deactivated before saving, so it is marked for removal and despawned
        // on load. That is why spray paint fuel counts 0 in the log.
        var saved = Poses(SaveNewGame(game => Item(game, "Spray paint").deactivated = true));

        Game loaded = LoadSavedGame();

        foreach (string name in new[] { "Large axle", "Pro-flashlight", "TZP-Inhalant", "Coffee mug", "Belt bag", "Key", "Toy cube", "Whoopie cushion", "Clock" }) {
            AssertPose(saved[name], Item(loaded, name));
        }
        GrabbableObject mug = Item(loaded, "Coffee mug");
        Assert.Same(mug.itemProperties.meshVariants[2], mug.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(mug.itemProperties.materialVariants[3], mug.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Equal(0.42f, Item(loaded, "Pro-flashlight").insertedBattery.charge);
        Assert.Equal(0.3f, ((TetraChemicalItem)Item(loaded, "TZP-Inhalant")).fuel);
        Assert.Contains(Item(loaded, "Key"), ((BeltBagItem)Item(loaded, "Belt bag")).objectsInBag);
        Assert.DoesNotContain(loaded.Ship.Items, item => item != null && item.itemProperties.itemName == "Spray paint");
        // Only 12 objects are still spawned once the removed spray paint is gone.
        Assert.Equal(12, NetworkManager.Singleton.SpawnManager.SpawnedObjects.Count);
        Assert.Contains("[Info:LordaVex.BasedItemSaving] Restored 9 item positions, 1 mesh variants, 1 material variants, 1 battery charges, 1 TZP fuel and 0 spray paint fuel", Log);
    }

    [Fact]
    public void Saved_values_are_checked_and_bad_ones_are_warned_about_and_skipped() {
        SaveNewGame();
        // Each edit breaks one value in its own way: a bad type, mesh index 3, a material given as
        // text, a charge of 1.5 and fuel given as text.
        EditSavedData("Large axle", data => data["baseditemsaving:exact_pose"]["worldPosition"] = "not a position");
        EditSavedData("Coffee mug", data => {
            data["baseditemsaving:mesh_variant"] = 3;
            data["baseditemsaving:material_variant"] = "teal";
        });
        EditSavedData("Pro-flashlight", data => data["baseditemsaving:battery_charge"] = 1.5f);
        EditSavedData("TZP-Inhalant", data => data["baseditemsaving:chemical_fuel"] = "full");

        Game game = LoadSavedGame();

        Assert.Contains("[Warning:LordaVex.BasedItemSaving] Skipped unreadable saved position for Large axle", Log);
        Assert.Contains("Skipped invalid saved mesh variant index 3 for Coffee mug", Log);
        Assert.Contains("Skipped invalid saved material variant data for Coffee mug", Log);
        Assert.Contains("Skipped invalid saved battery charge value 1.5 for Pro-flashlight", Log);
        Assert.Contains("Skipped invalid saved TZP fuel data for TZP-Inhalant", Log);
        // Every bad value leaves the spawned state in place: resting rotation, mesh variant 0, and
        // a charge and fuel of 1.
        Assert.True(game.Ship.RestingRotation("Large axle") == Item(game, "Large axle").transform.rotation);
        GrabbableObject mug = Item(game, "Coffee mug");
        Assert.Same(mug.itemProperties.meshVariants[0], mug.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(1f, Item(game, "Pro-flashlight").insertedBattery.charge);
        Assert.Equal(1f, ((TetraChemicalItem)Item(game, "TZP-Inhalant")).fuel);
    }

    [Fact]
    public void Items_outside_every_saving_bound_or_off_a_missing_furniture_part_go_back_to_the_middle_of_the_ship() {
        SaveNewGame();
        // Position (100, 0, 100) lies outside every bound, and parent path "4" names a furniture
        // part that does not exist. The warning counts only the cube, but both items are returned.
        EditSavedData("Large axle", data => data["baseditemsaving:exact_pose"]["worldPosition"] = new JObject { ["x"] = 100f, ["y"] = 0f, ["z"] = 100f });
        EditSavedData("Toy cube", data => data["baseditemsaving:exact_pose"]["furnitureParentPath"] = "4");

        Game game = LoadSavedGame();

        foreach (string name in new[] { "Large axle", "Toy cube" }) {
            Assert.True(MiddleOfShip == Item(game, name).transform.position, $"{name} at {Item(game, name).transform.position}");
            Assert.Equal("HangarShip", Item(game, name).transform.parent.name);
        }
        Assert.Contains("[Warning:LordaVex.BasedItemSaving] Moved 1 items to the ship because their saved furniture or parent could not be found", Log);
        Assert.Contains("Returned 2 items to the middle of the ship", Log);
    }

    [Fact]
    public void An_animated_item_is_restored_once_its_animation_has_finished() {
        var saved = Poses(SaveNewGame());
        Game game = Start();
        game.LoadGame();

        // After one second the axle is restored but the clock is not. The clock gets its pose only
        // after another second, once its animation has finished.
        Frames.Run(1f);
        AssertPose(saved["Large axle"], Item(game, "Large axle"));
        Assert.False(saved["Clock"].Rotation == Item(game, "Clock").transform.rotation);
        Frames.Run(1f);
        AssertPose(saved["Clock"], Item(game, "Clock"));
        Assert.Contains("Restored animated item Clock position", Log);
    }

    [Theory]
    [InlineData("moved", "Animated item Clock world position changed from (0.000000, 0.100000, -3.000000) to (0.500000, 0.100000, -3.000000)")]
    [InlineData("picked up", "Skipped saved position for animated item Clock because it was picked up before restoration")]
    public void An_animated_item_moved_or_picked_up_while_it_waits_is_left_alone(string change, string line) {
        SaveNewGame();
        Game game = Start();
        game.LoadGame();
        Frames.Run(1f);
        GrabbableObject clock = Item(game, "Clock");
        // Either change happens after the first second, while the clock is still waiting for its
        // animation.
        if (change == "moved") {
            clock.transform.position += new Vector3(0.5f, 0f, 0f);
        }
        else {
            clock.hasBeenHeld = true;
        }
        // The rotation is taken after the change, so the check shows that the waiting restore
        // never ran.
        Quaternion rotation = clock.transform.rotation;

        Frames.Run(2f);

        Assert.Contains(line, Log);
        Assert.True(rotation == clock.transform.rotation);
        Assert.DoesNotContain("Restored animated item", Log);
    }
}
