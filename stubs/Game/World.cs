// Stand-in for the game's world of clubs in native memory (the real game isn't on these machines): world file loader and layout.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SI.Core;
using UnityEngine;

namespace GameStandIn;

public sealed class LeagueData
{
    public uint Id;
    public string Name, NationName, NationCode;
    public IntPtr Address;
    internal CompReference Ref;
}

public sealed class ClubData
{
    public uint Id;
    public int Index;
    public string Name, FullName;
    public IntPtr Address, Record;
    public string LogoFile;
    public long? Badge;
    public Color32[] BadgeColours;
    public LeagueData League;
    public bool Women;
    internal byte Flags160, Flags163, Settings;
    internal readonly List<(int Family, uint[] Colours, int Style, int Back, int Season, uint[] Shorts, uint[] Socks)> Kits = new();
    internal readonly List<(int Type, uint Parent, bool PassKits)> Links = new();
    internal ClubReference Ref;
    internal TeamReference TeamRef;
    internal readonly KitReference[] KitRefs = new KitReference[3];
    internal DynamicReference Lookup;

    /// The five ARGB colours of the club's current block for a kit family (0..5) and part (1..5), read from native memory now; null when there's none.
    public uint[] KitColours(int family, int part)
    {
        var block = Block(family, part);
        if (block == IntPtr.Zero) return null;
        var colours = new uint[5];
        for (var i = 0; i < 5; i++) colours[i] = (uint)Marshal.ReadInt32(block, i * 4);
        return colours;
    }

    internal uint? KitStyle(int family) => Block(family, 1) is var b && b != IntPtr.Zero ? (uint)Marshal.ReadInt32(b, 20) : null;

    public bool LicensedKitsDisallowed => (Marshal.ReadByte(Record, 0x2E) & 8) != 0;

    // Walks the kit list as it stands in memory (the plug-in may have replaced it); the last current match wins.
    IntPtr Block(int family, int part)
    {
        var list = Marshal.ReadIntPtr(Address, 0xB0);
        if (list == IntPtr.Zero) return IntPtr.Zero;
        long begin = Marshal.ReadInt64(list, 0x78), end = Marshal.ReadInt64(list, 0x80);
        var found = IntPtr.Zero;
        for (var at = begin; at < end; at += 8)
        {
            var block = Marshal.ReadIntPtr((IntPtr)at);
            if (block == IntPtr.Zero) continue;
            uint tag = (uint)Marshal.ReadInt32(block, 32), flags = (uint)Marshal.ReadInt32(block, 36);
            var season = tag & 0xFFFF;
            var kit = (int)(tag >> 16 & 0xFF);
            var f = kit <= 2 && (flags & 0x100) != 0 ? kit : kit + 3;
            if ((season == 0 || season >= 2026) && f == family && (tag >> 24 & 0xF) == part) found = block;
        }
        return found;
    }
}

public sealed class World
{
    public static World Current { get; private set; }
    public IReadOnlyList<ClubData> Clubs => _clubs;
    public IReadOnlyList<LeagueData> Leagues => _leagues;
    public string Folder { get; private set; }
    readonly List<ClubData> _clubs = new();
    readonly List<LeagueData> _leagues = new();

    public ClubData ById(uint id) => _clubs.Find(c => c.Id == id);
    public ClubData ByIndex(int index) => _clubs.Find(c => c.Index == index);
    public LeagueData League(uint id) => _leagues.Find(l => l.Id == id);

    static readonly string[] Kinds = { "home", "away", "third", "gk_home", "gk_away", "gk_third" };

