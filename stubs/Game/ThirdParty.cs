// Stand-in for the third-party assets the game ships: the graph/blackboard framework of its
// state machines, the A* example's bot animation and the settings generator's key bindings.
// Written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public abstract class Variable
    {
        public string name;
        public string ID = Guid.NewGuid().ToString();
        public abstract object value { get; set; }
        public abstract Type varType { get; }
    }

    public class Variable<T> : Variable
    {
        public T typedValue;

        public override object value
        {
            get { return typedValue; }
            set { typedValue = (T)value; }
        }

        public override Type varType
        {
            get { return typeof(T); }
        }
    }

    public interface IBlackboard
    {
        Dictionary<string, Variable> variables { get; }
    }

    public static class IBlackboardExtensions
    {
        public static Variable GetVariable(this IBlackboard blackboard, string name)
        {
            return blackboard.variables.TryGetValue(name, out Variable v) ? v : null;
        }

        public static Variable GetVariableByID(this IBlackboard blackboard, string id)
        {
            foreach (Variable v in blackboard.variables.Values)
            {
                if (v.ID == id) return v;
            }
            return null;
        }

        /// <summary>Adds a variable, as a graph's author does in the editor.</summary>
        public static Variable<T> AddVariable<T>(this IBlackboard blackboard, string name, T value)
        {
            Variable<T> v = new Variable<T> { name = name, typedValue = value };
            blackboard.variables[name] = v;
            return v;
        }
    }

    /// <summary>
    /// A plain class in this stub, unlike NodeCanvas, whose Blackboard is a MonoBehaviour
    /// component.
    /// </summary>
    public class Blackboard : IBlackboard
    {
        public Dictionary<string, Variable> variables { get; } = new Dictionary<string, Variable>();
    }

    public class GlobalBlackboard : MonoBehaviour, IBlackboard
    {
        public Dictionary<string, Variable> variables { get; } = new Dictionary<string, Variable>();

        public static GlobalBlackboard Find(string name)
        {
            foreach (GlobalBlackboard bb in FindObjectsByType<GlobalBlackboard>(FindObjectsSortMode.None))
            {
                if (bb.name == name) return bb;
            }
            return null;
        }

        public T GetVariableValue<T>(string name)
        {
            return this.GetVariable(name) is Variable v ? (T)v.value : default;
        }
    }

    /// <summary>
    /// This stub lets a Graph be made with new, unlike NodeCanvas, where Graph is abstract and a
    /// graph is one of its subclasses, such as an FSM.
    /// </summary>
    public class Graph : ScriptableObject
    {
        public IBlackboard blackboard = new Blackboard();
        public List<Graph> nestedGraphs = new List<Graph>();

        public IEnumerable<Graph> GetAllInstancedNestedGraphs()
        {
            foreach (Graph g in nestedGraphs)
            {
                yield return g;
                foreach (Graph inner in g.GetAllInstancedNestedGraphs()) yield return inner;
            }
        }
    }
}

namespace NodeCanvas.StateMachines
{
    public class FSMOwner : MonoBehaviour
    {
        public NodeCanvas.Framework.Graph graph;
    }
}

namespace Pathfinding.Examples
{
    /// <summary>
    /// Only holds fields in this stub. The A* example's MineBotAnimation also sets its animator's
    /// NormalizedSpeed each frame from the agent's velocity.
    /// </summary>
    public class MineBotAnimation : MonoBehaviour
    {
        public float naturalSpeed = 5f;
        public Animator anim;
    }
}

namespace Kamgam.SettingsGenerator
{
    public class Settings : ScriptableObject
    {
        private readonly Dictionary<string, string> _defaults = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public event Action<string> OnValueChanged;

        /// <summary>Declares a key binding with its default path.</summary>
        public void AddBinding(string id, string defaultPath)
        {
            _defaults[id] = defaultPath;
            _values[id] = defaultPath;
        }

        public string GetBinding(string id)
        {
            return _values[id];
        }

        /// <summary>The player rebinds a key.</summary>
        public void SetBinding(string id, string path)
        {
            _values[id] = path;
            OnValueChanged?.Invoke(id);
        }

        public void Reset(params string[] ids)
        {
            foreach (string id in ids)
            {
                if (!_defaults.ContainsKey(id)) continue;
                _values[id] = _defaults[id];
                OnValueChanged?.Invoke(id);
            }
        }
    }

    public class SettingsProvider : ScriptableObject
    {
        public Settings Settings;
    }

    public class InputBindingUGUIResolver : MonoBehaviour
    {
        public string ID;
        public SettingsProvider SettingsProvider;
    }
}
