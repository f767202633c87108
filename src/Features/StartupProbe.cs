/*
 * Writes diagnostic lines to the plugin log. Bind reads two settings and, when LogOnStartup is on,
 * logs the Unity version, game version and platform at once. PollKey dumps the Netcode session
 * state when F9 is pressed. A Harmony postfix on PlayerController.Start logs a single line the
 * first time any player controller starts. Each step catches its own exceptions, so these
 * diagnostics cannot break the calls they hang from.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BridaLin.Features
{
    /// <summary>
    /// Diagnostics: logs the environment at load and when the first player spawns, and dumps the
    /// network session state on F9.
    /// </summary>
    internal static class StartupProbe
    {
        private static ConfigEntry<bool> _logOnStartup;
        private static ConfigEntry<bool> _dumpOnF9;
        /// <summary>
        /// One-shot guard that nothing in this class resets, so the spawn line is logged at most
        /// once per process.
        /// </summary>
        private static bool _loggedLocalPlayer;

        internal static void Bind(ConfigFile cfg)
        {
            _logOnStartup = cfg.Bind(
                "Probe",
                "LogOnStartup",
                true,
                "Log engine/game/environment info when the mod loads, and once when the local player spawns.");
            _dumpOnF9 = cfg.Bind(
                "Probe",
                "DumpSessionOnF9",
                true,
                "Press F9 in game to dump Netcode session state (host/client, client id, peer count) to the log.");

            // The check runs inside Bind, so the environment line is logged as soon as the
            // settings are bound.
            if (_logOnStartup.Value)
            {
                LogEnvironment();
            }
        }

        private static void LogEnvironment()
        {
            try
            {
                Plugin.Log.LogInfo($"[Probe] Unity {Application.unityVersion} | game version '{Application.version}' | {Application.platform}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Probe] environment log failed: {ex.Message}");
            }
        }

        internal static void PollKey()
        {
            if (_dumpOnF9 == null || !_dumpOnF9.Value)
            {
                return;
            }
            try
            {
                Keyboard kb = Keyboard.current;
                // wasPressedThisFrame is true only on the frame the key goes down, so holding F9
                // produces one dump.
                if (kb != null && kb.f9Key.wasPressedThisFrame)
                {
                    DumpSession();
                }
            }
            catch
            {
                // best-effort
            }
        }

        internal static void DumpSession()
        {
            // All lines are gathered in one builder and logged as a single entry, so the dump
            // stays together in the log even when a later step throws.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- BridaLin session dump ----");
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null)
                {
                    sb.AppendLine("NetworkManager: none (no session running)");
                }
                else
                {
                    sb.AppendLine(
                        $"NetworkManager: IsListening={nm.IsListening} IsServer={nm.IsServer} " +
                        $"IsHost={nm.IsHost} IsClient={nm.IsClient} LocalClientId={nm.LocalClientId}");
                    // The connected-client count is only read on the server, and the label counts
                    // the host among the ids.
                    if (nm.IsServer)
                    {
                        try
                        {
                            sb.AppendLine($"ConnectedClients: {nm.ConnectedClientsIds.Count} (incl. host)");
                        }
                        catch
                        {
                            sb.AppendLine("ConnectedClients: <unavailable>");
                        }
                    }
                }
                sb.AppendLine($"NetGate: IsHostOrSolo={NetGate.IsHostOrSolo()} IsRemoteClient={NetGate.IsRemoteClient()}");
                sb.AppendLine("activeScene: " + SceneManager.GetActiveScene().name);
            }
            catch (Exception ex)
            {
                // The full exception, with its stack trace, is appended, and whatever was gathered
                // before it is still logged.
                sb.AppendLine("dump failed: " + ex);
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        internal static void OnLocalPlayerStarted(PlayerController pc)
        {
            if (_loggedLocalPlayer)
            {
                return;
            }
            // The flag is set before the setting is checked, so with logging off the first call
            // still uses up the one-shot.
            _loggedLocalPlayer = true;
            if (_logOnStartup == null || !_logOnStartup.Value)
            {
                return;
            }
            // Neither this method nor the patch checks for the local player, so this names
            // whichever PlayerController started first.
            Plugin.Log.LogInfo($"[Probe] Harmony patch fired: PlayerController.Start on '{pc.gameObject.name}' — patching works. IsHostOrSolo={NetGate.IsHostOrSolo()}");
        }
    }

    [HarmonyPatch(typeof(PlayerController), "Start")]
    internal static class PlayerControllerStartPatch
    {
        private static void Postfix(PlayerController __instance)
        {
            try
            {
                StartupProbe.OnLocalPlayerStarted(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Probe] postfix: {ex.Message}");
            }
        }
    }
}
