/*
 * Command-line harness for a map: given a map path and optional console commands, it loads the
 * module, plays the map and steps. It then runs each command with one step after it, prints the
 * room's entities, backdrops, player state, session deaths, colour grade, flags and console
 * output, and finally exits the host and unloads the module.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Monocle;

if (args.Length == 0)
{
    Console.WriteLine("usage: EverestHost <map.json> [command ...]");
    return;
}
EverestModule module = Host.LoadModule();
Level level = Host.Play(Host.ReadMap(args[0]));
Host.Step(60);
foreach (string command in args.Skip(1))
{
    Host.Run(command);
    Host.Step();
}
Console.WriteLine("room " + level.Session.Level + ":");
foreach (Entity e in level.Entities)
    Console.WriteLine("  " + e.GetType().Name + " at " + e.Position);
foreach (Backdrop b in level.Foreground.Backdrops.Concat(level.Background.Backdrops))
    Console.WriteLine("  backdrop " + b.GetType().Name);
// GetEntity gives null when no Player is tracked, so the next line prints "none" instead of
// reading its fields.
Player player = level.Tracker.GetEntity<Player>();
Console.WriteLine(player == null ? "player: none" : "player: at " + player.Position + ", speed " + player.Speed + ", state " + player.StateMachine.State + ", dashes " + player.Dashes + ", on ground " + player.OnGround() + ", dead " + player.Dead);
Console.WriteLine("deaths: " + level.Session.Deaths + ", colour grade: " + (level.Session.ColorGrade ?? "none"));
Console.WriteLine("flags: " + string.Join(", ", level.Session.Flags));
Console.WriteLine("console:");
foreach (string line in Engine.Commands.Output)
    Console.WriteLine("  " + line);
Host.Exit();
Everest.Loader.Unload(module);
