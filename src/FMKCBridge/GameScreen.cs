using System;
using System.Collections.Generic;
using System.Linq;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Core;

namespace FMKCBridge;

/// <summary>The screen tab the user is on, and what it is showing.</summary>
internal static class GameScreen
{
    /// <summary>The reference arguments a club or competition screen may carry.</summary>
    private static readonly HashSet<string> ClubScreenTypes = new() { "ClubReference", "TeamReference", "NationReference", "CompReference" };

    public enum Kind { Other, Club, Competition }

    public static Kind Screen()
    {
        // Only argument types ending in "Reference" are considered; other arguments don't affect
        // the kind.
        var refs = Arguments().Select(a => a.Type)
            .Where(t => t.EndsWith("Reference", StringComparison.Ordinal)).ToList();
        // Every reference argument on the tab must be one a club or competition screen carries.
        if (refs.Count == 0 || !refs.All(ClubScreenTypes.Contains)) return Kind.Other;
        // A ClubReference anywhere makes a club screen, while a TeamReference counts only when it
        // comes first, so a competition screen carrying a team later stays a competition.
        if (refs.Contains("ClubReference") || refs[0] == "TeamReference") return Kind.Club;
        return refs[0] == "CompReference" ? Kind.Competition : Kind.Other;
    }

    /// <summary>The competition the current screen is on, from its `CompReference` argument.</summary>
    public static TypedValue Competition()
    {
        var comp = Arguments().FirstOrDefault(a => a.Type == "CompReference").Value;
        // The caller gets a copy of the argument value, or null when the screen has no
        // CompReference.
        return comp != null ? TypedValue.CreateCopyFrom(comp) : null;
    }

    /// <summary>The club a tab is on. A tab's club is its `ClubReference`, else its `TeamReference`.</summary>
    public static TypedValue Club()
    {
        var found = Arguments();
        // A missing match yields a default tuple whose Value is null, which lets the ?? fall
        // through to TeamReference.
        TypedValue reference = found.FirstOrDefault(a => a.Type == "ClubReference").Value
            ?? found.FirstOrDefault(a => a.Type == "TeamReference").Value;
        return reference != null ? TypedValue.CreateCopyFrom(reference) : null;
    }

    /// <summary>The top tab's current screen, identified by its id and the pointer of its argument list.</summary>
    public static string CurrentNode()
    {
        PanelHistoryNode node = Current();
        if (node == null) return null;
        var list = node.Arguments;
        // The argument list's native pointer tells two visits to the same screen id apart; a
        // screen without arguments gives pointer 0.
        IntPtr pointer = list == null ? IntPtr.Zero : list.Pointer;
        return $"{node.m_id}:{pointer.ToInt64():x}";
    }

    /// <summary>The top tab's current screen — not a back/forward tab's old one below it.</summary>
    private static PanelHistoryNode Current()
    {
        var manager = ManualSingleton<PanelHistoryManagerModule>.Instance?.PanelHistoryManager;
        var history = manager?.m_history;
        int count = history != null ? history.Count : 0;
        if (count == 0) return null;
        int index = count - 1;
        // If reading the current index throws, the top of the history stack is used.
        try { index = manager!.m_current.Value; } catch { /* fall back to the top of the stack */ }
        // An out-of-range index also falls back to the top entry.
        if (index < 0 || index >= count) index = count - 1;
        return history![index];
    }

    /// <summary>The argument cells' types and values of a tab's current screen.</summary>
    private static List<(string Type, TypedValue Value)> Arguments()
    {
        var found = new List<(string, TypedValue)>();
        var arguments = Current()?.Arguments;
        for (int i = 0; arguments != null && i < arguments.Count; i++)
        {
            // The value object's own runtime type names the reference.
            try
            {
                var value = arguments[i].Value;
                string type = value?.Get()?.GetIl2CppType()?.Name;
                // Arguments whose value or runtime type is null are left out.
                if (type != null) found.Add((type, value));
            }
            catch { /* an argument that won't read isn't the one being identified */ }
        }
        return found;
    }
}
