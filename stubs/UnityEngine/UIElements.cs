// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): element trees, classes, inline styles and positions the host sets (no layout engine).
namespace UnityEngine.UIElements;

public enum PickingMode { Position, Ignore }
[Flags]
public enum PseudoStates { Active = 1, Hover = 2, Checked = 8, Disabled = 32, Focus = 64, Root = 128 }
public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
public enum Position { Relative, Absolute }
public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
public enum Overflow { Visible, Hidden }
public enum DisplayStyle { Flex, None }
public enum Visibility { Visible, Hidden }

// Style values: keyword Undefined means the value is set; any other keyword stands instead of a value.
public struct StyleLength
{
    public StyleLength(float v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleLength(StyleKeyword k) { value = 0; keyword = k; }
    /// <summary>
    /// A plain float here; Unity's value is a Length, which also carries a unit such as percent.
    /// </summary>
    public float value { get; }
    public StyleKeyword keyword { get; }
    public static implicit operator StyleLength(float v) => new(v);
    public static implicit operator StyleLength(StyleKeyword k) => new(k);
}

public struct StyleFloat
{
    public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
    public float value { get; }
    public StyleKeyword keyword { get; }
    public static implicit operator StyleFloat(float v) => new(v);
    public static implicit operator StyleFloat(StyleKeyword k) => new(k);
}

public struct StyleEnum<T> where T : struct, Enum
{
    public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
    public T value { get; }
    public StyleKeyword keyword { get; }
    public static implicit operator StyleEnum<T>(T v) => new(v);
    public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
}

public struct StyleColor
{
    public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleColor(StyleKeyword k) { value = default; keyword = k; }
    public Color value { get; }
    public StyleKeyword keyword { get; }
    public static implicit operator StyleColor(Color v) => new(v);
    public static implicit operator StyleColor(StyleKeyword k) => new(k);
}

public interface IStyle
{
    StyleEnum<Position> position { get; set; }
    StyleEnum<FlexDirection> flexDirection { get; set; }
    StyleEnum<Align> alignItems { get; set; }
    StyleFloat flexShrink { get; set; }
    StyleFloat flexGrow { get; set; }
    StyleLength paddingTop { get; set; }
    StyleLength paddingBottom { get; set; }
    StyleLength paddingLeft { get; set; }
    StyleLength paddingRight { get; set; }
    StyleLength marginTop { get; set; }
    StyleLength marginBottom { get; set; }
    StyleLength marginLeft { get; set; }
    StyleLength marginRight { get; set; }
    StyleLength left { get; set; }
    StyleLength top { get; set; }
    StyleLength right { get; set; }
    StyleLength bottom { get; set; }
    StyleLength width { get; set; }
    StyleLength height { get; set; }
    StyleLength minWidth { get; set; }
    StyleLength minHeight { get; set; }
    StyleLength maxWidth { get; set; }
    StyleLength maxHeight { get; set; }
    StyleEnum<Overflow> overflow { get; set; }
    StyleColor backgroundColor { get; set; }
    StyleEnum<DisplayStyle> display { get; set; }
    StyleEnum<Visibility> visibility { get; set; }
}

// An element's inline style; every value starts unset (keyword Null).
internal sealed class InlineStyle : IStyle
{
    private const StyleKeyword Unset = StyleKeyword.Null;
    public StyleEnum<Position> position { get; set; } = Unset;
    public StyleEnum<FlexDirection> flexDirection { get; set; } = Unset;
    public StyleEnum<Align> alignItems { get; set; } = Unset;
    public StyleFloat flexShrink { get; set; } = Unset;
    public StyleFloat flexGrow { get; set; } = Unset;
    public StyleLength paddingTop { get; set; } = Unset;
    public StyleLength paddingBottom { get; set; } = Unset;
    public StyleLength paddingLeft { get; set; } = Unset;
    public StyleLength paddingRight { get; set; } = Unset;
    public StyleLength marginTop { get; set; } = Unset;
    public StyleLength marginBottom { get; set; } = Unset;
    public StyleLength marginLeft { get; set; } = Unset;
    public StyleLength marginRight { get; set; } = Unset;
    public StyleLength left { get; set; } = Unset;
    public StyleLength top { get; set; } = Unset;
    public StyleLength right { get; set; } = Unset;
    public StyleLength bottom { get; set; } = Unset;
    public StyleLength width { get; set; } = Unset;
    public StyleLength height { get; set; } = Unset;
    public StyleLength minWidth { get; set; } = Unset;
    public StyleLength minHeight { get; set; } = Unset;
    public StyleLength maxWidth { get; set; } = Unset;
    public StyleLength maxHeight { get; set; } = Unset;
    public StyleEnum<Overflow> overflow { get; set; } = Unset;
    public StyleColor backgroundColor { get; set; } = Unset;
    public StyleEnum<DisplayStyle> display { get; set; } = Unset;
    public StyleEnum<Visibility> visibility { get; set; } = Unset;
}

public interface IResolvedStyle
{
    DisplayStyle display { get; }
    Visibility visibility { get; }
    Color backgroundColor { get; }
}

// Only null-checked by callers.
public interface IPanel { }

public class VisualElement : Il2CppSystem.Object, IResolvedStyle
{
    private readonly List<VisualElement> _children = new();
    private readonly List<string> _classes = new();
    private readonly InlineStyle _style = new();
    private VisualElement _parent;
    private Rect _layout;
    internal UIDocument Document;   // set on a document's root

