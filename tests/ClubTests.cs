/*
 * Club and league tests start the game through GameRun, read JSON from the bridge's /v1/teams and
 * /v1/leagues routes, and check values from the game's data by club id. The club list gives names,
 * league and nation without kits, while a single club adds its kits, colours, logo path,
 * licensed-kit flag and the club it borrows kits from. Unknown ids come back as 404 with an error
 * text.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Tests;

/// Clubs, a club and a league, read from the game's memory.
public class ClubTests
{
    [Fact]
    public async Task ListsEveryClubWithLeagueAndNation()
    {
        using var game = new GameRun().Start();
        var clubs = (await game.Get("/v1/teams"))["clubs"]!.AsArray();

        // The list covers every club in the game's data, at least 120 of them here.
        Assert.True(clubs.Count >= 120);
        var names = clubs.Select(c => (string)c!["name"]!).ToList();
        // Names must already be in case-insensitive order under the current culture; OrderBy is
        // stable, so names equal when case is ignored keep their order and the comparison still
        // holds.
        Assert.Equal(names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase), names);
        var northbridge = clubs.Single(c => (string)c!["id"]! == "1001")!;
        Assert.Equal("Northbridge Athletic Football Club", (string)northbridge["fullName"]!);
        Assert.False((bool)northbridge["women"]!);
        Assert.Equal("10", (string)northbridge["league"]!["id"]!);
        Assert.Equal("Northland Premier Division", (string)northbridge["league"]!["name"]!);
        Assert.Equal("Northland", (string)northbridge["nation"]!["name"]!);
        Assert.Equal("NDL", (string)northbridge["nation"]!["code"]!);
        // Each club's nation code comes from its own nation, so 2002 reads a different code from
        // 1001.
        Assert.Equal("SMK", (string)clubs.Single(c => (string)c!["id"]! == "2002")!["nation"]!["code"]!);
        Assert.True((bool)clubs.Single(c => (string)c!["id"]! == "1007")!["women"]!);
        // The list is a summary: no entry carries kits or colours, which only the single-club
        // route returns.
        Assert.All(clubs, c => Assert.Null(c!["kits"] ?? c["colours"]));
    }

    [Fact]
    public async Task OneClubWithItsKitsAndColours()
    {
        using var game = new GameRun().Start();
        var club = (await game.Get("/v1/teams/1001"))["club"]!;

        // The assertion compares sequences, so the route has to list the kits in this order.
        Assert.Equal(["home", "away", "third", "gk_home", "gk_away"], club["kits"]!.AsArray().Select(k => (string)k!));
        var home = club["colours"]!["home"]!;
        Assert.Equal("#1C3F94", (string)home["background"]!);
        Assert.Equal("#FFFFFF", (string)home["foreground"]!);
        Assert.Equal("#0A1F4D", (string)home["outline"]!);
        Assert.Equal(2, (int)home["style"]!);
        Assert.Equal(1, (int)home["backStyle"]!);
        Assert.Equal("#FFFFFF", (string)home["shorts"]!["background"]!);
        Assert.Equal("#1C3F94", (string)home["socks"]!["background"]!);
        Assert.Equal("#FF8C00", (string)club["colours"]!["gk_away"]!["background"]!);
        // The logo is a relative bridge path, served by the logo route that PictureTests reads.
        Assert.Equal("/v1/teams/1001/logo.png", (string)club["logo"]!);
        // kitsFrom is absent for a club wearing its own kits, so the node is null rather than an
        // empty object.
        Assert.Null(club["kitsFrom"]);
        Assert.True((bool)club["allowLicensedKits"]!);

        // A club lists only the kits it has: 1002 has no third or goalkeeper away kit.
        Assert.Equal(["home", "away", "gk_home"], (await game.Get("/v1/teams/1002"))["club"]!["kits"]!.AsArray().Select(k => (string)k!));
        Assert.False((bool)(await game.Get("/v1/teams/1003"))["club"]!["allowLicensedKits"]!);
    }

    [Fact]
    public async Task KitsComeFromTheClubThatPassesThemOn()
    {
        using var game = new GameRun().Start();
        // Returns the kitsFrom node, or null when the club wears its own kits.
        async Task<JsonNode?> KitsFrom(int id) => (await game.Get($"/v1/teams/{id}"))["club"]!["kitsFrom"];

        // The women's side without an outfield kit wears its partner's; a reserve side its parent's,
        // when the parent lends them; a feeder whose affiliation passes the parent's kits on.
        Assert.Equal("1001", (string)(await KitsFrom(1007))!["id"]!);
        Assert.Equal("Northbridge", (string)(await KitsFrom(1007))!["name"]!);
        Assert.Equal("1005", (string)(await KitsFrom(1006))!["id"]!);
        Assert.Equal("2002", (string)(await KitsFrom(2003))!["id"]!);
        // A parent with its own kits that doesn't lend them, and a side that opts out, leave the kits alone.
        Assert.Null(await KitsFrom(1009));
        Assert.Null(await KitsFrom(2006));
    }

    [Fact]
    public async Task LeagueWithItsClubs()
    {
        using var game = new GameRun().Start();
        var league = (await game.Get("/v1/leagues/20"))["league"]!;

        Assert.Equal("Southmark First League", (string)league["name"]!);
        Assert.Equal("SMK", (string)league["nation"]!["code"]!);
        var teams = league["teams"]!.AsArray();
        Assert.Equal(["Castelmar", "Castelmar B", "Lunaria", "Lunaria Reserves", "Port Aldery", "Sorrelbay", "Vireo"],
            teams.Select(t => (string)t!["name"]!));
        Assert.All(teams, t => Assert.NotNull(t!["kits"]));

        // Call is used instead of Get because Get asserts a 200 answer.
        var (status, json, _) = await game.Call(HttpMethod.Get, "/v1/leagues/99");
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("no clubs in league 99", (string)json!["error"]!);
    }

    [Fact]
    public async Task UnknownClubIsNotFound()
    {
        using var game = new GameRun().Start();
        // The second id is larger than an int can hold, and it still has to come back as 404 with
        // the same message.
        foreach (var id in new[] { "777", "123456789012" })
        {
            var (status, json, _) = await game.Call(HttpMethod.Get, "/v1/teams/" + id);
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal($"club {id} isn't in the game's data", (string)json!["error"]!);
        }
    }
}
