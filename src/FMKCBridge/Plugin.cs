 using System;
 using System.IO;
 using System.Threading.Tasks;
 using BepInEx;
 using BepInEx.Configuration;
 using UnityEngine;

namespace FMKCBridge;

/// <summary>
/// The kit app's local side: a small server on 127.0.0.1 (BridgeServer) for the page to
/// call, and buttons on the in-game club and league screens that open the page with the
/// game, its port and that club's team id (or the league's id). Settings live in config.
/// A Unity main-thread hook (MainThread) runs reloads and anything else that has to be on
/// the main thread.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : FM27Plugins.FM27Plugin
{
    public const string Guid = "com.fmkitcreator.fmkitcreatorconnect";
    public const string Name = "FM Kit Creator Connect";
    public const string Version = "0.20.1";

    private static readonly string[] Origins = ["https://designer.example", "https://www.designer.example", "http://localhost:2001"];

    private BridgeServer? _server;

    protected override void Start()
    {
        int port = Config.Bind("Bridge", "Port", 47820, "Port on 127.0.0.1 the kit app talks to").Value;
        string appUrl = Config.Bind("Bridge", "AppUrl", "", "Page the club screen's FMKC button opens (gets ?fmkc_connect=1&game=&port=&team=&name=&kit=); empty = the live site, https://designer.example/ (http://localhost:2001/ for the local dev creator)").Value;
        var configuredFolder = Config.Bind("Install", "KitsFolder", "", "Kits folder; empty = Documents\\Sports Interactive\\Football Manager 27\\graphics\\kits").Value;
        bool dressingRoomFix = Config.Bind("Fixes", "DressingRoomKitColors", true, "Show kits from the graphics folder in their real colors on the dressing room's hangers (the game shifts their color channels there, e.g. blue shows as pink). Takes effect when the game is restarted").Value;
        ClubButton.DumpUi = Config.Bind("Debug", "DumpUi", false, "When a club or league screen has no spot for the FM Kit Creator buttons, write the screen's elements to BepInEx\\fmkc-ui-dump.txt (or fmkc-ui-dump-league.txt), once per session. Only for finding the spot again after a game update").Value;
        bool matchKits = Config.Bind("Goalkeepers", "MatchKits", true, "Dress the keepers in 3D matches in goalkeeper kits from the graphics folder: pictures a config.xml maps to graphics/pictures/team/{id}/kit_textures/gk_home, gk_away or gk_third (the game itself never uses them). Takes effect when the game is restarted").Value;

        // An empty or blank AppUrl falls back to the live site, so the URL builders below never
        // start from an empty base.
        if (string.IsNullOrWhiteSpace(appUrl)) appUrl = "https://designer.example/";

        string kitsFolder = string.IsNullOrWhiteSpace(configuredFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Sports Interactive", "Football Manager 27", "graphics", "kits")
            : configuredFolder;
        var installer = new KitInstaller(kitsFolder);

        // Each patch is tried on its own, so a failure in one only logs an error and leaves the
        // other patch, the server and the buttons still set up.
        if (dressingRoomFix)
        {
            try { DressingRoomKitFix.Apply(Harmony); }
            catch (Exception ex) { Log.LogError($"couldn't patch the dressing room kit copy: {ex}"); }
        }
        if (matchKits)
        {
            try { FM27Plugins.GoalkeeperKits.Start(Harmony, installer.GraphicsFolder); }
            catch (Exception ex) { Log.LogError($"couldn't set up goalkeeper kits in matches: {ex}"); }
        }

        // Reload and Button are assigned before the MainThread component is added, so they are
        // already in place when it starts running.
        MainThread.Reload = new GameReload();
        MainThread.Button = new ClubButton(Open, OpenLeague);
        MainThread.Instance = AddComponent<MainThread>();

        var api = new BridgeApi(installer,
            folders => MainThread.Run(() => MainThread.Reload.Start(folders)).Unwrap(),
            () => ClubButton.CurrentTeam,
            () => ClubButton.LastTeam);

        // A port already in use only logs an error here. The buttons still open the page, but
        // _server stays null.
        try
        {
            _server = new BridgeServer(port, Origins, api.Handle);
            _server.Start();
        }
        catch (Exception ex)
        {
            Log.LogError($"couldn't listen on 127.0.0.1:{port} (another program on that port? change Port in the config): {ex.Message}");
        }

        FM27Plugins.Updater.Run(Config, Version, "fm-kit-creator-connect");

        void Open(TeamInfo team, string kit)
        {
            // Mark this as the club the page should be switching to, and bring the
            // creator forward if it is already open; otherwise open the page for it
            BridgeApi.Opened = new OpenedTeam { At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Team = team, Kit = kit };
            if (BrowserWindow.Focus())
            {
                Log.LogInfo($"brought the open creator to the front for {team.Id} {team.Name}");
                return;
            }
            // The parameters are joined with '&' when AppUrl already carries a query and with '?'
            // otherwise, so a configured "...?x=1" still yields one valid query. Only the club
            // name is escaped.
            string connect = $"{appUrl}{(appUrl.Contains('?') ? '&' : '?')}fmkc_connect=1&game=fm27&port={port}&team={team.Id}&name={Uri.EscapeDataString(team.Name)}&kit={kit}";
            Application.OpenURL(connect);
        }

        void OpenLeague(LeagueInfo league)
        {
            // The page is the creator in bulk-generator mode, which picks the league
            // screen's bridge signal up from the address
            string pageUrl = appUrl.Split('?')[0].TrimEnd('/') + "/bulk-generator/";
            string connect = $"{pageUrl}?fmkc_connect=1&game=fm27&port={port}&league={league.Id}&name={Uri.EscapeDataString(league.Name)}";
            Application.OpenURL(connect);
        }
    }

    public override bool Unload()
    {
        // _server is null when the listener failed to start, hence the null-conditional.
        _server?.Dispose();
        return true;
    }
}
