/*
 * Starts the mod. Awake binds every feature's config entries, applies each Harmony patch class
 * found in this assembly, then runs the remaining Init calls. Patching goes class by class, so one
 * class that fails to patch is logged and counted while the others still apply.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BridaLin
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "minotro.burglingnomes.bridalin";
        public const string Name = "BridaLin";
        public const string Version = "0.1.30";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        private readonly Harmony _harmony = new Harmony(Guid);

        private void Awake()
        {
            Instance = this;
            // Features log through Plugin.Log, so it is assigned before any of them is touched.
            Log = Logger;
            Log.LogInfo(Name + " v" + Version + " loading...");
            Hud.Toasts.Bind(Config);
            Features.StartupProbe.Bind(Config);
            Features.RoundTimer.Bind(Config);
            Features.TimerHud.Bind(Config);
            Features.TaskNotifications.Bind(Config);
            Features.ResourceMessages.Bind(Config);
            Features.VersionGate.Bind(Config);
            Features.DeadList.Bind(Config);
            Features.TiedList.Bind(Config);
            Features.ModMenu.Bind(Config);
            Features.BindingsRestore.Bind(Config);
            Features.BobIndicator.Bind(Config);
            Features.DartRange.Bind(Config);
            Features.PlayerAnnouncements.Bind(Config);
            ApplyPatches();
            Features.PlayerAnnouncements.Init();
            Features.VersionGate.Init();
            // NetGate.Init comes last: its driver starts calling feature Tick methods, which read
            // the config entries bound above.
            NetGate.Init();
            Log.LogInfo(Name + " v" + Version + " loaded.");
        }

        private void ApplyPatches()
        {
            int done = 0, failed = 0;
            System.Type[] types;
            try
            {
                types = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException rtle)
            {
                // GetTypes throws when some types can't load; the exception's Types array holds
                // null for those, so the nulls are dropped and the rest still get patched.
                types = System.Array.FindAll(rtle.Types, delegate(System.Type t) { return t != null; });
                Log.LogWarning("Some types failed to load; patching what did.");
            }
            foreach (System.Type t in types)
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                // Each class is patched in its own try, so a failure only bumps the count and
                // logs.
                try { _harmony.CreateClassProcessor(t).Patch(); done++; }
                catch (System.Exception e) { failed++; Log.LogError("Harmony patch '" + t.Name + "' FAILED — the feature behind it is off: " + e.Message); }
            }
            if (failed == 0) Log.LogInfo("Harmony: " + done + " patch class(es) applied.");
            else Log.LogWarning("Harmony: " + done + " patch class(es) applied, " + failed + " FAILED.");
        }
    }
}
