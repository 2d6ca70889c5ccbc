// Stand-in for the game's dressing-room hanger view, FM.UI.KitHangerView (the real game isn't on these machines).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FM.UI;

public class KitHangerView : UnityEngine.Object
{
    /// <summary>
    /// Copies a kit picture for the hangers. A picture from the graphics folder gets its channels shifted the
    /// game's way: red takes the alpha, so opaque blue shows as pink and white stays white.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Texture2D CopyKitTexture(Texture2D kit, bool fromGraphicsFolder)
    {
        var pixels = kit.GetPixels32();
        if (fromGraphicsFolder)
            for (var i = 0; i < pixels.Length; i++)
                pixels[i].r = pixels[i].a;
        var copy = new Texture2D(kit.width, kit.height, TextureFormat.RGBA32, false) { name = kit.name + " (hanger)" };
        copy.SetPixels32(pixels);
        copy.Apply();
        return copy;
    }
}
