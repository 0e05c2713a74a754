using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TeamWars;

/// <summary>
/// The BepInEx entry point: binds the settings, applies the Harmony patches and creates the one
/// persistent object that runs the controller and the networking.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "TeamWars";
    public const string PluginName = "TeamWars";
    public const string PluginVersion = "1.0.0";

    // The loaded plug-in, so the static log helpers can reach its Logger.
    private static Plugin instance;

    private void Awake()
    {
        instance = this;
        ConfigSettings.Bind(Config);
        ApplyPatches();

        // One object for the whole session: scene loads must not take the controller or the
        // networking callbacks down with them.
        var holder = new GameObject("TeamWars");
        DontDestroyOnLoad(holder);
        holder.AddComponent<TeamController>();
        holder.AddComponent<TeamNetworking>();

        Log($"{PluginName} {PluginVersion} loaded");
    }

    private static void ApplyPatches()
    {
        // A second load in the same process (the same patches already in place) would run every
        // prefix and postfix twice.
        if (Harmony.HasAnyPatches(PluginGuid))
        {
            Log("Harmony patches already applied, not patching again");
            return;
        }
        new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
    }

    public static void Log(string message)
    {
        // Before Awake (or once the plug-in object is gone) there is no Logger; the console keeps
        // the line instead of losing it.
        if (instance != null)
        {
            instance.Logger.LogInfo(message);
        }
        else
        {
            Console.WriteLine("[TeamWars] " + message);
        }
    }

    public static void LogVerbose(string message)
    {
        if (ConfigSettings.VerboseLogs != null && ConfigSettings.VerboseLogs.Value)
        {
            Log(message);
        }
    }
}
