// Stand-in for the game: Bob, the statue that hauls stolen items home. His brain runs on the
// host: take the next item from his list, walk to it, carry it to the deposit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NodeCanvas.Framework;
using NodeCanvas.StateMachines;
using Unity.Netcode;
using UnityEngine;

public class Bob : NetworkBehaviour
{
    public Animator animator;
    public List<StealableObject> stealablesToTransport = new List<StealableObject>();
    public float walkSpeed = 4f;
    // How long he keeps trying for an item he cannot reach before dropping it for good.
    public float giveUpSeconds = 10f;
    private StealableObject _carried;
    private float _since;

    // The host and a singleplayer game run the game's brains.
    public static bool HasAuthority
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            return nm == null || !nm.IsListening || nm.IsServer;
        }
    }

    public StealableObject CarriedStealable
    {
        get { return _carried; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            if (_carried != null) _carried.carriedByBob = false;
            _carried = value;
            if (value != null) value.carriedByBob = true;
        }
    }

    private Variable Target
    {
        get { return GetComponent<FSMOwner>().graph.blackboard.GetVariable("target"); }
    }

    private void Update()
    {
        if (!HasAuthority) return;
        bool moving = _carried != null ? Haul() : Fetch();
        animator.SetFloat("NormalizedSpeed", moving ? 1f : 0f);
        animator.SetBool("HandsUp", _carried != null);
    }

    // Heads for the item his FSM targets, taking the next from his list when he has none.
    private bool Fetch()
    {
        StealableObject target = Target.value as StealableObject;
        if (target == null)
        {
            stealablesToTransport.RemoveAll(s => s == null);
            if (stealablesToTransport.Count == 0) return false;
            target = stealablesToTransport[0];
            stealablesToTransport.RemoveAt(0);
            Target.value = target;
            _since = Time.time;
        }
        if (target.pathBlocked)
        {
            // No way there: after a while the game gives the item up.
            if (Time.time - _since >= giveUpSeconds) Target.value = null;
            return false;
        }
        if (WalkTo(target.transform.position))
        {
            Target.value = null;
            CarriedStealable = target;
        }
        return true;
    }

    // Carries the item home; a stuck item stays where it is and he lets go of it.
    private bool Haul()
    {
        if (_carried.stuck)
        {
            CarriedStealable = null;
            return false;
        }
        GnomiumDeposit deposit = GameProgressionManager.Instance != null ? GameProgressionManager.Instance.Deposit : null;
        if (deposit == null) return false;
        _carried.transform.position = transform.position + Vector3.up * 2.2f;
        if (WalkTo(deposit.transform.position))
        {
            StealableObject item = _carried;
            CarriedStealable = null;
            deposit.Receive(item);
            item.gameObject.SetActive(false);
        }
        return true;
    }

    // One frame's walk on the ground; true once he is there.
    private bool WalkTo(Vector3 goal)
    {
        Vector3 to = goal - transform.position;
        to.y = 0f;
        float step = walkSpeed * Time.deltaTime;
        if (to.magnitude <= Mathf.Max(step, 1f)) return true;
        transform.position += to.normalized * step;
        return false;
    }
}
