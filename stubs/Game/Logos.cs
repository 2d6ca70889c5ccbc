// Stand-in for the game's club badges, SI.Marshalling.Logo and FM.Graphics.Utility.LogoLoader (the real game isn't on these machines).
using SI.Core;
using SI.Marshalling;
using UnityEngine;

namespace SI.Marshalling
{
    /// <summary>A loaded badge: its texture and the part of it to draw.</summary>
    public class Logo : Il2CppSystem.Object
    {
        private readonly Texture2D _texture;

        public Logo(Texture2D texture) => _texture = texture;

        public Texture2D GetTexture() => _texture;
        public Vector2 Scale { get; } = Vector2.one;
        public Vector2 Offset { get; } = Vector2.zero;
    }
}

namespace FM.Graphics.Utility
{
    public static class LogoLoader
    {
        private const int Size = 256;

        /// <summary>
        /// Waits a frame, then calls back with the club's own logo picture, or else the generic badge drawn from
        /// the style and colours (teamId int.MaxValue is no club).
        /// </summary>
        public static System.Collections.IEnumerator LoadTeamLogoAsync(long teamId, long style, Color c1, Color c2, Color c3, Il2CppSystem.Action<Logo> callback)
        {
            yield return null;
            var file = teamId is > 0 and < int.MaxValue ? GameStandIn.World.Current?.ById((uint)teamId)?.LogoFile : null;
            var texture = file != null && File.Exists(file) ? ResourcesSubsystem.LoadPicture(file) : null;
            callback?.Invoke(new Logo(texture ?? Generic(style, c1, c2, c3)));
        }

        // A shield on a transparent square: outline in c3, field in c1, the style's pattern in c2.
        private static Texture2D Generic(long style, Color32 field, Color32 pattern, Color32 outline)
        {
            var pixels = new Color32[Size * Size];
            var kind = (int)(Math.Abs(style) % 5);
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                float u = (x + 0.5f) / Size * 2 - 1, v = (y + 0.5f) / Size;
                if (!Shield(u, v, 0))
                    continue;
                var marked = kind switch
                {
                    1 => (int)((u + 1) * 4) % 2 == 1,          // stripes
                    2 => Math.Abs(v - 0.55f) < 0.12f,           // band
                    3 => Math.Abs(u - (v - 0.5f) * 1.5f) < 0.18f, // sash
                    4 => (u < 0) != (v > 0.5f),                 // quarters
                    _ => false,                                 // plain
                };
                pixels[y * Size + x] = !Shield(u, v, 0.05f) ? outline : marked ? pattern : field;
            }
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "generic badge" };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        // Inside the shield shrunk by m: straight sides above the middle, narrowing to a point at the bottom.
        private static bool Shield(float u, float v, float m)
        {
            if (v < 0.08f + m / 2 || v > 0.92f - m / 2)
                return false;
            var half = v >= 0.45f ? 0.78f : 0.78f * MathF.Sqrt((v - 0.08f) / 0.37f);
            return Math.Abs(u) <= half - m;
        }
    }
}
