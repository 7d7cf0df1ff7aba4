/*
 * Checks what a save writes into each item's DawnLib data. This covers the exact pose with its
 * parent kind, the item ID, mesh and material variants, battery charge, TZP fuel, spray paint tank
 * and removal marks. Tests read the stored JSON back through SavedData and rebuild vectors and
 * quaternions from its x, y, z and w fields. They also check where held items are saved and which
 * items get no pose.
 */
using System.Linq;
using BasedItemSaving.Example;
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace BasedItemSaving.Tests;

public class SaveTests : GameTest {
    private static Vector3 Vector(JToken token) => new((float)token["x"], (float)token["y"], (float)token["z"]);

    private static Quaternion Rotation(JToken token) => new((float)token["x"], (float)token["y"], (float)token["z"], (float)token["w"]);

    /// <summary>
    /// Returns null when an item was saved without a pose.
    /// </summary>
    private JToken Pose(string name) => SavedData(name)["baseditemsaving:exact_pose"];

    [Fact]
    public void Save_keeps_each_items_pose_id_variants_and_amounts() {
        Game game = SaveNewGame();

        // The saved kinds are: 0 for a world pose (the axle), 1 for furniture with a key, a parent
        // path and local values (the cube), 2 for an item inside another item, stored with the
        // parent's network ID (the key in the belt bag), and 3 for local values, used by the
        // cushion.
        Assert.Equal(0, (int)Pose("Large axle")["parentKind"]);
        Assert.True(new Vector3(-3f, 0.1f, -5f) == Vector(Pose("Large axle")["worldPosition"]));
        Assert.True(Quaternion.Euler(0f, 35f, 90f) == Rotation(Pose("Large axle")["worldRotation"]));
        Assert.Equal(1, (int)Pose("Toy cube")["parentKind"]);
        Assert.Equal("basedship:cabinet", (string)Pose("Toy cube")["furnitureKey"]);
        Assert.Equal("", (string)Pose("Toy cube")["furnitureParentPath"]);
        Assert.True(new Vector3(0.2f, 1.05f, -0.1f) == Vector(Pose("Toy cube")["localPosition"]));
        Assert.True(Quaternion.Euler(0f, 30f, 0f) == Rotation(Pose("Toy cube")["localRotation"]));
        Assert.Equal(3, (int)Pose("Whoopie cushion")["parentKind"]);
        Assert.True(new Vector3(0.5f, 0.3f, 1f) == Vector(Pose("Whoopie cushion")["localPosition"]));
        Assert.Equal(2, (int)Pose("Key")["parentKind"]);
        Assert.Equal(Item(game, "Belt bag").NetworkObjectId.ToString(), (string)Pose("Key")["parentItemId"]);
        Assert.Equal(Item(game, "Key").NetworkObjectId.ToString(), (string)SavedData("Key")["baseditemsaving:item_id"]);
        Assert.Equal(2, (int)SavedData("Coffee mug")["baseditemsaving:mesh_variant"]);
        Assert.Equal(3, (int)SavedData("Coffee mug")["baseditemsaving:material_variant"]);
        Assert.Equal(0.42f, (float)SavedData("Pro-flashlight")["baseditemsaving:battery_charge"]);
        Assert.Equal(0.3f, (float)SavedData("TZP-Inhalant")["baseditemsaving:chemical_fuel"]);
        Assert.Equal(0.65f, (float)SavedData("Spray paint")["baseditemsaving:spray_paint_tank"]);
        // Verbose logging is off, so only the summary line is written and the per-item "Saving"
        // lines are not.
        Assert.Contains("[Info:LordaVex.BasedItemSaving] Saved 10 item positions, 1 mesh variants, 1 material variants, 1 battery charges, 1 TZP fuel, and 1 spray paint fuel", Log);
        Assert.DoesNotContain("Saving Large axle", Log);
    }

    [Fact]
    public void A_held_item_is_saved_where_it_would_land_on_the_ship_floor_or_in_the_cruiser() {
        SaveNewGame(game => {
            // The fake player is yawed 37.8 degrees, and the held items are given the player as
            // their parent, holder and held flag.
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.transform.localEulerAngles = new Vector3(0f, 37.8f, 0f);
            foreach ((string name, Vector3 position) in new[] { ("Large axle", new Vector3(1f, 1.5f, -4f)), ("Toy cube", new Vector3(0.5f, 1.5f, -21f)) }) {
                GrabbableObject item = Item(game, name);
                item.transform.SetParent(player.transform);
                item.transform.position = position;
                item.playerHeldBy = player;
                item.isHeld = true;
            }
        });

        Assert.Equal(0, (int)Pose("Large axle")["parentKind"]);
        // The held axle keeps x and z, with y dropped to 0.1 at (1, 0.1, -4), and it gets a new
        // rotation. The cube, held at z = -21, is saved as kind 3 with local values.
        Assert.True(new Vector3(1f, 0.1f, -4f) == Vector(Pose("Large axle")["worldPosition"]));
        Assert.True(Quaternion.Euler(0f, 127f, 90f) == Rotation(Pose("Large axle")["worldRotation"]));
        Assert.Equal(3, (int)Pose("Toy cube")["parentKind"]);
        Assert.True(new Vector3(-0.5f, 0.1f, -1f) == Vector(Pose("Toy cube")["localPosition"]));
        Assert.Contains("Calculated floor position for held item Large axle", Log);
    }

    [Fact]
    public void Deactivated_used_up_and_unresolved_furniture_items_keep_no_pose() {
        SaveNewGame(game => {
            Item(game, "Spray paint").deactivated = true;
            Item(game, "Large axle").itemUsedUp = true;
            Item(game, "TZP-Inhalant").itemUsedUp = true;
            // Putting unlockable 0 in storage leaves the cube's furniture unresolved, so the cube
            // keeps its item ID but gets no pose.
            game.Ship.Round.unlockablesList.unlockables[0].inStorage = true;
        });

        Assert.Equal("deactivated", (string)SavedData("Spray paint")["baseditemsaving:remove_on_load"]);
        Assert.Equal("used up", (string)SavedData("Large axle")["baseditemsaving:remove_on_load"]);
        // A used-up TZP is not marked for removal and keeps its fuel, but it loses its pose. The
        // reload below shows the same thing after a load.
        Assert.Null(SavedData("TZP-Inhalant")["baseditemsaving:remove_on_load"]);
        Assert.Equal(0.3f, (float)SavedData("TZP-Inhalant")["baseditemsaving:chemical_fuel"]);
        Assert.True(new[] { "Spray paint", "Large axle", "TZP-Inhalant", "Toy cube" }.All(name => Pose(name) == null));
        Assert.NotNull(SavedData("Toy cube")["baseditemsaving:item_id"]);

        SaveNewGame();
        Game loaded = LoadSavedGame();
        Item(loaded, "TZP-Inhalant").itemUsedUp = true;
        loaded.Save();
        Assert.Null(Pose("TZP-Inhalant"));
    }
}
