// The example host: does the game's part and the mod loader's part, so the plug-in runs here as
// it would in the game. Each line on standard input is a key pressed for one frame ("F9", "G",
// "F1") or keys held together ("LeftCtrl+G"); "quit" or the end of input ends the program.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

const float Step = 1f / 60f;

NetworkManager.SetHosting();
Level.BuildSoloRound();

// The mod loader: one manager object, kept across scenes, that the plug-in is added to.
GameObject manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<BridaLin.Plugin>();

BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line.Trim());
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

Key[] held = new Key[0];
Stopwatch clock = Stopwatch.StartNew();
for (long frame = 0; ; frame++)
{
    // Keys pressed last frame are let go before the next line is read.
    foreach (Key k in held) Engine.Release(k);
    held = new Key[0];
    if (lines.TryTake(out string command))
    {
        if (command.Equals("quit", StringComparison.OrdinalIgnoreCase)) break;
        held = Parse(command);
        foreach (Key k in held) Engine.Press(k);
    }
    else if (lines.IsCompleted)
    {
        break;
    }
    Engine.Step(Step);
    // Real time, at a fixed 60 Hz step.
    double wait = (frame + 1) * Step * 1000.0 - clock.Elapsed.TotalMilliseconds;
    if (wait > 0) Thread.Sleep((int)wait);
}
Console.WriteLine("Host: bye.");

static Key[] Parse(string command)
{
    if (command.Length == 0) return new Key[0];
    string[] names = command.Split('+');
    Key[] keys = new Key[names.Length];
    for (int i = 0; i < names.Length; i++)
    {
        if (!Enum.TryParse(names[i].Trim(), true, out keys[i]) || keys[i] == Key.None)
        {
            Console.WriteLine("Host: no key named '" + names[i].Trim() + "'.");
            return new Key[0];
        }
    }
    return keys;
}
