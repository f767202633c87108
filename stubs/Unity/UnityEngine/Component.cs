// Stand-in for the Unity engine: components, behaviours and scripts, with the messages the
// frame loop sends them. Written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
        }

        public GameObject gameObject
        {
            get { return _gameObject; }
        }

        public Transform transform
        {
            get { return _gameObject != null ? _gameObject.transform : null; }
        }

        public override string name
        {
            get { return _gameObject != null ? _gameObject.name : base.name; }
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return _gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return _gameObject.GetComponents<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            return _gameObject.TryGetComponent(out component);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T GetComponentInChildren<T>()
        {
            return _gameObject.GetComponentInChildren<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return _gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void Teardown()
        {
            if (Destroyed) return;
            _gameObject?.Components.Remove(this);
            base.Teardown();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Every script in creation order, so the frame loop updates them the way they were added.
        internal static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        private bool _awake;
        private bool _started;

        public MonoBehaviour()
        {
            Scripts.Add(this);
        }

        // Awake runs once, when the script is first active in the hierarchy.
        internal void WakeUp()
        {
            if (_awake || Destroyed) return;
            _awake = true;
            Send("Awake");
        }

        // One frame of the script: Awake and Start before its first Update.
        internal void Tick()
        {
            if (Destroyed || !isActiveAndEnabled) return;
            WakeUp();
            if (!_started)
            {
                _started = true;
                Send("Start");
                if (Destroyed || !isActiveAndEnabled) return;
            }
            Send("Update");
        }

        private void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null) return;
            // As in the engine, a script's exception is logged and the frame goes on.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        // The engine finds its messages by name, private ones included, up the class chain.
        private static MethodInfo Find(Type type, string message)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal override void Teardown()
        {
            base.Teardown();
            Scripts.Remove(this);
        }
    }
}
