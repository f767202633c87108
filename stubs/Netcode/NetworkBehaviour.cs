// Stand-in for the Unity.Netcode package: the base of networked scripts, reading its state
// from the NetworkObject on the same GameObject. Written for this project.
namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        // Null when the GameObject has no (live) NetworkObject.
        public NetworkObject NetworkObject
        {
            get
            {
                if (gameObject == null) return null;
                NetworkObject no = GetComponent<NetworkObject>();
                return no != null ? no : null;
            }
        }

        public bool IsServer
        {
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; }
        }

        public bool IsSpawned
        {
            get { NetworkObject no = NetworkObject; return no != null && no.IsSpawned; }
        }

        public ulong NetworkObjectId
        {
            get { NetworkObject no = NetworkObject; return no != null ? no.NetworkObjectId : 0ul; }
        }

        public ulong OwnerClientId
        {
            get { NetworkObject no = NetworkObject; return no != null ? no.OwnerClientId : 0ul; }
        }

        public bool IsLocalPlayer
        {
            get { NetworkObject no = NetworkObject; return no != null && no.IsLocalPlayer; }
        }
    }
}
