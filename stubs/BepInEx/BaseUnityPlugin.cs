// Stand-in for the BepInEx loader's plug-in base, attribute and paths. Not the real BepInEx: the host program
// adds the plug-in component to a GameObject itself (as the loader would); the constructor reads the class's
// [BepInPlugin] and opens its settings file under Paths.ConfigPath and a log source named after the plug-in, and
// keeps the plug-in's GameObject through scene loads, as the loader never unloads its manager object.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' settings files; settable so tests can use a temporary folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
            DontDestroyOnLoad(gameObject);
        }

        protected ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
