// Stand-in for the Unity.Netcode package: the message buffers, holding managed byte arrays.
// A string is a 4-byte little-endian byte count followed by its UTF-8 bytes.
using System;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // The state lives in a class: a `using` variable is read-only, so writes on a plain
        // struct field would land on a copy.
        private readonly State _state;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            // As the package does, a maximum below the start size means no growth.
            _state = new State(new byte[size], Math.Max(size, maxSize));
        }

        public void WriteValueSafe(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            State st = Live();
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            long needed = (long)st.Length + 4 + bytes.Length;
            if (needed > st.MaxSize)
                throw new OverflowException(
                    $"FastBufferWriter: writing a string of {bytes.Length} bytes needs {needed} bytes, over the maximum size of {st.MaxSize}.");
            st.Reserve((int)needed);
            int n = bytes.Length;
            st.Data[st.Length++] = (byte)n;
            st.Data[st.Length++] = (byte)(n >> 8);
            st.Data[st.Length++] = (byte)(n >> 16);
            st.Data[st.Length++] = (byte)(n >> 24);
            Buffer.BlockCopy(bytes, 0, st.Data, st.Length, n);
            st.Length += n;
        }

        // The bytes written so far, for the messaging manager.
        internal byte[] ToArray()
        {
            State st = Live();
            byte[] copy = new byte[st.Length];
            Buffer.BlockCopy(st.Data, 0, copy, 0, st.Length);
            return copy;
        }

        public void Dispose()
        {
            if (_state != null) _state.Disposed = true;
        }

        private State Live()
        {
            if (_state == null) throw new InvalidOperationException("FastBufferWriter was not created with a size.");
            if (_state.Disposed) throw new ObjectDisposedException(nameof(FastBufferWriter));
            return _state;
        }

        private sealed class State
        {
            public byte[] Data;
            public int Length;
            public readonly int MaxSize;
            public bool Disposed;

            public State(byte[] data, int maxSize)
            {
                Data = data;
                MaxSize = maxSize;
            }

            // Doubles the buffer until it holds needed bytes, never past MaxSize.
            public void Reserve(int needed)
            {
                if (needed <= Data.Length) return;
                long size = Math.Max(Data.Length, 16);
                while (size < needed) size *= 2;
                byte[] grown = new byte[Math.Min(size, MaxSize)];
                Buffer.BlockCopy(Data, 0, grown, 0, Length);
                Data = grown;
            }
        }
    }

    public struct FastBufferReader
    {
        // A class, so reads advance the same position however the struct is copied.
        private readonly State _state;

        internal FastBufferReader(byte[] data)
        {
            _state = new State { Data = data ?? new byte[0] };
        }

        public void ReadValueSafe(out string s)
        {
            if (_state == null) throw new InvalidOperationException("FastBufferReader has no data.");
            byte[] d = _state.Data;
            int p = _state.Position;
            if (d.Length - p < 4)
                throw new OverflowException("FastBufferReader: not enough bytes left for a string length.");
            int n = d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24);
            if (n < 0 || d.Length - p - 4 < n)
                throw new OverflowException($"FastBufferReader: a string of {n} bytes runs past the end of the buffer.");
            s = Encoding.UTF8.GetString(d, p + 4, n);
            _state.Position = p + 4 + n;
        }

        private sealed class State
        {
            public byte[] Data;
            public int Position;
        }
    }
}
