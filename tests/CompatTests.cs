/*
 * Checks how the item saving works alongside other mods and the public API. Tests cover surfaces
 * registered without automatic saving, per-item ignore and allow calls, and SelfSortingStorage
 * cupboards that own their items and delay both the restore and client answers while they reload.
 * Others cover PocketRoomsLib rooms as saving bounds, cruiser items sent back to the ship, and the
 * debug lines that verbose logging writes. Each test builds games through the GameTest helpers,
 * with mod GUIDs passed in to simulate installed mods.
 */
using System.Linq;
using BasedItemSaving.Example;
using HatLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BasedItemSaving.Tests;

public class CompatTests : GameTest {
    [Fact]
    public void A_surface_registered_without_automatic_saving_keeps_its_items_unsaved_and_unrestored() {
        WriteSetting("Verbose Logging", "true");
        // The surface is registered with automatic saving off and then on in the same save, and
        // the cube still has no pose. So the later registration does not override the earlier
        // opt-out.
        SaveNewGame(game => {
            Api(game, "Register", "other.mod", false);
            Api(game, "Register", "other.mod", true);
        });
        Assert.Null(SavedData("Toy cube")["baseditemsaving:exact_pose"]);
        Assert.Contains("Skipped position saving for Toy cube because other.mod disabled automatic saving for its surface through the API", Log);

        // With only the opt-in registration, the pose is written.
        SaveNewGame(game => Api(game, "Register", "other.mod", true));
        Assert.NotNull(SavedData("Toy cube")["baseditemsaving:exact_pose"]);

        // The pose is saved, but the opt-out is registered before LoadGame, so the cube stays
        // under HangarShip at its resting rotation instead of being restored.
        Game loaded = Start();
        Api(loaded, "Register", "other.mod", false);
        loaded.LoadGame();
        Frames.Run(3f);
        Assert.Equal("HangarShip", Item(loaded, "Toy cube").transform.parent.name);
        Assert.True(loaded.Ship.RestingRotation("Toy cube") == Item(loaded, "Toy cube").transform.rotation);
    }

    [Fact]
    public void Ignored_items_keep_no_pose_until_allowed_and_placed_items_count_as_ignored() {
        WriteSetting("Verbose Logging", "true");
        Game game = Start();
        game.NewGame();
        GrabbableObject axle = Item(game, "Large axle");

        // An ignored item is skipped at save time, and the verbose reason is logged.
        Api(game, "Ignore", axle);
        game.Save();
        Assert.Null(SavedData("Large axle")["baseditemsaving:exact_pose"]);
        Assert.Contains("Skipped position saving for Large axle because it was ignored through the API", Log);
        Assert.True((bool)Api(game, "IsIgnored", axle));

        // Allow clears the ignore flag at once, and the next save stores the pose.
        Api(game, "Allow", axle);
        Assert.False((bool)Api(game, "IsIgnored", axle));
        game.Save();
        Assert.NotNull(SavedData("Large axle")["baseditemsaving:exact_pose"]);
        // Once that save has stored the pose, the API reports the axle as ignored again.
        Assert.True((bool)Api(game, "IsIgnored", axle));
    }

    [Fact]
    public void SelfSortingStorage_owns_the_items_of_its_cupboard_from_spawn_to_despawn() {
        // The cupboard item gets no pose, but its battery charge is still saved. The cupboard
        // decides where the item goes, while its values are still kept.
        SaveNewGame(Game.SelfSortingStorageGuid);
        Assert.Null(SavedData(Ship.CupboardItem)["baseditemsaving:exact_pose"]);
        Assert.Equal(0.8f, (float)SavedData(Ship.CupboardItem)["baseditemsaving:battery_charge"]);

        Game game = LoadSavedGame(Game.SelfSortingStorageGuid);
        Assert.Equal("PlacePosition0", Item(game, Ship.CupboardItem).transform.parent.name);
        Assert.Equal(0.8f, Item(game, Ship.CupboardItem).insertedBattery.charge);
        // Answering a client does not move the item out of PlacePosition0 or change its charge.
        game.PlayClient(game.ServeClient(1));
        Frames.Run(17f);
        Assert.Equal("PlacePosition0", Item(game, Ship.CupboardItem).transform.parent.name);
        Assert.Equal(0.8f, Item(game, Ship.CupboardItem).insertedBattery.charge);

        // Moving the item to the elevator is not enough: it has no pose while the cupboard is
        // spawned. After the cupboard despawns, the final save made by SaveNewGame stores a pose
        // for it.
        SaveNewGame(game => {
            Item(game, Ship.CupboardItem).transform.SetParent(game.Ship.Elevator);
            game.Save();
            Assert.Null(SavedData(Ship.CupboardItem)["baseditemsaving:exact_pose"]);
            game.Ship.Cupboard.NetworkObject.Despawn();
        }, Game.SelfSortingStorageGuid);
        Assert.NotNull(SavedData(Ship.CupboardItem)["baseditemsaving:exact_pose"]);
    }

