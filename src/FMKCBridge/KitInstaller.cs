using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace FMKCBridge;

/// <summary>
/// Thrown for an install that can't proceed; the message carries the reason.
/// </summary>
public sealed class KitInstallException : Exception
{
    public KitInstallException(string message) : base(message)
    {
    }
}

/// <summary>What one kit install changed, for a failure report.</summary>
public sealed class InstallResult
{
    public string TeamId { get; set; }
    /// <summary>The club's name.</summary>
    public string TeamName { get; set; }
    public string KitType { get; set; }
    public string Folder { get; set; }
    public string SourceTeamId { get; set; }
    public string SourceKitType { get; set; }
    /// <summary>
    /// Colors is kept for use in code but left out of the JSON report.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Dictionary<string, JsonObject> Colors { get; set; } = new();
    public List<string> Slots { get; set; } = new();
    public List<string> Files { get; set; } = new();
    /// <summary>
    /// Each change names the config it edited, where its backup went and the entries removed, so a
    /// failed install can be traced.
    /// </summary>
    public List<ConfigChange> ConfigChanges { get; set; } = new();
    /// <summary>
    /// Each move keeps both paths, so a report shows where every moved file went.
    /// </summary>
    public List<MovedFile> MovedFiles { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

public sealed class ConfigChange
{
    public string Config { get; set; }
    public string Backup { get; set; }
    public List<string> Removed { get; set; } = new();
}

public sealed class MovedFile
{
    public string From { get; set; }
    public string To { get; set; }
}
