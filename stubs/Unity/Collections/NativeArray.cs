// Stand-in for the Unity.Collections package: the allocator labels and a managed NativeArray
// with its read-only view. Written for this project from the plug-in's calls.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }

    public struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;

        public NativeArray(T[] array, Allocator allocator)
        {
            _items = (T[])array.Clone();
        }

        public int Length
        {
            get { return _items != null ? _items.Length : 0; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public ReadOnly AsReadOnly()
        {
            return new ReadOnly(_items);
        }

        public struct ReadOnly
        {
            private readonly T[] _items;

            internal ReadOnly(T[] items)
            {
                _items = items;
            }

            public int Length
            {
                get { return _items != null ? _items.Length : 0; }
            }

            public T this[int index]
            {
                get { return _items[index]; }
            }
        }
    }
}