    [Fact]
    public void The_restore_and_the_answers_to_clients_wait_while_the_cupboard_reloads() {
        SaveNewGame(Game.SelfSortingStorageGuid);
        Game game = Start(Game.SelfSortingStorageGuid);
        game.LoadGame();
        // At 0.44 seconds the restore has not run yet. Starting a cupboard reload then holds it
        // back: 0.08 seconds later the axle is still at rest, and 0.1 seconds after that it has
        // been restored.
        Frames.Run(0.44f);

        game.Ship.Cupboard.StartCoroutine(game.Ship.Cupboard.ReloadPlacedItems());
        Frames.Run(0.08f);
        Assert.True(game.Ship.RestingRotation("Large axle") == Item(game, "Large axle").transform.rotation);
        Frames.Run(0.1f);
        Assert.False(game.Ship.RestingRotation("Large axle") == Item(game, "Large axle").transform.rotation);

        HatNet.Outbox.Clear();
        // Client 1 is registered as connected so that the host can answer it. The request arrives
        // during a second reload, the outbox stays empty until the reload is over, and then
        // exactly one message goes to client 1.
        NetworkManager.Singleton.ConnectedClients[1] = new NetworkClient { ClientId = 1 };
        game.Ship.Cupboard.StartCoroutine(game.Ship.Cupboard.ReloadPlacedItems());
        HatNet.Deliver(new HatMessage(Game.RequestKey, true, null, string.Empty), 1);
        Frames.Run(0.08f);
        Assert.Empty(HatNet.Outbox);
        Frames.Run(0.1f);
        Assert.Equal(1ul, HatNet.Outbox.Single().ClientId);
    }

    [Fact]
    public void PocketRoomsLib_rooms_count_as_saving_bounds() {
        var saved = Poses(SaveNewGame(Game.PocketRoomsLibGuid));

        // With PocketRoomsLib installed, the room item comes back with its saved pose but under
        // HangarShip. Without it, the same save sends the item to the middle of the ship.
        AssertPose(saved[Ship.PocketRoomItem] with { Parent = "HangarShip" }, Item(LoadSavedGame(Game.PocketRoomsLibGuid), Ship.PocketRoomItem));
        Assert.True(new Vector3(0f, 0.1f, -7f) == Item(LoadSavedGame(), Ship.PocketRoomItem).transform.position);
    }

    [Theory]
    [InlineData(Game.V55CruiserGuid, "true", 0, "Returned Whoopie cushion to ship because v55 cruiser is installed")]
    [InlineData("none", "false", 1, "Returned Whoopie cushion to ship because cruiser item saving is disabled")]
    [InlineData(Game.V55CruiserGuid, "true", 1, null)]
    public void Cruiser_items_go_back_to_the_ship_when_the_cruiser_cannot_be_used(string guid, string saveCruiserItems, int vehicleId, string line) {
        var saved = Poses(SaveNewGame());
        WriteSetting("Save Cruiser Items", saveCruiserItems);
        Game game = Start(guid);
        game.LoadGame();
        // The vehicle ID is set after LoadGame but before any frames run, so the restore sees it.
        game.Ship.Cruiser.vehicleID = vehicleId;
        Frames.Run(3f);

        GrabbableObject cushion = Item(game, "Whoopie cushion");
        if (line == null) {
            AssertPose(saved["Whoopie cushion"], cushion);
        }
        else {
            Assert.Contains(line, Log);
            Assert.True(new Vector3(0f, 0.1f, -7f) == cushion.transform.position);
        }
    }

    [Fact]
    public void Verbose_logging_prints_each_item_saved_skipped_removed_restored_returned_and_synced() {
        WriteSetting("Verbose Logging", "true");
        string[] guids = [Game.SelfSortingStorageGuid, Game.PocketRoomsLibGuid];
        // The deactivated spray paint provides the removal lines, and the cruiser GUID is added
        // only at load, which gives the line about returning the cushion.
        SaveNewGame(game => Item(game, "Spray paint").deactivated = true, guids);
        Game game = LoadSavedGame([.. guids, Game.V55CruiserGuid]);
        game.PlayClient(game.ServeClient(1));
        Frames.Run(17f);

        // These lines cover each stage: bounds found, items saved or skipped, removal, host
        // restore, messages sent and client restore.
        foreach (string line in new[] {
            "Found ship bounds ShipInnerRoomBounds at (0.000, 2.000, -7.000) with size (12.000, 4.000, 18.000)",
            "Found DawnLib item saving bounds ShipLadderBounds at (-8.000, 1.500, -6.000)",
            "Found cruiser 0 item saving bounds CruiserItemDropArea",
            "Found PocketRoomsLib item saving bounds PocketRoomBounds at (20.000, -28.000, -8.000)",
            "Saving Large axle at (-3.000, 0.100, -5.000) with rotation (0.0, 35.0, 90.0)",
            "Saving Toy cube on basedship:cabinet at local position (0.200, 1.050, -0.100) with rotation (0.0, 30.0, 0.0) and parent path ''",
            "Saving TZP fuel for TZP-Inhalant at 30.0%",
            "Marked Spray paint for removal on load because it is deactivated",
            "Skipped position saving for Flashlight because SelfSortingStorage owns it",
            "Host removing saved Spray paint because it was deactivated",
            "Host returning Whoopie cushion from (-0.500, 0.300, -23.000) to the middle of the ship because its saved cruiser could not be used",
            "Host restored Toy cube on basedship:cabinet at (4.600, 1.050, -7.800) with rotation (0.0, 300.0, 0.0) inside ShipInnerRoomBounds",
            "Host restored mesh variant 2 for Coffee mug",
            "Host restored battery charge for Pro-flashlight to 42.0%",
            "Sent Key inside a belt bag to all clients",
            "Sent Large axle position (-3.000, 0.100, -5.000) with rotation (0.0, 35.0, 90.0) to client 1",
            "Received TZP fuel for TZP-Inhalant at 30.0% from the host",
            "Client restored Gift box in the ship at (21.000, -29.900, -6.000) with rotation (0.0, 60.0, 0.0) inside PocketRoomBounds",
        }) {
            Assert.Contains("[Debug:LordaVex.BasedItemSaving] " + line, Log);
        }
    }
}
