/*
 * Routes bridge requests by method and path to club, league and logo lookups, a status report, kit
 * uploads and reloads, turning failures into BridgeException statuses. An upload runs the
 * installer, then writes kit presence, colours and the licensed-kit flag into the game, and each
 * of these reports its own status instead of failing the upload. Installed folders wait in a
 * pending set until a reload, now or on request, passes them to the reload delegate. A one-slot
 * semaphore lets only one install or reload run at a time.
 */
using System.Text.RegularExpressions;
using FM27Plugins;

namespace FMKCBridge;

/// <summary>
/// The bridge endpoints, without the web server.
/// </summary>
public sealed class BridgeApi
{
	private const string LogoHeader = "X-FMKC-Logo";

	/// <summary>
	/// Shared by every instance; the status reply reports it, and UpdateSnapshots refreshes its
	/// team along with the other snapshots.
	/// </summary>
	public static volatile OpenedTeam? Opened;

	private readonly KitInstaller _installer;
	private readonly Func<IReadOnlyCollection<string>, Task<ReloadResult>> _reload;
	private readonly Func<TeamInfo?> _team;
	private readonly Func<TeamInfo?> _lastTeam;
	/// <summary>
	/// Held across all of Install and ReloadDeferred, so no two requests touch the HashSet below or
	/// the reload it feeds at the same time.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Kit folders installed but not yet reloaded; the case-insensitive set keeps a folder uploaded
	/// twice from being reloaded twice.
	/// </summary>
	private readonly HashSet<string> _deferred = new(StringComparer.OrdinalIgnoreCase);

	public BridgeApi(KitInstaller installer, Func<IReadOnlyCollection<string>, Task<ReloadResult>> reload, Func<TeamInfo?> team, Func<TeamInfo?> lastTeam)
	{
		_installer = installer;
		_reload = reload;
		_team = team;
		_lastTeam = lastTeam;
	}

	public async Task<BridgeResponse> Handle(BridgeRequest request)
	{
		// Group 1 is the numeric id, and group 2, when present, asks for the logo instead of the
		// club; longer ids fall through to the final 404.
		Match logo = Regex.Match(request.Path, @"^/v1/teams/(\d{1,12})(/logo\.png)?$");
		Match league = Regex.Match(request.Path, @"^/v1/leagues/(\d{1,12})$");
		if (logo.Success || league.Success)
		{
			if (request.Method != "GET")
				throw new BridgeException(status: 405, request.Method + " isn't allowed here");
			try
			{
				if (league.Success)
					return BridgeResponse.Ok(new { ok = true, league = await GameKits.League(league.Groups[1].Value) });
				if (logo.Groups[2].Success)
				{
					// The logo id is parsed as long, which holds every twelve-digit id, so no
					// overflow comes from this branch.
					ClubLogos.ClubLogo found = await ClubLogos.Png(long.Parse(logo.Groups[1].Value));
					return new BridgeResponse
					{
						Bytes = found.Png,
						ContentType = "image/png",
						Headers = new Dictionary<string, string> { [LogoHeader] = found.Generic ? "generic" : "club" },
					};
				}
				// A 12-digit id can exceed uint's range; the parse's OverflowException is a 404 too.
				return BridgeResponse.Ok(new { ok = true, club = await GameKits.Club(uint.Parse(logo.Groups[1].Value)) });
			}
			catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or OverflowException)
			{
				throw new BridgeException(status: 404, ex is OverflowException ? $"club {logo.Groups[1].Value} isn't in the game's data" : ex.Message);
			}
		}

