// Stand-in for Il2CppInterop's Il2CppReferenceArray<T>.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppReferenceArray<T> : Il2CppObjectBase where T : Il2CppObjectBase
{
    private readonly T[] _items;

    /// <summary>
    /// Shares the given array; the real one copies it natively.
    /// </summary>
    public Il2CppReferenceArray(T[] items) => _items = items;
    public Il2CppReferenceArray(long length) => _items = new T[length];

    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
}
