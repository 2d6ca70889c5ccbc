/*
 * Helpers for Unity UI element trees: a depth-first search that skips hidden subtrees, a text dump
 * of whole documents, a visibility test and a class-list copy. Find and FindAll share one walk,
 * Collect, which prunes at depth 60 and at any element hidden by display or visibility. Dump walks
 * the same way but writes every visible element, with its classes, text and bounds, to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UIElements;

namespace FMKCBridge
{
    internal static class Ui
    {
        /// <summary>
        /// Returns the first match in pre-order (parent before children, children in order), or
        /// null when nothing visible matches.
        /// </summary>
        public static VisualElement Find(VisualElement root, Func<VisualElement, bool> match)
        {
            var found = new List<VisualElement>();
            Collect(root, match, found, 0, true);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// Matches can nest: the walk goes on below a matching element, so both it and a matching
        /// descendant are listed.
        /// </summary>
        public static List<VisualElement> FindAll(VisualElement root, Func<VisualElement, bool> match)
        {
            var found = new List<VisualElement>();
            Collect(root, match, found, 0, false);
            return found;
        }

        private static void Collect(
            VisualElement element, Func<VisualElement, bool> match,
            List<VisualElement> found, int depth, bool first)
        {
            // With first set, a match found in an earlier branch ends every later call at once, so
            // the rest of the tree is not visited.
            if (element == null || depth > 60 || (first && found.Count > 0))
            {
                return;
            }

            // A hidden element is neither matched nor descended into, so nothing below it is
            // found.
            var style = element.resolvedStyle;
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden)
            {
                return;
            }

            if (match(element))
            {
                found.Add(element);
                if (first)
                {
                    return;
                }
            }

            var children = element.hierarchy;
            for (var i = 0; i < children.childCount; i++)
            {
                Collect(children[i], match, found, depth + 1, first);
            }
        }

        /// <summary>
        /// Overwrites any earlier file of the same name in the BepInEx root folder.
        /// </summary>
        public static void Dump(UIDocument[] documents, string fileName = "fmkc-ui-dump.txt")
        {
            var text = new StringBuilder();
            foreach (var document in documents)
            {
                var root = document?.rootVisualElement;
                if (root == null)
                {
                    continue;
                }

                text.Append("== ").Append(document.name).Append('\n');
                DumpElement(root, text, 0);
            }

            var path = Path.Combine(BepInEx.Paths.BepInExRootPath, fileName);
            File.WriteAllText(path, text.ToString());
            FM27Plugins.PluginLog.Warn(
                "no element for the FM Kit Creator button on this screen; " +
                $"wrote the screen's elements to {path}");
        }

        private static void DumpElement(VisualElement element, StringBuilder text, int depth)
        {
            if (element == null || depth > 60)
            {
                return;
            }

            var style = element.resolvedStyle;
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden)
            {
                return;
            }

            var b = element.worldBound;
            text.Append(' ', depth * 2).Append(element.name ?? "")
                .Append(" [").Append(string.Join(" ", Classes(element))).Append(']');

            // TryCast gives null for elements that are not text elements; their text is left out,
            // and longer text is cut to 60 characters.
            var label = element.TryCast<TextElement>();
            if (!string.IsNullOrEmpty(label?.text))
            {
                text.Append(" \"")
                    .Append(label.text.Length > 60 ? label.text.Substring(0, 60) : label.text)
                    .Append('"');
            }

            // Bounds are world coordinates rounded to whole pixels, as x,y widthxheight.
            text.Append($" {b.x:0},{b.y:0} {b.width:0}x{b.height:0}\n");

            var children = element.hierarchy;
            for (var i = 0; i < children.childCount; i++)
            {
                DumpElement(children[i], text, depth + 1);
            }
        }

        /// <summary>
        /// Visibility set to hidden is not checked here. An element must be attached to a panel and
        /// more than one pixel in each direction: a 0x20 element is not visible.
        /// </summary>
        public static bool Visible(VisualElement element)
        {
            if (element == null || element.panel == null ||
                element.resolvedStyle.display == DisplayStyle.None)
            {
                return false;
            }

            var b = element.worldBound;
            return b.width > 1 && b.height > 1;
        }

        public static List<string> Classes(VisualElement element)
        {
            // Copies into a managed list so callers can filter it with FindAll and lambdas.
            var il2cpp = new Il2CppSystem.Collections.Generic.List<string>(element.GetClasses());
            var managed = new List<string>();
            for (var i = 0; i < il2cpp.Count; i++)
            {
                managed.Add(il2cpp[i]);
            }

            return managed;
        }
    }
}
