// The host's part around the plug-in in these tests: the loader, the room and the game's scenes,
// through the stand-ins. Tests share the mod's static state, so they run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TeamWars.Tests;

public abstract class HostTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    // Everything the plug-in logged (the loader's log goes to the console).
    protected readonly StringWriter Log = new StringWriter();
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "teamwars-tests", Guid.NewGuid().ToString("N"));
    protected string ConfigFile => Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg");

    protected HostTest()
    {
        Console.SetOut(Log);
        GameHost.Reset();
        StandInRoom.Reset();
        // What earlier tests left in the session-wide state: a host payload, a level's haul and round, accounts and charge.
        HostConfig.Apply(null);
        TeamHaul.Reset();
        TeamState.ResetRound();
        TeamSave.ClearRun();
        TeamCharge.ClearRun();
        TeamRound.ForgetCheckPoints();
        Paths.ConfigPath = ConfigDir;
    }

    public void Dispose()
    {
        Console.SetOut(console);
        if (Directory.Exists(ConfigDir))
        {
            Directory.Delete(ConfigDir, true);
        }
    }

    /// <summary>The loader's part: settings written to the plug-in's file first, then the plug-in added to a GameObject.</summary>
    protected static void LoadPlugin(string configText = null, string configPath = null)
    {
        if (configText != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(configPath ?? Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg"), configText);
        }
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>A room with the local client as actor `local`, the master as actor 1, and the others joined in order.</summary>
    protected static void OpenRoom(int local = 1, params int[] others)
    {
        StandInRoom.Open(local, 1);
        foreach (int actor in others)
        {
            StandInRoom.Join(actor);
        }
    }

    /// <summary>
    /// A level as the game builds it: a truck at the origin, the checks along x, one player per actor of
    /// the room in the truck, valuables of the given values near the truck; then frames until the round arms.
    /// </summary>
    protected static Level EnterLevel(int checks = 2, params float[] values)
    {
        var level = new Level { Round = GameHost.LoadLevel() };
        level.Truck = GameHost.AddTruck(Vector3.zero);
        for (int i = 0; i < checks; i++)
        {
            level.Checks.Add(GameHost.AddExtractionPoint(new Vector3(30f * (i + 1), 0f, 0f)));
        }
        int seat = 0;
        foreach (var player in PhotonNetwork.PlayerList)
        {
            level.Players[player.ActorNumber] = GameHost.AddPlayer(player.ActorNumber, new Vector3(seat++, 0f, 0f));
        }
        for (int i = 0; i < values.Length; i++)
        {
            level.Valuables.Add(GameHost.AddValuable(new Vector3(2f * i, 0f, 15f), values[i]));
        }
        GameHost.Frames(3);
        return level;
    }

    protected sealed class Level
    {
        public RoundDirector Round;
        public TruckScreenText Truck;
        public readonly List<ExtractionPoint> Checks = new List<ExtractionPoint>();
        public readonly Dictionary<int, PlayerAvatar> Players = new Dictionary<int, PlayerAvatar>();
        public readonly List<ValuableObject> Valuables = new List<ValuableObject>();
    }
}
