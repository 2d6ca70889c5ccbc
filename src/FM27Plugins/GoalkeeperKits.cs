using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FM.Match;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Match;
using UnityEngine;

namespace FM27Plugins;

/// <summary>
/// Goalkeepers get their own kit picture in a match. The graphics folder's configs map
/// `graphics/pictures/team/<team id>/kit_textures/gk_<home|away|third>` to a picture file; when the match
/// prepares a keeper's kit, his licensed texture id is swapped for one of those slots, and the picture is
/// loaded when the game asks for that texture.
/// </summary>
public static partial class GoalkeeperKits
{
    private static readonly string[] Slots = ["home", "away", "third"];
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg"];

    private static string? _graphicsFolder;
    private static nint _factory;
    private static int _failures;
    private static PropertyInfo _state = null!;
    private static PropertyInfo _setup = null!;
    private static PropertyInfo _owner = null!;
    private static PropertyInfo _batchState = null!;
    private static PropertyInfo _batchCharacters = null!;
    private static PropertyInfo _batchOwner = null!;

    /// <summary>The kit pictures of each team, "team id/slot" → the file the picture is read from.</summary>
    private static volatile Dictionary<string, string> _kits = new();
    private static readonly Dictionary<string, ConfigKits> Configs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Duplicates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();

    // Index() never runs twice at once: a Changed() while it runs only asks for one more pass, which then
    // sees everything written so far.
    private static Task _indexing = Task.CompletedTask;
    private static bool _indexed;
    private static bool _running;
    private static bool _again;

    private static readonly Dictionary<int, string> Sides = new();

    /// <summary>The texture ids handed out for goalkeeper kits, and the picture file each one stands for.</summary>
    private static readonly Dictionary<string, string> Served = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, LoadedPicture> Textures = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Logged = [];
    private static readonly Regex GoalkeeperSlot = new Regex(
        @"^graphics/pictures/team/(\d{1,12})/kit_textures/gk_(home|away|third)$",
        RegexOptions.IgnoreCase);
    private static readonly Regex Comment = new(@"<!--.*?-->",
        RegexOptions.Singleline);

    private sealed record ConfigKits(DateTime Written, long Length, List<(string Key, string Path)> Kits);

    /// <summary>
    /// A loaded picture, kept while its file's size and write time stay the ones it was read with; it is held
    /// with `hideFlags = DontUnloadUnusedAsset` until then.
    /// </summary>
    private sealed record LoadedPicture(Texture2D Texture, DateTime Written, long Length);

    /// <summary>How long a kit pick waits for an index that's running.</summary>
    private static readonly TimeSpan IndexWait = TimeSpan.FromSeconds(15);

    /// <summary>How long a kit pick waits for the club's goalkeeper shirt colours before falling back to the worn slot.</summary>
    private static readonly TimeSpan ColoursWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Patches the match's kit preparation and kit texture loads, and starts reading the graphics folder.
    /// </summary>
    public static void Start(Harmony harmony, string graphicsFolder)
    {
        _graphicsFolder = graphicsFolder;

        // Without the single-kit iterator, Start throws and goalkeepers are never dressed.
        var iterator = typeof(MatchCharacterFactory).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                           .FirstOrDefault(t => t.Name.StartsWith("_CreateKitAndCopyToTextureArray_d__", StringComparison.Ordinal))
                       ?? throw new InvalidOperationException("MatchCharacterFactory's CreateKitAndCopyToTextureArray iterator isn't there");
        _state = iterator.GetProperty("__1__state") ?? throw new InvalidOperationException("the kit iterator has no state");
        _setup = iterator.GetProperty("characterSetup") ?? throw new InvalidOperationException("the kit iterator has no characterSetup");
        _owner = iterator.GetProperty("__4__this") ?? throw new InvalidOperationException("the kit iterator has no factory");
        harmony.Patch(AccessTools.Method(iterator, "MoveNext"),
            prefix: new HarmonyMethod(typeof(GoalkeeperKits), nameof(KitPrefix)));

        var batch = typeof(MatchCharacterFactory).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(t => t.Name.StartsWith("_CreateKits_d__", StringComparison.Ordinal));
        // Batch dressing is optional: when the batch iterator is missing or can't be patched, a
        // warning is logged and single-kit dressing still works.
        if (batch is not null)
        try
        {
            _batchState = batch.GetProperty("__1__state") ?? throw new MissingMemberException("state");
            _batchCharacters = batch.GetProperty("characters") ?? throw new MissingMemberException("characters");
            _batchOwner = batch.GetProperty("__4__this") ?? throw new MissingMemberException("factory");
            harmony.Patch(AccessTools.Method(batch, "MoveNext"),
                prefix: new HarmonyMethod(typeof(GoalkeeperKits), nameof(BatchPrefix)));
        }
        catch (Exception e)
        {
            PluginLog.Warn($"goalkeeper kits: couldn't patch the game's kit batch: {e.Message}");
        }

        // The pictures are handed out where the game loads a kit texture by its id.
        foreach (var name in new[] { "GetLoadedKitTexture", "GetLicensedKitTexture" })
        {
            var method = AccessTools.Method(typeof(MatchCharacterFactory), name);
            // GetLoadedKitTexture is always attempted, so a missing one is warned about.
            // GetLicensedKitTexture is patched only when it exists.
            if (method != null || name == "GetLoadedKitTexture")
                TryPatch(harmony, method, nameof(LoadedKitPostfix));
        }

        Changed();
        PluginLog.Info("goalkeeper kits in matches on");
    }

