// Stand-in for the game's data bindings, SI.Core and SI.Bindable (the real game isn't on these machines): nodes and paths resolved on the world.
using GameStandIn;
using SI.Bindable;
using UnityEngine;

namespace SI.Core
{
    /// A value of the game's data: text, or an object such as a reference.
    public class TypedValue : Il2CppSystem.Object
    {
        private readonly object _value;
        private TypedValue(object value) => _value = value;

        public static TypedValue Create(object value) => new(value);
        public static TypedValue CreateCopyFrom(TypedValue other) => new(other?._value);
        public bool IsNull => _value == null;
        public string AsString() => _value?.ToString();
        public Il2CppSystem.Object Get() => _value as Il2CppSystem.Object;
        internal object Raw => _value;
    }

    /// A node's or a binding's handle.
    public struct Key
    {
        public readonly uint Id;
        public Key(uint id) => Id = id;
    }

    public static class GameSubsystems
    {
        public static T Get<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();
    }

    public class ClubReference : Il2CppSystem.Object
    {
        public readonly int Index;
        public ClubReference(int index) => Index = index;
        public override string ToString() => $"ClubReference({Index})";
    }

    /// A club's main team, by the club's index.
    public class TeamReference : Il2CppSystem.Object
    {
        public readonly int ClubIndex;
        public TeamReference(int clubIndex) => ClubIndex = clubIndex;
        public override string ToString() => $"TeamReference({ClubIndex})";
    }

    public class CompReference : Il2CppSystem.Object
    {
        public readonly uint Id;
        public CompReference(uint id) => Id = id;
        public override string ToString() => $"CompReference({Id})";
    }

    public class NationReference : Il2CppSystem.Object
    {
        public readonly string Code;
        public NationReference(string code) => Code = code;
        public override string ToString() => $"NationReference({Code})";
    }

    public class DynamicReference : Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue> { }

    /// The game's data: nodes set to values, and bindings to paths under them, delivered during its Update (a later frame) and again on each change.
    public class BindingSubsystem : MonoBehaviour
    {
        private sealed class Binding
        {
            public uint Id;
            public string Path;
            public ValueChangedCallback Callback;
            public object Last;
            public int Frame;
        }

        private readonly Dictionary<string, (uint Id, TypedValue Value)> _nodes = new();
        private readonly List<Binding> _binds = new();
        private uint _next;
        private int _frame;

        public BindingSubsystem(IntPtr pointer) : base(pointer) { }

        internal uint Set(string path, TypedValue value)
        {
            var id = _nodes.TryGetValue(path, out var node) ? node.Id : ++_next;
            _nodes[path] = (id, TypedValue.CreateCopyFrom(value));
            return id;
        }

        internal uint Bind(string path, ValueChangedCallback callback)
        {
            _binds.Add(new Binding { Id = ++_next, Path = path, Callback = callback, Frame = _frame });
            return _next;
        }

        public void Unbind(ref Key key, ValueChangedCallback callback)
        {
            var id = key.Id;
            _binds.RemoveAll(b => b.Id == id && b.Callback == callback);
        }

        public void Remove(ref Key key)
        {
            var id = key.Id;
            foreach (var path in _nodes.Where(n => n.Value.Id == id).Select(n => n.Key).ToList()) _nodes.Remove(path);
        }

        private void Update()
        {
            _frame++;
            foreach (var bind in _binds.ToArray())
            {
                if (bind.Frame >= _frame || !_binds.Contains(bind)) continue;
                var value = Resolve(bind.Path);
                if (value == null || Equals(value, bind.Last)) continue;
                bind.Last = value;
                try { bind.Callback.Invoke(new Key(bind.Id), TypedValue.Create(value)); }
                catch (Exception e) { Console.WriteLine($"[Error  :Unity] binding {bind.Path}: {e}"); }
            }
        }

