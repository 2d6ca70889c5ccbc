// Stand-in for the game itself as the start drives it (the real game isn't on these machines): loading a world and going to screens.
using FM.UI;
using SI.Core;

namespace GameStandIn;

public static partial class Game
{
    /// Loads the world into native memory and starts the game's subsystems: data bindings, resources (the graphics folder's configs), panels and their history.
    public static void Start(string worldFile, string graphicsFolder)
    {
        World.Load(worldFile);
        UnityEngine.Object.Register(new BindingSubsystem(IntPtr.Zero) { name = "BindingSubsystem" });
        UnityEngine.Object.Register(new PanelManager(IntPtr.Zero) { name = "PanelManager" });
        var history = new PanelHistoryManagerModule(IntPtr.Zero) { name = "PanelHistoryManagerModule" };
        UnityEngine.Object.Register(history);
        ManualSingleton<PanelHistoryManagerModule>.Instance = history;
        StartResources(graphicsFolder);
    }

    /// Goes to a screen: "club" or "team" (a club id), "league" (a league id) or "other"; noSpot makes a club screen whose header has no spot for the button.
    public static string GoTo(string screen, uint id, bool noSpot = false) => Screens.GoTo(screen, id, noSpot);
}
