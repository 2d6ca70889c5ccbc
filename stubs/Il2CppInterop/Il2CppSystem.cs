// Stand-in for the IL2CPP corlib types Il2CppInterop exposes (Il2CppSystem.Object, Type, Action<T>, collections).
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Only the managed class name; the real call returns the object's IL2CPP type.
        /// </summary>
        public Type GetIl2CppType() => new(GetType().Name);
    }

    public class Type
    {
        public Type(string name) => Name = name;
        public string Name { get; }
    }

    public class Action<T> : Object
    {
        private readonly System.Action<T> _action;

        public Action(System.Action<T> action) => _action = action;

        public void Invoke(T arg) => _action(arg);

        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new(action);
    }
}

namespace Il2CppSystem.Collections
{
    public interface IEnumerator
    {
        bool MoveNext();
        object Current { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, System.Collections.Generic.IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items;

        public List() => _items = new();
        public List(System.Collections.Generic.IEnumerable<T> items) => _items = new(items);

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool Remove(TKey key) => _items.Remove(key);
        public void Clear() => _items.Clear();
        /// <summary>
        /// Plain views of the managed dictionary, where the real ones are IL2CPP key and value
        /// collections.
        /// </summary>
        public System.Collections.Generic.IEnumerable<TKey> Keys => _items.Keys;
        public System.Collections.Generic.IEnumerable<TValue> Values => _items.Values;

        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
