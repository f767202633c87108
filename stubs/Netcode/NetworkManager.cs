// Stand-in for the Unity.Netcode package: the network manager and its session states.
// Written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public const ulong ServerClientId = 0;

        private static readonly IReadOnlyList<ulong> NoClients = new ulong[0];
        private IReadOnlyList<ulong> _connectedClientsIds = NoClients;

        // Null when there is no manager at all, as in a game that has not made one yet.
        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }
        // Nothing here shuts down over time, so a stop is always finished at once.
        public bool ShutdownInProgress { get; private set; }

        // Null until the first session starts; each session gets a fresh one.
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        // The connected client list is kept by the server only.
        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                if (!IsServer)
                    throw new InvalidOperationException("ConnectedClientsIds can only be read on the server.");
                return _connectedClientsIds;
            }
        }

        // ---- Host's part: called by a test or an example host to set the world up. ----

        /// <summary>No manager at all: Singleton becomes null.</summary>
        public static void SetNone()
        {
            Singleton = null;
        }

        /// <summary>A manager that is not running a session (a singleplayer game).</summary>
        public static NetworkManager SetSolo()
        {
            NetworkManager nm = Singleton ?? (Singleton = new NetworkManager());
            nm.Reset();
            return nm;
        }

        /// <summary>Hosting: server, client and host, local id 0, connected to the given remote clients.</summary>
        public static NetworkManager SetHosting(params ulong[] remoteClientIds)
        {
            NetworkManager nm = SetSolo();
            List<ulong> ids = new List<ulong> { ServerClientId };
            foreach (ulong id in remoteClientIds ?? new ulong[0])
            {
                if (!ids.Contains(id)) ids.Add(id);
            }
            nm._connectedClientsIds = ids.AsReadOnly();
            nm.IsListening = true;
            nm.IsServer = true;
            nm.IsClient = true;
            nm.IsHost = true;
            nm.CustomMessagingManager = new CustomMessagingManager();
            return nm;
        }

        /// <summary>A remote client with the given id, joined to someone else's host.</summary>
        public static NetworkManager SetRemoteClient(ulong localClientId)
        {
            // Id 0 is the server's; a remote client never has it.
            if (localClientId == ServerClientId)
                throw new ArgumentOutOfRangeException(nameof(localClientId), "A remote client's id cannot be ServerClientId (0).");
            NetworkManager nm = SetSolo();
            nm.IsListening = true;
            nm.IsClient = true;
            nm.LocalClientId = localClientId;
            nm.CustomMessagingManager = new CustomMessagingManager();
            return nm;
        }

        /// <summary>Ends the session: the manager stays but is no longer listening. No-op without a manager.</summary>
        public static void SetStopped()
        {
            // The old messaging manager is kept so its sent messages can still be read back.
            Singleton?.Reset();
        }

        private void Reset()
        {
            IsListening = false;
            IsServer = false;
            IsClient = false;
            IsHost = false;
            LocalClientId = 0;
            ShutdownInProgress = false;
            _connectedClientsIds = NoClients;
        }
    }

    public class NetworkSpawnManager
    {
        // One table for every session: the game stand-in spawns its objects once per level.
        internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();

        public Dictionary<ulong, NetworkObject> SpawnedObjects
        {
            get { return Spawned; }
        }
    }
}