		switch (request.Method, request.Path)
		{
			case ("GET", "/v1/teams"):
				try
				{
					return BridgeResponse.Ok(new { ok = true, clubs = await GameKits.Clubs() });
				}
				catch (InvalidOperationException ex)
				{
					// An InvalidOperationException from the club list becomes 409, unlike the 404
					// the id routes give.
					throw new BridgeException(status: 409, ex.Message);
				}

			case ("GET", "/v1/status"):
				return BridgeResponse.Ok(new
				{
					ok = true,
					plugin = Plugin.Name,
					version = Plugin.Version,
					bundled = Updater.Installed,
					game = "FM27",
					team = _team(),
					lastTeam = _lastTeam(),
					opened = Opened,
					kitsFolder = _installer.KitsFolder,
					backupFolder = _installer.BackupFolder,
				});

			case ("POST", "/v1/kits"):
				PluginLog.Info($"kit upload ({request.Body.Length / 1024} KB) for {request.Param("team")} {request.Param("name")}");
				// Any reload value other than the literal 0, including no value at all, reloads
				// right away.
				return BridgeResponse.Ok(await Install(request.Body, request.Param("team"), request.Param("name"), request.Param("type"), request.Param("reload") != "0"));

			case ("POST", "/v1/reload"):
				return BridgeResponse.Ok(await ReloadDeferred());
		}
		// A known path reached with another method is a 405; only unknown paths are a 404.
		if (request.Path is "/v1/teams" or "/v1/status" or "/v1/kits" or "/v1/reload") throw new BridgeException(status: 405, request.Method + " isn't allowed here");
		throw new BridgeException(404, "nothing at " + request.Path);
	}

	/// <summary>
	/// Installs a kit, writes its data into the game and reloads now or later.
	/// </summary>
	private async Task<object> Install(byte[] zip, string? teamId, string? teamName, string? kitType, bool reloadNow)
	{
		await _gate.WaitAsync();
		try
		{
			InstallResult kit;
			try
			{
				// The installer runs on the thread pool while the gate is held; a missing kit type
				// defaults to home.
				kit = await Task.Run(() => _installer.Install(new MemoryStream(zip), teamId, teamName, kitType ?? "home"));
			}
			catch (KitInstallException ex)
			{
				throw new BridgeException(status: 400, ex.Message);
			}
			PluginLog.Info($"installed {kit.TeamId} {kit.KitType} in {kit.Folder} ({kit.ConfigChanges.Count} config(s) changed, {kit.MovedFiles.Count} file(s) to backup)");

			// A kit with no slots skips all game writes and the snapshot refresh, yet its folder
			// still waits for the reload.
			bool kitData = kit.Slots.Count > 0;
			object? added = null, colours = null, licensed = null;
			if (kitData)
			{
				added = await EnsureKit(kit);
				colours = await WriteColours(kit);
				licensed = await AllowLicensedKits(kit);
			}

			_deferred.Add(kit.Folder);
			ReloadResult reload = reloadNow ? await ReloadPending() : new ReloadResult { Status = "deferred" };
			if (kitData)
				await UpdateSnapshots(kit.TeamId);
			return new { ok = true, kit, reload, colours, added, licensed };
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Writes the kit's colours into the game, slot by slot. Must not fail the install.
	/// </summary>
	private static async Task<object> WriteColours(InstallResult kit)
	{
		if (kit.Colors.Count == 0) return new { status = "none" };
		try
		{
			var written = new List<string>();
			foreach (var (slot, logical) in kit.Colors)
			{
				var parts = new Dictionary<int, (uint[] Colours, int? Design, int? BackStyle)>();
				foreach (var (part, value) in logical)
				{
					// Unknown part names and colour arrays shorter than five are skipped; longer
					// arrays are cut to their first five.
					if (!ClubMemory.Parts.TryGetValue(part, out var index)) continue;
					if (value?["colors"] is not System.Text.Json.Nodes.JsonArray five || five.Count < 5) continue;
					// Design accepts any non-negative int, while backStyle is capped at
					// GameKits.MaxBackStyle; values out of range become null.
					parts[index] = (five.Take(5).Select(c => GameKits.Colour(c?.GetValue<string>())).ToArray(), Number(value["design"], int.MaxValue), Number(value["backStyle"], GameKits.MaxBackStyle));
				}
				var names = await GameKits.WriteColours(uint.Parse(kit.TeamId), GameKits.Families[slot], parts);
				PluginLog.Info($"colours: {kit.TeamId} {slot} {string.Join(", ", names)}");
				// Parts written for more than one slot are listed once in the reply.
				written.AddRange(names.Where(part => !written.Contains(part)));
			}
			return new { status = written.Count > 0 ? "written" : "none", parts = written };
		}
		catch (Exception ex)
		{
			PluginLog.Warn($"colours for {kit.TeamId} {kit.KitType}: {ex.Message}");
			return new { status = "failed", detail = ex.Message };
		}
	}

	/// <summary>
	/// Yields the node's integer only when it lies between 0 and max inclusive: with max 5, a value
	/// of 3 gives 3, while -1 or 7 gives null.
	/// </summary>
	private static int? Number(System.Text.Json.Nodes.JsonNode? node, int max) =>
		node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out int number) && number >= 0 && number <= max ? number : null;

	/// <summary>
	/// Adds the kit to the team for each of its slots. Must not fail the install.
	/// </summary>
	private static async Task<object> EnsureKit(InstallResult kit)
	{
		try
		{
			bool added = false;
			// The |= operator does not short-circuit, so every slot is ensured even after one
			// reports an addition; the status is added if any slot was.
			foreach (string slot in kit.Slots) added |= await GameKits.EnsureKit(uint.Parse(kit.TeamId), GameKits.Families[slot]);
			return new { status = added ? "added" : "present" };
		}
		catch (Exception ex)
		{
			PluginLog.Warn($"adding the {kit.KitType} kit to {kit.TeamId}: {ex.Message}");
			return new { status = "failed", detail = ex.Message };
		}
	}

	/// <summary>
	/// Lets the team use licensed kits. Must not fail the install.
	/// </summary>
	private static async Task<object> AllowLicensedKits(InstallResult kit)
	{
		try
		{
			bool enabled = await GameKits.AllowLicensedKits(uint.Parse(kit.TeamId));
			return new { status = enabled ? "enabled" : "allowed" };
		}
		catch (Exception ex)
		{
			PluginLog.Warn("allowing licensed kits for " + kit.TeamId + ": " + ex.Message);
			return new { status = "failed", detail = ex.Message };
		}
	}

	/// <summary>
	/// Reads the kits of the team again into every status copy of it.
	/// </summary>
	private async Task UpdateSnapshots(string teamId)
	{
		// Distinct drops the same TeamInfo object reached through more than one source, so each
		// snapshot is updated once.
		TeamInfo?[] teams = new[] { _team(), _lastTeam(), Opened?.Team }.Where(team => team != null && team.Id == teamId).Distinct().ToArray();
		// Nothing happens when no snapshot holds this team or the id isn't a uint.
		if (teams.Length == 0 || !uint.TryParse(teamId, out uint id)) return;
		try
		{
			Dictionary<string, KitColours> kits = await GameKits.ReadKits(id);
			// An empty read leaves each snapshot's colours as they were, because UseKits ignores
			// it.
			foreach (TeamInfo? team in teams) team!.UseKits(kits);
			PluginLog.Info("status kits of " + teamId + " read again");
		}
		catch (Exception ex)
		{
			PluginLog.Warn("status kits of " + teamId + ": " + ex.Message);
		}
	}

	/// <summary>Reloads the data for the kits waiting; a no-op when nothing is waiting.</summary>
	private async Task<object> ReloadDeferred()
	{
		await _gate.WaitAsync();
		try
		{
			// Counted before ReloadPending clears the set, so the reply tells how many folders the
			// reload covered.
			int kits = _deferred.Count;
			return new { ok = true, reload = await ReloadPending(), kits };
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Reloads the data for every kit folder waiting, then forgets them. The wait stops after
	/// twenty seconds and says so, and the reload finishes on its own.
	/// </summary>
	private async Task<ReloadResult> ReloadPending()
	{
		if (_deferred.Count == 0)
			return new ReloadResult { Status = "skipped", Message = "no kits waiting for a reload" };
		// Copying and clearing first means folders added after this point wait for the next
		// reload, even while a timed-out reload is still running.
		string[] folders = [.. _deferred];
		_deferred.Clear();
		_installer.Configs.Forget();
		var reloading = _reload(folders);
		// WhenAny returns whichever task finishes first; if the 20-second delay wins, the reply is
		// a timeout with zero seconds and the reload task keeps running unawaited.
		var result = await Task.WhenAny(reloading, Task.Delay(ReloadTimeout)) == reloading
			? await reloading : new ReloadResult { Status = "timeout", Message = "the game didn't finish reloading in time" };
		PluginLog.Info($"reload ({folders.Length} folder(s)): {result.Status} {result.Message} ({result.Seconds}s)");
		return result;
	}

	private static readonly TimeSpan ReloadTimeout = TimeSpan.FromSeconds(20);
}

public sealed class BridgeException(int status, string message) : Exception(message)
{
	public int Status { get; } = status;
}

public sealed class BridgeRequest
{
	public required string Method { get; init; }
	public required string Path { get; init; }
	public Dictionary<string, string> Query { get; init; }
	public string? Param(string name) => Query.TryGetValue(name, out var value) ? value : null;
	public byte[] Body { get; set; } = [];
}

public sealed class BridgeResponse
{
	public object? Json { get; init; }
	public byte[]? Bytes { get; init; }
	public string? ContentType { get; init; }
	public int Status { get; init; } = 200;
	public Dictionary<string, string> Headers { get; init; } = [];
	public static BridgeResponse Ok(object json) => new() { Json = json };
}

/// <summary>
/// How a reload ended, and how long the game took.
/// </summary>
public sealed class ReloadResult
{
	public string? Status { get; set; }
	public string? Message { get; set; }
	public float Seconds { get; set; }
}