    /// <summary>Patches one method, warning at most when it isn't there or won't carry a patch.</summary>
    private static void TryPatch(Harmony harmony, MethodInfo? target, string postfix)
    {
        try
        {
            harmony.Patch(target ?? throw new MissingMethodException("not found"),
                postfix: new HarmonyMethod(typeof(GoalkeeperKits), postfix));
        }
        catch (Exception e)
        {
            PluginLog.Warn($"goalkeeper kits: couldn't patch {target?.DeclaringType?.Name}.{target?.Name}: {e.Message}");
        }
    }

    /// <summary>
    /// The graphics folder changed: reads it again in the background. A change while a read runs makes it run
    /// once more afterwards. Safe to call from any thread.
    /// </summary>
    public static void Changed()
    {
        if (_graphicsFolder == null)
            return;
        lock (Sync)
        {
            // _again is set before the _running check, so a change that arrives while a pass runs
            // gets one more pass. It is read and cleared under Sync in IndexLoop.
            _again = true;
            if (_running)
                return;
            _running = true;
            _indexing = Task.Run(IndexLoop);
        }
    }

    private static void IndexLoop()
    {
        while (true)
        {
            lock (Sync)
            {
                // _running only goes false inside the lock, and only when no pass is pending. This
                // way a Changed() call can't find _running set just after the loop has decided to
                // stop.
                if (!_again)
                {
                    _running = false;
                    return;
                }
                _again = false;
            }
            try
            {
                Index();
            }
            catch (Exception e)
            {
                PluginLog.Warn($"goalkeeper kits: reading the graphics folder failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Re-reads the configs of the graphics folder: a config is read again only when its write time or length
    /// changed, and a config that isn't there any more is dropped.
    /// </summary>
    private static void Index()
    {
        var watch = Stopwatch.StartNew();
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reread = 0;
        foreach (var config in GraphicsConfig.Configs(_graphicsFolder!))
        {
            seen.Add(config);
            var info = new FileInfo(config);
            if (!Configs.TryGetValue(config, out var old) || old.Written != info.LastWriteTimeUtc ||
                old.Length != info.Length)
            {
                old = new ConfigKits(info.LastWriteTimeUtc, info.Length, Read(config));
                Configs[config] = old;
                reread++;
            }
            foreach (var (key, path) in old.Kits)
            {
                // When a team's slot is mapped twice, the later config wins. Each conflicting pair
                // is warned about once for the plugin's lifetime, because Duplicates is never
                // cleared.
                if (found.TryGetValue(key, out var taken) && !taken.Equals(path, StringComparison.OrdinalIgnoreCase) &&
                    Duplicates.Add($"{taken}|{path}"))
                    PluginLog.Warn($"goalkeeper kits: two pictures for team {key.Replace("/", " gk_")}: {taken} and {path} (using the second)");

                found[key] = path;
            }
        }
        // The keys are copied with ToList before removing, because Configs can't be changed while
        // it is being enumerated.
        foreach (var config in Configs.Keys.Where(c => !seen.Contains(c)).ToList())
            Configs.Remove(config);
        // The log line only appears on the first pass, or when a config was re-read or the count
        // changed, so passes that change nothing stay quiet.
        if (reread > 0 || found.Count != _kits.Count || !_indexed)
            PluginLog.Info($"goalkeeper kits: {found.Count} in {_graphicsFolder} ({reread} of {seen.Count} config(s) read, {watch.ElapsedMilliseconds} ms)");
        _indexed = true;
        // A fresh dictionary is swapped in whole, and the field is volatile, so readers in Pick
        // see either the old map or the new one and never a partial one.
        _kits = found;
    }

    /// <summary>One config file's goalkeeper kits, as "team id/slot" and the picture file it maps to.</summary>
    private static List<(string Key, string Path)> Read(string config)
    {
        var kits = new List<(string Key, string Path)>();
        string text;
        try
        {
            text = File.ReadAllText(config);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            PluginLog.Warn($"goalkeeper kits: couldn't read {config}: {e.Message}");
            return kits;
        }
        // No goalkeeper slot is named anywhere in the file: nothing to parse.
        if (!text.Contains("gk_", StringComparison.OrdinalIgnoreCase))
            return kits;
        var folder = Path.GetDirectoryName(config)!;
        // Comments are stripped before matching, so a commented-out record doesn't count.
        foreach (Match m in GraphicsConfig.Record.Matches(Comment.Replace(text, "")))
        {
            var slot = GraphicsConfig.SlotOf(m);
            var goalkeeper = slot == null ? null : GoalkeeperSlot.Match(slot);
            var from = GraphicsConfig.SourceOf(m);
            if (goalkeeper is { Success: true } && from != null)
            {
                var picture = Picture(folder, from);
                if (picture == null)
                    PluginLog.Warn($"goalkeeper kits: {config} maps \"{from}\" to {slot}, but there's no such picture next to it");
                else
                    kits.Add((goalkeeper.Groups[1].Value + "/" + goalkeeper.Groups[2].Value.ToLowerInvariant(), picture));
            }
        }
        return kits;
    }

    /// <summary>The picture file <paramref name="from"/> names, relative to the config's folder.</summary>
    private static string? Picture(string folder, string from)
    {
        // The source is resolved relative to the config's folder, with forward slashes turned into
        // the platform separator.
        var relative = Path.Combine(folder, from.Replace('/', Path.DirectorySeparatorChar));
        // A source with a known extension is used only when that file exists. Otherwise each
        // extension is appended in the order png, jpg, jpeg, so "kit" resolves to "kit.png" before
        // "kit.jpg".
        if (Extensions.Contains(Path.GetExtension(relative), StringComparer.OrdinalIgnoreCase) && File.Exists(relative))
            return relative;
        // Extensionless: the first extension that exists.
        return Extensions.Select(e => relative + e).FirstOrDefault(File.Exists);
    }

    /// <summary>Before a single character's kit is made, dresses it when it's a goalkeeper.</summary>
    public static void KitPrefix(object __instance)
    {
        try
        {
            // The prefix runs before every MoveNext of the iterator, but state 0 only holds before
            // its first step, so a setup is dressed once.
            if ((int)_state.GetValue(__instance)! != 0)
                return;
            var setup = (MatchCharacterSetup)_setup.GetValue(__instance)!;
            if (Dress((MatchCharacterFactory)_owner.GetValue(__instance)!, setup))
                _setup.SetValue(__instance, setup);
        }
        catch (Exception e)
        {
            Failed(e);
        }
    }

    /// <summary>Before a batch of kits is made, dresses every goalkeeper in it.</summary>
    public static void BatchPrefix(object __instance)
    {
        try
        {
            if ((int)_batchState.GetValue(__instance)! != 0)
                return;
            var factory = (MatchCharacterFactory?)_batchOwner.GetValue(__instance);
            var characters = (Il2CppReferenceArray<MatchCharacterFactory.PreparedCharacter>?)_batchCharacters.GetValue(__instance);
            if (factory is null || characters is null)
                return;
            var dressed = 0;
            for (var i = 0; i < characters.Length; i++)
            {
                var character = characters[i];
                var setup = character?.Setup;
                if (setup is not null && Dress(factory, setup))
                {
                    // The setup and the element are assigned back for the same reason, so the
                    // dressed setup is what the batch reads.
                    character!.Setup = setup;
                    characters[i] = character;
                    dressed++;
                }
            }
            if (dressed > 0)
                Log($"batch|{factory.m_matchId}", $"goalkeeper kits: {dressed} keeper(s) of the match's kit batch get their goalkeeper kit");
        }
        catch (Exception e)
        {
            Failed(e);
        }
    }

    /// <summary>Swaps a goalkeeper's licensed texture id for his goalkeeper kit's; true when it changed.</summary>
    private static bool Dress(MatchCharacterFactory factory, MatchCharacterSetup setup)
    {
        if (factory is null || !setup.IsGoalkeeper || setup.EntityKind != EntityKind.Player)
            return false;
        var kit = KitFor(factory, setup.teamID, setup.kitSetup);
        // Returning false when the id is already the kit's keeps a setup that was dressed earlier
        // from being counted or written back again.
        if (kit == null || kit == setup.licensedTextureResourceID)
            return false;
        setup.licensedTextureResourceID = kit;
        return true;
    }

    /// <summary>
    /// The goalkeeper kit texture id for a keeper of this team in the factory's match. A new match starts
    /// afresh and releases the pictures held for the last one.
    /// </summary>
    private static string? KitFor(MatchCharacterFactory factory, int teamId, PlayerKitSetup keeperKit)
    {
        if (factory.Pointer != _factory)
        {
            _factory = factory.Pointer;
            Sides.Clear();
            ReleasePictures();
        }
        TeamKitSetup? home = factory.m_homeKitSetup, away = factory.m_awayKitSetup;
        var team = home?.teamID == teamId ? home : away?.teamID == teamId ? away : null;
        if (team == null)
            return null;
        if (!Sides.TryGetValue(teamId, out var side))
            Sides[teamId] = side = team == home ? "home" : "away";
        return Pick(team, keeperKit, side);
    }

    private static void Failed(Exception? e)
    {
        // Only the first five failures are logged, to keep one per-character fault from flooding
        // the log. This counter is shared with picture load failures.
        if (_failures++ < 5)
            PluginLog.Warn("goalkeeper kits: " + e?.ToString());
    }

    /// <summary>
    /// The goalkeeper kit texture id for a team's keeper: the slot his shirt colours match among the club's
    /// goalkeeper kits, else the slot the team wears; null when the team has no pictures or no licensed kits.
    /// </summary>
    private static string? Pick(TeamKitSetup team, PlayerKitSetup keeperKit, string side)
    {
        long teamId = team.teamID;
        if (team.dontUseLicensedKits)
        {
            Log($"{teamId}:{side}:off", $"goalkeeper kits: team {teamId} ({side} side) plays without licensed kits in this match, keeper keeps the game's kit");
            return null;
        }
        Task indexing;
        lock (Sync)
            indexing = _indexing;
        // A pick waits at most IndexWait for a running index and then uses whatever map was last
        // stored. Before the first pass ends, that map is empty.
        if (!indexing.IsCompleted && !indexing.Wait(IndexWait))
            PluginLog.Warn("goalkeeper kits: the graphics folder is still being read, using what's read so far");
        var kits = _kits;
        // A team with no picture in any slot is left alone, with no colour read and no log line.
        if (!Slots.Any(s => kits.ContainsKey($"{teamId}/{s}")))
            return null;
        var kind = team.kitType;
        // kitType 0, 1 and 2 index Slots as home, away and third; any other value falls back to
        // "home".
        var worn = kind is >= 0 and <= 2 ? Slots[kind] : "home";
        var picked = PickedByColours(teamId, keeperKit, worn);
        var slot = picked ?? worn;
        var why = picked != null ? "the club's goalkeeper kit in the keeper's colors" : "the team wears its " + worn + " kit";
        if (!kits.TryGetValue($"{teamId}/{slot}", out var path))
        {
            Log($"{teamId}:{slot}:none", $"goalkeeper kits: team {teamId} ({side} side): gk_{slot} ({why}) has no picture, keeper keeps the game's kit");
            return null;
        }
        var resourceID = $"graphics/pictures/team/{teamId}/kit_textures/gk_{slot}";
        Served[resourceID] = path;
        Log($"{teamId}:{slot}:{path}", $"goalkeeper kits: team {teamId} ({side} side) keeper in gk_{slot} ({why}): {path}");
        return resourceID;
    }

    /// <summary>
    /// The slot of the club's goalkeeper kits whose shirt colours match the keeper's, preferring the worn one;
    /// null when none matches or the colours aren't read in time.
    /// </summary>
    private static string? PickedByColours(long teamId, PlayerKitSetup keeperKit, string worn)
    {
        // The club read takes a uint id, so ids of zero or less, or ids above uint.MaxValue, skip
        // the colour match.
        if (teamId <= 0 || teamId > uint.MaxValue)
            return null;
        Dictionary<int, List<(uint, uint)>> shirts;
        try
        {
            var reading = Task.Run(() => ClubMemory.GoalkeeperShirts((uint)teamId));
            // When the read runs past ColoursWait, the pick goes ahead without colours. The read
            // task is left running and its result is dropped.
            if (!reading.Wait(ColoursWait))
                return null;
            shirts = reading.Result;
        }
        catch (AggregateException)
        {
            return null;
        }
        var picked = new List<string>();
        // Both readings of the shirt colour are tried, as stored and as linear converted to sRGB,
        // so a match under either one counts.
        foreach (var linear in new[] { false, true })
        {
            var background = Rgb(keeperKit.shirtBackgroundColor, linear);
            var foreground = Rgb(keeperKit.shirtForegroundColor, linear);
            picked.AddRange(shirts
                .Where(kit => kit.Value.Any(c => Close(c.Item1, background) && Close(c.Item2, foreground)))
                .Select(kit => Slots[kit.Key - 3]));
        }
        // The worn slot wins when it matches under either reading; otherwise the first match is
        // taken, and null is returned when nothing matched.
        return picked.Contains(worn) ? worn : picked.FirstOrDefault();
    }

    /// <summary>A colour as 0xRRGGBB, converted from linear to sRGB first when <paramref name="linear"/>.</summary>
    private static uint Rgb(Color c, bool linear)
    {
        int Channel(float v)
        {
            if (linear)
                v = v <= 0.0031308f ? v * 12.92f : 1.055f * MathF.Pow(v, 0.41666666f) - 0.055f;
            return Math.Clamp((int)Math.Round(v * 255f), 0, 255);
        }
        return (uint)(Channel(c.r) << 16 | Channel(c.g) << 8 | Channel(c.b));
    }

    /// <summary>Two 0xRRGGBB colours within 2 on each channel.</summary>
    private static bool Close(uint a, uint b)
    {
        // Shifts of 0, 8 and 16 compare blue, green and red. 0x102030 and 0x122F31 are close,
        // while 0x102030 and 0x132030 are not.
        for (var shift = 0; shift <= 16; shift += 8)
            if (Math.Abs((int)(a >> shift & 255) - (int)(b >> shift & 255)) > 2)
                return false;
        return true;
    }

    /// <summary>
    /// Hands out the goalkeeper kit picture for a texture id this class served, when the game found none; the
    /// picture is kept while its file is unchanged.
    /// </summary>
    public static void LoadedKitPostfix(string resourceID, ref Texture2D __result)
    {
        try
        {
            // The postfix only fills in a texture when the game found none, and only for ids that
            // Pick registered in Served.
            if (__result != null || resourceID == null || !Served.TryGetValue(resourceID, out var path))
                return;
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                PluginLog.Warn($"goalkeeper kits: {path} is gone");
                return;
            }

            Texture2D texture;
            // The held texture is reused only while the file's write time and length still match
            // the ones it was loaded with. A destroyed texture compares equal to null and forces a
            // reload.
            if (Textures.TryGetValue(path, out var picture) && picture.Texture != null &&
                picture.Written == info.LastWriteTimeUtc && picture.Length == info.Length)
            {
                texture = picture.Texture;
            }
            else
            {
                // Unity's image loader resizes the texture, so the 2x2 size is only a starting
                // point.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false))
                {
                    PluginLog.Warn($"goalkeeper kits: {path} isn't a picture the game can read");
                    UnityEngine.Object.Destroy(texture);
                    return;
                }
                // The flag keeps Unity's unused-asset sweep from unloading the picture while it is
                // held. It is cleared only when a newer load replaces the picture or when the
                // pictures are released.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // The old texture is released only after the new one has loaded. A failed load
                // returns earlier, so the old entry stays in place.
                Release(picture?.Texture);
                Textures[path] = new(texture, info.LastWriteTimeUtc, info.Length);
            }
            Log("self:" + path, $"goalkeeper kits: loaded {path} ({texture.width}x{texture.height})");
            __result = texture;
        }
        catch (Exception e)
        {
            if (_failures++ < 5)
                PluginLog.Warn($"goalkeeper kits: loading the picture failed: {e.Message}");
        }
    }

    /// <summary>Releases every held picture.</summary>
    private static void ReleasePictures()
    {
        foreach (var picture in Textures.Values)
            Release(picture.Texture);
        Textures.Clear();
    }

    /// <summary>A released picture may be unloaded by the game again.</summary>
    private static void Release(Texture2D? texture)
    {
        if (texture != null)
            texture.hideFlags = HideFlags.None;
    }

    private static void Log(string key, string message)
    {
        // Each key is logged once for the plugin's lifetime, so repeated matches don't repeat the
        // same line.
        if (Logged.Add(key))
            PluginLog.Info(message);
    }
}
