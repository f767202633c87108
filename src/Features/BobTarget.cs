using System;
using System.Collections.Generic;
using NodeCanvas.StateMachines;
using Unity.Netcode;
using UnityEngine;

namespace BridaLin.Features
{
    /// <summary>
    /// Knows what Bob is heading to and how many items he has queued.
    ///
    /// The host reads the "target" variable off Bob's FSM blackboard and broadcasts the
    /// item he is heading for and his queue size; joiners follow the broadcast.
    /// </summary>
    internal static class BobTarget
    {
        /// <summary>
        /// Payloads look like "bobtgt|42", where 0 means no target.
        /// </summary>
        private const string Prefix = "bobtgt|";
        /// <summary>
        /// Payloads look like "bobq|3". Neither prefix starts with the other, so parsing order
        /// doesn't matter.
        /// </summary>
        private const string QueuePrefix = "bobq|";

        private static bool _hooked;
        private static Bob _bob;
        private static float _resendAt;
        /// <summary>
        /// Values are re-sent every 3 s even when unchanged, so a joiner or a missed message
        /// catches up within that time.
        /// </summary>
        private const float ResendSeconds = 3f;
        private static ulong _clientTargetId;
        // How many items Bob has queued - the host's own count, sent to joiners (QueuePrefix).
        private static float _queueResendAt;
        /// <summary>
        /// -1 means unknown. It is reset whenever the network isn't listening.
        /// </summary>
        private static int _clientQueue = -1;
        // The variable is "target" on Bob's graph, looked up live on the host; the found
        // reference is dropped whenever Bob changes.
        private const string TargetVarId = "495391b6-7329-4cd0-b212-598f5b15d440";
        private const string TargetVarName = "target";
        private static NodeCanvas.Framework.Variable _var;
        private static Bob _varOf;
        private static float _searchAt;
        /// <summary>
        /// Starts at a value other than 0, so the host's first tick sends even when Bob has no
        /// target.
        /// </summary>
        private static ulong _sentId = ulong.MaxValue;
        private static int _sentQueue = -1;
        private static bool _loggedType;
        private static bool _loggedFail;
        private static bool _loggedMiss;

        internal static void Init()
        {
            // _hooked is set only after the subscription succeeds, so a failed Init can be tried
            // again.
            if (_hooked) return;
            try
            {
                NetGate.Announced += OnAnnounced;
                _hooked = true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Bob] could not hook the target channel: {ex.Message}"); }
        }

        /// <summary>The item Bob is currently heading to - the host reads Bob's FSM variable,
        /// everyone else follows the host's broadcast. Null when Bob has nothing left to fetch
        /// or there is no Bob at all.</summary>
        internal static StealableObject Current(Bob bob)
        {
            if (NetGate.IsRemoteClient()) return Resolve(_clientTargetId);
            return ReadHost(bob);
        }

        /// <summary>How many items are waiting in Bob's queue, not counting what he's
        /// carrying or heading to. -1 when there's no way to know. Joiners read the host's
        /// broadcast.</summary>
        internal static int QueueCount(Bob bob)
        {
            // Joiners get -1 until the first queue broadcast arrives.
            if (NetGate.IsRemoteClient()) return _clientQueue;
            return CountHost(bob);
        }

        private static int CountHost(Bob bob)
        {
            if (bob == null) return -1;
            try
            {
                StealableObject head = ReadHost(bob);
                // CarriedStealable is read only once Bob is spawned.
                StealableObject carried = bob.IsSpawned ? bob.CarriedStealable : null;
                int n = 0;
                // Excludes nulls, the carried item and the current target. Example: a list of 5
                // holding the carried item and the target gives 3.
                foreach (StealableObject s in bob.stealablesToTransport)
                    if (s != null && !s.carriedByBob && s != head && s != carried) n++;
                return n;
            }
            catch { return -1; }
        }

