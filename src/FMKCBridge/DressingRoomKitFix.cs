using System;
using FM.UI;
using HarmonyLib;

namespace FMKCBridge;

/// <summary>
/// The dressing room's hangers show a kit picture from the graphics folder with its colour
/// channels shifted (blue shows as pink); the patch has the game copy it as it is in the file.
/// </summary>
internal static class DressingRoomKitFix
{
    /// <summary>Patches the hangers' kit copy; throws when it isn't there to patch.</summary>
    public static void Apply(Harmony harmony)
    {
        var copy = AccessTools.Method(typeof(KitHangerView), "CopyKitTexture")
            ?? throw new InvalidOperationException("the dressing room's kit copy isn't there");
        harmony.Patch(copy, prefix: new HarmonyMethod(typeof(DressingRoomKitFix), nameof(KeepChannels)));
    }

    /// <summary>A graphics-folder picture is copied as the game copies its own kits.</summary>
    public static void KeepChannels(ref bool fromGraphicsFolder) => fromGraphicsFolder = false;
}
