using System.Runtime.InteropServices;
using System.Text;
using FM27Plugins;

namespace FMKCBridge;

/// <summary>Reads and writes club kits and colours in the running game.</summary>
internal static class GameKits
{
    // Club record: pointers to the short and full name strings, and the flags
    // word holding the women's-team bit. Competitions are reached from the
    // club's league node; each carries an id, a name and a nation.
    private const int ShortNamePointer = 200, FullNamePointer = 192, GenderFlag = 184;
    private const uint WomenMask = 0x100;
    private const int LeagueRoot = 24, LeagueCompetition = 80, CompetitionIdOffset = 12, CompetitionNation = 96, NationCode = 40;
    private static readonly int[] CompetitionNames = new[] { 64, 72 }, NationNames = new[] { 24, 32 };
    private static List<ClubInfo>? _clubList;
    private static Dictionary<uint, ulong>? _clubListFor;

    // The affiliation list: who a club's kits come from. Each record holds the
    // parent and child club, a flags word and a type byte.
    private const int AffiliationList = 0x118, AffiliationParent = 0x00, AffiliationChild = 0x08, AffiliationFlags = 0x1C, AffiliationType = 0x30, MaxAffiliations = 512;
    private const uint ParentKitsFlag = 1 << 23, ReserveTypes = (1 << 4) | (1 << 5) | (1 << 6) | (1 << 7) | (1 << 8) | (1 << 20);
    private const int WomenPartnerType = 25;
    private const int ClubFlags = 0x160, ClubFlags3 = 0x163;
    private const byte ClubKitsFlag = 1 << 2, NoReserveKitsFlag = 1 << 4;

    // The club's index; a kit block's five colours, followed by its style word.
    private const int IndexOffset = 0x08, ColoursSize = 5 * 4, DesignOffset = 5 * 4;

    // The club record's settings byte: while this bit is set, the game refuses
    // kits other than the club's own.
    private const int RecordSettingsOffset = 0x2E;
    private const byte DisallowLicensedKits = 1 << 3;

    // The highest shirt back style.
    public const int MaxBackStyle = 2;

    // A kit list vector: begin, end and capacity pointers.
    private const int VectorFieldsSize = 3 * 8;

