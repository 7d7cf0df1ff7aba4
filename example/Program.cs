using System;
using System.IO;
using BasedItemSaving.Example;
using UnityEngine;

// Usage: Example <folder> [installed plug-in GUID ...]
// The first run saves a new game to <folder>/save.json; each later run loads it as host, serves
// client 1 and plays that client.
if (args.Length == 0) {
    Console.Error.WriteLine("Usage: Example <folder> [installed plug-in GUID ...]");
    return 1;
}
Game game = Game.Start(args[0], args[1..]);
if (!File.Exists(game.SavePath)) {
    game.NewGame();
    game.Save();
    Console.WriteLine($"Saved the ship to {game.SavePath}; run again to load it");
    return 0;
}
game.LoadGame();
Frames.Run(3f);
game.PrintItems("Host");
var answer = game.ServeClient(1);
Console.WriteLine($"Host sent client 1: {answer?.Data}");
game.PlayClient(answer);
Frames.Run(17f);
game.PrintItems("Client");
return 0;
