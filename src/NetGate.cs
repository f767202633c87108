using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace BridaLin
{
    /// <summary>
    /// Single source of truth for "is this HUD allowed to write gameplay state?" — the host and a
    /// singleplayer game are authority; a remote client's HUD must not overwrite the host's timer.
    ///
    /// Also hosts BridaLinDriver, the one always-on MonoBehaviour the mod owns: it polls the keys
    /// every frame and, on a low-rate tick, performs every poll the features need.
    /// </summary>
    internal static class NetGate
    {
        internal const float TickInterval = 0.5f;
        private const string Channel = "BridaLin.Announce";
        private static bool _handlerRegistered;

        // Fires on a REMOTE CLIENT when the host announces something. (Payload).
        internal static event System.Action<string> Announced;

        // Fires on the HOST when a CLIENT announces — so the host can relay it to the others. (Sender, payload).
        internal static event System.Action<ulong, string> ClientSaid;

        private static NetworkManager NM
        {
            // Reading the singleton can throw when Netcode is not ready; that case is treated like
            // no network manager at all.
            get { try { return NetworkManager.Singleton; } catch { return null; } }
        }

        internal static bool IsHostOrSolo()
        {
            NetworkManager nm = NM;
            // With no running session the local game is the authority, so a singleplayer game
            // counts as host.
            if (nm == null || !nm.IsListening) return true;
            return nm.IsServer;
        }

        internal static bool IsRemoteClient()
        {
            NetworkManager nm = NM;
            return nm != null && nm.IsListening && nm.IsClient && !nm.IsServer;
        }

        /// <summary>Lazily registers the named-message handler once the join's IsListening flips true.</summary>
        internal static void Tick()
        {
            try
            {
                NetworkManager nm = NM;
                // Clearing the flag when the session stops makes the handler register again on the
                // next host or join, since a new session starts with a new messaging manager.
                if (nm == null || !nm.IsListening) { _handlerRegistered = false; return; }
                if (_handlerRegistered) return;
                var cm = nm.CustomMessagingManager;
                if (cm == null) return;
                cm.RegisterNamedMessageHandler(Channel, OnNamedMessage);
                _handlerRegistered = true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[NetGate] handler registration failed: " + e.Message);
            }
        }

        internal static bool Broadcast(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return false;
            try
            {
                NetworkManager nm = NM;
                if (nm == null || !nm.IsListening || !nm.IsServer) return false;
                var cm = nm.CustomMessagingManager;
                if (cm == null) return false;
                // 128 bytes to start, growing to at most 64 KiB; a longer payload makes
                // WriteValueSafe throw, which is logged and reported as false.
                using (FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp, 1024 * 64))
                {
                    writer.WriteValueSafe(payload);
                    // ReliableFragmentedSequenced keeps announcements in order and delivered, and
                    // splits one longer than a packet.
                    cm.SendNamedMessageToAll(Channel, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[NetGate] broadcast failed: " + e.Message);
                return false;
            }
        }

        internal static bool SendToServer(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return false;
            try
            {
                NetworkManager nm = NM;
                if (nm == null || !nm.IsListening || !nm.IsClient) return false;
                var cm = nm.CustomMessagingManager;
                if (cm == null) return false;
                using (FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp, 1024 * 64))
                {
                    writer.WriteValueSafe(payload);
                    // Also works on a host, which is both server and client; the server then
                    // receives a message from itself.
                    cm.SendNamedMessage(Channel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[NetGate] send to server failed: " + e.Message);
                return false;
            }
        }

        private static void OnNamedMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload);
                if (string.IsNullOrEmpty(payload)) return;

                NetworkManager nm = NM;
                // On the server, anything from a client is passed up to be relayed instead of
                // being shown directly.
                if (nm != null && nm.IsServer && senderClientId != NetworkManager.ServerClientId)
                {
                    ClientSaid?.Invoke(senderClientId, payload);
                    return;
                }

                // Clients accept announcements only from the server, never from another client's
                // id.
                if (senderClientId != NetworkManager.ServerClientId) return;
                if (!IsRemoteClient()) return;

                Announced?.Invoke(payload);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[NetGate] announce: " + e.Message);
            }
        }

        /// <summary>Creates the one always-on MonoBehaviour the mod owns. Called once, from Plugin.Awake.</summary>
        internal static void Init()
        {
            GameObject go = new GameObject("BridaLinDriver");
            Object.DontDestroyOnLoad(go);
            // HideAndDontSave keeps the driver out of the hierarchy and out of scene unloads, so
            // polling survives every scene change.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<BridaLinDriver>();
        }
    }

    /// <summary>
    /// The mod's one always-on poller. Key polls every Update; the feature pollers run on a 0.5s tick.
    /// </summary>
    internal sealed class BridaLinDriver : UnityEngine.MonoBehaviour
    {
        private float _timer;

        private void Update()
        {
            Features.StartupProbe.PollKey();
            Features.RoundTimer.PollKey();
            Features.ModMenu.PollKey();
            Features.PlayerAnnouncements.PollPending();
            Hud.Toasts.Update();
            Features.BobIndicator.Update();

            // The first frame runs the tick at once because _timer starts at zero; afterwards it
            // runs about every 0.5 s, no matter the frame rate.
            _timer -= UnityEngine.Time.deltaTime;
            if (_timer > 0f) return;
            _timer = NetGate.TickInterval;

            // Runs first in the tick so handlers are registered before features that may broadcast
            // in the same tick.
            NetGate.Tick();
            Features.RoundTimer.Tick();
            Features.TaskNotifications.Tick();
            Features.ResourceMessages.Tick();
            Features.VersionGate.Tick();
            Features.BobIndicator.Tick();
            Features.BobTarget.Tick();
            Features.BobPickupFix.Tick();
            Features.BindingsRestore.Tick();
        }
    }
}