    // Memory for a new kit's blocks and its kit list.
    private const uint MemReserve = 0x2000, PageReadWrite = 4;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr VirtualAlloc(
        IntPtr address, IntPtr size, uint type, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(
        IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr written);

    /// <summary>
    /// The loaded clubs, sorted by name, without their kits.
    /// </summary>
    public static async Task<List<ClubInfo>> Clubs()
    {
        // Every read and write of game memory holds this gate, so calls never interleave.
        await ClubMemory.Gate.WaitAsync();
        try
        {
            ClubMemory.EnsureClubs();
            // Clubs rarely change - compare the record list's identity rather
            // than re-walking every club on each refresh.
            if (!ReferenceEquals(_clubListFor, ClubMemory._clubs))
            {
                // Clubs sharing a competition read its league and nation only once.
                var competitions = new Dictionary<ulong, (LeagueInfo?, NationInfo?)>();
                _clubList = ClubMemory._clubs!
                    .Select(c => ReadClub(c.Key, c.Value, false, competitions))
                    .Where(c => c != null)
                    .OrderBy(c => c!.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()!;
                _clubListFor = ClubMemory._clubs;
            }
            return _clubList!;
        }
        finally { ClubMemory.Gate.Release(); }
    }

    /// <summary>One club with its kits.</summary>
    public static async Task<ClubInfo?> Club(uint clubId)
    {
        await ClubMemory.Gate.WaitAsync();
        try
        {
            return ReadClub(clubId, ClubMemory.FindClub(clubId), true, new Dictionary<ulong, (LeagueInfo?, NationInfo?)>());
        }
        finally { ClubMemory.Gate.Release(); }
    }

    /// <summary>Every kit kind colours were read from, keyed by kind name.</summary>
    public static async Task<Dictionary<string, KitColours>?> ReadKits(uint clubId)
    {
        await ClubMemory.Gate.WaitAsync();
        try { return ReadKitColours(ClubMemory.FindClub(clubId)); }
        finally { ClubMemory.Gate.Release(); }
    }

    /// <summary>A league and its loaded clubs.</summary>
    public static async Task<LeagueData> League(string leagueId)
    {
        await ClubMemory.Gate.WaitAsync();
        try
        {
            ClubMemory.EnsureClubs();
            var ids = new Dictionary<ulong, string?>();
            var competitions = new Dictionary<ulong, (LeagueInfo?, NationInfo?)>();
            // Clubs with no competition get a null id and never match a league id.
            var teams = ClubMemory._clubs!.Where(c => CompetitionId(Competition(c.Value), ids) == leagueId)
                .Select(c => ReadClub(c.Key, c.Value, true, competitions))
                .Where(c => c != null)
                .OrderBy(c => c!.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // An unknown or empty league throws instead of returning no teams.
            if (teams.Count == 0) throw new InvalidOperationException("no clubs in league " + leagueId);
            // The name and nation come from the first club in name order.
            return new LeagueData { Id = leagueId, Name = teams[0]!.League?.Name, Nation = teams[0]!.Nation, Teams = teams! };
        }
        finally { ClubMemory.Gate.Release(); }
    }

    // --- reading ---

    private static ClubInfo? ReadClub(
        uint id, ulong club, bool withKits, Dictionary<ulong, (LeagueInfo?, NationInfo?)> competitions)
    {
        var name = StringAt(club, ShortNamePointer);
        if (name == null) return null;
        var competition = Competition(club);
        if (!competitions.TryGetValue(competition, out var league))
            competitions[competition] = league = ReadLeague(competition);
        var flags = ClubMemory.TryRead(club + GenderFlag, 4);
        // Unreadable flags count as a men's side.
        var women = flags != null && (BitConverter.ToUInt32(flags, 0) & WomenMask) != 0;
        var kits = withKits ? ReadKitColours(club) : null;
        return new ClubInfo
        {
            Id = id.ToString(), Name = name,
            FullName = StringAt(club, FullNamePointer) ?? name,
            Women = women, League = league.Item1, Nation = league.Item2,
            Kits = kits == null ? null : KitInstaller.KitTypes.Where(kits.ContainsKey).ToArray(),
            Colours = kits,
            Logo = withKits ? $"/v1/teams/{id}/logo.png" : null,
            KitsFrom = withKits ? KitsFrom(club, women) : null,
            // The record's settings: while this bit is on, the game refuses
            // kits other than the club's own.
            AllowLicensedKits = withKits ? LicensedKitsAllowed(id, club) : null,
        };
    }

    /// <summary>Whether the club's record allows kits other than its own.</summary>
    private static bool? LicensedKitsAllowed(uint id, ulong club)
    {
        var record = ClubMemory.KnownRecord(id, club);
        var settings = record == 0 ? null : ClubMemory.TryRead(record + RecordSettingsOffset, 1);
        return settings == null ? null : (settings[0] & DisallowLicensedKits) == 0;
    }

    /// <summary>
    /// The club whose kits this one wears, when it borrows them. Null when the
    /// club owns its kits.
    /// </summary>
    private static ClubRef? KitsFrom(ulong club, bool women)
    {
        var owner = KitOwner(club, women);
        if (owner == 0 || owner == club) return null;
        var id = ClubMemory.TryRead(owner + ClubMemory.IdOffset, 4);
        return id == null ? null : new ClubRef
        {
            Id = BitConverter.ToUInt32(id, 0).ToString(),
            Name = StringAt(owner, ShortNamePointer),
        };
    }

    private static ulong KitOwner(ulong club, bool women)
    {
        var relations = Affiliations(club);

        // 1) A parent whose affiliation passes its kits on
        foreach (var (parent, _, flags, _) in relations)
            if ((flags & ParentKitsFlag) != 0 && parent != 0 && parent != club) return parent;

        // 2) The parent of a reserve or youth side, unless the club opts out
        if ((ByteAt(club, ClubFlags3) & NoReserveKitsFlag) == 0)
            foreach (var (parent, child, _, type) in relations)
                if (child == club && type <= 20 && ((ReserveTypes >> type) & 1) != 0)
                {
                    // Only the first reserve or youth relation is considered. The search stops
                    // without a parent when that parent is null, or when it lacks the club-kits
                    // flag and has an outfield kit of its own.
                    if (parent == 0 || ((ByteAt(parent, ClubFlags) & ClubKitsFlag) == 0 && HasOutfieldKit(parent)))
                        break;
                    return parent;
                }

        // 3) A women's side without kits of its own wears its partner's
        if (women && !HasOutfieldKit(club))
            foreach (var (parent, child, _, type) in relations)
                if (type == WomenPartnerType) return parent == club ? child : parent;

        // Returning the club itself means it owns its kits, and the caller reports null.
        return club;
    }

    /// <summary>A club's affiliation list: (parent, child, flags, type).</summary>
    private static List<(ulong, ulong, uint, int)> Affiliations(ulong club)
    {
        var all = new List<(ulong, ulong, uint, int)>();
        foreach (var record in ClubMemory.PointerList(club + AffiliationList, MaxAffiliations) ?? new())
        {
            // 49 bytes reach the type byte at offset 48.
            var d = ClubMemory.TryRead(record, AffiliationType + 1);
            if (d != null) all.Add((BitConverter.ToUInt64(d, AffiliationParent), BitConverter.ToUInt64(d, AffiliationChild),
                BitConverter.ToUInt32(d, AffiliationFlags), d[AffiliationType]));
        }
        return all;
    }

    /// <summary>Whether the club has a current outfield kit part other than shorts or socks.</summary>
    private static bool HasOutfieldKit(ulong club) =>
        ClubMemory.KitBlockData(club).Any(data =>
        {
            var (family, part) = ClubMemory.Identify(data);
            return ClubMemory.IsCurrentKit(data) && family <= 2 && part != ClubMemory.Parts["shorts"] && part != ClubMemory.Parts["socks"];
        });

    private static byte ByteAt(ulong address, int offset) =>
        ClubMemory.TryRead(address + (ulong)offset, 1) is { } b ? b[0] : (byte)0;

    public static readonly Dictionary<string, int> Families = new()
    {
        ["home"] = 0, ["away"] = 1, ["third"] = 2, ["gk_home"] = 3, ["gk_away"] = 4, ["gk_third"] = 5,
    };
    private static readonly int[] NewKitParts = new[] { 1, 4, 5, 2, 3 };

    private static ulong Competition(ulong club)
    {
        var league = PointerAt(club, LeagueRoot);
        var node = league == 0 ? 0UL : PointerAt(league, 0);
        return node == 0 ? 0 : PointerAt(node, LeagueCompetition);
    }

    /// <summary>A competition's numeric id, as text.</summary>
    private static string? CompetitionId(ulong competition, Dictionary<ulong, string?> ids)
    {
        if (competition == 0) return null;
        if (!ids.TryGetValue(competition, out var id))
        {
            var raw = ClubMemory.TryRead(competition + CompetitionIdOffset, 4);
            ids[competition] = id = raw == null ? null : BitConverter.ToUInt32(raw, 0).ToString();
        }
        return id;
    }

    private static (LeagueInfo?, NationInfo?) ReadLeague(ulong competition)
    {
        if (competition == 0) return (null, null);
        var raw = ClubMemory.TryRead(competition + CompetitionIdOffset, 4);
        var name = CompetitionNames.Select(o => StringAt(competition, o)).FirstOrDefault(n => n != null);
        var league = raw == null || name == null ? null
            : new LeagueInfo { Id = BitConverter.ToUInt32(raw, 0).ToString(), Name = name };
        var nation = PointerAt(competition, CompetitionNation);
        if (nation == 0) return (league, null);
        var nationName = NationNames.Select(o => StringAt(nation, o)).FirstOrDefault(n => n != null);
        var code = StringAt(nation, NationCode);
        return (league, nationName == null ? null : new NationInfo
        {
            Name = nationName,
            Code = code is { Length: 3 } && code.All(char.IsLetter) ? code.ToUpperInvariant() : null,
        });
    }

    /// <summary>
    /// The colours of each kit kind the club has, keyed by kind name: the
    /// shirt's colours and styles, with the shorts and socks of the same kind.
    /// </summary>
    private static Dictionary<string, KitColours> ReadKitColours(ulong club)
    {
        var kits = new Dictionary<string, KitColours>();
        var shorts = new Dictionary<int, PartColours>();
        var socks = new Dictionary<int, PartColours>();
        foreach (var data in ClubMemory.KitBlockData(club))
        {
            var (family, part) = ClubMemory.Identify(data);
            // Families outside the table give a null key, and those blocks are skipped.
            var kind = Families.FirstOrDefault(f => f.Value == family).Key;
            if (kind == null) continue;
            uint Colour(int index) => BitConverter.ToUInt32(data, index * 4);

            if (part == ClubMemory.Parts["shirt"])
                kits[kind] = new KitColours
                {
                    Background = Hex(Colour(1)), Foreground = Hex(Colour(0)), Outline = Hex(Colour(2)),
                    Style = (int)BitConverter.ToUInt32(data, DesignOffset),
                    BackStyle = (int)(BitConverter.ToUInt32(data, ClubMemory.TagOffset) >> 28),
                };
            else if (part == ClubMemory.Parts["shorts"] || part == ClubMemory.Parts["socks"])
                (part == ClubMemory.Parts["shorts"] ? shorts : socks)[family] = new PartColours
                {
                    Background = Hex(Colour(0)), Foreground = Hex(Colour(1)), Outline = Hex(Colour(2)),
                };
        }
        // Each kit takes the shorts and socks of its own kind.
        foreach (var (kind, item) in kits)
        {
            var t = Families[kind];
            // A kind without shorts or socks gets null for them.
            item.Shorts = shorts.GetValueOrDefault(t);
            item.Socks = socks.GetValueOrDefault(t);
        }
        return kits;
    }

    /// <summary>
    /// The alpha byte is dropped. For example, 0xFF112233 gives "#112233".
    /// </summary>
    private static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("X6");

    // --- low-level reads ---

    private static ulong PointerAt(ulong address, int offset) =>
        ClubMemory.TryRead(address + (ulong)offset, 8) is { } b ? BitConverter.ToUInt64(b, 0) : 0;

    /// <summary>A string behind a pointer: a 32-bit length, then up to 128
    /// UTF-8 bytes.</summary>
    private static string? StringAt(ulong address, int offset)
    {
        var record = PointerAt(address, offset);
        if (record == 0) return null;
        var length = ClubMemory.TryRead(record, 4);
        if (length == null) return null;
        var size = BitConverter.ToUInt32(length, 0);
        // A zero length or one over 128 is treated as no string. Trailing NULs and whitespace are
        // trimmed, and an empty result is null.
        if (size == 0 || size > 128) return null;
        var bytes = ClubMemory.TryRead(record + 4, (int)size);
        var text = bytes == null ? null : Encoding.UTF8.GetString(bytes).Trim('\0').Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    // --- writing ---

    /// <summary>Turns on the setting that lets us write anything to a club's kits.</summary>
    public static async Task<bool> AllowLicensedKits(uint clubId)
    {
        await ClubMemory.Gate.WaitAsync();
        try
        {
            var club = ClubMemory.FindClub(clubId);
            var record = ClubMemory.FindRecord(clubId, club);
            var settings = ClubMemory.Read(record + RecordSettingsOffset, 1)[0];
            // Returns false when the setting already allows licensed kits. After the write, the
            // byte is read back to confirm the bit cleared.
            if ((settings & DisallowLicensedKits) == 0) return false;
            Write(record + RecordSettingsOffset, new[] { (byte)(settings & ~DisallowLicensedKits) });
            if ((ClubMemory.Read(record + RecordSettingsOffset, 1)[0] & DisallowLicensedKits) != 0)
                throw new InvalidOperationException("the setting didn't change");
            PluginLog.Info($"club {clubId}: Allow licensed kits was off, turned it on");
            return true;
        }
        finally { ClubMemory.Gate.Release(); }
    }

    /// <summary>
    /// Paints every kit block of one kind: per part, five ARGB colours, maybe
    /// a style word and, for the shirt, maybe a back style. Returns the names
    /// of the parts written.
    /// </summary>
    public static async Task<List<string>> WriteColours(
        uint clubId, int family, Dictionary<int, (uint[], int?, int?)> parts)
    {
        await ClubMemory.Gate.WaitAsync();
        try
        {
            var club = ClubMemory.FindClub(clubId);
            var done = new List<string>();
            foreach (var block in ClubMemory.KitBlocks(club))
            {
                var header = ClubMemory.Read(block, ClubMemory.BlockSize);
                var (f, part) = ClubMemory.Identify(header);
                if (f != family || !parts.TryGetValue(part, out var paint)) continue;
                // Without a style, the style word is left as it is.
                var data = new byte[paint.Item2 == null ? ColoursSize : DesignOffset + 4];
                // The colour array must hold at least five entries.
                for (var i = 0; i < 5; i++) BitConverter.GetBytes(paint.Item1[i]).CopyTo(data, i * 4);
                if (paint.Item2 != null) BitConverter.GetBytes(paint.Item2.Value).CopyTo(data, DesignOffset);
                Write(block, data);
                // Each write is read back, and a mismatch throws after earlier parts have already
                // been written.
                if (!ClubMemory.Read(block, data.Length).SequenceEqual(data))
                    throw new InvalidOperationException($"kit part {part} didn't take the colours");
                if (paint.Item3 != null && part == ClubMemory.Parts["shirt"])
                    WriteBackStyle(block, BitConverter.ToUInt32(header, ClubMemory.TagOffset), paint.Item3.Value);
                // Parts that don't match the family or aren't in the request are skipped, so an
                // empty result means nothing was written.
                done.Add(ClubMemory.Parts.First(p => p.Value == part).Key);
            }
            return done;
        }
        finally { ClubMemory.Gate.Release(); }
    }

    /// <summary>
    /// The shirt's back style, in the design tag's top four bits.
    /// </summary>
    private static void WriteBackStyle(ulong block, uint tag, int backStyle)
    {
        // Keeps the tag's low 28 bits and shifts the back style up by 28 into the top four bits;
        // only the style's low four bits survive. For example, tag 0x1234ABCD with back style 2
        // gives 0x2234ABCD.
        var value = (tag & 0x0FFFFFFF) | ((uint)backStyle << 28);
        // An unchanged tag is not rewritten.
        if (value == tag) return;
        Write(block + ClubMemory.TagOffset, BitConverter.GetBytes(value));
        if (BitConverter.ToUInt32(ClubMemory.Read(block + ClubMemory.TagOffset, 4), 0) != value)
            throw new InvalidOperationException("the shirt didn't take the back style");
    }

    /// <summary>
    /// Gives a club a kit kind it doesn't have: new blocks for each part go
    /// into fresh memory, and the club's kit list is replaced by a copy with
    /// them appended. Returns false when the club already has the kind.
    /// </summary>
    public static async Task<bool> EnsureKit(uint clubId, int family)
    {
        await ClubMemory.Gate.WaitAsync();
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                var club = ClubMemory.FindClub(clubId);
                var child = BitConverter.ToUInt64(ClubMemory.Read(club + ClubMemory.KitChild, 8), 0);
                if (child == 0) throw new InvalidOperationException("the club has no kit list in the game");
                var blocks = ClubMemory.KitBlocks(club);
                // The kind already exists: nothing to do.
                if (blocks.Any(b => ClubMemory.Identify(ClubMemory.Read(b, ClubMemory.BlockSize)).Item1 == family)) return false;
                var vector = ClubMemory.Read(child + ClubMemory.VectorBegin, VectorFieldsSize);
                var begin = BitConverter.ToUInt64(vector, 0);
                var end = BitConverter.ToUInt64(vector, 8);
                byte[] existing;
                // A list whose end is not past its begin counts as empty, so the copy holds only
                // the new blocks.
                if (end <= begin) existing = Array.Empty<byte>();
                else existing = ClubMemory.Read(begin, (int)(end - begin));
                // The new blocks first, then the list, 16-byte aligned.
                var blocksSize = (NewKitParts.Length * ClubMemory.BlockSize + 15) & -16;
                // Existing entries are 8-byte pointers. For example, a 48-byte list holds 6
                // entries, and with 5 new parts that makes 11.
                var entries = existing.Length / 8 + NewKitParts.Length;
                // MemCommit combined with the reserve flag commits the pages as well as reserving
                // them. The size covers the blocks plus one 8-byte pointer per list entry.
                var memory = VirtualAlloc(
                    IntPtr.Zero, (IntPtr)(blocksSize + entries * 8), ClubMemory.MemCommit | MemReserve, PageReadWrite);
                var address = (ulong)memory.ToInt64();
                if (address == 0) throw new InvalidOperationException("couldn't allocate memory for the new kit");
                var list = new byte[entries * 8];
                existing.CopyTo(list, 0);
                for (var i = 0; i < NewKitParts.Length; i++)
                {
                    var block = address + (ulong)(i * ClubMemory.BlockSize);
                    Write(block, NewBlock(family, NewKitParts[i]));
                    BitConverter.GetBytes(block).CopyTo(list, existing.Length + i * 8);
                }
                var listAddress = address + (ulong)blocksSize;
                var listEnd = listAddress + (ulong)list.Length;
                Write(listAddress, list);
                var fields = new byte[VectorFieldsSize];
                BitConverter.GetBytes(listAddress).CopyTo(fields, 0);
                BitConverter.GetBytes(listEnd).CopyTo(fields, 8);
                // Capacity is set equal to end, so the new list has no spare room.
                BitConverter.GetBytes(listEnd).CopyTo(fields, 16);
                // The swap runs on the main thread and is a compare-and-swap: the new vector goes
                // in only if begin, end and capacity still match what was read. Otherwise this
                // returns false and the loop reads the list again.
                if (await MainThread.Run(() =>
                {
                    // Replace the list only if it is still exactly as we read it.
                    if (!ClubMemory.Read(child + ClubMemory.VectorBegin, VectorFieldsSize).SequenceEqual(vector)) return false;
                    Write(child + ClubMemory.VectorBegin, fields);
                    return true;
                }))
                {
                    PluginLog.Info($"added kit kind {family} to club {clubId} ({NewKitParts.Length} parts, {entries} blocks now)");
                    return true;
                }
                // There are at most two attempts. The first failed swap retries with fresh reads,
                // and the second throws. Each attempt allocates its own memory.
                if (attempt > 0) throw new InvalidOperationException("the club's kit list kept changing while the kit was added");
            }
        }
        finally { ClubMemory.Gate.Release(); }
    }

    private static byte[] NewBlock(int family, int part)
    {
        // Parts 3 to 5 take black for their last three colours, the others white.
        var rest = part >= 3 && part <= 5 ? 0xFF000000 : 0xFFFFFFFF;
        // The first colour is opaque white and the second is opaque black.
        var colours = new[] { uint.MaxValue, 0xFF000000, rest, rest, rest };
        var data = new byte[ClubMemory.BlockSize];
        for (var i = 0; i < colours.Length; i++)
            BitConverter.GetBytes(colours[i]).CopyTo(data, i * 4);
        // The style word starts at 1.
        BitConverter.GetBytes(1).CopyTo(data, DesignOffset);
        // The header: part and kind, then the outfield flag.
        var kind = family >= 3 ? family - 3 : family;
        // The word at 32 holds the part in bits 24-31 and the kind in bits 16-23. Goalkeeper
        // families 3-5 map to kinds 0-2. For example, family 4, part 2 gives 0x02010000.
        BitConverter.GetBytes((uint)((part << 24) | (kind << 16))).CopyTo(data, ClubMemory.TagOffset);
        // The word at 36 is 0x100 for outfield families 0-2 and 0 for goalkeepers.
        BitConverter.GetBytes(family >= 3 ? 0 : ClubMemory.OutfieldFlag).CopyTo(data, ClubMemory.FlagOffset);
        return data;
    }

    /// <summary>The club's index as the game stores it.</summary>
    public static async Task<int> ClubIndex(uint clubId)
    {
        await ClubMemory.Gate.WaitAsync();
        try { return BitConverter.ToInt32(ClubMemory.Read(ClubMemory.FindClub(clubId) + IndexOffset, 4), 0); }
        finally { ClubMemory.Gate.Release(); }
    }

    /// <summary>An RRGGBB colour as the game's 4-byte ARGB colour with full alpha.</summary>
    public static uint Colour(string hex)
    {
        var text = (hex ?? "").Trim().TrimStart('#');
        if (text.Length != 6 || !uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            throw new FormatException(hex + " isn't a #RRGGBB colour");
        // For example, "#112233" gives 0xFF112233. Exactly six hex digits are required.
        return 0xFF000000 | rgb;
    }

    private static void Write(ulong address, byte[] bytes)
    {
        // A partial write also counts as a failure.
        if (!WriteProcessMemory(ClubMemory.Self, (IntPtr)address, bytes, (IntPtr)bytes.Length, out var written)
            || (int)written != bytes.Length)
            throw new InvalidOperationException($"couldn't write the game's memory at 0x{address:X}");
    }
}
