using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace FM27Plugins;

/// Base for plugins aimed at a single Football Manager runtime: handles loading the
/// Harmony patches defined in the plugin's assembly and resolving the runtime version from
/// the game folder's name, falling back on Application.version.
public abstract class FM27Plugin : BasePlugin
{
    public const string Game = "27";

    protected Harmony Harmony { get; private set; }

    public sealed override void Load()
    {
        // Routed first so PluginLog messages from Start and the hooks reach this plugin's log;
        // until then they are dropped.
        PluginLog.Use(Log);
        var module = MetadataHelper.GetMetadata(GetType());
        var version = GameVersion();
        // A null version never equals Game either, so an unknown edition also stops here with no
        // hooks applied.
        if (version != Game)
        {
            Log.LogError($"{module.Name} is for Football Manager {Game} only (running in {version ?? "an unknown version"}); not starting");
            return;
        }
        Harmony = new Harmony(module.GUID);
        Start();   // before PatchAll, so the plugin's setup is done before any hook runs
        Harmony.PatchAll(GetType().Assembly);   // just this plugin's patches, never everyone's
        Log.LogInfo($"{module.Name} loaded");
    }

    protected virtual void Start() { }

    private static string GameVersion()
    {
        // TrimEndingDirectorySeparator matters: with a trailing separator GetFileName returns an
        // empty string and the folder-name check never matches.
        var gameFolder = Path.GetFileName(Path.TrimEndingDirectorySeparator(Paths.GameRootPath));
        var major = System.Text.RegularExpressions.Regex.Match(gameFolder ?? "", @"Football Manager (\d\d)\b");
        if (major.Success) return major.Groups[1].Value;
        // Fallback reads the first two digits before a dot, so a version such as "27.1" gives "27"
        // and a single-digit major gives null.
        var version = System.Text.RegularExpressions.Regex.Match(UnityEngine.Application.version ?? "", @"^(\d\d)\.");
        return version.Success ? version.Groups[1].Value : null;
    }
}
