// Stand-in for the Unity engine: GameObjects and their components, as the plug-in and the
// game stand-in use them. Written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        internal bool KeptAcrossScenes;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.Attach(this);
            Components.Add(t);
        }

        public Transform transform
        {
            get { return Components.Count > 0 ? (Transform)Components[0] : null; }
        }

        /// <summary>
        /// Any number is kept here; Unity takes only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf
        {
            get { return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (Destroyed || !_activeSelf) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public Scene scene
        {
            get
            {
                bool kept = transform.root.gameObject.KeptAcrossScenes;
                return new Scene(kept ? "DontDestroyOnLoad" : SceneManager.GetActiveScene().name);
            }
        }

        /// <summary>
        /// Only Awake follows from activation in this stub; Unity also sends OnEnable to enabled
        /// scripts on activating and OnDisable on deactivating.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            // Components that were added while inactive wake as soon as they are active.
            if (activeInHierarchy) AwakeTree(transform);
        }

        private static void AwakeTree(Transform t)
        {
            if (!t.gameObject._activeSelf) return;
            foreach (Component c in t.gameObject.Components.ToArray())
            {
                (c as MonoBehaviour)?.WakeUp();
            }
            for (int i = 0; i < t.childCount; i++) AwakeTree(t.GetChild(i));
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            // Components a type requires come first, as the engine adds them.
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
                }
            }
            if (type == typeof(RectTransform)) return BecomeRect();
            if (type == typeof(Transform)) return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            // Unity would also send OnEnable to the new script here; this stub runs only Awake.
            if (activeInHierarchy) (c as MonoBehaviour)?.WakeUp();
            return c;
        }

        // A UI object's Transform is a RectTransform: the plain one is swapped for it in place.
        private RectTransform BecomeRect()
        {
            if (transform is RectTransform rect) return rect;
            Transform old = transform;
            rect = new RectTransform();
            rect.Attach(this);
            rect.TakeOver(old);
            Components[0] = rect;
            old.Teardown();
            return rect;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in Components)
            {
                if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.Components)
            {
                if (c is T hit) found.Add(hit);
            }
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }

        internal override void Teardown()
        {
            if (Destroyed) return;
            Transform t = transform;
            for (int i = t.childCount - 1; i >= 0; i--) t.GetChild(i).gameObject.Teardown();
            foreach (Component c in Components.ToArray()) c.Teardown();
            base.Teardown();
        }
    }
}
