// The host's part, and no more: loads the plug-in as the loader does and runs frames.
using BepInEx;
using TeamWars;
using UnityEngine;

Paths.ConfigPath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Engine.Step();
