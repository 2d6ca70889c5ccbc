// Stand-in for the game's match and dressing-room screens as the start drives them (the real game isn't on these machines).
using FM.Match;
using FM.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using SI.Match;
using UnityEngine;

namespace GameStandIn;

public static partial class Game
{
    private static readonly string[] MatchKits = { "home", "away", "third" };

    /// <summary>Creates the live ResourcesSubsystem, its map read from the graphics folder's configs.</summary>
    internal static void StartResources(string graphicsFolder) => ResourcesSubsystem.Create(graphicsFolder);

    /// <summary>
    /// Prepares a match's characters as the game does: per team a keeper and two players through the batch
    /// iterator and a substitute keeper through the single one, then loads each one's kit texture.
    /// Sides are "id", "id:kit" or "id:kit:gk_kit". One line per character.
    /// </summary>
    public static List<string> Match(string home, string away)
    {
        var factory = new MatchCharacterFactory();
        var starters = new List<MatchCharacterFactory.PreparedCharacter>();
        var substitutes = new List<MatchCharacterSetup>();
        foreach (var (side, isHome) in new[] { (home, true), (away, false) })
        {
            var (club, kit, keeperKit) = MatchSide(side);
            var team = new TeamKitSetup { teamID = (int)club.Id, kitType = kit, dontUseLicensedKits = club.LicensedKitsDisallowed };
            if (isHome) factory.m_homeKitSetup = team; else factory.m_awayKitSetup = team;
            MatchCharacterSetup Character(bool keeper) => new()
            {
                teamID = team.teamID, IsGoalkeeper = keeper, EntityKind = EntityKind.Player,
                kitSetup = ShirtKit(club, keeper ? keeperKit : kit),
                licensedTextureResourceID = $"graphics/pictures/team/{club.Id}/kit_textures/{MatchKits[kit]}",
            };
            starters.AddRange(new[] { true, false, false }.Select(keeper => new MatchCharacterFactory.PreparedCharacter { Setup = Character(keeper) }));
            substitutes.Add(Character(true));
        }
        var batch = new MatchCharacterFactory._CreateKits_d__41 { __4__this = factory, characters = new Il2CppReferenceArray<MatchCharacterFactory.PreparedCharacter>(starters.ToArray()) };
        while (batch.MoveNext()) { }
        foreach (var setup in substitutes)
        {
            var single = new MatchCharacterFactory._CreateKitAndCopyToTextureArray_d__42 { __4__this = factory, characterSetup = setup };
            while (single.MoveNext()) { }
        }
        return factory.Prepared.Select(setup =>
        {
            var id = setup.licensedTextureResourceID;
            var texture = factory.GetLicensedKitTexture(id);
            if (texture == null)
                texture = factory.GetLoadedKitTexture(id);
            var what = $"{setup.teamID} {(setup.IsGoalkeeper ? "keeper" : "player")} {id}";
            return texture == null ? what + " none"
                : $"{what} {texture.width}x{texture.height} {RgbText(texture.GetPixel(texture.width / 2, texture.height / 2))} tex#{(long)texture.Pointer:X}";
        }).ToList();
    }

    /// <summary>Opens a team's dressing room: the hanger copy of its home kit, as its centre pixel.</summary>
    public static string DressingRoom(uint teamId)
    {
        var club = World.Current.ById(teamId) ?? throw new ArgumentException($"no club {teamId}");
        var map = UnityEngine.Object.FindObjectOfType<ResourcesSubsystem>()?.m_resourceMap;
        var kit = map != null && map.TryGetValue($"graphics/pictures/team/{teamId}/kit_textures/home", out var file) ? ResourcesSubsystem.LoadPicture(file) : null;
        var fromGraphicsFolder = kit != null;
        if (!fromGraphicsFolder)
        {
            var shirt = club.KitColours(0, 1);
            if (shirt == null)
                return $"hangers {teamId}: no home kit";
            kit = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = $"kit {teamId} home" };
            kit.SetPixels32(Enumerable.Repeat(World.ToColour32(shirt[1]), 16 * 16).ToArray());
            kit.Apply();
        }
        var hung = new KitHangerView().CopyKitTexture(kit, fromGraphicsFolder);
        return $"hangers {teamId}: {RgbText(hung.GetPixel(hung.width / 2, hung.height / 2))}";
    }

    // "id[:kit[:gk_kit]]" → the club, the kit index it wears, and the kit family its keeper wears (3..5).
    private static (ClubData Club, int Kit, int KeeperKit) MatchSide(string side)
    {
        var parts = side.Trim().ToLowerInvariant().Split(':');
        var club = uint.TryParse(parts[0], out var id) ? World.Current.ById(id) : null;
        var kit = Array.IndexOf(MatchKits, parts.Length > 1 ? parts[1] : "home");
        var keeper = parts.Length > 2 ? parts[2] : "gk_" + (kit < 0 ? "" : MatchKits[kit]);
        var keeperKit = keeper.StartsWith("gk_") ? Array.IndexOf(MatchKits, keeper[3..]) : -1;
        if (club == null || kit < 0 || keeperKit < 0 || parts.Length > 3)
            throw new ArgumentException($"not a team for a match: {side} (id[:home|away|third[:gk_home|gk_away|gk_third]])");
        return (club, kit, keeperKit + 3);
    }

    // A kit family's shirt colours from the club's kit block in memory: background = colour 1, foreground = colour 0.
    private static PlayerKitSetup ShirtKit(ClubData club, int family)
    {
        var shirt = club.KitColours(family, 1);
        return new PlayerKitSetup
        {
            shirtBackgroundColor = shirt == null ? default : World.ToColour32(shirt[1]),
            shirtForegroundColor = shirt == null ? default : World.ToColour32(shirt[0]),
        };
    }

    private static string RgbText(Color colour)
    {
        Color32 c = colour;
        return $"#{c.r:X2}{c.g:X2}{c.b:X2}";
    }
}
