/*
 * Finds the game's club objects and their kit blocks by reading this process's own memory, then
 * caches them by club id. The first EnsureClubs call calibrates. It scans committed private memory
 * for objects whose first word points into the game module and whose id is stored twice, picks the
 * club class by testing its kit lists, and picks a record class whose objects point back at found
 * clubs. Later calls rescan only for those two vtables, when cached entries stop validating or an
 * id is unknown. The caches are shared statics, and Prepare and GoalkeeperShirts hold Gate while
 * they use them.
 */
namespace FM27Plugins;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

static partial class ClubMemory
{
    const string GameModule = "game_plugin.dll";

    /// <summary>
    /// Byte offsets into game objects: the id and its copy, the club's kit child pointer, the
    /// begin/end pair of that child's block list, and the size of one kit block.
    /// </summary>
    internal const int IdOffset = 0xc, KitChild = 0xb0, VectorBegin = 0x78, BlockSize = 0x28;
    /// <summary>
    /// Within a kit block, the 32-bit tag packs kit (bits 16–23) and part (bits 24–27 in Identify);
    /// the flag word holds OutfieldFlag.
    /// </summary>
    internal const int TagOffset = 0x20, FlagOffset = 0x24;
    internal const uint OutfieldFlag = 0x100;
    /// <summary>
    /// ChunkSize is 4 MiB, the most one scan read covers. Classes with fewer than MinInstances
    /// objects are never picked, and PickClass tests about SampleSize objects of each class.
    /// </summary>
    const int IdCopyOffset = 0x10, MaxKitBlocks = 1024, ChunkSize = 4 << 20, MinInstances = 100, SampleSize = 64, RecordObjectOffset = 0x30;

    /// <summary>
    /// Zero until Calibrate succeeds. EnsureClubs uses a zero club vtable to decide whether
    /// calibration is still needed.
    /// </summary>
    static ulong _clubVtable, _recordVtable;

    internal const uint MemCommit = 0x1000;
    /// <summary>
    /// VirtualQuery values: only private regions without no-access or guard protection are scanned.
    /// </summary>
    const uint MemPrivate = 0x20000, PageNoAccess = 0x1, PageGuard = 0x100;

    /// <summary>
    /// Part numbers as Identify returns them; GoalkeeperShirts keeps only blocks whose part equals
    /// the shirt entry.
    /// </summary>
    public static readonly Dictionary<string, int> Parts = new()
        { ["shirt"] = 1, ["icon"] = 2, ["text"] = 3, ["shorts"] = 4, ["socks"] = 5 };

    /// <summary>
    /// Serializes every use of the shared caches below, since Prepare runs them on a pool thread.
    /// </summary>
    internal static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Club id to club object address; ById keeps the first address found when an id occurs twice.
    /// </summary>
    internal static Dictionary<uint, ulong> _clubs = [];
    /// <summary>
    /// Ids that already caused one failed rescan, so repeated lookups of an absent club don't
    /// rescan each time.
    /// </summary>
    static readonly HashSet<uint> Missing = [];
    /// <summary>
    /// Record addresses by club id; every candidate is kept and KnownRecord picks the first that
    /// still validates.
    /// </summary>
    static Dictionary<uint, List<ulong>> _records = [];
    static readonly HashSet<uint> MissingRecords = [];

    /// The game's own process, whose memory is only ever read.
    internal static readonly IntPtr Self = GetCurrentProcess();

    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")]
    static extern IntPtr VirtualQuery(
        IntPtr address, out MemoryBasicInformation info, IntPtr length);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(
        IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);

    /// Works out FM's clubs now, when a save's loaded, so clubs in another match
    /// are there when they're asked for. Off the main thread; doesn't wait.
    public static void Prepare() => Task.Run(async () =>
    {
        // Waits for Gate, so a lookup already running finishes before this one starts.
        await Gate.WaitAsync();
        try
        {
            EnsureClubs();
        }
        catch (Exception e)
        {
            // A failure here is only logged; the next lookup retries through EnsureClubs.
            PluginLog.Warn($"finding FM's clubs: {e.Message}");
        }
        finally
        {
            Gate.Release();
        }
    });

