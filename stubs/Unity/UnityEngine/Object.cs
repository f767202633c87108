// Stand-in for the Unity engine: the base of every engine object, its lifetime and the
// searches over live objects. Written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public class Object
    {
        private static int _nextId;
        // Every object that is not destroyed, in creation order, for the searches below.
        internal static readonly List<Object> Live = new List<Object>();
        // Objects handed to Destroy during this frame; they go at its end.
        private static readonly List<Object> Doomed = new List<Object>();

        private readonly int _id;
        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            // Two different destroyed objects are not Equals here. Unity treats a destroyed object
            // as null on both sides, so it counts them equal, as the == operator below does.
            return ReferenceEquals(this, other) || (other == null && Destroyed);
        }

        public override int GetHashCode()
        {
            return _id;
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.Destroyed;
            bool bNull = (object)b == null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return o != null;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null && !Doomed.Contains(obj)) Doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.Teardown();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.KeptAcrossScenes = true;
        }

        // Carries out the Destroy calls of the frame that just ran.
        internal static void DestroyDoomed()
        {
            Object[] doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (Object o in doomed)
            {
                if (o != null) o.Teardown();
            }
        }

        internal virtual void Teardown()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // An original that is neither a GameObject nor a Component, such as a
            // ScriptableObject, also throws this null message in the stub. Unity copies such
            // objects too.
            if (source == null) throw new ArgumentException("The Object to instantiate is null.");
            GameObject copy = Cloner.Clone(source, parent, instantiateInWorldSpace);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null, true);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Object o in Live)
            {
                if (o is T t && IsActiveObject(o)) return t;
            }
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is never read. Live keeps creation order and ids rise with creation, so the
            // result comes out by ascending instance ID whichever mode is asked for.
            List<T> found = new List<T>();
            foreach (Object o in Live)
            {
                if (o is T t && IsActiveObject(o)) found.Add(t);
            }
            return found.ToArray();
        }

        // The scene searches see only objects in the hierarchy that are active.
        private static bool IsActiveObject(Object o)
        {
            switch (o)
            {
                case GameObject go: return go.activeInHierarchy;
                case Component c: return c.gameObject != null && c.gameObject.activeInHierarchy;
                default: return true;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public static class Resources
    {
        // Includes inactive objects, unlike the scene searches.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.Live)
            {
                if (o is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }
}
