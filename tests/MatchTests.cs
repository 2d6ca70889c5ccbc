/*
 * Goalkeeper kit tests write config.xml files and PNG pictures into the graphics folder before
 * Start, then send match commands to the test host and read the texture lines it logs. Each
 * texture line gives team, role, texture slot, picture size and a colour, so a test can tell which
 * picture a keeper wears. The plug-in's own lines starting with goalkeeper kits report counts,
 * choices and problems.
 */
namespace Tests;

/// Goalkeeper kits in 3D matches.
public class MatchTests
{
    /// A config in the graphics folder mapping goalkeeper kits to pictures beside it.
    private static void Pictures(GameRun game, string folder, params (string Slot, string From, byte[]? Png)[] kits)
    {
        // Pictures are written only for entries that have one, but every entry goes into
        // config.xml, so a slot can map to a missing picture or to one another entry wrote.
        var dir = Path.Combine(game.Graphics, folder);
        Directory.CreateDirectory(dir);
        foreach (var (_, from, png) in kits.Where(k => k.Png != null))
            File.WriteAllBytes(Path.Combine(dir, from + ".png"), png!);
        File.WriteAllLines(Path.Combine(dir, "config.xml"), kits.Select(k => $"""<record from="{k.From}" to="graphics/pictures/team/{k.Slot}"/>"""));
    }

    /// <summary>
    /// Green's 200 is C8 in hex, so its texture lines read #00C800; Orange's 255, 140 and 0 read
    /// #FF8C00.
    /// </summary>
    private static readonly byte[] Green = GameRun.Png(40, 60, (_, _) => (0, 200, 0, 255)), Orange = GameRun.Png(30, 50, (_, _) => (255, 140, 0, 255));

    [Fact]
    public async Task KeepersWearTheirGoalkeeperKits()
    {
        using var game = new GameRun();
        Pictures(game, "keepers", ("1001/kit_textures/gk_home", "keeper_home", Green), ("1001/kit_textures/gk_away", "keeper_away", Orange));
        game.Start();
        game.WaitFor("goalkeeper kits in matches on");
        // Two records map pictures, so two goalkeeper kits are counted in the graphics folder.
        game.WaitFor($"goalkeeper kits: 2 in {game.Graphics}");

        game.Send("match 1001 1002");
        // 1002 has no goalkeeper picture, so its keepers keep the home texture; waiting for two
        // lines covers both keepers.
        game.WaitForAll("1002 keeper graphics/pictures/team/1002/kit_textures/home ", 2);
        game.WaitFor("goalkeeper kits: team 1001 (home side) keeper in gk_home (the club's goalkeeper kit in the keeper's colors)");
        game.WaitFor("goalkeeper kits: 1 keeper(s) of the match's kit batch get their goalkeeper kit");
        var lines = game.Lines;
        Assert.Equal(2, lines.Count(l => l.StartsWith("1001 keeper graphics/pictures/team/1001/kit_textures/gk_home 40x60 #00C800 ")));
        // Both keepers get the one picture the plug-in holds.
        Assert.Single(lines.Where(l => l.StartsWith("1001 keeper")).Select(l => l.Split(' ')[^1]).Distinct());
        Assert.Equal(2, lines.Count(l => l.StartsWith("1001 player graphics/pictures/team/1001/kit_textures/home ")));
        // Outfield players and the other side's keepers keep the game's home textures.
        Assert.Equal(2, lines.Count(l => l.StartsWith("1002 keeper graphics/pictures/team/1002/kit_textures/home ")));

        // A picture installed and reloaded is worn in the next match.
        var (_, json, _) = await InstallTests.Install(game, "team=1002&type=gk_home", InstallTests.Package("gk_home"));
        Assert.Equal("reloaded", (string)json!["reload"]!["status"]!);
        game.Send("match 1001 1002");
        game.WaitFor("1002 keeper graphics/pictures/team/1002/kit_textures/gk_home 32x48 #0000FF");
    }

    [Fact]
    public void KitIsPickedByColoursLicenceAndLatestPicture()
    {
        using var game = new GameRun();
        Pictures(game, "a", ("1001/kit_textures/gk_home", "keeper_home", Green), ("1001/kit_textures/gk_away", "keeper_away", Orange),
            ("1003/kit_textures/gk_home", "keeper_home", null), ("2001/kit_textures/gk_home", "nothere", null));
        // A second folder maps 1003's gk_home again, to the orange picture.
        Pictures(game, "b", ("1003/kit_textures/gk_home", "other", Orange));
        game.Start();
        game.WaitFor("maps \"nothere\" to graphics/pictures/team/2001/kit_textures/gk_home, but there's no such picture next to it");

        // The keeper in the club's gk_away colours gets gk_away although the team wears home.
        game.Send("match 1001:home:gk_away 1002");
        game.WaitFor("1001 keeper graphics/pictures/team/1001/kit_textures/gk_away 30x50 #FF8C00");
        game.WaitFor("goalkeeper kits: team 1001 (home side) keeper in gk_away (the club's goalkeeper kit in the keeper's colors)");

        // A team without licensed kits keeps the game's kit, said once.
        game.Send("match 1003 1001:away");
        // 1003 has licensed kits off, as ClubTests shows, so its keeper keeps the game's home
        // texture.
        game.WaitFor("1003 keeper graphics/pictures/team/1003/kit_textures/home");
        game.WaitFor("goalkeeper kits: team 1003 (home side) plays without licensed kits in this match, keeper keeps the game's kit");
        // Single over the whole log: the notice is written once, not once per keeper.
        Assert.Single(game.Lines, l => l.Contains("team 1003 (home side) plays without licensed kits"));

        // Two configs for one slot: the later one read wins.
        var twice = game.WaitFor("goalkeeper kits: two pictures for team 1003 gk_home");
        Assert.EndsWith("(using the second)", twice);

        // A changed picture is read again for the next match.
        File.WriteAllBytes(Path.Combine(game.Graphics, "a", "keeper_home.png"), GameRun.Png(20, 20, (_, _) => (0, 0, 0, 255)));
        game.Send("match 1001 1002");
        game.WaitFor("1001 keeper graphics/pictures/team/1001/kit_textures/gk_home 20x20 #000000");
    }

    [Fact]
    public void MatchKitsOffLeavesKeepersAlone()
    {
        using var game = new GameRun();
        Pictures(game, "keepers", ("1001/kit_textures/gk_home", "keeper_home", Green));
        // With MatchKits false no goalkeeper kits line appears at all, not even the count at load.
        game.Start(("Goalkeepers/MatchKits", "false"));
        game.Send("match 1001 1002");
        game.WaitFor("1001 keeper graphics/pictures/team/1001/kit_textures/home ");
        Assert.DoesNotContain(game.Lines, l => l.Contains("goalkeeper kits"));
    }
}
