// Stand-in for the game's resource system, SI.Core.ResourcesSubsystem (the real game isn't on these machines).
using System.Text.RegularExpressions;
using UnityEngine;

namespace SI.Core;

/// <summary>The game's resource map: resource id ("graphics/...") → the picture file a config.xml record names.</summary>
public class ResourcesSubsystem : MonoBehaviour
{
    private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg" };
    private static readonly Regex Comment = new(@"<!--.*?-->", RegexOptions.Singleline);
    private static readonly Regex Record = new(@"<record\b[^<>]*?/>", RegexOptions.IgnoreCase);
    private static readonly Regex From = new(@"\bfrom\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase);
    private static readonly Regex To = new(@"\bto\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase);

    public Il2CppSystem.Collections.Generic.Dictionary<string, string> m_resourceMap = new();
    // Configs waiting to be read, one a frame; a folder's callback rides on its last entry.
    private readonly Queue<(string Config, Il2CppSystem.Action<bool> Done)> _pending = new();
    private string _backup;

    public ResourcesSubsystem(IntPtr pointer) : base(pointer) { }

    /// <summary>Host: the live subsystem, its map filled from every config under the graphics folder (graphics/backup left out).</summary>
    internal static ResourcesSubsystem Create(string graphicsFolder)
    {
        var resources = new ResourcesSubsystem(IntPtr.Zero) { _backup = Path.Combine(Path.GetFullPath(graphicsFolder), "backup") };
        foreach (var config in resources.Configs(graphicsFolder))
            resources.Read(config);
        UnityEngine.Object.Register(resources);
        return resources;
    }

    /// <summary>Reads the folder's configs into the map over the next frames, then calls done(true).</summary>
    public void RegisterLocalPath(string folder, Il2CppSystem.Action<bool> done)
    {
        foreach (var config in Configs(folder))
            _pending.Enqueue((config, null));
        _pending.Enqueue((null, done));
    }

    private void Update()
    {
        if (!_pending.TryDequeue(out var next))
            return;
        if (next.Config != null)
            Read(next.Config);
        next.Done?.Invoke(true);
    }

    private IEnumerable<string> Configs(string folder) => !Directory.Exists(folder) ? Enumerable.Empty<string>() :
        Directory.EnumerateFiles(folder, "config.xml", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })
            .Select(Path.GetFullPath)
            .Where(c => _backup == null || !c.StartsWith(_backup + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c, StringComparer.Ordinal);

    // One config's self-closing records: key = the normalised, lower-cased `to`; value = the picture `from` names beside the config.
    private void Read(string config)
    {
        string text;
        try { text = File.ReadAllText(config); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        var folder = Path.GetDirectoryName(config);
        foreach (var record in Record.Matches(Comment.Replace(text, "")).Cast<System.Text.RegularExpressions.Match>())
        {
            var from = From.Match(record.Value);
            var to = To.Match(record.Value);
            if (!from.Success || !to.Success)
                continue;
            var picture = Picture(Path.Combine(folder, from.Groups[2].Value.Trim().Replace('/', Path.DirectorySeparatorChar)));
            if (picture != null)
                m_resourceMap[Key(to.Groups[2].Value)] = picture;
        }
    }

    internal static string Key(string to)
    {
        var slot = to.Trim().Replace('\\', '/').Trim('/').ToLowerInvariant();
        return slot.StartsWith("graphics/") ? slot : "graphics/" + slot;
    }

    private static string Picture(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path) ? path : Extensions.Select(e => path + e).FirstOrDefault(File.Exists);

    /// <summary>A picture file as the game loads it into a texture; null when it can't be read.</summary>
    internal static Texture2D LoadPicture(string file)
    {
        try
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(file) };
            return ImageConversion.LoadImage(texture, File.ReadAllBytes(file), false) ? texture : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
