// Stand-in for BepInEx's ConfigFile: reads and writes the plug-in's .cfg ([Section], Key = value, descriptions as comments).
using System.ComponentModel;
using System.Globalization;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string _path;
    private readonly Dictionary<(string, string), string> _read = new();
    private readonly List<(string Section, string Key, string Description, Func<string> Value)> _entries = new();

    public ConfigFile(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        string section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var eq)
                _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    /// <summary>
    /// A repeated section and key gets a second entry here, while BepInEx returns the entry already
    /// bound.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T> { Value = defaultValue };
        if (_read.TryGetValue((section, key), out var text))
        {
            try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
            catch (Exception) { }
        }
        _entries.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
        Save();
        return entry;
    }

    private void Save()
    {
        var lines = new List<string>();
        foreach (var section in _entries.Select(e => e.Section).Distinct())
        {
            lines.Add($"[{section}]");
            foreach (var e in _entries.Where(e => e.Section == section))
                lines.AddRange(new[] { "", "## " + e.Description, $"{e.Key} = {e.Value()}" });
            lines.Add("");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, lines);
    }
}

/// <summary>
/// Setting Value here writes nothing, while BepInEx by default saves the file on each set.
/// </summary>
public class ConfigEntry<T>
{
    public T Value { get; set; }
}
