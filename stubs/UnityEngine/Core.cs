// Stand-in for Unity's core objects, MonoBehaviour, coroutines, Time and Application (the real engine isn't on these machines).
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

public class Object : Il2CppSystem.Object
{
    private static readonly List<Object> Live = new();
    private volatile bool _destroyed;

    public Object() { }
    public Object(IntPtr pointer) : base(pointer) { }

    public string name { get; set; }
    public HideFlags hideFlags { get; set; }

    // Host API: puts an object in the live registry (MonoBehaviours there get Update each frame).
    public static void Register(Object o)
    {
        lock (Live)
            if (o is not null && !o._destroyed && !Live.Contains(o)) Live.Add(o);
    }

    public static void Destroy(Object o)
    {
        if (o is null) return;
        o._destroyed = true;
        lock (Live) Live.Remove(o);
    }

    internal static T[] LiveOf<T>() where T : Object
    {
        lock (Live) return Live.OfType<T>().Where(o => !o._destroyed).ToArray();
    }

    public static T FindObjectOfType<T>() where T : Object => LiveOf<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => LiveOf<T>();

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b) =>
        a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
}

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    // Runs to the first yield at once, as Unity does; the frame loop steps it after that.
    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine ?? throw new ArgumentNullException(nameof(routine)));
        if (coroutine.Step()) Engine.Add(coroutine);
        return coroutine;
    }
}

// A running coroutine: a stack of enumerators, the innermost on top.
public sealed class Coroutine
{
    private readonly MonoBehaviour _owner;
    private readonly Stack<object> _stack = new();

    internal Coroutine(MonoBehaviour owner, object routine)
    {
        _owner = owner;
        _stack.Push(routine);
    }

    // One step; false once finished, failed or its owner destroyed.
    internal bool Step()
    {
        if (_owner == null) return false;
        try
        {
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                var more = top is Il2CppSystem.Collections.IEnumerator il2cpp ? il2cpp.MoveNext() : ((System.Collections.IEnumerator)top).MoveNext();
                if (!more) { _stack.Pop(); continue; }
                var current = top is Il2CppSystem.Collections.IEnumerator i ? i.Current : ((System.Collections.IEnumerator)top).Current;
                if (current is Il2CppSystem.Collections.IEnumerator or System.Collections.IEnumerator) _stack.Push(current);
                else return true;   // null or anything else waits a frame
            }
        }
        catch (Exception e) { Engine.LogError(e); }
        return false;
    }
}

// Host API: the frame loop the start drives.
public static class Engine
{
    private static readonly Stopwatch Clock = new();
    private static readonly Dictionary<Type, MethodInfo> Updates = new();
    private static readonly List<Coroutine> Running = new();

    // One frame: the time, each live MonoBehaviour's Update, then one step of each running coroutine.
    public static void Frame()
    {
        if (!Clock.IsRunning) Clock.Start();
        Time.unscaledTime = (float)Clock.Elapsed.TotalSeconds;
        foreach (var behaviour in Object.LiveOf<MonoBehaviour>())
        {
            if (behaviour == null) continue;   // destroyed earlier this frame
            try { UpdateOf(behaviour.GetType())?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { LogError(e); }
        }
        Coroutine[] running;
        lock (Running) running = Running.ToArray();
        foreach (var coroutine in running)
            if (!coroutine.Step())
                lock (Running) Running.Remove(coroutine);
    }

    internal static void Add(Coroutine coroutine)
    {
        lock (Running) Running.Add(coroutine);
    }

    internal static void LogError(Exception e) => Console.Out.WriteLine($"[Error  :Unity] {e}");

    // The parameterless Update declared on the type or a base type (public or not), cached per type.
    private static MethodInfo UpdateOf(Type type)
    {
        lock (Updates)
        {
            if (Updates.TryGetValue(type, out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Updates[type] = found;
        }
    }
}

public static class Time
{
    // Seconds since the first frame, fixed for the frame.
    public static float unscaledTime { get; internal set; }
}

public static class Application
{
    // Set by the host.
    public static string version { get; set; }

    // No browser here: prints the address.
    public static void OpenURL(string url) => Console.Out.WriteLine($"[Unity] OpenURL {url}");
}
