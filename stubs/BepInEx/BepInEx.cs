// Stand-in for BepInEx 6's plug-in surface (attribute, metadata, paths); the real loader isn't on these machines.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public static class MetadataHelper
{
    public static BepInPlugin GetMetadata(Type pluginType) =>
        (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
}

/// The game's folders; the host sets the root before it loads plug-ins.
public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    public static void SetGameRoot(string root) => GameRootPath = root;
}