    /// <summary>
    /// Precondition for every lookup: calibrated vtables and a club cache that still matches
    /// memory.
    /// </summary>
    internal static void EnsureClubs()
    {
        // Only the first five enumerated cache entries are rechecked. If any no longer has the
        // club vtable and both id copies, or the cache is empty, the whole cache is rebuilt.
        if (_clubVtable == 0)
            Calibrate();
        else if (_clubs.Count == 0 || _clubs.Take(5).Any(c => !IsClub(c.Value, c.Key)))
            Rescan();
    }

    static void Rescan()
    {
        // Clearing both missing sets lets every id that failed earlier trigger one fresh rescan.
        ScanClubsAndRecords();
        Missing.Clear();
        MissingRecords.Clear();
    }

    /// Which kit and which part a kit block is for.
    internal static (int Kit, int Part) Identify(byte[] block)
    {
        var tag = BitConverter.ToUInt32(block, TagOffset);
        var flags = BitConverter.ToUInt32(block, FlagOffset);
        // Example: a tag of 0x01020000 gives kit byte 2 and part 1. With OutfieldFlag set the kit
        // stays 2; otherwise it becomes 5. Kit bytes above 2 are always shifted by 3.
        var kit = (int)(tag >> 16 & 0xff);
        return (kit <= 2 && (flags & OutfieldFlag) != 0 ? kit : kit + 3, (int)(tag >> 24) & 0xf);
    }

    /// The shirt blocks of each of the club's current goalkeeper kits, by kit.
    public static async Task<Dictionary<int, List<(uint Shirt, uint LowerWear)>>>
        GoalkeeperShirts(uint clubId)
    {
        await Gate.WaitAsync();
        try
        {
            var result = new Dictionary<int, List<(uint, uint)>>();
            // FindClub runs before iteration, so an unknown club throws from here and the finally
            // still releases Gate.
            foreach (var block in KitBlockData(FindClub(clubId)))
            {
                var (kit, part) = Identify(block);
                // Only kits numbered 3 or more after Identify's remapping count, which means
                // blocks without OutfieldFlag or with a raw kit byte above 2.
                if (kit < 3 || part != Parts["shirt"] || !IsCurrentKit(block)) continue;
                if (!result.TryGetValue(kit, out var pairs))
                    result[kit] = pairs = [];
                // Each tuple holds the 32-bit values at block offsets 4 and 0, in that order.
                pairs.Add((BitConverter.ToUInt32(block, 4), BitConverter.ToUInt32(block, 0)));
            }
            return result;
        }
        finally
        {
            Gate.Release();
        }
    }

    internal static bool IsCurrentKit(byte[] block)
    {
        // The low 16 bits of the same tag word that Identify reads kit and part from.
        var season = BitConverter.ToUInt16(block, TagOffset);
        // A zero value also counts as current.
        return season == 0 || season >= 2026;
    }

    internal static IEnumerable<byte[]> KitBlockData(ulong club)
    {
        List<ulong> blocks;
        // KitBlocks runs before any yield, outside the loop, so its failure yields an empty
        // sequence instead of throwing to the caller.
        try
        {
            blocks = KitBlocks(club);
        }
        catch (InvalidOperationException)
        {
            yield break;
        }
        foreach (var block in blocks)
        {
            // Blocks that can't be read in full are skipped rather than ending the sequence.
            var data = TryRead(block, BlockSize);
            if (data != null) yield return data;
        }
    }

    /// <summary>
    /// Returns 0 when no cached record for the id still has the record vtable, both id copies, and
    /// a pointer to this exact club object.
    /// </summary>
    internal static ulong KnownRecord(uint clubId, ulong club) =>
        _records.TryGetValue(clubId, out var records)
            ? records.FirstOrDefault(r => IsRecord(r, clubId, club))
            : 0;

    internal static ulong FindRecord(uint clubId, ulong club)
    {
        // Calibrate leaves the record vtable at zero when it finds no record class, and then no
        // record lookup can succeed.
        if (_recordVtable == 0)
            throw new InvalidOperationException("the game's club records weren't found");
        var record = KnownRecord(clubId, club);
        // The first miss for an id rescans once; MissingRecords stays filled afterwards, so later
        // misses for that id throw without scanning until Rescan or Calibrate clears it.
        if (record == 0 && MissingRecords.Add(clubId))
        {
            ScanClubsAndRecords();
            record = KnownRecord(clubId, club);
        }
        if (record == 0)
            throw new InvalidOperationException($"club {clubId} has no record in the game's data");
        return record;
    }

