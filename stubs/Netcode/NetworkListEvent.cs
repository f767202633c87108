// Stand-in for the Unity.Netcode package: the change record a network list hands its
// listeners. Written for this project; the plug-in only names the type.
namespace Unity.Netcode
{
    public struct NetworkListEvent<T>
    {
        public enum EventType
        {
            Add,
            Insert,
            Remove,
            RemoveAt,
            Value,
            Clear,
            Full,
        }

        public EventType Type;
        public T Value;
        public int Index;
    }
}
