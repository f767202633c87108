// Stand-in for the Unity engine: the player loop that a real game runs, offered here to the
// host's part (the example host and the tests), with the time it keeps.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's part: runs frames and works the keyboard, as the engine and the player would.</summary>
    public static class Engine
    {
        /// <summary>
        /// One frame: time advances, every active and enabled script gets Start before its first
        /// Update and then Update, and the frame's Destroy calls are carried out at its end.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour script in new List<MonoBehaviour>(MonoBehaviour.Scripts)) script.Tick();
            Object.DestroyDoomed();
        }

        /// <summary>Runs frames of the given length until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Holds a key down; the next frame sees it as pressed this frame.</summary>
        public static void Press(Key key)
        {
            Keyboard.current[key].Press(Time.frameCount + 1);
        }

        public static void Release(Key key)
        {
            Keyboard.current[key].Release();
        }

        /// <summary>Names a layer, as the game's project settings do.</summary>
        public static void NameLayer(int layer, string name)
        {
            LayerMask.Names[layer] = name;
        }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer,
        LinuxPlayer,
        OSXPlayer,
    }

    public static class Application
    {
        public static string unityVersion
        {
            get { return "2022.3 (stand-in)"; }
        }

        public static string version
        {
            get { return "stand-in"; }
        }

        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(name);
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene("Game");
        }
    }
}
