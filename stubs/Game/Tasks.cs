// Stand-in for the game: the players' task list and the events it raises as tasks progress.
// Written for this project from the plug-in's calls; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Localization;

public class PlayerTaskBase : ScriptableObject
{
    public string taskKey;
    public int maxCompleteCount = 1;

    public LocalizedString GetTaskString()
    {
        return new LocalizedString("Tasks", taskKey);
    }
}

public class PlayerTaskManager : MonoBehaviour
{
    public struct TaskInstance
    {
        public PlayerTaskBase taskRef;
        public int currentCompletionCount;
        public bool wasCompleted;
    }

    public struct TaskEventData
    {
        public PlayerTaskBase taskRef;
        public int currentCompleteCount;
        public int maxCompleteCount;
    }

    private readonly List<TaskInstance> _tasks = new List<TaskInstance>();

    public event Action<TaskEventData> OnTaskUpdated;
    public event Action<TaskEventData> OnTaskCompleted;

    public NativeArray<TaskInstance>.ReadOnly CurrentTasks
    {
        get { return new NativeArray<TaskInstance>(_tasks.ToArray(), Allocator.Temp).AsReadOnly(); }
    }

    public void AddTask(PlayerTaskBase task)
    {
        _tasks.Add(new TaskInstance { taskRef = task });
    }

    /// <summary>Players make progress on a task; reaching its count completes it, every time.</summary>
    public void Progress(int taskIndex, int amount = 1)
    {
        TaskInstance t = _tasks[taskIndex];
        t.currentCompletionCount += amount;
        bool complete = t.currentCompletionCount >= t.taskRef.maxCompleteCount;
        t.wasCompleted |= complete;
        _tasks[taskIndex] = t;
        TaskEventData e = new TaskEventData { taskRef = t.taskRef, currentCompleteCount = t.currentCompletionCount, maxCompleteCount = t.taskRef.maxCompleteCount };
        OnTaskUpdated?.Invoke(e);
        if (complete) OnTaskCompleted?.Invoke(e);
    }
}
