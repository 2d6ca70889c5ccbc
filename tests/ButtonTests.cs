/*
 * Checks that club, team and league screens get kit buttons, and that their clicks open the kit
 * app at the right address or bring an already open creator window to the front. Each test starts
 * its own GameRun in a using block and drives it with Do, which sends a command along with text to
 * look for in its reply. It then waits for log lines with WaitFor and reads the /v1/status JSON
 * with Get. The assertions rely on the order of lines in game.Lines and on what status reports as
 * team, lastTeam and opened.
 */
using System.Diagnostics;

namespace Tests;

/// Kit buttons on club and league screens.
public class ButtonTests
{
    [Fact]
    public async Task ClubButtonsOpenTheCreatorForAKit()
    {
        using var game = new GameRun().Start();
        game.Do("club 1001", "screen: club 1001");
        game.WaitFor("button added next to the club's kits");
        game.WaitFor("club on screen: 1001 Northbridge (kits: home, away, third)");
        // status carries the club now on screen as team and the last one seen as lastTeam; both
        // are 1001 at this point.
        var team = (await game.Get("/v1/status"))["team"]!;
        Assert.Equal("1001", (string)team["id"]!);
        Assert.Equal("#1C3F94", (string)team["colours"]!["home"]!["background"]!);
        Assert.Equal("1001", (string)(await game.Get("/v1/status"))["lastTeam"]!["id"]!);

        game.Do("click Away", "clicked Away");
        game.WaitFor("opening the kit app for 1001 Northbridge (away)");
        // The address carries the run's port, the team's id and name, and the kit clicked, here
        // away.
        game.WaitFor($"[Unity] OpenURL https://designer.example/?fmkc_connect=1&game=fm27&port={game.Port}&team=1001&name=Northbridge&kit=away");
        var opened = (await game.Get("/v1/status"))["opened"]!;
        Assert.Equal(("1001", "away"), ((string)opened["team"]!["id"]!, (string)opened["kit"]!));
        // The GK button opens the home goalkeeper kit, gk_home.
        game.Do("click GK", "clicked GK");
        game.WaitFor("&kit=gk_home");
    }

    [Fact]
    public void LeagueButtonOpensTheBulkGenerator()
    {
        // Start takes settings as section/key and value pairs; here AppUrl carries a query of its
        // own.
        using var game = new GameRun().Start(("Bridge/AppUrl", "https://designer.example/?beta=1"));
        game.Do("league 20", "screen: league 20");
        game.WaitFor("button added next to the league's name");
        game.WaitFor("league on screen: 20 Southmark First League");
        game.Do("click Generate League", "clicked Generate League");
        // A league's link goes to bulk-generator under AppUrl's path, without AppUrl's beta=1
        // query, and writes the spaces in the name as %20.
        game.WaitFor($"[Unity] OpenURL https://designer.example/bulk-generator/?fmkc_connect=1&game=fm27&port={game.Port}&league=20&name=Southmark%20First%20League");

        // A club's page joins its parameters to AppUrl's own query.
        game.Do("club 2005", "screen: club 2005");
        game.WaitFor("club on screen: 2005");
        game.Do("click Home", "clicked Home");
        game.WaitFor("[Unity] OpenURL https://designer.example/?beta=1&fmkc_connect=1&game=fm27");
    }

    [Fact]
    public void OpenCreatorIsBroughtToTheFront()
    {
        using var game = new GameRun();
        // The window list is written before Start; the hidden tab also names FM27 linked, but only
        // the visible creator window is expected to come to the front.
        File.WriteAllLines(game.Windows, ["[hidden] Old tab (FM27 linked)", "Mail", "FM Kit Creator (FM27 linked) - Browser"]);
        game.Start();
        game.Do("club 1001", "screen: club 1001");
        game.WaitFor("club on screen: 1001");
        game.Do("click Home", "clicked Home");
        game.WaitFor("[user32] SetForegroundWindow: FM Kit Creator (FM27 linked) - Browser");
        game.WaitFor("brought the open creator to the front for 1001 Northbridge");
        // Bringing the open creator forward takes the place of opening a new address.
        Assert.DoesNotContain(game.Lines, l => l.Contains("OpenURL"));
    }

    [Fact]
    public async Task ScreensDecideWhatTheButtonsAreFor()
    {
        using var game = new GameRun().Start();
        // A team's page is a club screen too; its kits are read under Club, so the read doesn't wait
        // out the 1.5 s it gives missing colours.
        game.Do("team 2002", "screen: team 2002");
        // Times the read from the moment the team screen is shown.
        var reading = Stopwatch.StartNew();
        game.WaitFor("club on screen: 2002 Castelmar");
        // 1.4 s stays under the 1.5 s wait noted above, so a pass shows the read did not wait for
        // missing colours.
        Assert.True(reading.Elapsed < TimeSpan.FromSeconds(1.4), $"read in {reading.Elapsed}");
        game.Do("other", "screen");
        await Task.Delay(1000);
        // After a second on another screen, team is cleared but lastTeam keeps 2002.
        Assert.Null((await game.Get("/v1/status"))["team"]);
        Assert.Equal("2002", (string)(await game.Get("/v1/status"))["lastTeam"]!["id"]!);
        // With no club on screen, the Home click finds no button.
        game.Do("click Home", "no button Home");

        // A click made while the club is still being read opens once the read ends, once.
        game.Do("club 1002", "screen: club 1002");
        var clicked = "";
        // The expected text " Away" matches both "clicked Away" and "no button Away", so the click
        // is retried, up to 100 times, until the button exists.
        for (int i = 0; i < 100 && !clicked.StartsWith("clicked"); i++)
            clicked = game.Do("click Away", " Away");
        Assert.Equal("clicked Away", clicked);
        var lines = game.Lines;
        // The click landed before the club's read was logged, so it was made while the read was
        // still running.
        Assert.DoesNotContain(lines, l => l.Contains("club on screen: 1002"));
        game.WaitFor("opening the kit app for 1002 Harrowgate (away)");
        lines = game.Lines;
        // The opening is logged after the read ends.
        Assert.True(lines.FindIndex(l => l.Contains("club on screen: 1002")) < lines.FindIndex(l => l.Contains("opening the kit app for 1002")));
        await Task.Delay(1000);
        // A second later there is still exactly one OpenURL: the clicks that found no button
        // opened nothing, and the waiting click opened only once.
        Assert.Single(game.Lines, l => l.Contains("OpenURL"));
    }

    [Fact]
    public void ScreenWithoutASpotIsDumpedOnce()
    {
        // DumpUi turns on writing the screen's elements when no spot for the button is found.
        using var game = new GameRun().Start(("Debug/DumpUi", "true"));
        game.Do("club 1001 nospot", "screen: club 1001");
        game.WaitFor("wrote the screen's elements to", 10);
        // The dump lands under the run's BepInEx folder and lists the screen's elements, Nation
        // among them.
        var dump = File.ReadAllText(Path.Combine(game.Root, "BepInEx", "fmkc-ui-dump.txt"));
        Assert.Contains("Nation", dump);
        // Four seconds on the same screen, then leaving it; a second dump in that time would show
        // as a second line.
        Thread.Sleep(4000);
        game.Do("other", "screen");
        Assert.Single(game.Lines, l => l.Contains("wrote the screen's elements to"));
    }
}
