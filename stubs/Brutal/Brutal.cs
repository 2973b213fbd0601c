// Stand-in for the engine's small Brutal libraries: byte sizes, owned native pointers, span pointers, the index pool, and namespaces the mod only imports.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Brutal
{
    public readonly record struct ByteSize(long Bytes)
    {
        public static ByteSize Zero => default;
        public static unsafe ByteSize Of<T>() where T : unmanaged => new(sizeof(T));
        public static unsafe ByteSize Of<T>(int count) where T : unmanaged => new((long)sizeof(T) * count);
        public static ByteSize Of(long bytes) => new(bytes);
        public static ByteSize operator +(ByteSize a, ByteSize b) => new(a.Bytes + b.Bytes);
        public static ByteSize operator *(ByteSize a, long n) => new(a.Bytes * n);
        public static explicit operator long(ByteSize s) => s.Bytes;
        public static explicit operator ulong(ByteSize s) => (ulong)s.Bytes;
        public static explicit operator ByteSize(long bytes) => new(bytes);
    }

    public readonly record struct ByteSize32(uint Bytes)
    {
        public static implicit operator ByteSize32(ByteSize s) => new((uint)s.Bytes);
    }

    public readonly record struct ByteSize64(ulong Bytes)
    {
        public static implicit operator ByteSize64(ByteSize s) => new((ulong)s.Bytes);
    }
}

namespace Brutal.Memory
{
    // One T in native memory, freed on Dispose.
    public sealed unsafe class PtrOwner<T> : IDisposable where T : unmanaged
    {
        T* _ptr;
        public PtrOwner(T value) { _ptr = (T*)NativeMemory.AllocZeroed((nuint)sizeof(T)); *_ptr = value; }
        public ref T Value => ref *_ptr;
        public static implicit operator T*(PtrOwner<T> owner) => owner._ptr;
        public void Dispose() { NativeMemory.Free(_ptr); _ptr = null; }
    }
}

namespace Brutal.Pointers.Extensions
{
    public static unsafe class SpanPointerExtensions
    {
        // Only for spans over memory that does not move (stackalloc, native or pinned).
        public static T* AsPointer<T>(this Span<T> span) where T : unmanaged => (T*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(span));
    }
}

namespace Brutal.Collections
{
    // Hands out the lowest free index below Capacity.
    public sealed class FreeListIndexPool(int capacity)
    {
        readonly bool[] _used = new bool[capacity];
        public int Capacity => _used.Length;
        public int Allocate()
        {
            int i = Array.IndexOf(_used, false);
            _used[i] = true;
            return i;
        }
    }
}

// Imported by the mod without naming a type from them.
namespace Brutal.GpuApi { internal static class Imported { } }
namespace Brutal.Texture { internal static class Imported { } }
namespace Brutal.ImGui { internal static class Imported { } }
