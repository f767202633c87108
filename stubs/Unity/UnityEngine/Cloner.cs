// Stand-in for the Unity engine: what Object.Instantiate does, copying a GameObject tree with
// its components, their fields copied and references into the tree pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject source, Transform parent, bool worldSpace)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = Shell(source, map);
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
            {
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            }
            copy.name = source.name + "(Clone)";
            Vector3 pos = source.transform.position;
            Quaternion rot = source.transform.rotation;
            copy.transform.SetParent(parent, false);
            if (worldSpace)
            {
                copy.transform.position = pos;
                copy.transform.rotation = rot;
            }
            copy.SetActive(source.activeSelf);
            return copy;
        }

        // The copy's objects and components, built inactive so nothing wakes before its fields are in.
        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(false);
            map[source] = copy;
            Transform from = source.transform;
            Transform to = from is RectTransform ? copy.AddComponent<RectTransform>() : copy.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (from is RectTransform a && to is RectTransform b)
            {
                b.anchorMin = a.anchorMin;
                b.anchorMax = a.anchorMax;
                b.pivot = a.pivot;
                b.sizeDelta = a.sizeDelta;
                b.anchoredPosition = a.anchoredPosition;
            }
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.Attach(copy);
                copy.Components.Add(made);
                map[c] = made;
            }
            for (int i = 0; i < from.childCount; i++)
            {
                GameObject child = Shell(from.GetChild(i).gameObject, map);
                child.transform.SetParent(to, false);
                child.SetActive(from.GetChild(i).gameObject.activeSelf);
            }
            return copy;
        }

        /// <summary>
        /// This stub copies every field a script class declares, private and unserialized ones
        /// included, and copies lists and dictionaries too; Unity's Instantiate copies only
        /// serialized fields and leaves the rest as the new object's constructor and initializers
        /// set them.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // The engine's own bookkeeping stays with each object; the rest is copied.
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object copy) ? copy : o;
                case Array array:
                    Array arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                case IDictionary dict when value.GetType().IsGenericType:
                    IDictionary dictCopy = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry e in dict) dictCopy[e.Key] = e.Value;
                    return dictCopy;
                default:
                    return value;
            }
        }
    }
}
