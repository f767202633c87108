using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace BridaLin.Features
{
    /// <summary>
    /// Makes Bob fetch items that are lying on their side - the ones whose pivot is not at
    /// their centre, like a toilet-paper roll seen end-on.
    ///
    /// The game's own open-sky check misses such items. This re-runs the test from the
    /// item's centre of mass, straight down from above, and hands the item to the game's
    /// lightning system when it passes.
    ///
    /// Items Bob sets off for but never gets are put back on his list a limited number of
    /// times, after a delay.
    ///
    /// Host-only: Bob's brain and the queue live on the server. Everyone else sees the
    /// result through the normal network variables.
    /// </summary>
    internal static class BobPickupFix
    {
        /// <summary>
        /// Stays null until Bind runs, and Tick does nothing before then.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static StealableLightningSystem _system;
        /// <summary>
        /// Caps the "queued" info line at 10 per session so a busy round doesn't flood the log.
        /// </summary>
        private static int _logged;
        private static bool _loggedFail;
        /// <summary>
        /// Keyed by instance ID and capped at MaxExplained entries in all. ResetTracking leaves it
        /// alone, so an item explained once stays quiet afterwards.
        /// </summary>
        private static readonly HashSet<int> Explained = new HashSet<int>();
        private const int MaxExplained = 40;
        // The game drops an item for good when Bob can't get to it. Putting it back on
        // his list lets him try again once whatever was in the way may have moved on.
        private static ConfigEntry<int> _retries;
        private static ConfigEntry<float> _retryDelay;
        private sealed class Track
        {
            /// <summary>
            /// Counts every time the item left Bob's list unfetched, including the game's own first
            /// try.
            /// </summary>
            public int Tries;
            // When the item last left Bob's list without being fetched.
            public float PickedAt;
            /// <summary>
            /// 0 means no retry is pending.
            /// </summary>
            public float RetryAt;
            /// <summary>
            /// Once set, nothing puts the item back on the list until tracking is reset.
            /// </summary>
            public bool Done;
            /// <summary>
            /// Set while the item is not in StealablesOutside. Retries wait until it is outside
            /// again.
            /// </summary>
            public bool Indoors;
        }
        /// <summary>
        /// Keys are Unity objects. A destroyed key compares equal to null and is pruned in Retries.
        /// </summary>
        private static readonly Dictionary<StealableObject, Track> Tracks = new Dictionary<StealableObject, Track>();
        /// <summary>
        /// Bob's list as it stood at the end of the previous Retries call. Diffing against it is
        /// how a departure from the list is noticed.
        /// </summary>
        private static readonly HashSet<StealableObject> LastList = new HashSet<StealableObject>();
        // How long an attempt may take before it counts as failed.
        private const float AttemptSeconds = 45f;

        internal static ConfigEntry<bool> EnabledEntry => _enabled;

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Bob", "PickupFix", true,
                "HOST ONLY. Let Bob fetch items the game's own check misses because their pivot is off-centre - e.g. toilet paper lying on its side. Re-runs the game's 'outside, under open sky' test through the middle of the item. Everyone sees the result; only the host needs this.");
            _retries = cfg.Bind("Bob", "Retries", 3,
                "HOST ONLY. When Bob sets off for an item but can't get to it (usually no path), the game drops it for good. This puts it back on his list up to this many more times, then he gives up. Only items the game itself gave him are retried. 0 = the game's own behaviour. Clamped 0-10.");
            _retryDelay = cfg.Bind("Bob", "RetryDelaySeconds", 20f,
                "HOST ONLY. How long to wait after a failed try before putting the item back on Bob's list, so whatever was in the way has a chance to change. Clamped 5-120.");
        }

        /// <summary>
        /// Runs only on a listening server during a round. Anywhere else, the cached system, Bob
        /// and tracking are dropped, so the next round looks them up fresh.
        /// </summary>
        internal static void Tick()
        {
            if (_enabled == null) return;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || !nm.IsServer || !RoundTimer.IsInRound()
                    || RoundTimer.BetweenLevels())
                {
                    _system = null;
                    _bob = null;
                    ResetTracking();
                    return;
                }
                RoomManager rm = RoomManager.Instance;
                // Returns without resetting, so tracking survives a frame where the room list
                // isn't ready.
                if (rm == null || rm.StealablesOutside == null) return;

                if (_system == null)
                    _system = UnityEngine.Object.FindFirstObjectByType<StealableLightningSystem>();
                if (_bob == null)
                    _bob = UnityEngine.Object.FindFirstObjectByType<Bob>();
                // Retries run every frame, whether or not the pickup fix itself is on.
                if (_bob != null)
                {
                    LogQueue(_bob);
                    Retries(_bob, rm);
                }
                if (!_enabled.Value || _system == null) return;

                foreach (StealableObject item in rm.StealablesOutside)
                {
                    if (item == null || !item.BobCanCarry) continue;
                    if (_system.lightningInvokedOn.Contains(item)) continue; // already going after it
                    // Null means the item passed, the same as the game's own test.
                    string reason = Check(item);
                    if (reason != null) { Explain(item, reason); continue; }
                    _system.InvokeLightning(item);
                    if (_logged < 10)
                    {
                        _logged++;
                        Plugin.Log.LogInfo($"[Bob] pickup fix: queued '{item.name}' for Bob - the game's own check missed it (off-centre pivot).");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged. Later exceptions are swallowed silently so a
                // per-frame fault can't spam the log.
                if (_loggedFail) return;
                _loggedFail = true;
                Plugin.Log.LogWarning($"[Bob] pickup fix failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Would this item be the first thing a ray straight down through the middle of it
        /// hits? Returns null if so, otherwise why not. The layer mask and height limit
        /// are the game's own, read off its live instance.
        /// </summary>
        private static string Check(StealableObject item)
        {
            Rigidbody rb = item.Rb;
            // Uses the centre of mass so an off-centre pivot can't move the test point. The
            // transform position is used only when there is no Rigidbody.
            Vector3 from = rb != null ? rb.worldCenterOfMass : item.transform.position;
            // The height limit is tested at the same point the ray is aimed at.
            if (from.y > _system.maxYPosForBobToSteal)
                return $"it's above the game's height limit (y {from.y:0.#} > {_system.maxYPosForBobToSteal:0.#})";
            // The ray comes from straight above: only "is there anything over it, and what"
            // is wanted here.
            if (!Physics.Raycast(from + Vector3.up * 200f, Vector3.down, out RaycastHit hit,
                300f, _system.layerMask))
                return "a ray from above hits nothing at all";
            StealableObject firstHit = null;
            // firstHit stays null when the hit has no Rigidbody or no StealableObject, so any such
            // collider counts as something on top.
            if (hit.rigidbody != null) hit.rigidbody.TryGetComponent(out firstHit);
            if (firstHit == item) return null;

            Collider col = hit.collider;
            return $"something is over it: a ray from above hits '{Path(col != null ? col.transform : null)}' (layer {(col != null ? LayerMask.LayerToName(col.gameObject.layer) : "?")}{(col != null && col.isTrigger ? ", trigger" : "")}) first";
        }

        // Logs which item is being refused and why, once per item.
        private static void Explain(StealableObject item, string why)
        {
            if (Explained.Count >= MaxExplained) return;
            // Add returns false for an ID already logged.
            if (!Explained.Add(item.GetInstanceID())) return;
            Plugin.Log.LogInfo($"[Bob] can't send Bob for '{item.name}' at {item.transform.position:F1}: {why}.");
        }

        private static void Retries(Bob bob, RoomManager rooms)
        {
            List<StealableObject> list = bob.stealablesToTransport;
            if (list == null) return;
            float now = Time.unscaledTime;
            // Example: Retries = 3 allows up to 4 tries in all, the game's own plus 3.
            int tries = Mathf.Clamp(_retries.Value, 0, 10);
            float wait = Mathf.Clamp(_retryDelay.Value, 5f, 120f);
            StealableObject carried = null;
            // Any exception from the getter leaves carried as null.
            try { carried = bob.CarriedStealable; } catch { }
            StealableObject heading = BobTarget.Current(bob);

            // 1. Anything that was on Bob's list last frame and is gone now counts as an attempt.
            foreach (StealableObject item in LastList)
            {
                if (item == null || list.Contains(item)) continue;
                // Tracks are created lazily, so only items that were once on Bob's list are ever
                // tracked.
                if (!Tracks.TryGetValue(item, out Track track)) Tracks[item] = track = new Track();
                if (track.Done) continue;
                // Opens a new attempt window. RetryAt = 0 cancels a retry that was still waiting.
                track.Tries++;
                track.PickedAt = now;
                track.RetryAt = 0f;
            }

            // Removals are collected here because the dictionary can't change while it is being
            // enumerated.
            var gone = new List<StealableObject>();
            foreach (KeyValuePair<StealableObject, Track> kv in Tracks)
            {
                StealableObject item = kv.Key;
                Track t = kv.Value;
                if (item == null) { gone.Add(item); continue; }
                if (t.Done) continue; // keep it marked so nothing re-queues it afterwards
                if (t.Indoors)
                {
                    // Indoors: no retry until the item comes back outside.
                    if (item.carriedByBob || item == carried) t.Done = true;
                    else if (list.Contains(item)) t.Indoors = false;
                    else if (_system != null && rooms.StealablesOutside.Contains(item) && Check(item) == null)
                    {
                        t.Indoors = false;
                        list.Add(item);
                        Plugin.Log.LogInfo($"[Bob] '{item.name}' is back outside at {item.transform.position:F1} - sending Bob again.");
                    }
                    continue;
                }
                // PickedAt > 0 means an attempt is still being judged.
                if (t.PickedAt > 0f)
                {
                    if (item == carried || item.carriedByBob)
                    {
                        // On the way home.
                        t.Done = true;
                        t.PickedAt = 0f;
                    }
                    else if (heading != null && heading != item || now - t.PickedAt >= AttemptSeconds)
                    {
                        // His target moved on since, or time is up.
                        t.PickedAt = 0f;
                        // If it is no longer outside, the visit doesn't count; it waits until
                        // it comes back out.
                        bool stillOut = rooms.StealablesOutside.Contains(item);
                        // Retries already used, since the first try was the game's. Example: with
                        // 3 allowed, Tries 1-3 give 0-2 (retry again), and Tries 4 gives 3 (give
                        // up).
                        int countedAfter = t.Tries - 1;
                        if (!stillOut)
                        {
                            t.Indoors = true;
                            // Undoes the increment from step 1, so a trip indoors costs no try.
                            t.Tries--;
                            Plugin.Log.LogInfo($"[Bob] '{item.name}' went back indoors - will send him again if it comes back out.");
                        }
                        else if (countedAfter < tries)
                        {
                            t.RetryAt = now + wait;
                            Plugin.Log.LogInfo($"[Bob] couldn't get to '{item.name}' at {item.transform.position:F1} " +
                                $"(try {t.Tries} of {tries + 1}) - will send him back in {wait:0}s.");
                        }
                        else
                        {
                            t.Done = true;
                            Plugin.Log.LogInfo($"[Bob] gave up on '{item.name}' at {item.transform.position:F1} for good " +
                                $"after {t.Tries} tr{(t.Tries == 1 ? "y" : "ies")}{(tries == 0 ? " (retries are off)." : ".")}");
                        }
                    }
                }
                else if (t.RetryAt > 0f && now >= t.RetryAt)
                {
                    t.RetryAt = 0f;
                    // Bob has it, or the game already put it back. Marking it Done keeps this from
                    // adding a duplicate.
                    if (item.carriedByBob || list.Contains(item)) { t.Done = true; continue; }
                    if (!rooms.StealablesOutside.Contains(item))
                    {
                        // Went back indoors while waiting.
                        t.Indoors = true;
                        Plugin.Log.LogInfo($"[Bob] '{item.name}' went indoors before his retry - will send him again if it comes back out.");
                        continue;
                    }
                    // Once it leaves the list again, step 1 counts the next try.
                    list.Add(item);
                    Plugin.Log.LogInfo($"[Bob] sent Bob back for '{item.name}' (retry {t.Tries} of {tries}).");
                }
            }
            foreach (StealableObject item in gone) Tracks.Remove(item);

            // The snapshot is taken after this call's additions, so re-added items count as on the
            // list next frame.
            LastList.Clear();
            foreach (StealableObject item in list)
                if (item != null) LastList.Add(item);
        }
        // Everything per-round dies with the round.
        private static void ResetTracking()
        {
            // Explained and Queued are not cleared here.
            Tracks.Clear();
            LastList.Clear();
        }

        // Logs each item the first time it is on Bob's list.
        private static readonly HashSet<StealableObject> Queued = new HashSet<StealableObject>();
        /// <summary>
        /// Shared by Tick and cleared with _system when the round ends.
        /// </summary>
        private static Bob _bob;
        private static void LogQueue(Bob bob)
        {
            List<StealableObject> list = bob.stealablesToTransport;
            if (list == null) return;
            foreach (StealableObject item in list)
            {
                // Add returns false for items already logged, so each is logged once.
                if (item == null || !Queued.Add(item)) continue;
                Plugin.Log.LogInfo($"[Bob] queued '{item.name}' at {item.transform.position:F1} - {list.Count} waiting.");
            }
            // Cleared wholesale, so items still on the list are logged once more on the next call.
            if (Queued.Count > 200) Queued.Clear();
        }
        private static string Path(Transform t)
        {
            if (t == null) return "?";
            string p = t.name;
            // Stops adding parents once the path reaches 120 characters. The check comes before
            // prepending, so the result can run one name over.
            for (Transform q = t.parent; q != null && p.Length < 120; q = q.parent) p = q.name + "/" + p;
            return p;
        }
    }
}
