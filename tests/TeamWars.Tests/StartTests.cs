/*
 * Loads the plug-in and checks that its default settings are written, that the controller and
 * networking objects exist once, that every Harmony patch class takes effect, and that a
 * single-player level is left alone.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TeamWars.Tests;

// Job 1: the loader adds the plug-in; settings bound, patches applied, the controller object exists.
public class StartTests : HostTest
{
    [Fact]
    public void LoaderStartsThePlugin()
    {
        LoadPlugin();

        // Loading writes the config file, so the defaults appear in it even though no settings
        // were passed.
        string written = File.ReadAllText(ConfigFile);
        Assert.Contains("TeamGoalBasePercent = 50", written);
        Assert.Contains("ExtractionGate = DualGrab", written);
        Assert.Single(Object.FindObjectsOfType<TeamController>());
        Assert.Single(Object.FindObjectsOfType<TeamNetworking>());
        Assert.Contains(Harmony.GetAllPatchedMethods(), method => method.DeclaringType == typeof(ExtractionPoint) && method.Name == "StateSet");
        Assert.Contains("TeamWars 1.0.0 loaded", Log.ToString());
    }

    [Fact]
    public void EveryPatchClassFindsItsTarget()
    {
        LoadPlugin();

        // Collects the declaring types of every prefix, postfix and transpiler registered under
        // the plug-in's GUID; a patch class that patched nothing adds no type and fails the check
        // below.
        var applied = Harmony.GetAllPatchedMethods()
            .Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers))
            .Where(patch => patch.owner == Plugin.PluginGuid)
            .Select(patch => patch.PatchMethod.DeclaringType)
            .ToHashSet();
        var declared = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
        Assert.All(declared, type => Assert.Contains(type, applied));
    }

    [Fact]
    public void SinglePlayerLeavesTheGameUntouched()
    {
        // No room is opened, so the level runs as single player.
        LoadPlugin();
        var level = EnterLevel(2, 4000f);

        // Multiplayer would refuse the departure (round clock, truck hold); single player leaves at once.
        level.Truck.GotoNextLevel();

        Assert.True(level.Truck.levelLeft);
        Assert.Empty(Object.FindObjectsOfType<TeamReviveTerminal>());
        // No close deadline is set while the team rules are inactive.
        Assert.Equal(0f, TeamState.CloseDeadline);
    }
}