    public string name { get; set; }
    public string tooltip { get; set; }
    public PickingMode pickingMode { get; set; }
    public PseudoStates pseudoStates { get; set; }   // the host sets Hover/Active to play the pointer

    public IStyle style => _style;
    public IResolvedStyle resolvedStyle => this;
    public Hierarchy hierarchy => new(this);
    public VisualElement parent => _parent;

    // Non-null while the tree's root is a live UIDocument's rootVisualElement.
    public IPanel panel
    {
        get
        {
            var top = this;
            while (top._parent != null) top = top._parent;
            var document = top.Document;
            return document != null && document.Root == top ? document.Panel : null;
        }
    }

    // Host API: the element's position (relative to its parent) and size.
    public void SetLayout(float x, float y, float w, float h) => _layout = new Rect(x, y, w, h);

    // The set layout; an absolute element's inline left/top replace its x/y.
    public Rect layout
    {
        get
        {
            var r = _layout;
            if (_style.position.keyword == StyleKeyword.Undefined && _style.position.value == Position.Absolute)
            {
                if (_style.left.keyword == StyleKeyword.Undefined) r.x = _style.left.value;
                if (_style.top.keyword == StyleKeyword.Undefined) r.y = _style.top.value;
            }
            return r;
        }
    }

    public Rect worldBound
    {
        get
        {
            // Only ancestors' layout positions are added; Unity also applies transforms and
            // scrolling.
            var r = layout;
            if (_parent != null) { var p = _parent.worldBound; r.x += p.x; r.y += p.y; }
            return r;
        }
    }

    /// <summary>
    /// Always adds to this element's own children; Unity adds to contentContainer, which some
    /// elements place deeper.
    /// </summary>
    public void Add(VisualElement child)
    {
        child.RemoveFromHierarchy();
        child._parent = this;
        _children.Add(child);
    }

    public void RemoveFromHierarchy()
    {
        _parent?._children.Remove(this);
        _parent = null;
    }

    public void AddToClassList(string className)
    {
        if (!_classes.Contains(className)) _classes.Add(className);
    }

    public void RemoveFromClassList(string className) => _classes.Remove(className);
    public void ClearClassList() => _classes.Clear();
    public bool ClassListContains(string className) => _classes.Contains(className);
    public IEnumerable<string> GetClasses() => _classes.ToArray();

    // Resolved from the inline style alone; visibility inherits from the parent.
    DisplayStyle IResolvedStyle.display => _style.display.keyword == StyleKeyword.Undefined ? _style.display.value : DisplayStyle.Flex;
    Visibility IResolvedStyle.visibility => _style.visibility.keyword == StyleKeyword.Undefined ? _style.visibility.value
        : _parent?.resolvedStyle.visibility ?? Visibility.Visible;
    Color IResolvedStyle.backgroundColor => _style.backgroundColor.keyword == StyleKeyword.Undefined ? _style.backgroundColor.value : Color.clear;

    public readonly struct Hierarchy
    {
        private readonly VisualElement _owner;
        internal Hierarchy(VisualElement owner) => _owner = owner;
        public VisualElement parent => _owner._parent;
        public int childCount => _owner._children.Count;
        public VisualElement this[int index] => _owner._children[index];
        public int IndexOf(VisualElement child) => _owner._children.IndexOf(child);
        public void Add(VisualElement child) => _owner.Add(child);
    }
}

public class TextElement : VisualElement
{
    public string text { get; set; }
}

public class Label : TextElement
{
    public Label() { }
    public Label(string text) => this.text = text;
}

public class Button : TextElement
{
    public event Action clicked;

    // Host API: the user's click.
    public void Click() => clicked?.Invoke();
}

public class UIDocument : MonoBehaviour
{
    private sealed class DocumentPanel : IPanel { }

    internal readonly IPanel Panel = new DocumentPanel();
    internal VisualElement Root;

    public UIDocument() { }
    public UIDocument(IntPtr pointer) : base(pointer) { }

    // Made on first use; the host may set its own.
    public VisualElement rootVisualElement
    {
        // Any UIDocument gets a root on first read, while Unity's is null until the document is
        // enabled with panel settings.
        get => Root ?? (rootVisualElement = new VisualElement());
        // Unity's rootVisualElement has no setter; this one is for the host.
        set
        {
            value?.RemoveFromHierarchy();
            Root = value;
            if (value != null) value.Document = this;
        }
    }
}

public static class UQueryExtensions
{
    // The first element (the root included, depth first) with that name and class; null matches any.
    public static VisualElement Q(this VisualElement e, string name = null, string className = null)
    {
        if (e == null) return null;
        if ((name == null || e.name == name) && (className == null || e.ClassListContains(className))) return e;
        var children = e.hierarchy;
        for (var i = 0; i < children.childCount; i++)
            if (Q(children[i], name, className) is { } found) return found;
        return null;
    }
}
