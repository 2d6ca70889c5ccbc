// The start: plays the host's part for the plug-in on this machine. It lays out (or takes) the game root,
// loads the stand-in game's world, loads the plug-in from BepInEx/plugins as BepInEx's chainloader does,
// runs Unity's frame loop, and reads typed commands that play the game's user.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameStandIn;
using UnityEngine;
using UnityEngine.UIElements;

string root = Path.Combine(Environment.CurrentDirectory, "Football Manager 27");
string world = Path.Combine(AppContext.BaseDirectory, "world", "world.txt");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--root") root = Path.GetFullPath(args[i + 1]);
    else if (args[i] == "--world") world = Path.GetFullPath(args[i + 1]);
}

// The game root as BepInEx sees it, with the plug-in's DLL in BepInEx/plugins.
string plugins = Path.Combine(root, "BepInEx", "plugins");
Directory.CreateDirectory(plugins);
Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
string built = Path.Combine(AppContext.BaseDirectory, "plugin", "FMKCBridge.dll");
string installed = Path.Combine(plugins, "FMKCBridge.dll");
if (!File.Exists(installed) || File.GetLastWriteTimeUtc(built) > File.GetLastWriteTimeUtc(installed))
    File.Copy(built, installed, true);
Paths.SetGameRoot(root);
var edition = Regex.Match(Path.GetFileName(root), @"Football Manager (\d\d)\b");
Application.version = (edition.Success ? edition.Groups[1].Value : "27") + ".2.1";

// Windows' own DLLs resolve to their stand-ins beside the start, whatever folder the plug-in was loaded from.
System.Runtime.Loader.AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
    System.Runtime.InteropServices.NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, $"lib{name}.so"), out var handle) ? handle : IntPtr.Zero;

string graphics = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
    "Sports Interactive", "Football Manager 27", "graphics");
Game.Start(world, graphics);
Console.WriteLine($"game root {root}, graphics {graphics}");

// The chainloader's part: every [BepInPlugin] class in the plugins folder, Log and Config first, then Load.
var loaded = new List<BasePlugin>();
foreach (var dll in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories))
    foreach (var type in Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BasePlugin)) && !t.IsAbstract))
    {
        var metadata = MetadataHelper.GetMetadata(type);
        if (metadata == null) continue;
        Console.WriteLine($"[Message:   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
        var plugin = (BasePlugin)Activator.CreateInstance(type);
        plugin.Load();
        loaded.Add(plugin);
    }

// Commands come in on their own thread and run on the main thread, between frames.
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

float busyUntil = 0;
while (true)
{
    Engine.Frame();
    if (Time.unscaledTime >= busyUntil && commands.TryTake(out var command))
    {
        var words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? words[1] : "";
        try
        {
            switch (words.FirstOrDefault())
            {
                case "club" or "team" or "league":
                    var target = rest.Split(' ');
                    Console.WriteLine(Game.GoTo(words[0], uint.Parse(target[0]), target.Contains("nospot")));
                    break;
                case "other":
                    Console.WriteLine(Game.GoTo("other", 0));
                    break;
                case "click":
                    Console.WriteLine(Click(rest));
                    break;
                case "match":
                    var teams = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Game.Match(teams[0], teams[1]).ForEach(Console.WriteLine);
                    break;
                case "dressingroom":
                    Console.WriteLine(Game.DressingRoom(uint.Parse(rest)));
                    break;
                case "wait":
                    busyUntil = Time.unscaledTime + float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "quit":
                    loaded.ForEach(p => p.Unload());
                    Console.WriteLine("bye");
                    Console.Out.Flush();
                    Environment.Exit(0);
                    break;
                case null:
                    break;
                default:
                    Console.WriteLine($"unknown command {command}; commands: club ID [nospot], team ID, league ID, other, click LABEL, match HOME[:KIT[:GKKIT]] AWAY[:KIT[:GKKIT]], dressingroom ID, wait SECONDS, quit");
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"{command}: {e.Message}");
        }
    }
    Thread.Sleep(15);
}

// The user's click: the pointer over the button, then the click.
static string Click(string label)
{
    foreach (var document in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        foreach (var button in Buttons(document.rootVisualElement))
        {
            if (button.panel == null || !Labels(button).Contains(label)) continue;
            button.pseudoStates |= PseudoStates.Hover;
            button.Click();
            button.pseudoStates &= ~PseudoStates.Hover;
            return "clicked " + label;
        }
    return "no button " + label;
}

static IEnumerable<Button> Buttons(VisualElement element)
{
    if (element == null) yield break;
    if (element is Button button) yield return button;
    for (int i = 0; i < element.hierarchy.childCount; i++)
        foreach (var inner in Buttons(element.hierarchy[i])) yield return inner;
}

static IEnumerable<string> Labels(VisualElement element)
{
    if (element is TextElement text && text.text != null) yield return text.text;
    for (int i = 0; i < element.hierarchy.childCount; i++)
        foreach (var inner in Labels(element.hierarchy[i])) yield return inner;
}
