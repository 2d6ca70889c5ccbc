using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKCBridge
{
    // Adds a row of buttons to a screen's header: next to a club's kits, or
    // next to a league's name on a competition screen. On a club screen each
    // button opens the kit app for one of the club's kits (home, away,
    // third, goalkeeper); on a league screen a single button opens the bulk
    // generator for the league.
    //
    // The label's text classes are borrowed from an element of the screen
    // itself, so the row matches the game's look; failing that, a fixed set
    // of the game's text classes stands in.
    internal sealed class ClubButton
    {
        private const string BarName = "fmkc-bridge-club";

        // Bars of other kit mods that can sit over the header.
        private const string KitSuiteBar = "fmkitsuite-clube";
        private const string KitsHubBar = "fmkitshub-barra";

        // The game's primary button style, used for the row's backdrop.
        private const string PrimaryButtonClass = "buttons-button-primary-default";

        private static readonly string[] FallbackTextClasses =
        {
            "sitext",
            "body-regular-14px-regular",
            "global-text-primary",
        };

        /// <summary>
        /// The club row's segments in order; the first becomes "leading", the last "trailing", the
        /// rest "middle".
        /// </summary>
        private static readonly string[] AllKits = { "home", "away", "third", "gk_home" };

        /// <summary>
        /// File names already dumped this session, so each screen kind is written at most once.
        /// </summary>
        private static readonly HashSet<string> Dumped = new HashSet<string>();

        // The club on the current screen, and the last club read.
        public static volatile TeamInfo CurrentTeam;
        /// <summary>
        /// Set even when the screen moved on during the read, so it can differ from CurrentTeam.
        /// </summary>
        public static volatile TeamInfo LastTeam;

        private readonly Action<TeamInfo, string> _open;
        private readonly Action<LeagueInfo> _openLeague;

        // Each segment's button, its placement in the row and its kit.
        private readonly List<(Button button, string placement, string kit)> _segmentButtons =
            new List<(Button, string, string)>();

        private bool _league;

        // Not to swamp the game's own polling.
        private float _nextSearch;

        private VisualElement _bar;
        private VisualElement _anchor;
        private VisualElement _root;
        private List<string> _textClasses = new List<string>();
        private string _screen;

        // The club (or league) being read, and the kit to open once it is.
        private ClubReader _reading;
        private string _openWhenRead;
        private VisualElement _segments;
        private StyleColor _hoverBackground;
        private LeagueInfo _currentLeague;

        // A visible bar of another kit mod over this header, if any, so the
        // row sits past it.
        private VisualElement _siblingBar;

        public static bool DumpUi;

        // The screen on which no place for the row was found, since when,
        // and when to look again.
        private string _missingNode;
        private float _missingSince = -1f;
        private float _retryAt;

        public ClubButton(Action<TeamInfo, string> open, Action<LeagueInfo> openLeague)
        {
            _open = open;
            _openLeague = openLeague;
        }

        public void Tick()
        {
            // A finished read is handled before the search, so a kit waiting on it opens on the
            // same tick.
            if (_reading != null && _reading.Poll())
            {
                Read(_reading);
            }

            if (Time.unscaledTime >= _nextSearch)
            {
                // At most one search every half second of unscaled time, so pausing the game
                // doesn't stop it.
                _nextSearch = Time.unscaledTime + 0.5f;

                var kind = GameScreen.Screen();
                if (kind == GameScreen.Kind.Other)
                {
                    Leave();
                }
                else
                {
                    // A switch between a club screen and a league screen
                    // needs a new row.
                    var onLeague = kind == GameScreen.Kind.Competition;
                    if (onLeague != _league)
                    {
                        Leave();
                        _league = onLeague;
                    }

                    Attach();

                    var node = GameScreen.CurrentNode();
                    // A new screen is only taken up once no read is running; a read in flight
                    // keeps the old screen until Read runs.
                    if (node != _screen && _reading == null)
                    {
                        _screen = node;
                        StartReading();
                    }

                    // Looked up only while the bar is on a panel; otherwise cleared so Place falls
                    // back to the anchor.
                    _siblingBar = _bar?.panel != null && _root != null ? SiblingBar(_root) : null;
                }
            }

            // Place and the segment states run every frame, not only on a search tick, so the bar
            // follows the anchor's movement.
            Place();
            UpdateSegmentStates();
        }

        private void Leave()
        {
            Detach();
            _screen = null;
            CurrentTeam = null;
            _currentLeague = null;
        }

        private void StartReading()
        {
            var value = _league ? GameScreen.Competition() : GameScreen.Club();
            if (value == null)
            {
                FM27Plugins.PluginLog.Warn(
                    _league ? "no league on this screen" : "no club on this screen");
                // A click made before the read can't be served, so the pending kit is dropped
                // rather than left for a later screen; the last screen's club or league goes too.
                _openWhenRead = null;
                CurrentTeam = null;
                _currentLeague = null;
                return;
            }

            _reading = new ClubReader(value);
        }

        private void Read(ClubReader reading)
        {
            // Cleared first, so a new read may start even when this one returns early.
            _reading = null;

            var open = _openWhenRead;
            // Taken and cleared in one step, so a pending kit opens at most once.
            _openWhenRead = null;

            if (reading.Id == null)
            {
                // Not this screen's: a click then reads again rather than open the last one.
                CurrentTeam = null;
                _currentLeague = null;
                FM27Plugins.PluginLog.Warn(
                    _league ? "the game didn't give the league's id" : "the game didn't give the club's id");
                return;
            }

            if (_league)
            {
                ReadLeague(reading, open);
                return;
            }

            var team = new TeamInfo(reading.Kits, reading.Colours)
            {
                Id = reading.Id,
                Name = reading.Name ?? reading.Id,
            };
            // Runs whether or not the screen still matches, so LastTeam gains kits either way.
            ReadKitData(team);
            LastTeam = team;

            // The screen may have moved on while the club was read.
            if (GameScreen.CurrentNode() != _screen)
            {
                // The pending kit is kept, and the next Tick reads the new screen and serves it
                // there.
                _openWhenRead = open;
                return;
            }

            CurrentTeam = team;
            PrepareKits();
            FM27Plugins.PluginLog.Info(
                $"club on screen: {team.Id} {team.Name} " +
                $"(kits: {(team.Kits == null ? "unknown" : string.Join(", ", team.Kits))})");

            if (open != null)
            {
                Open(team, open);
            }
        }

        private void ReadLeague(ClubReader reading, string open)
        {
            if (GameScreen.CurrentNode() != _screen)
            {
                _openWhenRead = open;
                return;
            }

            _currentLeague = new LeagueInfo { Id = reading.Id, Name = reading.Name ?? reading.Id };
            PrepareKits();
            FM27Plugins.PluginLog.Info($"league on screen: {_currentLeague.Id} {_currentLeague.Name}");

            if (open != null)
            {
                // Any pending value opens the league generator, whatever kit string it holds.
                OpenLeague(_currentLeague);
            }
        }

        private void OpenLeague(LeagueInfo league)
        {
            FM27Plugins.PluginLog.Info($"opening the bulk generator for {league.Id} {league.Name}");
            _openLeague(league);
        }

        // Reads the club's kits from the kit data off the game's thread and
        // hands them to the team once they're in.
        private static void ReadKitData(TeamInfo team)
        {
            // A non-numeric id skips the kit data; the team keeps the kits the reader found.
            if (!uint.TryParse(team.Id, out var id))
            {
                return;
            }

            // Fire-and-forget: UseKits runs on a pool thread, so the team may gain its kits after
            // it is shown or opened.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var kits = await GameKits.ReadKits(id);
                    team.UseKits(kits);
                }
                catch (Exception e)
                {
                    FM27Plugins.PluginLog.Warn($"kits of {team.Id} from the kit data: {e.Message}");
                }
            });
        }

        // Prepares the club memory once per session, on the first club or
        // league read.
        private static bool _preparedKits;

        private static void PrepareKits()
        {
            if (!_preparedKits)
            {
                // Set before Prepare runs, so a throwing Prepare is not retried.
                _preparedKits = true;
                FM27Plugins.ClubMemory.Prepare();
            }
        }

        private void Open(TeamInfo team, string kit)
        {
            FM27Plugins.PluginLog.Info($"opening the kit app for {team.Id} {team.Name} ({kit})");
            _open(team, kit);
        }

        private void Attach()
        {
            // Kept as long as it is still on a panel and its anchor is visible; anything less
            // rebuilds it.
            if (_bar != null && _bar.panel != null && Ui.Visible(_anchor))
            {
                return;
            }

            // Found no place on this screen a moment ago: wait a little
            // before walking the element tree again.
            var node = GameScreen.CurrentNode();
            // Only throttles while no bar exists on the same screen; a new screen searches at
            // once.
            if (_bar == null && node == _missingNode && Time.unscaledTime < _retryAt)
            {
                return;
            }

            // Any old bar goes before a new search, so at most one row exists.
            Detach();

            foreach (var document in UIDocument.FindObjectsOfType<UIDocument>())
            {
                var root = document.rootVisualElement;
                if (root == null)
                {
                    continue;
                }

                // The first document holding an anchor wins; later ones aren't searched.
                var anchor = HeaderAnchor(root, _league);
                if (anchor == null)
                {
                    continue;
                }

                _anchor = anchor;
                _root = root;
                // The bookmark button is the model for the label's text classes; null falls back
                // to FallbackTextClasses.
                Build(root, Layer(root, anchor), Ui.Find(root,
                    e => e.name == "BookmarkButton" && Ui.Visible(e)));
                _missingSince = -1f;
                // Add returns false after the first time, so each kind is logged once.
                if (Placed.Add(_league))
                {
                    FM27Plugins.PluginLog.Info(_league
                        ? "button added next to the league's name"
                        : "button added next to the club's kits");
                }
                return;
            }

            // Nothing for this screen. After three seconds without a place,
            // look again only every 2.5 seconds, and dump the screen's
            // elements once if asked to.
            if (_missingSince < 0 || node != _missingNode)
            {
                _missingSince = Time.unscaledTime;
                _missingNode = node;
            }
            else if (Time.unscaledTime - _missingSince > 3f)
            {
                // For example a miss at 10 s on one screen sets the retry gap from 13 s onward,
                // with searches at most every 2.5 s.
                _retryAt = Time.unscaledTime + 2.5f;
                var fileName = _league ? "fmkc-ui-dump-league.txt" : "fmkc-ui-dump.txt";
                if (DumpUi && Dumped.Add(fileName))
                {
                    Ui.Dump(UIDocument.FindObjectsOfType<UIDocument>(), fileName);
                }
            }
        }

        // On a league screen, the competition's frame; on a club screen, the
        // element after the row holding the club's nation (or that row
        // itself), in a header that has a club button.
        private static VisualElement HeaderAnchor(VisualElement root, bool league)
        {
            if (league)
            {
                return Ui.Find(root, e => e.name == "CompetitionDataFrameContent" && Ui.Visible(e));
            }

            foreach (var nation in Ui.FindAll(root, e => e.name == "Nation"))
            {
                // The nation sits two levels below the row; the row's parent is the header.
                var row = nation.hierarchy.parent?.hierarchy.parent;
                var header = row?.hierarchy.parent;
                // Only a header with a club button counts, which skips nation rows elsewhere on
                // the screen.
                if (header == null || Ui.Find(header, e => e.name == "ClubButton") == null)
                {
                    continue;
                }

                var index = header.hierarchy.IndexOf(row);
                var next = index >= 0 && index + 1 < header.hierarchy.childCount
                    ? header.hierarchy[index + 1]
                    : null;
                // Falls back to the row when there's no visible next sibling; neither visible
                // means the next nation is tried.
                var anchor = Ui.Visible(next) ? next : row;
                if (Ui.Visible(anchor))
                {
                    return anchor;
                }
            }

            return null;
        }

        // The anchor's ancestor that is a direct child of the root, or the
        // root itself when there's none.
        private static VisualElement Layer(VisualElement root, VisualElement anchor)
        {
            // Compared by native pointer, since each wrapper of the same element is a different
            // managed object.
            var screen = root.Pointer;

            for (var e = anchor; e != null; e = e.hierarchy.parent)
            {
                var parent = e.hierarchy.parent;
                if (parent != null && parent.Pointer == screen)
                {
                    return e;
                }
            }

            return root;
        }

        private void Detach()
        {
            _bar?.RemoveFromHierarchy();
            _bar = null;
            _segments = null;
        }

        private void Build(VisualElement root, VisualElement layer, VisualElement model)
        {
            // A bar left from an earlier visit to the page goes first.
            UQueryExtensions.Q(root, BarName, null)?.RemoveFromHierarchy();

            _bar = new VisualElement { name = BarName };
            _bar.style.position = Position.Absolute;
            _bar.style.flexDirection = FlexDirection.Row;

            // The bar itself takes no pointer events; its buttons do.
            _bar.pickingMode = PickingMode.Ignore;

            // Added to the layer, not the anchor, so the absolute position is measured from the
            // layer's bounds in Place, which positions the bar next to the anchor each frame.
            layer.Add(_bar);

            var strip = new VisualElement();
            strip.style.flexDirection = FlexDirection.Column;
            strip.style.alignItems = Align.Center;
            strip.style.flexShrink = 0;
            strip.style.paddingTop = 6;
            strip.style.paddingBottom = 8;
            strip.style.paddingLeft = 8;
            strip.style.paddingRight = 8;
            strip.style.marginLeft = 8;
            strip.tooltip = "Make a kit for this club in FM Kit Creator";
            // Added first so the label and segments draw above it.
            strip.Add(Backdrop());
            _bar.Add(strip);

            _textClasses = TextClasses(model);

            var title = new Label("FM Kit Creator");
            title.ClearClassList();
            _textClasses.ForEach(title.AddToClassList);
            title.style.marginBottom = 6;
            strip.Add(title);

            _segments = new VisualElement();
            _segments.style.flexDirection = FlexDirection.Row;
            strip.Add(_segments);

            AddSegments();
        }

        // The row's backdrop: the game's primary button style, filling the
        // row, with the game's gradient over it where that can be made.
        private static VisualElement Backdrop()
        {
            var backdrop = new VisualElement();
            backdrop.AddToClassList(PrimaryButtonClass);
            backdrop.pickingMode = PickingMode.Ignore;
            Fill(backdrop);

            // Through style, which outranks the class's own spacing.
            backdrop.style.paddingLeft = 0;
            backdrop.style.paddingRight = 0;
            backdrop.style.paddingTop = 0;
            backdrop.style.paddingBottom = 0;
            backdrop.style.marginLeft = 0;
            backdrop.style.marginRight = 0;
            backdrop.style.marginTop = 0;
            backdrop.style.marginBottom = 0;
            backdrop.style.overflow = Overflow.Hidden;

            try
            {
                // Built inside try because the game's gradient type may fail to construct; the row
                // then shows without it.
                var gradient = new SI.Bindable.SIGradient
                {
                    GradientDirection = SI.Bindable.SIGradient.Direction.Fixed134,
                };
                gradient.AddToClassList("sigradient");
                gradient.pickingMode = PickingMode.Ignore;
                Fill(gradient);
                backdrop.Add(gradient);
            }
            catch (Exception e)
            {
                FM27Plugins.PluginLog.Warn($"no gradient behind the kit buttons: {e.GetType().Name}");
            }

            return backdrop;
        }

        private static void Fill(VisualElement element)
        {
            element.style.position = Position.Absolute;
            element.style.left = 0;
            element.style.top = 0;
            element.style.right = 0;
            element.style.bottom = 0;
            element.style.width = StyleKeyword.Auto;
            element.style.height = StyleKeyword.Auto;
            element.style.minWidth = 0;
            element.style.minHeight = 0;
            element.style.maxWidth = StyleKeyword.None;
            element.style.maxHeight = StyleKeyword.None;
            element.style.flexGrow = 0;
            element.style.flexShrink = 0;
        }

        private void AddSegments()
        {
            var kits = _league ? new[] { LeagueButton } : AllKits;

            _segmentButtons.Clear();
            // Null marks the hover shade as not read yet.
            _hoverBackground = new StyleColor(StyleKeyword.Null);

            for (var i = 0; i < kits.Length; i++)
            {
                var kit = kits[i];
                var placement = i == 0 ? "leading" : i == kits.Length - 1 ? "trailing" : "middle";

                // A button in the game's segmented-row style, its class by
                // its place in the row; the label takes the borrowed text
                // classes without the colour ones.
                var button = new Button();
                button.ClearClassList();
                button.AddToClassList(SegmentClass(false, placement));

                var label = new Label(KitLabel(kit));
                label.ClearClassList();
                // Colour classes are left off so the segment's own style sets the text colour.
                _textClasses.FindAll(c => !c.StartsWith("global-text")).ForEach(label.AddToClassList);
                button.Add(label);

                button.tooltip = kit == LeagueButton
                    ? "Make kits for every club of this league in the Bulk Kit Generator"
                    : kit == GoalkeeperKit
                    ? "Make the goalkeeper kit for this club in FM Kit Creator"
                    : $"Make the {kit} kit for this club in FM Kit Creator";

                // Every segment shares one handler, which finds the clicked one by its
                // pseudo-states.
                button.clicked += new Action(OnSegmentClick);
                _segments.Add(button);
                _segmentButtons.Add((button, placement, kit));
            }
        }

        private static string KitLabel(string kit)
        {
            if (kit == LeagueButton)
            {
                return "Generate League";
            }

            // Assumes a non-empty kit name; "away" becomes "Away".
            return kit == GoalkeeperKit ? "GK" : char.ToUpperInvariant(kit[0]) + kit.Substring(1);
        }

        private const string GoalkeeperKit = "gk_home";
        private const string LeagueButton = "league";

        private static string SegmentClass(bool active, string placement) =>
            $"buttons-segmented-button-row-{(active ? "active" : "inactive")}-regular-placement-{placement}";

        private void UpdateSegmentStates()
        {
            foreach (var (button, placement, _) in _segmentButtons)
            {
                if (button.panel == null)
                {
                    continue;
                }

                var pseudo = button.pseudoStates;
                var pressed = (pseudo & PseudoStates.Active) != 0;
                var hover = (pseudo & PseudoStates.Hover) != 0;
                var own = button.ClassListContains(SegmentClass(true, placement));
                // Swaps the active/inactive class to follow the pressed state, so the game's class
                // drives the pressed look.
                if (pressed != own)
                {
                    button.RemoveFromClassList(SegmentClass(!pressed, placement));
                    button.AddToClassList(SegmentClass(pressed, placement));
                }

                // The hover shade is a lighter take on a resting segment's
                // background, read once; a faint white when that background
                // is transparent.
                if (_hoverBackground.keyword == StyleKeyword.Null && !hover && !pressed)
                {
                    var rest = button.resolvedStyle.backgroundColor;
                    // A background at alpha 0.05 or below counts as transparent; otherwise each
                    // channel moves 10% toward white, e.g. 0.2 becomes 0.28.
                    _hoverBackground = new StyleColor(rest.a > 0.05f
                        ? new Color(Mathf.Lerp(rest.r, 1, 0.1f), Mathf.Lerp(rest.g, 1, 0.1f),
                            Mathf.Lerp(rest.b, 1, 0.1f), rest.a)
                        : new Color(1, 1, 1, 0.08f));
                }

                // The shade applies only once set, which turns its keyword to Undefined; a Null
                // style hands the colour back to the classes.
                button.style.backgroundColor = hover && !pressed && _hoverBackground.keyword == StyleKeyword.Undefined
                    ? _hoverBackground
                    : new StyleColor(StyleKeyword.Null);
            }
        }

        // The classes of a text element inside the model (one with the
        // "sitext" class first), without its right margin; the fallback
        // classes when there's no model or no such element.
        private static List<string> TextClasses(VisualElement model)
        {
            if (model == null)
            {
                return new List<string>(FallbackTextClasses);
            }

            var self = model.Pointer;

            Func<VisualElement, bool> inner =
                e => e.Pointer != self && e.ClassListContains("body-regular-14px-regular");

            var borrow = Ui.Find(model,
                       e => inner(e) && e.ClassListContains("sitext"))
                   ?? Ui.Find(model, inner);

            return borrow != null
                ? Ui.Classes(borrow).FindAll(c => !c.StartsWith("margin-right"))
                : new List<string>(FallbackTextClasses);
        }

        // The clicked segment is the one that is pressed or under the
        // pointer.
        private void OnSegmentClick()
        {
            foreach (var (button, _, kit) in _segmentButtons)
            {
                // The first segment on a panel that is pressed or hovered is taken as the clicked
                // one.
                if (button.panel != null && (button.pseudoStates & (PseudoStates.Active | PseudoStates.Hover)) != 0)
                {
                    OnClick(kit);
                    return;
                }
            }

            FM27Plugins.PluginLog.Warn("kit button clicked, but none is under the pointer");
        }

        private void OnClick(string kit)
        {
            try
            {
                var value = _league ? _currentLeague : (object)CurrentTeam;

                // The stored value is used only when no read runs and the screen hasn't changed
                // since it was read.
                if (value != null && _reading == null && GameScreen.CurrentNode() == _screen)
                {
                    if (kit == LeagueButton)
                    {
                        OpenLeague(_currentLeague);
                    }
                    else
                    {
                        Open(CurrentTeam, kit);
                    }
                    return;
                }

                // Open once the club (or league) is read; start reading if
                // nothing is being read.
                _openWhenRead = kit;
                if (_reading == null)
                {
                    // Records the screen now so Read's screen check matches this screen.
                    _screen = GameScreen.CurrentNode();
                    StartReading();
                }
            }
            catch (Exception e)
            {
                FM27Plugins.PluginLog.Error($"button: {e}");
            }
        }

        // The visible sibling bar over the screen's header, if there is one.
        private static VisualElement SiblingBar(VisualElement parent)
        {
            foreach (var name in new[] { KitSuiteBar, KitsHubBar })
            {
                var bar = UQueryExtensions.Q(parent, name, null);
                if (Ui.Visible(bar))
                {
                    return bar;
                }
            }

            return null;
        }

        private void Place()
        {
            if (_bar == null || _bar.panel == null || _anchor == null)
            {
                return;
            }

            var layer = _bar.hierarchy.parent;
            if (layer == null)
            {
                return;
            }

            // Positions are set relative to the layer, so the anchor's world bounds are offset by
            // the layer's origin.
            var lb = layer.worldBound;

            // A sibling bar 4px wide or less is ignored, as not yet laid out.
            var sibling = Ui.Visible(_siblingBar) && _siblingBar.worldBound.width > 4
                ? _siblingBar
                : null;

            // Zero until the bar has been laid out.
            var height = _bar.layout.height;

            // Right after the sibling bar when there is one; otherwise 16px
            // past the anchor. Centred on it vertically once the bar's
            // height is known.
            var over = (sibling ?? _anchor).worldBound;
            // For example an anchor ending at x 500 in a layer at x 100 puts the bar at left 416
            // with no sibling bar.
            _bar.style.left = over.xMax - lb.x + (sibling == null ? 16 : 0);
            _bar.style.top = over.y - lb.y +
                             (height > 0 ? (over.height - height) / 2 : 0);
        }

        // Whether the row was placed once on a club screen (false) and on a
        // league screen (true), to log it only the first time.
        private static readonly HashSet<bool> Placed = new HashSet<bool>();
    }
}