        internal static void Tick()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) _clientQueue = -1;
                // Clearing the sent values makes a new host session broadcast right away.
                if (nm == null || !nm.IsListening || !nm.IsServer) { _bob = null; _sentId = ulong.MaxValue; _sentQueue = -1; return; }
                if (_bob == null) _bob = UnityEngine.Object.FindFirstObjectByType<Bob>();
                StealableObject t = _bob != null ? ReadHost(_bob) : null;
                // 0 stands for no target, and also for a target that isn't spawned and so has no
                // usable ID.
                ulong id = t != null && t.IsSpawned ? t.NetworkObjectId : 0ul;
                // _sentId moves only when Broadcast reports success, so a failed send is retried
                // next tick.
                if ((id != _sentId || Time.unscaledTime >= _resendAt) &&
                    NetGate.Broadcast(Prefix + id))
                { _sentId = id; _resendAt = Time.unscaledTime + ResendSeconds; }
                int q = _bob != null ? CountHost(_bob) : -1;
                // An unknown count (-1) is never sent. Joiners keep the last value they got.
                if (q >= 0 && (q != _sentQueue || Time.unscaledTime >= _queueResendAt) &&
                    NetGate.Broadcast(QueuePrefix + q))
                { _sentQueue = q; _queueResendAt = Time.unscaledTime + ResendSeconds; }

            }
            catch (Exception ex)
            {
                if (_loggedFail) return;
                _loggedFail = true;
                Plugin.Log.LogWarning($"[Bob] target broadcast failed: {ex.Message}");
            }
        }

        private static StealableObject ReadHost(Bob bob)
        {
            if (bob == null) return null;
            try
            {
                // ReferenceEquals ignores Unity's destroyed-equals-null rule, so a new Bob always
                // triggers a fresh search.
                if (!ReferenceEquals(bob, _varOf)) { _var = null; _varOf = bob; _searchAt = 0f; }
                if (_var == null)
                {
                    // The FSM/graph may not be up the instant Bob spawns: cache nothing
                    // until found, but don't re-search every frame either.
                    if (Time.unscaledTime < _searchAt) return null;
                    // Searches at most twice a second until found.
                    _searchAt = Time.unscaledTime + 0.5f;
                    _var = FindTargetVariable(bob);
                    if (_var == null) return null;
                }
                // The variable's value is read on every call, so it is never stale.
                return ToStealable(_var.value);
            }
            catch (Exception ex)
            {
                // Drop the cached reference so it is looked up again.
                _var = null;
                if (!_loggedFail) { _loggedFail = true; Plugin.Log.LogWarning($"[Bob] couldn't read his FSM target: {ex.Message}"); }
                return null;
            }
        }

        // Walks the FSM's graph and its instanced nested graphs for the "target" variable,
        // by ID first, then by name.
        private static NodeCanvas.Framework.Variable FindTargetVariable(Bob bob)
        {
            FSMOwner fsm = bob.GetComponent<FSMOwner>();
            if (fsm == null) return null;
            NodeCanvas.Framework.Graph root = fsm.graph;
            if (root == null) return null;
            // The root graph is searched first, and the first blackboard with a match wins.
            var seen = new List<NodeCanvas.Framework.Graph> { root };
            seen.AddRange(root.GetAllInstancedNestedGraphs());
            foreach (NodeCanvas.Framework.Graph g in seen)
            {
                NodeCanvas.Framework.IBlackboard bb = g?.blackboard;
                if (bb == null) continue;
                NodeCanvas.Framework.Variable v =
                    NodeCanvas.Framework.IBlackboardExtensions.GetVariableByID(bb, TargetVarId)
                    ?? NodeCanvas.Framework.IBlackboardExtensions.GetVariable(bb, TargetVarName);
                if (v != null)
                {
                    if (!_loggedType)
                    {
                        _loggedType = true;
                        Plugin.Log.LogInfo($"[Bob] reading '{v.name}' ({(v.varType != null ? v.varType.Name : "?")}) from graph '{g.name}' for the item he's heading to.");
                    }
                    return v;
                }
            }
            // The miss is logged once, and only when nested graphs exist to list.
            if (!_loggedMiss && seen.Count > 1)
            {
                _loggedMiss = true;
                string glist = string.Join(", ", System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(seen, g => g != null),
                    g => g.name + "[" + string.Join("/", g.blackboard?.variables?.Keys ?? System.Linq.Enumerable.Empty<string>()) + "]"));
                Plugin.Log.LogInfo($"[Bob] no 'target' variable yet in: {glist}");
            }
            return null;
        }

        private static StealableObject ToStealable(object value)
        {
            // Turns a destroyed object into a real null for callers.
            if (value is StealableObject s) return s != null ? s : null;
            // The variable may hold another component or a GameObject; the item is looked up on
            // that same object.
            if (value is Component c) return c != null ? c.GetComponent<StealableObject>() : null;
            if (value is GameObject go) return go != null ? go.GetComponent<StealableObject>() : null;
            return null;
        }

        private static StealableObject Resolve(ulong id)
        {
            if (id == 0) return null;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.SpawnManager == null) return null;
                // An ID not spawned on this client yet, or already despawned, gives null.
                if (nm.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj)
                    && obj != null)
                    return obj.GetComponent<StealableObject>();
            }
            catch { }
            return null;
        }

        private static void OnAnnounced(string payload)
        {
            if (payload == null) return;
            if (payload.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // A malformed ID is ignored and the previous one kept.
                if (ulong.TryParse(payload.Substring(Prefix.Length), out ulong id)) _clientTargetId = id;
            }
            else if (payload.StartsWith(QueuePrefix, StringComparison.Ordinal)
                && int.TryParse(payload.Substring(QueuePrefix.Length), out int q) && q >= 0)
                _clientQueue = q;
        }
    }
}
