/*
 * Load tests launch the example host and read its log and HTTP answers. They check where the
 * bridge listens, which requests it turns away, that it stays off in another edition, and how the
 * updater handles an unsigned manifest and a non-https address. The updater test runs its own
 * HttpListener as the update server for the test's duration.
 */
using System.Net;
using System.Text;

namespace Tests;

/// Loading in the game, the bridge's rules and the updater.
public class LoadTests
{
    [Fact]
    public void LoadsOnTheDefaultPortThenOnTheOneSet()
    {
        // Launch writes no .cfg, so the plug-in starts on its default port and writes the .cfg
        // itself; Port is set to that same port so the run points at it.
        using var game = new GameRun { Port = 47820 };
        game.Launch();
        game.WaitFor("FM Kit Creator Connect loaded");
        game.WaitFor("listening on http://127.0.0.1:47820 for https://designer.example");
        game.Quit();
        Assert.Contains("Port = 47820", File.ReadAllText(game.Config));

        // Only the edited .cfg moves the port on the next launch; the run's Port stays at 47820,
        // so this part checks just the log.
        File.WriteAllText(game.Config, File.ReadAllText(game.Config).Replace("Port = 47820", "Port = 47821"));
        game.Launch();
        game.WaitFor("listening on http://127.0.0.1:47821 for");
    }

    [Fact]
    public async Task BridgeAnswersOnlyTheCreatorOnItsHost()
    {
        using var game = new GameRun().Start();
        game.WaitFor("listening on");

        var status = await game.Get("/v1/status");
        Assert.Equal("FM Kit Creator Connect", (string)status["plugin"]!);
        Assert.Equal("0.20.1", (string)status["version"]!);
        Assert.Equal("FM27", (string)status["game"]!);
        Assert.Equal(game.Kits, (string)status["kitsFolder"]!);
        Assert.Equal(Path.Combine(game.Graphics, "backup"), (string)status["backupFolder"]!);

        // A missing or foreign Origin header, or a Host other than the loopback address, is
        // refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await game.Call(HttpMethod.Get, "/v1/status", origin: null)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await game.Call(HttpMethod.Get, "/v1/status", origin: "https://elsewhere.example")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await game.Call(HttpMethod.Get, "/v1/status", host: "example.com")).Status);
        var preflight = await game.Call(HttpMethod.Options, "/v1/kits");
        Assert.Equal(HttpStatusCode.NoContent, preflight.Status);
        Assert.Equal(GameRun.Origin, preflight.Response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // Access-Control-Allow-Methods is looked for in both header collections, whichever one
        // HttpClient filed it under.
        Assert.Contains("POST", preflight.Response.Content.Headers.Concat(preflight.Response.Headers)
            .Single(h => h.Key == "Access-Control-Allow-Methods").Value.Single());
        Assert.Equal(HttpStatusCode.NotFound, (await game.Call(HttpMethod.Get, "/v1/nothing")).Status);
        // Known routes answer 405, not 404, for a method they don't take.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await game.Call(HttpMethod.Post, "/v1/status")).Status);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await game.Call(HttpMethod.Post, "/v1/teams/1001")).Status);
    }

    [Fact]
    public async Task DoesNotStartInAnotherEdition()
    {
        using var game = new GameRun("Football Manager 26").Start();
        game.WaitFor("FM Kit Creator Connect is for Football Manager 27 only (running in 26); not starting");
        // Do waits for a command's answer, which shows the game kept running without the bridge.
        game.Do("other", "screen");
        Assert.DoesNotContain(game.Lines, l => l.Contains("listening on"));
        // Nothing listens on the port, so the connection itself fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => game.Call(HttpMethod.Get, "/v1/status"));
    }

    [Fact]
    public async Task UpdaterIgnoresAnUnsignedVersionAndCleansUp()
    {
        using var server = new HttpListener();
        int port = GameRun.FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Only the manifest path gets the manifest, and its signature is empty.
                var body = Encoding.UTF8.GetBytes(context.Request.Url!.AbsolutePath == "/latest.json"
                    ? """{"version": "9.0.0", "sha256": "00", "size": 1000, "signature": ""}""" : "not here");
                // The fallback body is 8 bytes, so its length alone picks 404 here.
                context.Response.StatusCode = body.Length == 8 ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        using var game = new GameRun();
        var plugins = Path.Combine(game.Root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        // A leftover .old file from an earlier update is removed when the plug-in loads.
        File.WriteAllText(Path.Combine(plugins, "FMKCBridge.dll.old"), "the last version");
        game.Start(("Update/UpdateUrl", $"http://127.0.0.1:{port}/"));
        game.WaitFor("FM Kit Creator Connect loaded");
        Assert.False(File.Exists(Path.Combine(plugins, "FMKCBridge.dll.old")));
        game.WaitFor("update: 9.0.0 ignored, its manifest isn't signed or doesn't add up", 40);
        // A short pause gives a download that started anyway time to be logged before the checks.
        await Task.Delay(500);
        Assert.DoesNotContain(game.Lines, l => l.Contains("update: downloading"));
        Assert.False(File.Exists(Path.Combine(plugins, "FMKCBridge.dll.new")));
        game.Quit();

        // A plain-http address on a host other than loopback is refused before any update check.
        game.Start(("Update/UpdateUrl", "http://updates.example/"));
        game.WaitFor("update: UpdateUrl http://updates.example/ has to be https (or http on 127.0.0.1 / localhost); not checking for updates");
    }
}
