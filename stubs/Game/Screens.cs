// Stand-in for the game's screens, their history and panels (the real game isn't on these machines): FM.UI, SI.Core.ManualSingleton, PanelManager.
using FM.UI;
using GameStandIn;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Core
{
    public class ManualSingleton<T> : MonoBehaviour where T : class
    {
        public ManualSingleton(IntPtr pointer) : base(pointer) { }
        public static T Instance { get; internal set; }
    }

    public class PanelManager : MonoBehaviour
    {
        public PanelManager(IntPtr pointer) : base(pointer) { }

        /// Redraws the screen: the current screen's document is built anew.
        public void ReloadPanels() => Screens.Build();
    }
}

namespace FM.UI
{
    public class PanelHistoryManagerModule : ManualSingleton<PanelHistoryManagerModule>
    {
        public PanelHistoryManagerModule(IntPtr pointer) : base(pointer) { }
        public PanelHistoryManager PanelHistoryManager { get; } = new();
    }

    public class PanelHistoryManager : Il2CppSystem.Object
    {
        public readonly Il2CppSystem.Collections.Generic.List<PanelHistoryNode> m_history = new();
        public int? m_current;
    }

    public class PanelHistoryNode : Il2CppSystem.Object
    {
        public string m_id;
        public Il2CppSystem.Collections.Generic.List<PanelArgument> Arguments;
    }

    /// One argument cell of a screen.
    public class PanelArgument : Il2CppSystem.Object
    {
        public TypedValue Value;
        public PanelArgument(Il2CppSystem.Object value) => Value = TypedValue.Create(value);
    }
}

namespace GameStandIn
{
    /// The screen on show: its history node and its one UIDocument.
    internal static class Screens
    {
        private static (string Kind, ClubData Club, LeagueData League, bool NoSpot) _screen = ("other", null, null, false);
        private static UIDocument _document;

        public static string GoTo(string kind, uint id, bool noSpot)
        {
            var world = World.Current ?? throw new InvalidOperationException("the game isn't started");
            var club = kind is "club" or "team" ? world.ById(id) : null;
            var league = kind == "league" ? world.League(id) : null;
            if (kind is "club" or "team" && club == null) return $"no club {id} in the game";
            if (kind == "league" && league == null) return $"no league {id} in the game";
            if (kind is not ("club" or "team" or "league" or "other")) return $"no screen {kind}: club, team, league or other";

            // A club's page carries its ClubReference; a team's page its TeamReference first; a competition's its CompReference.
            var arguments = new Il2CppSystem.Collections.Generic.List<PanelArgument>();
            if (kind == "club") arguments.Add(new PanelArgument(club.Ref));
            if (kind == "team")
            {
                arguments.Add(new PanelArgument(club.TeamRef));
                if (club.League != null) arguments.Add(new PanelArgument(new NationReference(club.League.NationCode)));
            }
            if (kind == "league") arguments.Add(new PanelArgument(league.Ref));
            var history = ManualSingleton<PanelHistoryManagerModule>.Instance.PanelHistoryManager;
            history.m_history.Add(new PanelHistoryNode
            {
                m_id = kind == "other" ? "inbox" : $"{kind}/{id}",
                Arguments = kind == "other" ? null : arguments,
            });
            history.m_current = history.m_history.Count - 1;
            _screen = (kind, club, league, noSpot);
            Build();
            return kind switch
            {
                "league" => $"screen: league {league.Id} {league.Name}",
                "other" => "screen: other",
                _ => $"screen: {kind} {club.Id} {club.Name}" + (noSpot ? " (no spot for the button)" : ""),
            };
        }

        /// Replaces the current screen's document with a new tree.
        public static void Build()
        {
            if (_document != null)
            {
                // Unity's UIDocument.rootVisualElement has only a getter, but here the root is
                // assigned and cleared directly.
                _document.rootVisualElement = null;   // its elements leave the panel
                UnityEngine.Object.Destroy(_document);
            }
            var (kind, club, league, noSpot) = _screen;
            var document = _document = new UIDocument(IntPtr.Zero);
            document.name = kind switch { "club" => "ClubOverview", "team" => "TeamOverview", "league" => "CompetitionOverview", _ => "Inbox" };
            var root = new VisualElement { name = "Root" };
            root.SetLayout(0, 0, 1920, 1080);
            document.rootVisualElement = root;
            if (club != null)
            {
                // header > [row > (box > Nation), next, ClubButton, BookmarkButton]
                var header = El(root, "Header", 0, 60, 1920, 140);
                var row = El(header, "IdentityRow", 140, 30, 420, 36);
                var box = El(row, "NationBox", 0, 0, 200, 36);
                El(box, "Nation", 0, 0, 120, 36, new Label(club.League?.NationName ?? "Northland"));
                El(row, "ClubName", 210, 0, 210, 36, new Label(club.FullName));
                El(header, "KitsSummary", 580, 30, 180, 36, new Label("Kits"));
                if (!noSpot) El(header, "ClubButton", 1560, 30, 150, 40, new Button());
                var bookmark = El(header, "BookmarkButton", 1730, 30, 150, 40, new Button());
                var text = El(bookmark, null, 12, 8, 120, 24, new Label("Bookmark"));
                foreach (var c in new[] { "sitext", "body-regular-14px-regular", "global-text-primary" }) text.AddToClassList(c);
                El(El(root, "Body", 0, 200, 1920, 880), "Squad", 20, 20, 900, 600, new Label($"{club.Name} squad"));
            }
            else if (league != null)
            {
                var frame = El(El(root, "CompetitionHeader", 0, 60, 1920, 140), "CompetitionDataFrame", 20, 20, 900, 100);
                El(El(frame, "CompetitionDataFrameContent", 0, 0, 600, 100), "CompetitionName", 10, 30, 400, 40, new Label(league.Name));
                El(root, "Table", 0, 200, 1920, 880);
            }
            else
                El(El(root, "InboxPanel", 0, 60, 1920, 1020), "InboxTitle", 20, 20, 400, 40, new Label("Inbox"));
            UnityEngine.Object.Register(document);
        }

        private static VisualElement El(VisualElement parent, string name, float x, float y, float w, float h, VisualElement element = null)
        {
            element ??= new VisualElement();
            element.name = name;
            // Each element is given its rectangle directly here, whereas in Unity
            // VisualElement.layout is read-only and is computed by the layout engine from style
            // values.
            element.SetLayout(x, y, w, h);
            parent.Add(element);
            return element;
        }
    }
}
