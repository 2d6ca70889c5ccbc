/*
 * Install tests post a zip package to the bridge's /v1/kits route with the target club and kit
 * kind in the query. They then check the JSON answer, the files written under the kits folder,
 * older configs that mapped the same slot, and what the game reports afterwards through the club
 * route and the test host's commands. Package builds the zip that each install here sends, Install
 * is the POST helper, and MatchTests reuses both.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Tests;

/// Kit installs from the creator, and reloads.
public class InstallTests
{
    /// <summary>
    /// Shirt colours for colours.json; the second, #0000FF, is the one later read back as the kit's
    /// background.
    /// </summary>
    private static readonly string[] Shirt = ["#FFFFFF", "#0000FF", "#000080", "#111111", "#222222"];

    /// A package made for 2002's home kit: two pictures, its config.xml and a colours JSON.
    public static byte[] Package(string kit = "home", byte[]? picture = null)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
        {
            void Add(string name, byte[] data) { using var s = zip.CreateEntry(name).Open(); s.Write(data); }
            // Without a picture given, shirt.png is 32x48 plain blue, the size and colour the
            // match line after the install shows.
            Add("shirt.png", picture ?? GameRun.Png(32, 48, (_, _) => (0, 0, 255, 255)));
            Add("shirt_back.png", GameRun.Png(8, 8, (_, _) => (255, 255, 255, 255)));
            // The package's config maps its shirt picture to 2002's slot for the given kit; an
            // install rewrites it for the target club and kit.
            Add("config.xml", Encoding.UTF8.GetBytes($"""
                <record_list>
                  <record from="shirt" to="graphics/pictures/team/2002/kit_textures/{kit}"/>
                </record_list>
                """));
            Add("colours.json", Encoding.UTF8.GetBytes(new JsonObject
            {
                [kit] = new JsonObject
                {
                    ["shirt"] = new JsonObject { ["colors"] = new JsonArray(Shirt.Select(c => (JsonNode)c!).ToArray()), ["design"] = 3, ["backStyle"] = 2 },
                    ["shorts"] = new JsonObject { ["colors"] = new JsonArray("#000080", "#FFFFFF", "#000000", "#000000", "#000000") },
                },
            }.ToJsonString()));
        }
        return output.ToArray();
    }

    public static Task<(HttpStatusCode Status, JsonNode? Json, HttpResponseMessage Response)> Install(GameRun game, string query, byte[] body) =>
        game.Call(HttpMethod.Post, "/v1/kits?" + query, body);

    [Fact]
    public async Task InstallsAKitIntoTheGame()
    {
        using var game = new GameRun();
        // An older config outside the kits folder already maps 1003's away and home slots, written
        // before Start so the plug-in finds it.
        var older = Path.Combine(game.Graphics, "older", "config.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(older)!);
        File.WriteAllText(older, """<record_list><record from="x" to="graphics/pictures/team/1003/kit_textures/away"/><record from="y" to="graphics/pictures/team/1003/kit_textures/home"/></record_list>""");
        game.Start();
        // Puts 1003 on screen so the status route later reports that club as the current team.
        game.Do("club 1003", "screen");
        game.WaitFor("club on screen: 1003 Kestrel Vale");

        var (status, json, _) = await Install(game, "team=1003&name=Kestrel%20Vale&type=away", Package());
        Assert.True(status == HttpStatusCode.OK, json?.ToJsonString());
        var kit = json!["kit"]!;
        // The kit records both the target and the package's own source, 2002 home.
        Assert.Equal(("1003", "Kestrel Vale", "away", "2002", "home"),
            ((string)kit["teamId"]!, (string)kit["teamName"]!, (string)kit["kitType"]!, (string)kit["sourceTeamId"]!, (string)kit["sourceKitType"]!));
        Assert.Equal(["away"], kit["slots"]!.AsArray().Select(s => (string)s!));
        var folder = (string)kit["folder"]!;
        Assert.Equal(Path.Combine(game.Kits, "1003", "away"), folder);
        Assert.True(File.Exists(Path.Combine(folder, "shirt.png")) && File.Exists(Path.Combine(folder, "shirt_back.png")));
        Assert.Contains("graphics/pictures/team/1003/kit_textures/away", File.ReadAllText(Path.Combine(folder, "config.xml")));
        Assert.Equal("reloaded", (string)json["reload"]!["status"]!);
        Assert.Equal("written", (string)json["colours"]!["status"]!);
        Assert.Equal(["shirt", "shorts"], json["colours"]!["parts"]!.AsArray().Select(p => (string)p!));
        // 1003 already had an away kit, so it is present rather than added; its licensed kits, off
        // before, are switched on.
        Assert.Equal("present", (string)json["added"]!["status"]!);
        Assert.Equal("enabled", (string)json["licensed"]!["status"]!);

        // The older config lost the slot, after a copy went to the backup.
        var change = kit["configChanges"]!.AsArray().Single()!;
        Assert.Equal(older, (string)change["config"]!);
        Assert.Contains("kit_textures/away", File.ReadAllText((string)change["backup"]!));
        Assert.DoesNotContain("kit_textures/away", File.ReadAllText(older));
        Assert.Contains("kit_textures/home", File.ReadAllText(older));

        // The game has the kit: its data, and the picture in its resources.
        var club = (await game.Get("/v1/teams/1003"))["club"]!;
        Assert.Equal("#0000FF", (string)club["colours"]!["away"]!["background"]!);
        // The package's design 3 and backStyle 2 become the kit's style and back style.
        Assert.Equal(3, (int)club["colours"]!["away"]!["style"]!);
        Assert.Equal(2, (int)club["colours"]!["away"]!["backStyle"]!);
        Assert.True((bool)club["allowLicensedKits"]!);
        Assert.Equal("#0000FF", (string)(await game.Get("/v1/status"))["team"]!["colours"]!["away"]!["background"]!);
        // The match line shows the installed picture at its own 32x48 size and blue colour, so the
        // picture reached the game's resources.
        game.Do("match 1001 1003:away", "1003 player graphics/pictures/team/1003/kit_textures/away 32x48 #0000FF");

        // A second install of the kit moves the first files to the backup; a kit kind the club lacked is added.
        (_, json, _) = await Install(game, "team=1003&type=away", Package());
        // Reinstalling over the same slot moves the first install's files, three of them here.
        Assert.Equal(3, json!["kit"]!["movedFiles"]!.AsArray().Count);
        (_, json, _) = await Install(game, "team=1002&type=third", Package());
        Assert.Equal("added", (string)json!["added"]!["status"]!);
        Assert.Equal("allowed", (string)json["licensed"]!["status"]!);
        Assert.Contains("third", (await game.Get("/v1/teams/1002"))["club"]!["kits"]!.AsArray().Select(k => (string)k!));
    }

    [Fact]
    public async Task DeferredReloadWaitsForTheReloadCall()
    {
        using var game = new GameRun().Start();
        // With reload=0 the kit is written and the reload is left for a later call.
        var (_, json, _) = await Install(game, "team=1008&type=home&reload=0", Package());
        Assert.Equal("deferred", (string)json!["reload"]!["status"]!);

        (_, json, _) = await game.Call(HttpMethod.Post, "/v1/reload");
        Assert.Equal("reloaded", (string)json!["reload"]!["status"]!);
        // The reload counts the one kit waiting since the deferred install; a second reload with
        // nothing waiting is skipped.
        Assert.Equal(1, (int)json["kits"]!);
        game.Do("dressingroom 1008", "hangers 1008: #0000FF");

        (_, json, _) = await game.Call(HttpMethod.Post, "/v1/reload");
        Assert.Equal("skipped", (string)json!["reload"]!["status"]!);
    }

    [Fact]
    public async Task RefusesWhatItCannotInstall()
    {
        using var game = new GameRun().Start();
        // Three bad requests: no team, an unknown kit kind, and a body that isn't a zip; each has
        // to give 400 with an error text.
        foreach (var (query, body) in new[] { ("type=home", Package()), ("team=1001&type=fourth", Package()), ("team=1001&type=home", Encoding.UTF8.GetBytes("not a zip")) })
        {
            var (status, json, _) = await Install(game, query, body);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.False(string.IsNullOrEmpty((string)json!["error"]!));
        }
        // A refused install leaves nothing on disk for the club.
        Assert.False(Directory.Exists(Path.Combine(game.Kits, "1001")));
    }
}
