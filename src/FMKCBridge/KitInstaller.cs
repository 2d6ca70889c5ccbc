/*
 * Takes a zipped kit package, sorts its entries into pictures, one config.xml and one colours
 * JSON, and rewrites the config's records so the package's kits point at the chosen team and kit
 * type. Disk is touched only after all of that succeeds: files already in the target folder are
 * moved to a fresh backup folder, the new files are written, and records for the same slots are
 * cut from the other graphics configs, each edited config first copied to that backup. ConfigFiles
 * caches the config list between installs, and InstallResult gathers every path, move, removal and
 * warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FM27Plugins;

namespace FMKCBridge;

/// <summary>
/// Installs a kit package from the creator into its own folder under the kits folder, and takes
/// its slots out of the other configs in the graphics folder.
/// </summary>
public sealed class KitInstaller
{
    /// <summary>The kit types, in the game's order (the keys of GameKits.Families).</summary>
    public static readonly string[] KitTypes = ["home", "away", "third", "gk_home", "gk_away", "gk_third"];

    private static readonly string[] PictureTypes = [".png", ".jpg", ".jpeg"];
    /// <summary>
    /// Matches a whole slot path in any case, capturing the team digits and the kit type;
    /// "graphics/pictures/team/77/kit_textures/home" gives 77 and home.
    /// </summary>
    private static readonly Regex KitSlot = new(@"^graphics/pictures/team/(\d+)/kit_textures/(home|away|third|gk_home|gk_away|gk_third)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures the opening quote so the lazy value stops at the same kind of quote, letting either
    /// quote style appear inside the other.
    /// </summary>
    private static readonly Regex To = new(@"\bto\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase);

    public KitInstaller(string kitsFolder)
    {
        // The trailing separator is trimmed so GetDirectoryName returns the parent; with "…\kits\"
        // it would return the kits folder itself.
        KitsFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(kitsFolder));
        GraphicsFolder = Path.GetDirectoryName(KitsFolder) ?? KitsFolder;
        BackupFolder = GraphicsConfig.BackupFolder(GraphicsFolder);
        Configs = new ConfigFiles(GraphicsFolder);
    }

    public string KitsFolder { get; }
    /// <summary>The folder above the kits folder.</summary>
    public string GraphicsFolder { get; }
    public string BackupFolder { get; }
    /// <summary>The graphics folder's configs, listed once until forgotten.</summary>
    public ConfigFiles Configs { get; }

    /// <summary>
    /// Installs the package as the team's kit of the given type; throws KitInstallException when it
    /// can't.
    /// </summary>
    public InstallResult Install(Stream zip, string? teamId, string? teamName, string kitType)
    {
        teamId = teamId?.Trim();
        if (string.IsNullOrEmpty(teamId)) throw new KitInstallException("no team given");
        // Only ASCII digits pass, so the id is a single plain path segment both in the folder and
        // in the slot path.
        if (!teamId.All(c => c is >= '0' and <= '9')) throw new KitInstallException($"team \"{teamId}\" isn't a number");
        // The comparison ignores case but the name taken is the lower-case one from KitTypes; a
        // null or blank kit type matches nothing and throws.
        string type = KitTypes.FirstOrDefault(t => t.Equals(kitType?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new KitInstallException($"kit type \"{kitType}\" isn't one of {string.Join(", ", KitTypes)}");
        var result = new InstallResult { TeamId = teamId, TeamName = teamName, KitType = type, Folder = Path.Combine(KitsFolder, teamId, type) };

        // Everything is read before anything is touched, so a broken zip changes nothing.
        var pictures = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        byte[]? config = null, colours = null;
        try
        {
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = entry.FullName.Replace('\\', '/');
                // Directory entries end in '/', so their name comes out empty and is skipped
                // below.
                string name = path[(path.LastIndexOf('/') + 1)..];
                string extension = Path.GetExtension(name).ToLowerInvariant();
                if (name.Length == 0) continue;
                if (PictureTypes.Contains(extension))
                {
                    // Pictures are keyed by file name alone, ignoring case, so the same name in
                    // two zip folders collides and the first one wins.
                    if (!pictures.TryAdd(name, Read(entry))) result.Warnings.Add($"passed over {path}: a second picture named {name}");
                }
                else if (name.Equals("config.xml", StringComparison.OrdinalIgnoreCase))
                {
                    if (config == null) config = Read(entry);
                    else result.Warnings.Add($"passed over {path}: a second config.xml");
                }
                else if (extension == ".json")
                {
                    // Any .json entry counts as the colours file; only the first is kept.
                    if (colours == null) colours = Read(entry);
                    else result.Warnings.Add($"passed over {path}: a second colours JSON");
                }
                else result.Warnings.Add($"passed over {path}: not a picture, config.xml or colours JSON");
            }
        }
        catch (InvalidDataException ex)
        {
            // ZipArchive throws InvalidDataException for a body that isn't a zip; other exceptions
            // pass through unchanged.
            throw new KitInstallException("the body isn't a zip: " + ex.Message);
        }
        if (pictures.Count == 0) throw new KitInstallException("the package has no picture (.png, .jpg or .jpeg)");

        // Latin-1 maps every byte to one char, so text outside the records is written back
        // byte for byte whatever the file's encoding.
        string? text = config == null ? null : Encoding.Latin1.GetString(config);
        var filled = new HashSet<string>();
        if (text == null) result.Warnings.Add("the package has no config.xml: only its files are installed");
        else text = GraphicsConfig.Record.Replace(text, record =>
        {
            string? from = GraphicsConfig.SourceOf(record), to = GraphicsConfig.SlotOf(record);
            // A record lacking either its source or its slot is matched against "" and so fails.
            Match slot = KitSlot.Match(from == null ? "" : to ?? "");
            // The first matching record fixes the package's source team and kit type; later
            // records must name the same team to be kept.
            if (slot.Success && result.SourceTeamId == null)
            {
                result.SourceTeamId = slot.Groups[1].Value;
                result.SourceKitType = slot.Groups[2].Value.ToLowerInvariant();
            }
            if (!slot.Success || slot.Groups[1].Value != result.SourceTeamId)
            {
                result.Warnings.Add(from == null || to == null ? $"left out {record.Value}: it maps nothing" : $"left out {record.Value}: {to} isn't one of the package's kits");
                return "";
            }
            string source = slot.Groups[2].Value.ToLowerInvariant();
            // Only the source kit type is renamed: a package mapping team 77's home and gk_home,
            // installed as away, fills away and gk_home.
            string target = source == result.SourceKitType ? type : source;
            filled.Add(target);
            // Only the first to= attribute is replaced; returning "" above drops the whole record
            // from the text.
            return To.Replace(record.Value, $"to=\"graphics/pictures/team/{teamId}/kit_textures/{target}\"", 1);
        });
        // Slots come out deduplicated and in KitTypes order.
        result.Slots = KitTypes.Where(filled.Contains).ToList();
        if (text != null && result.Slots.Count == 0) result.Warnings.Add("config.xml maps no kit_textures slot: only the files are installed");

        if (colours != null)
        {
            JsonNode? root = null;
            try { root = JsonNode.Parse(new MemoryStream(colours)); }
            catch (JsonException ex) { result.Warnings.Add("passed over the colours JSON: " + ex.Message); }
            // A parse failure or a root that isn't an object leaves nothing to loop over.
            foreach (var (key, value) in root as JsonObject ?? new JsonObject())
            {
                string source = key.ToLowerInvariant();
                // With source home installed as away, "home" colours go to away while an "away"
                // key is dropped, since that slot now holds the package's home kit.
                string? target = source == result.SourceKitType ? type : source != type && result.Slots.Contains(source) ? source : null;
                if (target != null && value is JsonObject parts) result.Colors[target] = parts;
                else result.Warnings.Add($"passed over the colours for \"{key}\": no kit of the package takes them");
            }
        }

        // One fresh backup folder per install; files keep their path below the graphics folder.
        string? backup = null;
        // The backup folder name is chosen on first use only, so an install that moves and edits
        // nothing creates no folder; a taken name gets " (2)", " (3)" and so on.
        string BackupPath(string file)
        {
            if (backup == null)
            {
                string stamp = $"{DateTime.Now:yyyyMMdd-HHmmss} {teamId} {type}";
                backup = Path.Combine(BackupFolder, stamp);
                for (int n = 2; Directory.Exists(backup); n++) backup = Path.Combine(BackupFolder, $"{stamp} ({n})");
            }
            // The kits folder sits below the graphics folder, so kit files and configs alike keep
            // their relative path inside the backup.
            string to = Path.Combine(backup, Path.GetRelativePath(GraphicsFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            return to;
        }

        // The old kit's files are moved, not deleted, so none linger beside the new ones and
        // MovedFiles shows where each went.
        if (Directory.Exists(result.Folder))
            foreach (string file in Directory.GetFiles(result.Folder, "*", SearchOption.AllDirectories))
            {
                string to = BackupPath(file);
                File.Move(file, to);
                result.MovedFiles.Add(new MovedFile { From = file, To = to });
            }
        Directory.CreateDirectory(result.Folder);
        // Pictures are written flat into the kit folder; their zip folders are not kept.
        foreach (var (name, bytes) in pictures) Write(Path.Combine(result.Folder, name), bytes);
        string own = Path.Combine(result.Folder, "config.xml");
        // Encoding back as Latin-1 restores every byte outside the rewritten records.
        if (text != null) Write(own, Encoding.Latin1.GetBytes(text));
        void Write(string file, byte[] bytes)
        {
            File.WriteAllBytes(file, bytes);
            result.Files.Add(file);
        }

        // Slot paths go through GraphicsConfig.Normalize to compare in the same form SlotOf gives,
        // ignoring case; with no config or no slots the set is empty and no other config is
        // touched.
        var mapped = result.Slots.Select(slot => GraphicsConfig.Normalize($"graphics/pictures/team/{teamId}/kit_textures/{slot}")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (mapped.Count > 0)
            foreach (string other in Configs.Files)
            {
                // The install's own config is skipped, and so is a listed config that has since
                // gone.
                if (string.Equals(other, own, StringComparison.OrdinalIgnoreCase) || !File.Exists(other)) continue;
                try
                {
                    string old = Encoding.Latin1.GetString(File.ReadAllBytes(other));
                    List<Match> removed = GraphicsConfig.Record.Matches(old).Where(r => GraphicsConfig.SlotOf(r) is { } slot && mapped.Contains(slot)).ToList();
                    if (removed.Count == 0) continue;
                    // The untouched config is copied into the backup before it is rewritten.
                    string copy = BackupPath(other);
                    File.Copy(other, copy);
                    string kept = old;
                    // From the end, so the earlier indexes still hold.
                    for (int i = removed.Count - 1; i >= 0; i--) kept = kept.Remove(removed[i].Index, removed[i].Length);
                    File.WriteAllBytes(other, Encoding.Latin1.GetBytes(kept));
                    result.ConfigChanges.Add(new ConfigChange { Config = other, Backup = copy, Removed = removed.Select(r => r.Value).ToList() });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result.Warnings.Add($"couldn't take the kit's slots out of {other}: {ex.Message}");
                }
            }
        // The new config is added to the cached list only if one exists; an uncached list finds it
        // on its next listing.
        if (text != null) Configs.Add(own);
        return result;
    }

    /// <summary>
    /// Reads the entry's whole content into memory, so nothing depends on the archive once it is
    /// disposed.
    /// </summary>
    private static byte[] Read(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// The config files of the graphics folder, found once and kept until Forget.
    /// </summary>
    public sealed class ConfigFiles
    {
        private readonly string _graphicsFolder;
        /// <summary>
        /// Null until first asked for, and again after Forget.
        /// </summary>
        private List<string>? _files;

        internal ConfigFiles(string graphicsFolder) => _graphicsFolder = graphicsFolder;

        /// <summary>
        /// Lists the graphics folder's configs on first access only.
        /// </summary>
        internal List<string> Files => _files ??= GraphicsConfig.Configs(_graphicsFolder).ToList();

        /// <summary>Counts a config just written, if the list is already cached.</summary>
        internal void Add(string config)
        {
            // The case-insensitive check keeps a config listed under a different case from being
            // counted twice.
            if (_files != null && !_files.Contains(config, StringComparer.OrdinalIgnoreCase)) _files.Add(config);
        }

        /// <summary>Drops the list, so the next install looks again.</summary>
        public void Forget() => _files = null;
    }
}

/// <summary>
/// Every throw in Install comes before line-level disk changes begin, so this exception means
/// nothing was moved or written.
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
    /// Colours are left out of the serialized result.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Dictionary<string, JsonObject> Colors { get; set; } = new();
    public List<string> Slots { get; set; } = new();
    public List<string> Files { get; set; } = new();
    public List<ConfigChange> ConfigChanges { get; set; } = new();
    public List<MovedFile> MovedFiles { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

public sealed class ConfigChange
{
    public string Config { get; set; }
    public string Backup { get; set; }
    /// <summary>
    /// The exact record text cut from the config, for putting it back.
    /// </summary>
    public List<string> Removed { get; set; } = new();
}

public sealed class MovedFile
{
    public string From { get; set; }
    public string To { get; set; }
}
