// Stand-in for Unity: Unity.Collections.NativeArray<T>, a fixed-length buffer shared by its copies.
using System;

namespace Unity.Collections
{
    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            // The allocator and options are ignored here, and the managed array always starts
            // zeroed.
            m_buffer = new T[length];
        }

        internal NativeArray(T[] p_buffer)
        {
            m_buffer = p_buffer;
        }

        public bool IsCreated => m_buffer != null;

        public int Length => m_buffer.Length;

        public T this[int index]
        {
            get { return m_buffer[index]; }
            set { m_buffer[index] = value; }
        }

        public void Dispose()
        {
            if (m_buffer == null) throw new ObjectDisposedException("The NativeArray is already disposed.");
            m_buffer = null;
        }
    }
}
