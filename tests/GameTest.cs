/*
 * Sets up each test in its own temporary folder and records the plug-in's console output in a
 * StringWriter, then puts the console back and deletes the folder on Dispose. The helpers cover
 * the test steps: start the example game there, save a new game, and load it as host. They also
 * write config lines, read or change save.json, and call the plug-in's API through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BasedItemSaving.Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BasedItemSaving.Tests;

/// <summary>
/// Runs the example's game steps in a folder of its own and keeps what the plug-in logs.
/// </summary>
public abstract class GameTest : IDisposable {
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();
    protected readonly string Folder = Directory.CreateTempSubdirectory("baseditemsaving-").FullName;

    /// <summary>
    /// Console.SetOut swaps the output for the whole process, and Frames and Time are static, which
    /// is why the assembly attribute turns off parallel tests.
    /// </summary>
    protected GameTest() => Console.SetOut(log);

    protected string Log => log.ToString();

    public void Dispose() {
        Console.SetOut(console);
        // Deleting recursively also removes save.json and the config folder that the tests write.
        Directory.Delete(Folder, true);
    }

    protected Game Start(params string[] guids) => Game.Start(Folder, guids);

    protected Game SaveNewGame(params string[] guids) => SaveNewGame(_ => { }, guids);

    /// <summary>A new game, changed as the test needs, then saved.</summary>
    protected Game SaveNewGame(Action<Game> change, params string[] guids) {
        Game game = Start(guids);
        game.NewGame();
        change(game);
        game.Save();
        return game;
    }

    /// <summary>The saved game loaded as host in a new process, with the restore run.</summary>
    protected Game LoadSavedGame(params string[] guids) {
        Game game = Start(guids);
        game.LoadGame();
        // The simulated clock moves only when frames are pumped, so this steps about 150 frames of
        // 0.02 seconds. That lets restore coroutines waiting on WaitForSeconds finish before the
        // test checks anything.
        Frames.Run(3f);
        return game;
    }

    protected void WriteSetting(string key, string value) {
        Directory.CreateDirectory(Path.Combine(Folder, "config"));
        // Only "Verbose Logging" goes under [Internal]; every other key goes under [Item Saving].
        // Each call appends a new section header, so several settings add several headers.
        string section = key == "Verbose Logging" ? "Internal" : "Item Saving";
        File.AppendAllText(Path.Combine(Folder, "config", "LordaVex.BasedItemSaving.cfg"), $"[{section}]\n{key} = {value}\n");
    }

    /// <summary>
    /// Single throws unless exactly one saved entry has this name.
    /// </summary>
    protected JObject SavedData(string name) =>
        (JObject)JArray.Parse(File.ReadAllText(Path.Combine(Folder, "save.json"))).Single(entry => (string)entry["name"] == name)["data"];

    /// <summary>Changes one item's extra data in save.json, as a hand edit or a damaged file would.</summary>
    protected void EditSavedData(string name, Action<JObject> edit) {
        string path = Path.Combine(Folder, "save.json");
        JArray saved = JArray.Parse(File.ReadAllText(path));
        edit((JObject)saved.Single(entry => (string)entry["name"] == name)["data"]);
        File.WriteAllText(path, saved.ToString());
    }

    protected static GrabbableObject Item(Game game, string name) =>
        game.Ship.Items.Single(item => item != null && item.itemProperties.itemName == name);

    protected static Dictionary<string, (Vector3 Position, Quaternion Rotation, string Parent)> Poses(Game game) =>
        game.Ship.Items.Where(item => item != null).ToDictionary(item => item.itemProperties.itemName,
            item => (item.transform.position, item.transform.rotation, item.transform.parent.name));

    protected static void AssertPose((Vector3 Position, Quaternion Rotation, string Parent) expected, GrabbableObject item) {
        // Positions and rotations must match exactly, with no tolerance.
        Assert.True(expected.Position == item.transform.position, $"{item.name} at {item.transform.position}, expected {expected.Position}");
        Assert.True(expected.Rotation == item.transform.rotation, $"{item.name} turned {item.transform.eulerAngles}, expected {expected.Rotation.eulerAngles}");
        Assert.Equal(expected.Parent, item.transform.parent.name);
    }

    /// <summary>Calls the public API of the plug-in as loaded, as another plug-in would.</summary>
    protected static object Api(Game game, string method, params object[] args) {
        MethodInfo call = game.Plugin.GetType().Assembly.GetType("BasedItemSaving.API.PlaceableObjectsSurfaceRegistry")!.GetMethod(method)!;
        // Generic API methods are closed over PlaceableObjectsSurface, and the target is null
        // because the methods are static.
        return (call.IsGenericMethodDefinition ? call.MakeGenericMethod(typeof(PlaceableObjectsSurface)) : call).Invoke(null, args);
    }
}
