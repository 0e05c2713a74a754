// The start: the host's part, and no more. The loader adds the plug-in, the Photon service puts a room in
// place, the game builds a small level and plays a short round; everything else is the plug-in's own code,
// reached through its patches, its frame loop and its network events. Its log goes to the console.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using TeamWars;
using UnityEngine;
using Object = UnityEngine.Object;

// Event codes of the plug-in's messages (src/TeamNetworking.cs): what a guest's client would send.
const byte EventHold = 170;       // [button index] a guest holds a check's confirm button
const byte EventTruckHold = 171;  // [held] a guest holds the truck screen

// 1. The loader's settings folder (under the current directory); an old settings file goes, so the
//    plug-in writes its defaults afresh. Photon: this client opens the room (master, actor 1), a guest joins.
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
string settings = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
if (File.Exists(settings)) File.Delete(settings);
StandInRoom.Open(localActor: 1, masterActor: 1);
StandInRoom.Join(2);

// 2. The loader: the plug-in component on the manager object (its Awake binds settings and patches).
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine($"\n--- settings file {settings} (first 15 lines)");
foreach (string line in File.ReadLines(settings).Take(15)) Console.WriteLine("  " + line);

// Two more players join the room before the level; the host splits all four into Rojo and Azul.
StandInRoom.Join(3);
StandInRoom.Join(4);

// 3. The game loads a level: the truck at the origin, two checks, four players in the truck, valuables.
Console.WriteLine("\n--- the game loads a level");
GameHost.LoadLevel(haulGoal: 3000, modules: 2);
TruckScreenText truck = GameHost.AddTruck(Vector3.zero);
ExtractionPoint check1 = GameHost.AddExtractionPoint(new Vector3(30f, 0f, 0f));
ExtractionPoint check2 = GameHost.AddExtractionPoint(new Vector3(60f, 0f, 0f));
PlayerAvatar[] player = new PlayerAvatar[5];
for (int actor = 1; actor <= 4; actor++) player[actor] = GameHost.AddPlayer(actor, new Vector3(actor - 2.5f, 0f, 0f));
float[] values = { 2000f, 1000f, 4000f, 3000f, 2500f, 1500f };
ValuableObject[] loot = values.Select((v, i) => GameHost.AddValuable(new Vector3(3f * i, 0f, 15f), v)).ToArray();
GameHost.Frames(5);
Hud("level loaded, round armed");

// 4a. Check 1: a Rojo player (the host, actor 1) carries two valuables into it and presses its button.
Console.WriteLine("\n--- check 1: Rojo delivers and presses the button");
Deliver(player[1], check1, loot[0], loot[1]);
GameHost.PressButton(check1, player[1]);
Run(30);
Hud("check 1 filled, waiting for both teams' confirm buttons");

// 4b. The dual-grab gate: the host's player aims at its check's confirm button holding Grab; the guest's
//     hold (actor 2, Azul) arrives over the network once a second, as its client sends it.
Transform knob1 = Knob(check1);
GameHost.Place(player[1], knob1.position + new Vector3(1.5f, -1.2f, 0f));
GameHost.AimAt(player[1], knob1.position);
GameHost.Hold(InputKey.Grab, true);
Run(10);
Hud("Rojo holds its confirm button, Azul not yet");
Run(60, () => StandInRoom.Deliver(2, EventHold, new object[] { 0 }));
GameHost.Hold(InputKey.Grab, false);
StandInRoom.Deliver(2, EventHold, new object[] { -1 }); // the guest lets go
Hud($"check 1 after both holds: state {check1.currentState}");

// 4c. Check 2 (the last, uncapped): Rojo (actor 3) brings two valuables, Azul (actor 4) one; both hold.
Console.WriteLine("\n--- check 2: both teams deliver, both hold");
Deliver(player[3], check2, loot[2], loot[3]);
Deliver(player[4], check2, loot[4]);
GameHost.PressButton(check2, player[3]);
Transform knob2 = Knob(check2);
GameHost.Place(player[1], knob2.position + new Vector3(1.5f, -1.2f, 0f));
GameHost.AimAt(player[1], knob2.position);
GameHost.Hold(InputKey.Grab, true);
Run(80, () => StandInRoom.Deliver(2, EventHold, new object[] { 1 }));
GameHost.Hold(InputKey.Grab, false);
StandInRoom.Deliver(2, EventHold, new object[] { -1 });
Hud($"check 2 after both holds: state {check2.currentState}");

// 4d. Departure: everyone back in the truck; the host grabs the truck screen, the guest's hold arrives.
Console.WriteLine("\n--- departure: both teams hold the truck screen");
for (int actor = 1; actor <= 4; actor++) GameHost.Place(player[actor], new Vector3(actor - 2.5f, 0f, 0f));
GameHost.GrabStatic(player[1], truck.staticGrabObject);
Run(30);
Hud($"Rojo alone on the screen: truck left = {truck.levelLeft}");
Run(30, () => StandInRoom.Deliver(2, EventTruckHold, new object[] { true }));
Hud($"both on the screen: truck left = {truck.levelLeft}, level change requested = {RunManager.instance.levelChangeRequested}");
GameHost.Release(player[1]);

// 5. The truck has left: the game saves the run and loads the shop (the plug-in closes the round and
//    forgets the level).
Console.WriteLine("\n--- the game saves and loads the shop");
StatsManager.instance.SaveGame();
GameHost.LoadShop(new Vector3(10f, 0f, 0f));
Run(3);

// ---- the host's helpers

// Frames of the engine; every 10 frames (1 s) a guest's message arrives, if any.
void Run(int frames, Action guestEachSecond = null)
{
    for (int i = 0; i < frames; i++)
    {
        if (guestEachSecond != null && i % 10 == 0) guestEachSecond();
        Engine.Step(0.1f);
    }
}

// A player picks each valuable up, carries it into the check and lets go there.
void Deliver(PlayerAvatar carrier, ExtractionPoint check, params ValuableObject[] items)
{
    foreach (ValuableObject item in items)
    {
        GameHost.Grab(carrier, item.physGrabObject);
        GameHost.Place(item, check.transform.position + new Vector3(0f, 0.5f, 0f));
        Engine.Step(0.1f);
        GameHost.Release(carrier);
    }
    Run(5);
}

// The confirm button the plug-in put beside a check: the grabbable knob nearest to it in the scene.
Transform Knob(ExtractionPoint check) =>
    Object.FindObjectsOfType<StaticGrabObject>().Where(g => g.name == "Knob")
        .OrderBy(g => Vector3.Distance(g.transform.position, check.transform.position)).First().transform;

// What the players see: the plug-in's HUD as drawn in the last frame, and the notices over the checks.
void Hud(string moment)
{
    Console.WriteLine($"--- HUD ({moment}):");
    foreach (string line in Engine.GuiLines) Console.WriteLine("  | " + line);
    foreach (TMPro.TextMeshPro notice in Object.FindObjectsOfType<TMPro.TextMeshPro>().Where(t => t.name == "TeamWarsCheckNotice"))
        Console.WriteLine("  | (over a check) " + notice.text);
}
