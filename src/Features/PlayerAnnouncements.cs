using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BridaLin.Features
{
    /// <summary>
    /// Players leaving will say so.
    ///
    /// A player's removal reaches every client as a PlayerNetworking object,
    /// so every peer announces the same removal itself. The one fact no peer
    /// can learn that way is WHY someone left, because the game transmits
    /// nothing about a kick: BootstrapKickPlayerPatch notices it on the host
    /// and shares it through NetGate.
    /// </summary>
    internal static class PlayerAnnouncements
    {
        /// <summary>
        /// Long enough for the host's kick notice to arrive after the removal; after that, a
        /// removal with no notice is announced as a plain departure.
        /// </summary>
        const float KickGraceSeconds = 0.5f;
        const string KickPrefix = "kick|";
        static readonly Color LeftColor = new Color(1f, 0.72f, 0.3f);
        static readonly Color KickedColor = new Color(1f, 0.45f, 0.35f);

        static ConfigEntry<bool> _enabled;
        static bool _hooked;

        // Which ids were kicked, noted where the kick is issued or announced.
        static readonly HashSet<ulong> Kicked = new HashSet<ulong>();

        // Removals waiting out the grace period: the host's kick notice may
        // arrive after the removal itself.
        static readonly List<PendingLeave> Pending = new List<PendingLeave>();

        internal static ConfigEntry<bool> EnabledEntry { get { return _enabled; } }

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Hud", "AnnouncePlayersLeaving", true,
                "Show a message when a player is kicked, drops, or quits. The game " +
                "itself announces nothing. Everyone running the mod sees the same " +
                "message, including whether it was a kick — the host broadcasts " +
                "that, since the game never transmits the reason.");
        }

        internal static void Init()
        {
            // Init may run more than once; subscribing twice would announce every removal twice.
            if (_hooked) return;
            try
            {
                PlayerStateEvents.onPlayerLeft += OnPlayerLeft;
                NetGate.Announced += OnAnnounced;
                // Set only after both subscriptions succeed, so a failed hook is tried again on
                // the next Init.
                _hooked = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Players] could not hook player events: " + e.Message);
            }
        }

        // ---- kicks ----

        /// <summary>
        /// The host deliberately throws a player out: remember who and
        /// broadcast it so every peer reads the removal as a kick instead of
        /// a drop. Both the Steam id and the connection id are remembered,
        /// since either one may turn up on the removal.
        /// </summary>
        internal static void NoteKick(ulong id, ulong connectionId)
        {
            Remember(id);
            Remember(connectionId);
            // Payload "kick|<id>|<connectionId>"; OnAnnounced remembers every numeric part, so
            // either id can match the removal's OwnerClientId.
            NetGate.Broadcast(KickPrefix + id + "|" + connectionId);
        }

        static void Remember(ulong id)
        {
            Kicked.Add(id);
            // Bounded: a kick that never produces a removal would otherwise
            // linger for the rest of the session.
            if (Kicked.Count > 32) Kicked.Clear();
        }

        static void OnAnnounced(string payload)
        {
            try
            {
                // NetGate carries other features' payloads too; anything without the kick prefix
                // belongs to someone else and is ignored.
                if (payload == null || !payload.StartsWith(KickPrefix, StringComparison.Ordinal)) return;
                foreach (string part in payload.Substring(KickPrefix.Length).Split('|'))
                {
                    ulong id;
                    // Parts that fail to parse are skipped, so one bad field never drops the other
                    // id.
                    if (ulong.TryParse(part, out id)) Remember(id);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Players] kick notice: " + e.Message);
            }
        }

        static void OnPlayerLeft(PlayerNetworking player)
        {
            try
            {
                if (_enabled == null || !_enabled.Value) return;
                if (player == null) return;

                // A session's tail is full of removals and none of them is news:
                // the scene is being torn down, or this client has quit.
                if (!SessionAlive())
                {
                    // The session ends: any deferred remainders are of no use.
                    Kicked.Clear();
                    Pending.Clear();
                    return;
                }

                // A removal of the local player is not announced here.
                if (player.IsLocalPlayer) return;

                string name = ResolveName(player);
                // Matched against Kicked, which holds both the Steam id and the connection id from
                // the kick notice.
                ulong id = player.OwnerClientId;

                // A kick already noted is announced at once; otherwise the
                // removal waits a moment for the host's notice.
                if (Kicked.Remove(id))
                {
                    Announce(name, true);
                    return;
                }

                Pending.Add(new PendingLeave
                {
                    Name = name,
                    ClientId = id,
                    DueAt = Time.unscaledTime + KickGraceSeconds
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Players] left: " + e.Message);
            }
        }

        /// <summary>
        /// Resolve removals that waited for a kick notice: a kick once the
        /// notice is in, a departure once the grace period is over.
        /// </summary>
        internal static void PollPending()
        {
            if (Pending.Count == 0) return;
            try
            {
                float now = Time.unscaledTime;
                // No increment in the header: RemoveAt shifts the next entry into slot i, so i
                // advances only when an entry stays.
                for (int i = 0; i < Pending.Count; )
                {
                    PendingLeave wait = Pending[i];
                    // Remove, not Contains: a kick notice is consumed by the first removal it
                    // matches and cannot mark a later one.
                    bool kicked = Kicked.Remove(wait.ClientId);
                    // An entry stays only while no kick is noted and its grace period has not run
                    // out.
                    if (!kicked && now < wait.DueAt)
                    {
                        i++;
                        continue;
                    }
                    Pending.RemoveAt(i);
                    Announce(wait.Name, kicked);
                }
            }
            catch (Exception e)
            {
                // After an unexpected failure the list's state is unknown; dropping it stops the
                // same error from repeating on every poll.
                Pending.Clear();
                Plugin.Log.LogWarning("[Players] pending: " + e.Message);
            }
        }

        static void Announce(string name, bool kicked)
        {
            string text = kicked ? name + " was kicked" : name + " left the game";
            Hud.Toasts.Push(text, kicked ? KickedColor : LeftColor);
            Plugin.Log.LogInfo("[Players] " + text);
        }

        static bool SessionAlive()
        {
            try
            {
                Unity.Netcode.NetworkManager nm = Unity.Netcode.NetworkManager.Singleton;
                // A manager that has stopped listening, or is shutting down, means the session is
                // over, so its removals are not announced.
                return nm != null && nm.IsListening && !nm.ShutdownInProgress;
            }
            catch { return false; }
        }

        static string ResolveName(PlayerNetworking player)
        {
            try
            {
                string n = Utils.ResolveName(player);
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch { }
            // Falls back to the client id when the name is missing or empty; the last fallback
            // covers a player that can no longer be read at all.
            try { return "Player " + player.OwnerClientId; }
            catch { return "A player"; }
        }

        sealed class PendingLeave
        {
            public string Name;
            public ulong ClientId;
            public float DueAt;
        }
    }

    /// <summary>
    /// The host's own hands, where the game's kick goes through
    /// Bootstrap.KickPlayer: note the kick before it happens.
    /// </summary>
    [HarmonyPatch(typeof(Bootstrap), "KickPlayer")]
    internal static class BootstrapKickPlayerPatch
    {
        static void Prefix(ulong id)
        {
            try
            {
                // Starts as the Steam id so NoteKick still gets two values if the connection
                // lookup fails.
                ulong connection = id;
                try { connection = SteamPlayer.GetConnectionId(new Steamworks.SteamId { Value = id }); }
                catch { }
                // Runs in a prefix so the kick is noted and broadcast before KickPlayer produces
                // the removal.
                PlayerAnnouncements.NoteKick(id, connection);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Players] kick prefix: " + e.Message);
            }
        }
    }
}
