// The start: does the host's part only. BepInEx loads the plug-in, the game loads its prefabs and
// console and starts a listen-server session with a local player; then each line read from standard
// input is typed into the in-game console, a few frames run, and what the player now sees is printed.
using System;
using System.Linq;
using UnityEngine;

string playerName = "Player";
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--player") playerName = args[i + 1];

var plugin = GameLoader.Start(typeof(ValheimHouseholds.Plugin), "BepInEx");
ZNet.StartSession(ZNet.SessionType.ListenServer, playerName);
EngineHost.RunFrames(5);

Terminal console = GameLoader.Console;
int shown = console.Lines.Count;
MessageHud.instance.TakeMessages();

string line;
while ((line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    console.TryRunCommand(line);
    EngineHost.RunFrames(5);
    foreach (string text in console.Lines.Skip(shown)) Console.WriteLine(text);
    shown = console.Lines.Count;
    foreach (var message in MessageHud.instance.TakeMessages()) Console.WriteLine($"[HUD {message.type}] {message.text}");
    foreach (string banner in GUI.Drawn.Select(l => l.text).Distinct()) Console.WriteLine("[Banner] " + banner);
}

UnityEngine.Object.Destroy(plugin);
return 0;