    static bool IsRecord(ulong address, uint clubId, ulong club)
    {
        // Reads 0x38 bytes: vtable, id, id copy, and the club pointer at RecordObjectOffset.
        var data = TryRead(address, RecordObjectOffset + 8);
        return data != null &&
               BitConverter.ToUInt64(data, 0) == _recordVtable &&
               BitConverter.ToUInt32(data, IdOffset) == clubId &&
               BitConverter.ToUInt32(data, IdCopyOffset) == clubId &&
               BitConverter.ToUInt64(data, RecordObjectOffset) == club;
    }

    /// Looks a club up by its id in FM's memory, scanning only when it
    /// can't already find it.
    internal static ulong FindClub(uint clubId)
    {
        EnsureClubs();
        // A cached address is used only after it is re-checked, because the object may have moved
        // or been freed.
        if (_clubs.TryGetValue(clubId, out var club) && IsClub(club, clubId)) return club;
        if (Missing.Add(clubId))
        {
            // Rescan clears Missing, so the id is added again on the next line. A later lookup of
            // the same id then throws without another scan.
            Rescan();
            if (_clubs.TryGetValue(clubId, out club) && IsClub(club, clubId)) return club;
            Missing.Add(clubId);
        }
        throw new InvalidOperationException($"club {clubId} isn't in the game's data");
    }

    static bool IsClub(ulong address, uint clubId)
    {
        // Reads 0x14 bytes, enough for the vtable word and both 32-bit id copies.
        var data = TryRead(address, IdCopyOffset + 4);
        return data != null &&
               BitConverter.ToUInt64(data, 0) == _clubVtable &&
               BitConverter.ToUInt32(data, IdOffset) == clubId &&
               BitConverter.ToUInt32(data, IdCopyOffset) == clubId;
    }

    internal static List<ulong> KitBlocks(ulong club)
    {
        // Read throws if the club's child pointer can't be read; a null child means no kits.
        var kits = BitConverter.ToUInt64(Read(club + KitChild, 8), 0);
        if (kits == 0)
            throw new InvalidOperationException("the club has no kits in the game");
        // The kit list is a begin/end pair VectorBegin bytes into the kit child, limited to
        // MaxKitBlocks entries.
        return PointerList(kits + VectorBegin, MaxKitBlocks) ??
               throw new InvalidOperationException("the club's kit list doesn't look right");
    }

    /// <summary>
    /// Reads a begin/end pointer pair. Returns null when it is unreadable, begin is zero, the range
    /// is reversed, its length isn't a multiple of 8, or it has more than max entries. Example:
    /// begin 0x1000 and end 0x1018 give three slots, and zero slots are dropped from the result.
    /// </summary>
    internal static List<ulong>? PointerList(ulong address, int max)
    {
        var header = TryRead(address, 16);
        if (header == null) return null;
        var begin = BitConverter.ToUInt64(header, 0);
        var end = BitConverter.ToUInt64(header, 8);
        if (begin == end) return [];
        if (begin == 0 || end < begin || (end - begin) % 8 != 0 || (end - begin) / 8 > (ulong)max)
            return null;
        var data = TryRead(begin, (int)(end - begin));
        if (data == null) return null;
        var pointers = new List<ulong>();
        for (var i = 0; i < data.Length; i += 8)
        {
            var pointer = BitConverter.ToUInt64(data, i);
            if (pointer != 0) pointers.Add(pointer);
        }
        return pointers;
    }