    /// Reads the world file and lays the world out in native memory, replacing any world loaded before.
    public static World Load(string file)
    {
        var world = new World { Folder = Path.GetDirectoryName(Path.GetFullPath(file)) };
        var nations = new Dictionary<string, string>();
        ClubData club = null;
        var lineNo = 0;
        foreach (var raw in File.ReadAllLines(file))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Rest(int from) => string.Join(' ', words.Skip(from));
            try
            {
                switch (words[0])
                {
                    case "nation": nations[words[1]] = Rest(2); break;
                    case "league":
                        world._leagues.Add(new LeagueData { Id = uint.Parse(words[1]), NationCode = words[2], NationName = nations[words[2]], Name = Rest(3) });
                        break;
                    case "club":
                        club = new ClubData { Id = uint.Parse(words[1]), Name = Rest(3), FullName = Rest(3), Index = world._clubs.Count + 1 };
                        club.League = words[2] == "-" ? null : world.League(uint.Parse(words[2])) ?? throw new FormatException("no league " + words[2]);
                        world._clubs.Add(club);
                        break;
                    case "full": club.FullName = Rest(1); break;
                    case "flags":
                        foreach (var flag in words.Skip(1))
                            if (flag == "women") club.Women = true;
                            else if (flag == "clubkits") club.Flags160 |= 1 << 2;
                            else if (flag == "noreservekits") club.Flags163 |= 1 << 4;
                            else if (flag == "nolicensed") club.Settings |= 1 << 3;
                            else throw new FormatException("unknown flag " + flag);
                        break;
                    case "badge":
                        club.Badge = long.Parse(words[1]);
                        club.BadgeColours = words.Skip(2).Take(3).Select(w => ToColour32(Colour(w))).ToArray();
                        break;
                    case "logo": club.LogoFile = Path.Combine(world.Folder, Rest(1)); break;
                    case "link": club.Links.Add((int.Parse(words[1]), uint.Parse(words[2]), words.Contains("passkits"))); break;
                    case "kit": club.Kits.Add(ParseKit(words)); break;
                    case "fill":
                        var league = world.League(uint.Parse(words[2]));
                        for (var n = 1; world._clubs.Count < int.Parse(words[1]); n++)
                            world._clubs.Add(Filler(n, league, world._clubs.Count + 1));
                        break;
                    default: throw new FormatException("unknown statement " + words[0]);
                }
            }
            catch (Exception e) when (e is not InvalidDataException)
            {
                throw new InvalidDataException($"{file}:{lineNo}: {e.Message}", e);
            }
        }
        Current = world;
        world.Lay();
        return world;
    }

    static (int, uint[], int, int, int, uint[], uint[]) ParseKit(string[] w)
    {
        var family = Array.IndexOf(Kinds, w[1]);
        if (family < 0) throw new FormatException("unknown kit " + w[1]);
        uint[] shirt = { Colour(w[2]), Colour(w[3]), Colour(w[4]) }, shorts = shirt, socks = shirt;
        int style = 1, back = 0, season = 2026;
        for (var i = 5; i < w.Length; i++)
            switch (w[i])
            {
                case "style": style = int.Parse(w[++i]); break;
                case "back": back = int.Parse(w[++i]); break;
                case "season": season = int.Parse(w[++i]); break;
                case "shorts": shorts = new[] { Colour(w[++i]), Colour(w[++i]), Colour(w[++i]) }; break;
                case "socks": socks = new[] { Colour(w[++i]), Colour(w[++i]), Colour(w[++i]) }; break;
                default: throw new FormatException("unknown kit word " + w[i]);
            }
        return (family, shirt, style, back, season, shorts, socks);
    }

    static ClubData Filler(int n, LeagueData league, int index)
    {
        uint a = 0xFF000000 | (uint)(n * 0x3A5F17 & 0xFFFFFF), b = 0xFF000000 | ~a & 0xFFFFFF;
        var club = new ClubData
        {
            Id = 900000 + (uint)n, Index = index, Name = $"Filler FC {n}", FullName = $"Filler Football Club {n}", League = league,
            Badge = n % 5 + 1, BadgeColours = new[] { ToColour32(a), ToColour32(b), ToColour32(0xFF000000) },
        };
        club.Kits.Add((0, new[] { a, b, 0xFF000000 }, n % 5 + 1, 0, 2026, new[] { b, a, 0xFF000000 }, new[] { a, b, 0xFF000000 }));
        club.Kits.Add((1, new[] { b, a, 0xFF000000 }, 1, 0, 2026, new[] { a, b, 0xFF000000 }, new[] { b, a, 0xFF000000 }));
        return club;
    }

    static uint Colour(string hex) =>
        hex.Length == 7 && hex[0] == '#' ? 0xFF000000 | uint.Parse(hex[1..], NumberStyles.HexNumber) : throw new FormatException("not a #RRGGBB colour: " + hex);

    internal static Color32 ToColour32(uint argb) => new((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));

    // --- the native layout (offsets as the plug-in's ClubMemory and GameKits read them) ---

    void Lay()
    {
        var vtables = Vtables();
        var nations = new Dictionary<string, IntPtr>();
        var nodes = new Dictionary<LeagueData, IntPtr>();
        foreach (var league in _leagues)
        {
            if (!nations.TryGetValue(league.NationCode, out var nation))
            {
                nations[league.NationCode] = nation = Heap.Alloc(64);
                Marshal.WriteIntPtr(nation, 24, Text(league.NationName));
                Marshal.WriteIntPtr(nation, 40, Text(league.NationCode));
            }
            league.Address = Heap.Alloc(128);
            Marshal.WriteInt32(league.Address, 12, (int)league.Id);
            Marshal.WriteIntPtr(league.Address, 64, Text(league.Name));
            Marshal.WriteIntPtr(league.Address, 96, nation);
            nodes[league] = Heap.Alloc(96);
            Marshal.WriteIntPtr(nodes[league], 80, league.Address);
            league.Ref = new CompReference(league.Id);
        }
        foreach (var club in _clubs)
        {
            var c = club.Address = Heap.Alloc(0x170);
            Marshal.WriteInt32(c, 0x08, club.Index);
            Marshal.WriteInt32(c, 0x0C, (int)club.Id);
            Marshal.WriteInt32(c, 0x10, (int)club.Id);
            if (club.League != null)
            {
                var root = Heap.Alloc(16);
                Marshal.WriteIntPtr(root, nodes[club.League]);
                Marshal.WriteIntPtr(c, 0x18, root);
            }
            Marshal.WriteInt32(c, 0xB8, club.Women ? 0x100 : 0);
            Marshal.WriteIntPtr(c, 0xC0, Text(club.FullName));
            Marshal.WriteIntPtr(c, 0xC8, Text(club.Name));
            Marshal.WriteByte(c, 0x160, club.Flags160);
            Marshal.WriteByte(c, 0x163, club.Flags163);
            LayKits(club);
            // The vtable goes in last, so the object is whole once a scan can see it.
            Marshal.WriteIntPtr(c, vtables.Club);

            var r = club.Record = Heap.Alloc(0x40);
            Marshal.WriteInt32(r, 0x0C, (int)club.Id);
            Marshal.WriteInt32(r, 0x10, (int)club.Id);
            Marshal.WriteByte(r, 0x2E, club.Settings);
            Marshal.WriteIntPtr(r, 0x30, c);
            Marshal.WriteIntPtr(r, vtables.Record);

            club.Ref = new ClubReference(club.Index);
            club.TeamRef = new TeamReference(club.Index);
            for (var f = 0; f < 3; f++) club.KitRefs[f] = new KitReference(club, f);
            if (club.Badge != null)
                club.Lookup = new DynamicReference
                {
                    [1970170212u] = TypedValue.Create(club.Id.ToString()),
                    [1766802228u] = TypedValue.Create(club.Badge.Value.ToString()),
                };
        }
        // Affiliations: one record each, listed by both the child and the parent.
        var lists = _clubs.ToDictionary(c => c, _ => new List<IntPtr>());
        foreach (var child in _clubs)
            foreach (var (type, parentId, passKits) in child.Links)
            {
                var parent = ById(parentId) ?? throw new InvalidDataException($"club {child.Id}: no parent club {parentId}");
                var a = Heap.Alloc(0x40);
                Marshal.WriteIntPtr(a, 0x00, parent.Address);
                Marshal.WriteIntPtr(a, 0x08, child.Address);
                Marshal.WriteInt32(a, 0x1C, passKits ? 1 << 23 : 0);
                Marshal.WriteByte(a, 0x30, (byte)type);
                lists[child].Add(a);
                lists[parent].Add(a);
            }
        foreach (var (club, list) in lists)
            if (list.Count > 0) Vector(club.Address + 0x118, list);
    }

    static void LayKits(ClubData club)
    {
        var blocks = new List<IntPtr>();
        foreach (var (family, shirt, style, back, season, shorts, socks) in club.Kits)
        {
            var kit = family % 3;
            var outfield = family < 3 ? 0x100 : 0;
            // Parts 1..5: shirt, icon, text (the shirt's colours), shorts, socks ([0] background, [1] foreground, [2] outline).
            var shirtWords = new[] { shirt[1], shirt[0], shirt[2], shirt[0], shirt[1] };
            for (var part = 1; part <= 5; part++)
            {
                var colours = part == 4 ? new[] { shorts[0], shorts[1], shorts[2], shorts[0], shorts[1] }
                    : part == 5 ? new[] { socks[0], socks[1], socks[2], socks[0], socks[1] } : shirtWords;
                var block = Heap.Alloc(40);
                for (var i = 0; i < 5; i++) Marshal.WriteInt32(block, i * 4, (int)colours[i]);
                Marshal.WriteInt32(block, 20, part == 1 ? style : 1);
                Marshal.WriteInt32(block, 32, (int)((uint)(part == 1 ? back : 0) << 28 | (uint)part << 24 | (uint)kit << 16 | (uint)season));
                Marshal.WriteInt32(block, 36, outfield);
                blocks.Add(block);
            }
        }
        var list = Heap.Alloc(0xA0);
        Vector(list + 0x78, blocks);
        Marshal.WriteIntPtr(club.Address, 0xB0, list);
    }

    // A {begin, end, capacity} vector of pointers at `at`.
    static void Vector(IntPtr at, List<IntPtr> items)
    {
        var data = Heap.Alloc(Math.Max(8, items.Count * 8));
        for (var i = 0; i < items.Count; i++) Marshal.WriteIntPtr(data, i * 8, items[i]);
        Marshal.WriteIntPtr(at, 0, data);
        Marshal.WriteIntPtr(at, 8, data + items.Count * 8);
        Marshal.WriteIntPtr(at, 16, data + items.Count * 8);
    }

    // A string as the game keeps it: a 32-bit length, then UTF-8 bytes.
    static IntPtr Text(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var at = Heap.Alloc(4 + bytes.Length);
        Marshal.WriteInt32(at, bytes.Length);
        Marshal.Copy(bytes, 0, at + 4, bytes.Length);
        return at;
    }

    static IntPtr _module;

    static (IntPtr Club, IntPtr Record) Vtables()
    {
        if (_module == IntPtr.Zero) _module = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "game_plugin.dll"));
        return (NativeLibrary.GetExport(_module, "club_vtable"), NativeLibrary.GetExport(_module, "record_vtable"));
    }

    /// Bump allocation in fresh read-write pages from kernel32's VirtualAlloc, the first asked for at 0x10000000.
    static class Heap
    {
        const int ChunkSize = 4 << 20;
        static readonly List<IntPtr> Chunks = new();
        static int _used;

        [DllImport("kernel32.dll")]
        static extern IntPtr VirtualAlloc(IntPtr address, IntPtr size, uint type, uint protect);

        public static IntPtr Alloc(int size)
        {
            size = (size + 15) & ~15;
            if (size > ChunkSize) throw new InvalidOperationException("object too large for the world heap");
            if (Chunks.Count == 0 || _used + size > ChunkSize)
            {
                var hint = Chunks.Count == 0 ? (IntPtr)0x10000000 : Chunks[^1] + ChunkSize;
                var chunk = VirtualAlloc(hint, (IntPtr)ChunkSize, 0x3000, 4);
                if (chunk == IntPtr.Zero) throw new OutOfMemoryException("VirtualAlloc gave no memory for the world");
                Chunks.Add(chunk);
                _used = 0;
            }
            var at = Chunks[^1] + _used;
            _used += size;
            return at;
        }
    }
}
