/*
 * Locates every config.xml below a graphics folder, leaving out its backup subfolder, and pulls
 * the from and to attributes out of self-closing record elements matched by Record. Slot paths
 * come back rooted at graphics/, so different spellings of one slot compare alike.
 */
using System.Text.RegularExpressions;

namespace FM27Plugins;

/// <summary>
/// Finds the graphics config files and reads their records.
/// </summary>
internal static class GraphicsConfig
{
	public static string BackupFolder(string graphicsFolder) => Path.Combine(graphicsFolder, "backup");

	/// <summary>Every config.xml under the graphics folder, except those in the backup.</summary>
	public static IEnumerable<string> Configs(string graphicsFolder)
	{
		// A missing folder yields an empty sequence instead of letting the enumeration throw.
		if (!Directory.Exists(graphicsFolder)) yield break;
		string backup = BackupFolder(graphicsFolder);
		var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
		foreach (string config in Directory.EnumerateFiles(graphicsFolder, "config.xml", options))
			if (!IsInside(config, backup))
				yield return config;
	}

	public static string? SourceOf(Match @record)
	{
		Match from = From.Match(@record.Value);
		return from.Success ? from.Groups[2].Value.Trim() : null;
	}

	public static string? SlotOf(Match @record)
	{
		Match to = To.Match(@record.Value);
		return to.Success ? Normalize(to.Groups[2].Value) : null;
	}

	public static string Normalize(string to)
	{
		// Example: "\kits\123\" becomes "kits/123" and then "graphics/kits/123", while
		// "Graphics/kits/123" is kept with its own casing.
		string slot = to.Trim().Replace('\\', '/').Trim('/');
		return slot.StartsWith("graphics/", StringComparison.OrdinalIgnoreCase) ? slot : "graphics/" + slot;
	}

	public static bool IsInside(string path, string folder)
	{
		string full = Path.GetFullPath(path);
		// The trailing separator stops a sibling such as backup2 from counting as inside backup;
		// the second test accepts the folder path itself.
		string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
		return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(Path.TrimEndingDirectorySeparator(full), prefix.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
	}

	internal static readonly Regex Record = new(@"<record\b[^<>]*?/>", RegexOptions.IgnoreCase);
	private static readonly Regex From = new(@"\bfrom\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase);
	private static readonly Regex To = new(@"\bto\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase);
}