    static void Calibrate()
    {
        var timer = Stopwatch.StartNew();
        var module = GameModuleRange();
        // One full scan serves both picks below, keyed by every vtable that points into the game
        // module.
        var byVtable = ObjectsWithRepeatedId(v => v >= module.Start && v < module.End);
        var clubVtable = PickClass(byVtable, 0, KitListLooksValid);
        if (clubVtable == 0)
            throw new InvalidOperationException("couldn't find FM's clubs in memory (is a save loaded?)");
        _clubVtable = clubVtable;
        _clubs = ById(byVtable[clubVtable]);
        Missing.Clear();
        PluginLog.Info($"found {_clubs.Count} clubs in FM's memory ({GameModule}+0x{clubVtable - module.Start:X}, {timer.Elapsed.TotalSeconds:0.0}s)");

        var clubObjects = new HashSet<ulong>(_clubs.Values);
        // The club vtable is excluded, and a record class is accepted when its object's word at
        // RecordObjectOffset is one of the clubs just found.
        _recordVtable = PickClass(byVtable, clubVtable, address =>
        {
            var data = TryRead(address + RecordObjectOffset, 8);
            return data != null && clubObjects.Contains(BitConverter.ToUInt64(data, 0));
        });
        _records = _recordVtable == 0 ? new() : RecordsById(byVtable[_recordVtable]);
        MissingRecords.Clear();
        if (_recordVtable == 0)
        {
            // Clubs stay usable; only record lookups fail from here on.
            PluginLog.Warn("found no club records in FM's memory: the Allow licensed kits setting can't be read");
            return;
        }
        PluginLog.Info($"found {_records.Count} club records ({GameModule}+0x{_recordVtable - module.Start:X})");
    }

    /// The class whose sampled objects mostly pass the test, weighed by how
    /// many objects it has.
    static ulong PickClass(
        Dictionary<ulong, List<(ulong Address, uint Id)>> byVtable, ulong exclude, Func<ulong, bool> test)
    {
        ulong best = 0;
        double bestScore = 0;
        foreach (var (vtable, objects) in byVtable)
        {
            if (vtable == exclude || objects.Count < MinInstances) continue;
            // Example: 1000 objects give step (1000 + 63) / 64 = 15, so every 15th object is
            // tested, 67 in all.
            var step = (objects.Count + SampleSize - 1) / SampleSize;
            int sampled = 0, passed = 0;
            for (var i = 0; i < objects.Count; i += step)
            {
                sampled++;
                if (test(objects[i].Address)) passed++;
            }
            var ratio = (double)passed / sampled;
            // Score favours big classes. 1000 objects at 0.6 beat 150 at 1.0, but ratios under 0.5
            // are never picked.
            var score = objects.Count * ratio;
            if (ratio >= 0.5 && score > bestScore)
            {
                best = vtable;
                bestScore = score;
            }
        }
        return best;
    }

    static void ScanClubsAndRecords()
    {
        // Rescans only look for the two known vtables. The record vtable is left out while it is
        // zero, so no other class can be mistaken for records.
        var byVtable = ObjectsWithRepeatedId(v => v == _clubVtable || (_recordVtable != 0 && v == _recordVtable));
        // A vtable with no objects left gives an empty cache instead of a missing-key error.
        _clubs = ById(byVtable.GetValueOrDefault(_clubVtable) ?? new List<(ulong, uint)>());
        _records = _recordVtable == 0
            ? new()
            : RecordsById(byVtable.GetValueOrDefault(_recordVtable) ?? new List<(ulong, uint)>());
    }

