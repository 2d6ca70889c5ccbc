namespace FMKCBridge;

/// <summary>A team the game had open, when, and with which kit.</summary>
public sealed class OpenedTeam
{
	/// <summary>
	/// Time the team was opened, in units set by whoever fills it.
	/// </summary>
	public long At { get; init; }
	public TeamInfo? Team { get; init; }
	public string? Kit { get; init; }
}

/// <summary>A club as the game holds it; the kit fields are left out of the club list.</summary>
public sealed class ClubInfo
{
	public string Id { get; init; }
	public string Name { get; init; }
	public string FullName { get; init; }
	public bool Women { get; init; }
	public LeagueInfo? League { get; init; }
	public NationInfo? Nation { get; init; }
	public string[]? Kits { get; init; }
	public Dictionary<string, KitColours>? Colours { get; init; }
	public string? Logo { get; init; }
	/// <summary>The club whose kits this one wears, when it borrows them.</summary>
	public ClubRef? KitsFrom { get; init; }
	public bool? AllowLicensedKits { get; init; }
}

/// <summary>Another club, by id and name.</summary>
public sealed class ClubRef
{
	public string Id { get; init; }
	public string? Name { get; init; }
}

public sealed class LeagueInfo
{
	public string Id { get; init; }
	public string Name { get; init; }
}

public sealed class NationInfo
{
	public string Name { get; init; }
	/// <summary>The nation's 3-letter code, when the game has one.</summary>
	public string? Code { get; init; }
}

/// <summary>A league and its clubs, with their kits.</summary>
public sealed class LeagueData
{
	public string Id { get; init; }
	public string? Name { get; init; }
	public NationInfo? Nation { get; init; }
	public List<ClubInfo> Teams { get; init; }
}

/// <summary>A team as the bridge reports it, with its kits and their colours.</summary>
public sealed class TeamInfo
{
	public required string Id { get; init; }
	public required string Name { get; init; }
	/// <summary>The kit types this team has colours for.</summary>
	public string[] Kits { get; private set; } = [];
	/// <summary>The colours of each of those kits, by kit type.</summary>
	public Dictionary<string, KitColours> Colours { get; private set; } = [];

	public TeamInfo(string[] kits, Dictionary<string, KitColours> colours) { Kits = kits; Colours = colours; }

	/// <summary>
	/// Puts read colours in, with the kit types that have them; an empty read changes nothing.
	/// </summary>
	public void UseKits(Dictionary<string, KitColours> colours)
	{
		// An empty read keeps the old colours, so a failed read can't blank the status.
		if (colours == null || colours.Count <= 0) return;
		Colours = colours;
		// Kit types follow KitInstaller.KitTypes order, not the order of the read.
		Kits = KitInstaller.KitTypes.Where(colours.ContainsKey).ToArray();
	}
}

/// <summary>
/// The colours of a kit: background, foreground and outline, with its styles, and those of its
/// shorts and socks.
/// </summary>
public sealed class KitColours
{
	public string? Background { get; set; }
	public string? Foreground { get; set; }
	public string? Outline { get; set; }
	public int? Style { get; set; }
	public int? BackStyle { get; set; }
	public PartColours? Shorts { get; set; }
	public PartColours? Socks { get; set; }
}

/// <summary>
/// Colours of a part of the kit: shorts or socks.
/// </summary>
public sealed class PartColours
{
	public string? Background { get; set; }
	public string? Foreground { get; set; }
	public string? Outline { get; set; }
}