        // The node the path starts with (the longest one), then each field in turn; null when any step doesn't resolve.
        private object Resolve(string path)
        {
            string best = null;
            foreach (var node in _nodes.Keys)
                if ((path == node || path.StartsWith(node + ".", StringComparison.Ordinal)) && node.Length > (best?.Length ?? -1))
                    best = node;
            if (best == null) return null;
            var at = _nodes[best].Value.Raw;
            foreach (var field in path.Length == best.Length ? Array.Empty<string>() : path[(best.Length + 1)..].Split('.'))
                if ((at = Field(at, field)) == null) return null;
            return at;
        }

        private static readonly string[] BadgeFields = { "PrimaryColor", "SecondaryColor", "TertiaryColor" };
        private static readonly string[] KitFields = { "KitHome", "KitAway", "KitThird" };

        private static object Field(object at, string field)
        {
            var world = World.Current;
            switch (at)
            {
                case ClubReference c when world?.ByIndex(c.Index) is { } club:
                    if (field == "UniqueId") return club.Id.ToString();
                    if (field == "Name") return club.Name;
                    if (field == "MainTeam") return club.TeamRef;
                    if (field == "ObjectLookupData") return club.Lookup;
                    var badge = Array.IndexOf(BadgeFields, field);
                    return badge >= 0 && club.Badge != null ? Rgba(club.BadgeColours[badge]) : null;
                case TeamReference t when world?.ByIndex(t.ClubIndex) is { } club:
                    if (field == "Club") return club.Ref;
                    var kit = Array.IndexOf(KitFields, field);
                    return kit >= 0 && club.KitColours(kit, 1) != null ? club.KitRefs[kit] : null;
                case KitReference k:
                    var shirt = k.Club.KitColours(k.Family, 1);
                    return shirt == null ? null : field switch
                    {
                        "BackgroundColour" => Rgba(shirt[1]),
                        "ForegroundColour" => Rgba(shirt[0]),
                        "OutlineColour" => Rgba(shirt[2]),
                        "KitShirtStyle" => k.Club.KitStyle(k.Family)?.ToString(),
                        _ => null,
                    };
                case CompReference comp when world?.League(comp.Id) is { } league:
                    return field switch { "UniqueId" => league.Id.ToString(), "Name" => league.Name, _ => null };
                case NationReference n when world?.Leagues.FirstOrDefault(l => l.NationCode == n.Code) is { } league:
                    return field switch { "Name" => league.NationName, "Code" => league.NationCode, _ => null };
                default:
                    return null;
            }
        }

        private static string Rgba(uint argb) => Rgba(World.ToColour32(argb));
        private static string Rgba(Color32 c) => $"RGBA({c.r}, {c.g}, {c.b}, {c.a})";
    }
}

namespace SI.Bindable
{
    using SI.Core;

    public class ValueChangedCallback : Il2CppSystem.Object
    {
        private readonly Action<Key, TypedValue> _action;
        public ValueChangedCallback(Action<Key, TypedValue> action) => _action = action;
        public void Invoke(Key key, TypedValue value) => _action(key, value);
        public static implicit operator ValueChangedCallback(Action<Key, TypedValue> action) => action == null ? null : new(action);
    }

    public static class Bindings
    {
        public static class NativeBindings
        {
            public static uint Set(BindingSubsystem data, string path, TypedValue value) => data.Set(path, value);
            public static uint Bind(BindingSubsystem data, string path, ValueChangedCallback callback) => data.Bind(path, callback);
        }
    }

    public static class BindableWidgetUtils
    {
        public static DynamicReference GetDynamicReference(TypedValue value) => value?.Get() as DynamicReference;
    }

    /// The game's gradient element; drawn by nothing here.
    public class SIGradient : UnityEngine.UIElements.VisualElement
    {
        public enum Direction { Fixed0, Fixed45, Fixed90, Fixed134, Fixed180 }
        public Direction GradientDirection { get; set; }
    }
}

namespace GameStandIn
{
    /// One of a club's outfield kits, as a binding path reaches it.
    internal sealed class KitReference : Il2CppSystem.Object
    {
        public readonly ClubData Club;
        public readonly int Family;
        public KitReference(ClubData club, int family) => (Club, Family) = (club, family);
        public override string ToString() => $"KitReference({Club.Id}, {new[] { "home", "away", "third" }[Family]})";
    }
}
