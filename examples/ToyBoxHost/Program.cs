using System;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using ToyBox;

// Starts the plugin as the game's chainloader does on a plugins folder, boots the game stand-in, loads a map and
// lists the ToyBox window's model buttons and the saves window's layouts.
if (args.Length < 1)
{
    Console.WriteLine("usage: ToyBoxHost <plugins folder>");
    return 1;
}

Chainloader.LoadPlugin<Main>(args[0]);
TABSGame.Boot();
TABSGame.Step();
TABSGame.LoadMap("Simulation");
TABSGame.Step(2);

Console.WriteLine("Models:");
foreach (var label in ToyWindow.Instance.ButtonListParent.GetComponentsInChildren<TextMeshProUGUI>(true)) Console.WriteLine("  " + label.text);
Console.WriteLine("Layouts:");
foreach (var label in ToyWindowSaves.Instance.ButtonListParent.GetComponentsInChildren<TextMeshProUGUI>(true)) Console.WriteLine("  " + label.text);
return 0;
