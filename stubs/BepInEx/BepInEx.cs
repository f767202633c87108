// Stand-in for the mod loader, BepInEx: the plug-in attribute and the base class whose Config
// and Logger are ready before the plug-in's Awake. Written for this project.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Names the game's folder when set; otherwise it is the working directory.</summary>
        public const string GameRootVariable = "BEPINEX_GAME_ROOT";

        // Made from the plug-in class's attribute when the loader creates it, before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            string root = Environment.GetEnvironmentVariable(GameRootVariable);
            if (string.IsNullOrEmpty(root)) root = Directory.GetCurrentDirectory();
            Config = new ConfigFile(Path.Combine(root, "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
