// Test helpers: the plug-in loaded once for the whole process, as the mod loader loads it, and
// the game driven through the stand-ins: rounds, frames, keys, the network and the HUD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BridaLin;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BridaLin.Tests
{
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection
    {
    }

    internal enum Net { Solo, Host, Client }

    internal static class World
    {
        internal const string Channel = "BridaLin.Announce";
        internal const ulong ClientId = 5;
        private static readonly List<string> Lines = new List<string>();
        private static bool _loaded;

        internal static string ConfigPath { get; private set; }

        /// <summary>Loads the plug-in once: a config file is already there, with one value to use and one it cannot read.</summary>
        internal static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            string root = Path.Combine(Path.GetTempPath(), "bridalin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            ConfigPath = Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg");
            File.WriteAllText(ConfigPath, "[Darts]\nRange = 80\n\n[Hud]\nMessageCount = lots\n");
            Environment.SetEnvironmentVariable("BEPINEX_GAME_ROOT", root);
            Console.SetOut(new Recorder());
            NetworkManager.SetSolo();
            Level.BuildSoloRound();
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
            Engine.Run(0.1f);
        }

        /// <summary>A fresh round in the given kind of session, with the plug-in settled on it.</summary>
        internal static Level Round(Net net = Net.Solo, float settle = 1.2f)
        {
            Load();
            // A session always ends before the next begins, so the gate registers on the new one.
            NetworkManager.SetStopped();
            Engine.Run(0.6f);
            if (net == Net.Host) NetworkManager.SetHosting(ClientId);
            if (net == Net.Client) NetworkManager.SetRemoteClient(ClientId);
            Level level = Level.BuildSoloRound();
            // Bob stays put unless a test sends him somewhere.
            level.Rooms.StealablesOutside.Clear();
            Engine.Run(settle);
            return level;
        }

        internal static void Frames(float seconds)
        {
            Engine.Run(seconds);
        }

        /// <summary>Keys pressed together for one frame, then let go.</summary>
        internal static void Tap(params Key[] keys)
        {
            foreach (Key k in keys) Engine.Press(k);
            Engine.Step(1f / 60f);
            foreach (Key k in keys) Engine.Release(k);
            Engine.Step(1f / 60f);
        }

        internal static int Mark()
        {
            return Lines.Count;
        }

        internal static List<string> LogSince(int mark)
        {
            return Lines.Skip(mark).ToList();
        }

        internal static bool Logged(string part, int mark = 0)
        {
            return Lines.Skip(mark).Any(l => l.Contains(part));
        }

        // ---- the network ----

        internal static CustomMessagingManager Messages
        {
            get { return NetworkManager.Singleton.CustomMessagingManager; }
        }

        internal static List<string> Sent()
        {
            return Messages.Sent.Where(m => m.Name == Channel).Select(m => m.ReadString()).ToList();
        }

        internal static void Deliver(ulong sender, string payload)
        {
            Messages.Deliver(Channel, sender, payload);
        }

        // ---- the HUD ----

        internal static RectTransform Hud
        {
            get { return HudCanvas.Root; }
        }

        internal static Transform Find(string name)
        {
            return Hud.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        internal static Transform Child(Transform parent, string name)
        {
            return parent.GetComponentsInChildren<Transform>(true).First(t => t.parent == parent && t.name == name);
        }

        /// <summary>The text element of a HUD label made by HudCanvas.CreateLabel.</summary>
        internal static TextMeshProUGUI LabelText(Transform label)
        {
            return label.GetChild(1).GetComponent<TextMeshProUGUI>();
        }

        /// <summary>The messages on screen, oldest first.</summary>
        internal static List<TextMeshProUGUI> Toasts()
        {
            return Hud.GetComponentsInChildren<Transform>(false)
                .Where(t => t.name == "BridaLinToast")
                .OrderByDescending(t => ((RectTransform)t).anchoredPosition.y)
                .Select(LabelText).ToList();
        }

        internal static TextMeshProUGUI Toast(string part)
        {
            return Toasts().FirstOrDefault(t => t.text.Contains(part));
        }

        /// <summary>Keeps what the plug-in logs, a line per message.</summary>
        private sealed class Recorder : TextWriter
        {
            private readonly StringBuilder _line = new StringBuilder();

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public override void Write(char value)
            {
                if (value != '\n') _line.Append(value);
                else
                {
                    lock (Lines) Lines.Add(_line.ToString());
                    _line.Clear();
                }
            }
        }
    }
}