    static Dictionary<uint, List<ulong>> RecordsById(List<(ulong Address, uint Id)> records) =>
        records.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.Select(r => r.Address).ToList());

    static Dictionary<uint, ulong> ById(List<(ulong Address, uint Id)> objects) =>
        objects.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First().Address);

    /// Every object whose first word passes the vtable test and whose id is
    /// written twice, grouped by that vtable.
    static Dictionary<ulong, List<(ulong Address, uint Id)>> ObjectsWithRepeatedId(Func<ulong, bool> vtable)
    {
        var found = new Dictionary<ulong, List<(ulong Address, uint Id)>>();
        Scan((address, bytes, offset) =>
        {
            var candidate = BitConverter.ToUInt64(bytes, offset);
            if (!vtable(candidate)) return;
            var id = BitConverter.ToUInt32(bytes, offset + IdOffset);
            // An id of 0 is rejected. The same id at both IdOffset and IdCopyOffset is what marks a
            // candidate object.
            if (id == 0 || id != BitConverter.ToUInt32(bytes, offset + IdCopyOffset)) return;
            // Scan calls this visitor from several threads, so additions to the shared dictionary
            // are locked.
            lock (found)
            {
                if (!found.TryGetValue(candidate, out var objects))
                    found[candidate] = objects = [];
                objects.Add((address, id));
            }
        });
        return found;
    }

    static bool KitListLooksValid(ulong owner)
    {
        try
        {
            var blocks = KitBlocks(owner);
            return blocks.Count > 0 && blocks.Take(8).All(block =>
            {
                var data = TryRead(block + TagOffset, 4);
                if (data == null) return false;
                var tag = BitConverter.ToUInt32(data, 0);
                var kit = tag >> 16 & 0xff;
                var part = tag >> 24 & 0xff;
                return kit <= 5 && part >= 1 && part <= 63;
            });
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Module bounds, used so only words pointing into the game module's image count as candidate
    /// vtables.
    /// </summary>
    static (ulong Start, ulong End) GameModuleRange()
    {
        foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
        {
            if (!string.Equals(module.ModuleName, GameModule, StringComparison.OrdinalIgnoreCase)) continue;
            var start = (ulong)module.BaseAddress.ToInt64();
            return (start, start + (ulong)module.ModuleMemorySize);
        }
        throw new InvalidOperationException($"{GameModule} isn't loaded");
    }

    /// Reads the process's private memory in chunks, on a few threads, and
    /// hands every 8-byte aligned offset to the visitor.
    static void Scan(Action<ulong, byte[], int> visit)
    {
        var chunks = new List<(ulong Start, int Length)>();
        foreach (var (start, size) in PrivateRegions())
            for (ulong offset = 0; offset < size; offset += ChunkSize)
                chunks.Add((start + offset, (int)Math.Min((ulong)ChunkSize, size - offset)));

        // Parallelism is half the processor count, kept between 1 and 6: 16 processors give 6 and
        // 1 processor gives 1. Each worker reuses one 4 MiB buffer.
        Parallel.ForEach(
            chunks,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 6) },
            () => new byte[ChunkSize],
            (chunk, _, buffer) =>
            {
                // A chunk that fails to read, or is read only partly, is skipped whole.
                if (!ReadProcessMemory(Self, (IntPtr)chunk.Start, buffer, (IntPtr)chunk.Length, out var read) ||
                    (long)read < chunk.Length)
                    return buffer;
                // The bound keeps the visitor's read of the second id copy, at IdCopyOffset + 4 bytes
                // past the offset, inside the chunk.
                for (var offset = 0; offset + IdCopyOffset + 4 <= chunk.Length; offset += 8)
                    visit(chunk.Start + (ulong)offset, buffer, offset);
                return buffer;
            },
            _ => { });
    }

    /// Every committed, private region that is neither no-access nor guarded, from VirtualQuery's
    /// walk of the address space.
    static IEnumerable<(ulong Start, ulong Size)> PrivateRegions()
    {
        ulong address = 0;
        var length = (IntPtr)Marshal.SizeOf<MemoryBasicInformation>();
        // The walk ends when VirtualQuery returns zero, which it does past the highest address it
        // can describe.
        while (VirtualQuery((IntPtr)address, out var info, length) != IntPtr.Zero)
        {
            var start = (ulong)info.BaseAddress.ToInt64();
            var size = (ulong)info.RegionSize.ToInt64();
            if (info.State == MemCommit && info.Type == MemPrivate && (info.Protect & (PageNoAccess | PageGuard)) == 0)
                yield return (start, size);
            // Each step resumes right after the current region, whether or not that region was
            // kept.
            address = start + size;
        }
    }

    /// <summary>
    /// Like TryRead, but a failed or short read throws instead of returning null.
    /// </summary>
    internal static byte[] Read(ulong address, int length) =>
        TryRead(address, length) ?? throw new InvalidOperationException(
            $"couldn't read the game's memory at 0x{address:X}");

    internal static byte[]? TryRead(ulong address, int length)
    {
        var buffer = new byte[length];
        // A partial read counts as failure, so callers never see a half-filled buffer.
        return ReadProcessMemory(Self, (IntPtr)address, buffer, (IntPtr)length, out var read) &&
               (ulong)read == (ulong)length
            ? buffer
            : null;
    }

    /// <summary>
    /// Filled by VirtualQuery, so field order and types must keep matching the Windows memory
    /// information layout.
    /// </summary>
    struct MemoryBasicInformation
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }
}
