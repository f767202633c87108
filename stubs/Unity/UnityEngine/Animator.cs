// Stand-in for the Unity engine's Animator: it holds the parameters its controller defines and
// their values, by name and by hash. Nothing is animated. Written for this project.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely,
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;

        public int nameHash
        {
            get { return Animator.StringToHash(name); }
        }
    }

    public class Animator : Behaviour
    {
        private List<AnimatorControllerParameter> _parameters = new List<AnimatorControllerParameter>();
        private Dictionary<int, float> _values = new Dictionary<int, float>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool keepAnimatorStateOnDisable { get; set; }

        public AnimatorControllerParameter[] parameters
        {
            get { return _parameters.ToArray(); }
        }

        /// <summary>Defines a parameter, as the game's animator controller asset does.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            _parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        // A stable string hash (FNV-1a), the same in every run.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        // As in the engine, a value for a parameter the controller lacks is ignored.
        private void Set(int hash, float value)
        {
            if (_parameters.Exists(p => p.nameHash == hash)) _values[hash] = value;
        }

        private float Get(int hash)
        {
            return _values.TryGetValue(hash, out float v) ? v : 0f;
        }

        public float GetFloat(string name) { return Get(StringToHash(name)); }
        public float GetFloat(int id) { return Get(id); }
        public void SetFloat(string name, float value) { Set(StringToHash(name), value); }
        public void SetFloat(int id, float value) { Set(id, value); }
        public int GetInteger(int id) { return (int)Get(id); }
        public void SetInteger(int id, int value) { Set(id, value); }
        public bool GetBool(string name) { return Get(StringToHash(name)) != 0f; }
        public bool GetBool(int id) { return Get(id) != 0f; }
        public void SetBool(string name, bool value) { Set(StringToHash(name), value ? 1f : 0f); }
        public void SetBool(int id, bool value) { Set(id, value ? 1f : 0f); }
    }
}
