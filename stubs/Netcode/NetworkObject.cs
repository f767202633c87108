// Stand-in for the Unity.Netcode package: the networked object component and its spawning.
// Written for this project from the plug-in's calls.
using System;

namespace Unity.Netcode
{
    public class NetworkObject : UnityEngine.MonoBehaviour
    {
        private static ulong _lastId;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }

        // The player object of this machine's client (id 0 when there is no manager).
        public bool IsLocalPlayer
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return IsPlayerObject && OwnerClientId == (nm != null ? nm.LocalClientId : 0ul);
            }
        }

        // ---- Host's part. ----

        /// <summary>Gives the object the next network id (from 1) and lists it in SpawnedObjects.</summary>
        public void Spawn(ulong ownerClientId = 0, bool playerObject = false)
        {
            if (IsSpawned) throw new InvalidOperationException($"NetworkObject {NetworkObjectId} is already spawned.");
            NetworkObjectId = ++_lastId;
            OwnerClientId = ownerClientId;
            IsPlayerObject = playerObject;
            IsSpawned = true;
            NetworkSpawnManager.Spawned[NetworkObjectId] = this;
        }

        /// <summary>Takes the object off the network; it keeps its last id.</summary>
        public void Despawn()
        {
            if (!IsSpawned) return;
            NetworkSpawnManager.Spawned.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }
}
