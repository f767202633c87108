// Stand-in for the game: stealable items, the rooms that say which are outside, the lightning
// that marks items for Bob, the appliances and the blowgun. Written for this project from the
// plug-in's calls; the game itself is not rebuilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class StealableObject : NetworkBehaviour
{
    public enum SpecificItemType { None, Toilet_Paper, Garden_Gnome, Fork, Plunger }

    public SpecificItemType itemType;
    public ResourceStorage.ResourceAmounts resources = new ResourceStorage.ResourceAmounts();
    public bool BobCanCarry = true;
    public bool carriedByBob;
    // Stuck in a player or a wall: Bob cannot pull it loose on his own.
    public bool stuck;
    // Nothing in the level leads Bob there.
    public bool pathBlocked;
    private bool _consumed;

    public Rigidbody Rb
    {
        get { return GetComponent<Rigidbody>(); }
    }

    // Frees an item that was stuck, so it can be carried.
    public void OnPickedUpByBob()
    {
        stuck = false;
    }

    // Pays out once: an item's resources go to the deposit a single time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryConsumeResources()
    {
        if (_consumed) return false;
        _consumed = true;
        return true;
    }
}

public class RoomManager : MonoBehaviour
{
    public List<StealableObject> StealablesOutside = new List<StealableObject>();

    public static RoomManager Instance
    {
        get { return FindFirstObjectByType<RoomManager>(); }
    }
}

public class StealableLightningSystem : MonoBehaviour
{
    public float maxYPosForBobToSteal = 30f;
    public LayerMask layerMask;
    public List<StealableObject> lightningInvokedOn = new List<StealableObject>();
    private float _nextCheck;

    // Lightning strikes the item, which puts it on Bob's list.
    public void InvokeLightning(StealableObject item)
    {
        lightningInvokedOn.Add(item);
        Bob bob = FindFirstObjectByType<Bob>();
        if (bob != null && !bob.stealablesToTransport.Contains(item)) bob.stealablesToTransport.Add(item);
    }

    // Once a second the host looks for items under open sky: a ray straight down onto the
    // item's own position must hit the item first.
    private void Update()
    {
        if (!Bob.HasAuthority || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 1f;
        RoomManager rooms = RoomManager.Instance;
        if (rooms == null) return;
        foreach (StealableObject item in rooms.StealablesOutside.ToArray())
        {
            if (item == null || !item.BobCanCarry || lightningInvokedOn.Contains(item)) continue;
            Vector3 at = item.transform.position;
            if (at.y > maxYPosForBobToSteal) continue;
            if (Physics.Raycast(at + Vector3.up * 200f, Vector3.down, out RaycastHit hit, 300f, layerMask)
                && hit.rigidbody != null && hit.rigidbody.GetComponent<StealableObject>() == item)
                InvokeLightning(item);
        }
    }
}

public class Blowgun : MonoBehaviour
{
    public float maxProjectileTravelDistance = 22f;
    /// <summary>What the last dart hit, if anything was in range.</summary>
    public Collider lastHit;

    /// <summary>The player blows: a dart flies straight ahead as far as the range allows.</summary>
    public void Use()
    {
        OnUsageStart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnUsageStart()
    {
        Physics.Raycast(transform.position, transform.rotation * Vector3.forward, out RaycastHit hit, maxProjectileTravelDistance, -1);
        lastHit = hit.collider;
    }
}

public class Microwave : MonoBehaviour
{
}

public class SaunaStove : MonoBehaviour
{
}

public class Aquarium : MonoBehaviour
{
}

public class PlayerContainDamage : MonoBehaviour
{
    public enum DamageType { OVEN, FRIDGE, SAUNA }

    public DamageType damageType;
    public Collider damageCheckCollider;
}
