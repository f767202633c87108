/*
 * Turns task progress into on-screen toasts. Tick follows RoundTimer.IsInRound: a round start
 * clears the counters, and a round end or a disabled setting drops the event subscription. During
 * a round, Tick finds the task manager on the global blackboard. When that instance changes, Tick
 * moves the handlers to it and seeds the counters from its current tasks. The update and
 * completion handlers compare each event against those counters, keyed by the task's instance id.
 * Only real increases and newly completed tasks produce a message, and the all-complete message
 * appears at most once per seeding.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using NodeCanvas.Framework;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Localization;

namespace BridaLin.Features
{
    /// <summary>
    /// On-screen messages as tasks move. They render in the shared HUD message stack, with its
    /// size/duration settings.
    /// </summary>
    internal static class TaskNotifications
    {
        private static ConfigEntry<bool> _enabled;
        private static PlayerTaskManager _manager;
        private static bool _wasInRound;

        /// <summary>
        /// The notifications setting. Null before Bind.
        /// </summary>
        internal static ConfigEntry<bool> EnabledEntry => _enabled;

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind(
                "Tasks",
                "Notifications",
                true,
                "Show messages at the bottom of the screen when a task makes progress, when the number of completed tasks goes up, and when every task is done. Size, duration and how many are visible at once are shared with every other on-screen message — see the Hud section.");
        }

        internal static void Tick()
        {
            if (_enabled == null)
            {
                return;
            }

            // Follow the round: start fresh when one begins, let go of the task manager when it ends.
            bool inRound = RoundTimer.IsInRound();
            // The first call sees _wasInRound as false, so being in a round already counts as a
            // round start.
            if (inRound != _wasInRound)
            {
                _wasInRound = inRound;
                if (inRound)
                {
                    ResetCounters();
                }
                else
                {
                    Unsubscribe();
                    return;
                }
            }

            // Turning the setting off mid-round unsubscribes. Because _manager is then null,
            // turning it back on makes the next call subscribe and seed again.
            if (!inRound || !_enabled.Value)
            {
                if (!_enabled.Value)
                {
                    Unsubscribe();
                }
                return;
            }

            try
            {
                PlayerTaskManager current = ResolveManager();
                // ReferenceEquals keeps the same manager from being subscribed again on every
                // call, which would stack duplicate handlers and repeat messages.
                if (current == null || ReferenceEquals(current, _manager))
                {
                    return;
                }

                // Handlers are removed from the previous manager before the new one is taken, so
                // only one manager feeds the counters.
                Unsubscribe();
                _manager = current;
                _manager.OnTaskUpdated += OnTaskUpdated;
                _manager.OnTaskCompleted += OnTaskCompleted;
                // Seeding takes in tasks that already progressed or completed, so they are not
                // announced as news.
                Seed();
                Plugin.Log.LogInfo($"[Tasks] listening — {Completed.Count}/{TotalTasks()} already complete.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Tasks] subscribe: {ex.Message}");
            }
        }

        private static readonly Dictionary<int, int> LastProgress = new Dictionary<int, int>();
        // Ids of the tasks already counted as complete.
        private static readonly HashSet<int> Completed = new HashSet<int>();

        /// <summary>
        /// The task manager the game keeps on the global blackboard.
        /// </summary>
        private static PlayerTaskManager ResolveManager()
        {
            try
            {
                // Any lookup failure returns null, and Tick simply tries again on its next call.
                GlobalBlackboard global = GlobalBlackboard.Find("Global");
                if (global == null)
                {
                    return null;
                }
                return global.GetVariableValue<PlayerTaskManager>("taskManager");
            }
            catch
            {
                return null;
            }
        }

        private static void Unsubscribe()
        {
            if (_manager == null)
            {
                _manager = null; // drop a reference to an object that is already gone
                return;
            }

            try
            {
                _manager.OnTaskUpdated -= OnTaskUpdated;
                _manager.OnTaskCompleted -= OnTaskCompleted;
            }
            catch
            {
                // already gone, or never subscribed — fine either way
            }
            _manager = null;
        }

        private static void ResetCounters()
        {
            LastProgress.Clear();
            Completed.Clear();
            _allAnnounced = false;
        }

        private static void Seed()
        {
            // Counters are cleared first so ids from a previous manager cannot block announcements
            // for the new one.
            ResetCounters();
            try
            {
                NativeArray<PlayerTaskManager.TaskInstance>.ReadOnly tasks = _manager.CurrentTasks;
                for (int i = 0; i < tasks.Length; i++)
                {
                    PlayerTaskManager.TaskInstance t = tasks[i];
                    // Keyed as the events are, by the task's instance id.
                    LastProgress[TaskId(t.taskRef)] = t.currentCompletionCount;
                    if (t.wasCompleted)
                    {
                        Completed.Add(TaskId(t.taskRef));
                    }
                }

                // Everything was already done when listening started: that isn't news, don't announce it.
                if (tasks.Length > 0 && Completed.Count >= tasks.Length)
                {
                    _allAnnounced = true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Tasks] seed: {ex.Message}");
            }
        }

        private static int TotalTasks()
        {
            try
            {
                return _manager != null ? _manager.CurrentTasks.Length : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static void OnTaskUpdated(PlayerTaskManager.TaskEventData e)
        {
            try
            {
                PlayerTaskBase task = e.taskRef;
                if (task == null)
                {
                    return;
                }

                int id = TaskId(task);
                int progress = e.currentCompleteCount;
                // Example: a known task at 2 that reports 2 stays silent, and one that reports 3
                // shows its name and 3/max. An unseen task shows only if it reports 1 or more.
                bool known = LastProgress.TryGetValue(id, out int before);
                // The stored value is updated before the checks, so even a silent event becomes
                // the baseline for the next one.
                LastProgress[id] = progress;

                // OnTaskUpdated fires for completions too; say nothing about anything but an
                // increase, or new tasks (which report progress 0)
                if (known && progress <= before)
                {
                    return;
                }
                if (!known && progress <= 0)
                {
                    return;
                }

                // max is at least 1 and progress is clamped to it: a max of 0 with progress 1
                // reads 1/1, and progress 7 of 5 reads 5/5.
                int max = Mathf.Max(1, e.maxCompleteCount);
                Push($"{TaskName(task)}   {Mathf.Clamp(progress, 0, max)}/{max}", Color.white);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Tasks] updated: {ex.Message}");
            }
        }

        // Set once the all-complete message has been shown, or when everything was complete at seeding.
        private static bool _allAnnounced;

        private static void OnTaskCompleted(PlayerTaskManager.TaskEventData e)
        {
            try
            {
                PlayerTaskBase task = e.taskRef;
                if (task == null)
                {
                    return;
                }

                // HashSet.Add returns false for an id already counted, either at seeding or by an
                // earlier event, so a repeated completion shows nothing.
                if (!Completed.Add(TaskId(task)))
                {
                    return; // already counted
                }

                // When no task count is available, the message drops the denominator and the
                // all-complete check below cannot pass.
                int total = TotalTasks();
                if (total > 0)
                {
                    Push($"Tasks complete   {Completed.Count}/{total}", Color.white);
                }
                else
                {
                    Push($"Tasks complete   {Completed.Count}", Color.white);
                }

                // Every task is done: one larger message that stays twice as long.
                if (total > 0 && Completed.Count >= total && !_allAnnounced)
                {
                    _allAnnounced = true;
                    Push(
                        "ALL TASKS COMPLETE",
                        new Color(1.0f, 0.84f, 0.2f),
                        holdSeconds: Hud.Toasts.HoldSeconds() * 2.0f,
                        fontSize: Hud.Toasts.FontSize() + 10f);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Tasks] completed: {ex.Message}");
            }
        }

        /// <summary>
        /// Seed and both event handlers key tasks through this method, so their ids match.
        /// GetInstanceID is Unity's per-object id.
        /// </summary>
        private static int TaskId(PlayerTaskBase task)
        {
            return task.GetInstanceID();
        }

        private static string TaskName(PlayerTaskBase task)
        {
            try
            {
                LocalizedString text = task.GetTaskString();
                if (text != null && !text.IsEmpty)
                {
                    string resolved = text.GetLocalizedString();
                    if (!string.IsNullOrEmpty(resolved))
                    {
                        // Tags of up to 40 characters are removed, so "<b>Fix</b> pipes" becomes
                        // "Fix pipes".
                        return RichText.Replace(resolved, "").Trim();
                    }
                }
            }
            catch
            {
                // fall through to the object name
            }
            // Used when there is no localized string, when it resolves empty, or when resolving
            // throws.
            return task.name;
        }

        // Strips rich-text tags from localized task names.
        private static readonly Regex RichText =
            new Regex("<[^>]{1,40}>", RegexOptions.Compiled);

        private static void Push(string text, Color color)
        {
            // The default hold time and font size are read from Hud.Toasts on every push rather
            // than stored here.
            Push(text, color, Hud.Toasts.HoldSeconds(), Hud.Toasts.FontSize());
        }

        private static void Push(string text, Color color, float holdSeconds, float fontSize)
        {
            // Shared pool, size and duration with the other on-screen messages.
            Hud.Toasts.Push(text, color, holdSeconds, fontSize);
            // Every pushed message is also written to the log.
            Plugin.Log.LogInfo($"[Tasks] {text}");
        }
    }
}
