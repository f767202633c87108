using System;
using BepInEx.Configuration;
using UnityEngine;

namespace BridaLin.Features
{
    /// <summary>
    /// Everyone on the same version of the mod.
    ///
    /// A remote client tells the host which version it runs once it has joined. The host
    /// compares it with its own; a difference is shown on the host and relayed, so every client,
    /// the one that differs included, shows the same line.
    /// </summary>
    internal static class VersionGate
    {
        // Client to host: "ver|0.1.30".
        const string Prefix = "ver|";
        // Host to everyone: "verdiff|<theirs>|<host's>|<name>"; the name comes last so it is kept
        // whole even with a '|' in it.
        const string DiffPrefix = "verdiff|";
        static readonly Color DiffColor = new Color(1f, 0.8f, 0.3f);

        static ConfigEntry<bool> _enabled;
        static bool _hooked;
        static bool _told;

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Net", "VersionCheck", true,
                "Compare the mod's version between the host and every player who joins. When someone " +
                "runs a different version, everyone running the mod sees a message naming that player " +
                "and both versions. Both sides need this on.");
        }

        internal static void Init()
        {
            // Init may run more than once; subscribing twice would show every difference twice.
            if (_hooked) return;
            try
            {
                NetGate.ClientSaid += OnClientSaid;
                NetGate.Announced += OnAnnounced;
                // Set only after both subscriptions succeed, so a failed hook is tried again on
                // the next Init.
                _hooked = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Version] could not hook the network gate: " + e.Message);
            }
        }

        internal static void Tick()
        {
            if (_enabled == null || !_enabled.Value) return;
            // Off a remote client's session the flag clears, so the next join tells again.
            if (!NetGate.IsRemoteClient()) { _told = false; return; }
            if (_told) return;
            // A failed send leaves the flag off, so the next tick tries again.
            _told = NetGate.SendToServer(Prefix + Plugin.Version);
            if (_told) Plugin.Log.LogInfo("[Version] told the host this is v" + Plugin.Version + ".");
        }

        // On the host: a client has said which version it runs.
        static void OnClientSaid(ulong sender, string payload)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (payload == null || !payload.StartsWith(Prefix, StringComparison.Ordinal)) return;
                string theirs = payload.Substring(Prefix.Length).Trim();
                // A payload with no version, or one that would break the relay, is ignored.
                if (theirs.Length == 0 || theirs.Contains("|")) return;
                string who = NameOf(sender);
                if (theirs == Plugin.Version)
                {
                    Plugin.Log.LogInfo("[Version] " + who + " runs v" + theirs + ", the same as the host.");
                    return;
                }
                Show(who, theirs, Plugin.Version);
                NetGate.Broadcast(DiffPrefix + theirs + "|" + Plugin.Version + "|" + who);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Version] client version: " + e.Message);
            }
        }

        // On a client: the host relays a difference.
        static void OnAnnounced(string payload)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                // Other features' payloads share the channel and are left to them.
                if (payload == null || !payload.StartsWith(DiffPrefix, StringComparison.Ordinal)) return;
                string[] parts = payload.Substring(DiffPrefix.Length).Split(new[] { '|' }, 3);
                if (parts.Length < 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0) return;
                Show(parts[2], parts[0], parts[1]);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Version] version notice: " + e.Message);
            }
        }

        static void Show(string who, string theirs, string hosts)
        {
            string text = who + " runs BridaLin v" + theirs + "   —   the host runs v" + hosts;
            Hud.Toasts.Push(text, DiffColor);
            Plugin.Log.LogInfo("[Version] " + text);
        }

        // The sender's name from the player list, else its client id.
        static string NameOf(ulong clientId)
        {
            try
            {
                foreach (PlayerNetworking p in GameProgressionManager.AllPlayers)
                {
                    if (p == null || p.OwnerClientId != clientId) continue;
                    string n = Utils.ResolveName(p);
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            return "Player " + clientId;
        }
    }
}
