// Does the game's part on the stand-in in stubs/: loads the mod on both sides, joins a player,
// then feeds it keys, actions and time read from standard input, one command a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Stubs;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

// Mod config is read from and written to a ModConfig folder under the current directory, and the
// mod's assembly is loaded by name.
var game = new Game(Directory.GetCurrentDirectory(), Assembly.Load("CrawlAndDive"));
game.Client.Join();
// The join adds the only online player, and the client side changes this same entity.
var player = game.Server.AllOnlinePlayers[0].Entity;

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // "on" or "off" counts only as the second of exactly two words; otherwise the when guards
    // below fail and the line falls to the help text.
    var on = words.Length == 2 && words[1] == "on";
    var onOrOff = on || words.Length == 2 && words[1] == "off";
    switch (words.FirstOrDefault())
    {
        case "z": game.Client.PressKey(GlKeys.Z); break;
        case "sprint" when onOrOff: game.Client.Act(EnumEntityAction.Sprint, on); break;
        case "sit" when onOrOff: game.Client.Act(EnumEntityAction.FloorSit, on); break;
        case "sneak" when onOrOff: game.Client.Act(EnumEntityAction.Sneak, on); break;
        case "tick" when words.Length == 2 && int.TryParse(words[1], out var ms): game.Client.Tick(ms); break;
        default:
            Console.WriteLine("commands: z | sprint on|off | sit on|off | sneak on|off | tick MS | quit");
            // continue skips the state line, so an unknown command prints only the help.
            continue;
    }

    var m = player.Pos.Motion;
    // error shows the latest in-game error ever raised, which no command clears; blocked reflects
    // only the last action sent.
    Console.WriteLine(
        $"animations=[{string.Join(",", player.AnimManager.ActiveAnimationsByAnimCode.Keys)}]" +
        $" walkspeed=[{string.Join(",", player.Stats.GetValueOrDefault("walkspeed")?.Select(s => $"{s.Key}={s.Value}") ?? new string[0])}]" +
        $" eye={player.Properties.EyeHeight:0.##} collision={player.Properties.CollisionBoxSize.Y:0.##}" +
        $" motion=({m.X:0.##},{m.Y:0.##},{m.Z:0.##}) controls={player.CurrentControls}" +
        $" blocked={game.Client.LastActionBlocked} error={game.Client.LastError ?? "none"}");
}

// Runs each loaded system's Dispose, client side first.
game.Dispose();
