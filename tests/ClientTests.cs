/*
 * Checks what a game does when it plays a client: it asks the host for item data, places items
 * from the answer and cancels a pending restore on disconnect. Each test saves and reloads a host
 * game, captures that host's answer with ServeClient, and then switches the same game to a client
 * with PlayClient before feeding it messages.
 */
using System.Linq;
using BasedItemSaving.Example;
using HatLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BasedItemSaving.Tests;

public class ClientTests : GameTest {
    [Fact]
    public void A_client_asks_twice_and_places_its_items_where_the_host_has_them() {
        SaveNewGame();
        Game game = LoadSavedGame();
        var host = Poses(game);

        // The answer is built while the game is still the host. After PlayClient the game is a
        // client, as the IsServer check below shows, and 17 seconds of frames give it time to send
        // its request twice.
        HatMessage answer = game.ServeClient(1);
        game.PlayClient(answer);
        Frames.Run(17f);

        Assert.Equal(2, HatNet.Outbox.Count(message => message.ToServer && message.Key.Equals(Game.RequestKey)));
        Assert.False(NetworkManager.Singleton.IsServer);
        foreach ((string name, var pose) in host) {
            AssertPose(pose, Item(game, name));
        }
        GrabbableObject mug = Item(game, "Coffee mug");
        Assert.Same(mug.itemProperties.meshVariants[2], mug.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(0.42f, Item(game, "Pro-flashlight").insertedBattery.charge);
        Assert.Equal(0.65f, ((SprayPaintItem)Item(game, "Spray paint")).sprayCanTank);
        Assert.Contains(Item(game, "Key"), ((BeltBagItem)Item(game, "Belt bag")).objectsInBag);
        Assert.Contains("[Info:LordaVex.BasedItemSaving] Client restored 10 of 10 item positions, 1 mesh variants, 1 material variants, 1 battery charges, 1 TZP fuel and 1 spray paint fuel from server", Log);
    }

    [Fact]
    public void A_client_ignores_data_not_from_the_server_reports_unreadable_data_and_leaves_held_items() {
        SaveNewGame();
        Game game = LoadSavedGame();
        HatMessage answer = game.ServeClient(1);
        // Passing null means the client gets no answer from PlayClient, so only the deliveries
        // below reach it.
        game.PlayClient(null);
        GrabbableObject axle = Item(game, "Large axle");
        Quaternion spawned = axle.transform.rotation;

        // Sender 2 is not the server, so the payload is dropped: nothing is restored and the axle
        // keeps its spawn rotation.
        HatNet.Deliver(answer, 2);
        Frames.Run(17f);
        Assert.DoesNotContain("Client restored", Log);
        Assert.True(spawned == axle.transform.rotation);

        HatNet.Deliver(answer with { Data = "{not json" }, NetworkManager.ServerClientId);
        Assert.Contains("[Error:LordaVex.BasedItemSaving] Item data received from the server could not be read", Log);

        // While the axle is held it is the only item skipped, so the count falls to 9 of 10 and
        // its rotation stays as spawned.
        axle.isHeld = true;
        HatNet.Deliver(answer, NetworkManager.ServerClientId);
        Frames.Run(17f);
        Assert.Contains("Client restored 9 of 10 item positions", Log);
        Assert.Contains("Client has not restored the saved position for Large axle because it was being held", Log);
        Assert.True(spawned == axle.transform.rotation);
    }

    [Fact]
    public void Clearing_the_round_stops_the_restore_and_drops_the_ignore_list() {
        SaveNewGame();
        Game game = Start();
        game.LoadGame();
        GrabbableObject axle = Item(game, "Large axle");
        Api(game, "Ignore", Item(game, "Toy cube"));

        // The disconnect comes between LoadGame and the items-loaded event, so the axle must stay
        // at its resting rotation and the cube must drop off the ignore list.
        RoundEvents.OnLocalDisconnect(game.Ship.Round);
        Frames.Run(3f);

        RoundEvents.OnShipItemsLoaded(game.Ship.Round);
        Frames.Run(3f);

        Assert.DoesNotContain("Restored", Log);
        Assert.True(game.Ship.RestingRotation("Large axle") == axle.transform.rotation);
        Assert.False((bool)Api(game, "IsIgnored", Item(game, "Toy cube")));
    }
}
