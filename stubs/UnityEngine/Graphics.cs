// Stand-in for Unity's textures, render textures, Graphics.Blit and ImageConversion: real pixels in memory, row 0 at the bottom.
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }

public class Texture : Object
{
    internal int W, H;
    internal Color32[] Pixels = Array.Empty<Color32>();

    protected Texture() { }

    public virtual int width => W;
    public virtual int height => H;

    // Fresh transparent pixels.
    internal void Resize(int w, int h)
    {
        if (w <= 0 || h <= 0) throw new ArgumentException($"bad texture size {w}x{h}");
        (W, H, Pixels) = (w, h, new Color32[w * h]);
    }

    // Clamped to the edges.
    internal Color32 At(int x, int y) => Pixels[Math.Clamp(y, 0, H - 1) * W + Math.Clamp(x, 0, W - 1)];
}

public class Texture2D : Texture
{
    /// <summary>
    /// Format and mipChain are ignored; every texture holds four bytes a pixel.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

    public Color GetPixel(int x, int y) => At(x, y);

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < W && y < H) Pixels[y * W + x] = color;
    }

    // Bottom row first.
    public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

    public void SetPixels32(Color32[] colors)
    {
        if (colors == null || colors.Length != Pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
        colors.CopyTo(Pixels, 0);
    }

    /// <summary>
    /// Does nothing, as the pixels live only in memory; Unity uploads them to the GPU here.
    /// </summary>
    public void Apply() { }

    public bool Reinitialize(int width, int height)
    {
        Resize(width, height);
        return true;
    }

    // Copies the source rectangle of RenderTexture.active to (destX, destY).
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
        int sx = (int)source.x, sy = (int)source.y;
        for (var y = 0; y < (int)source.height; y++)
            for (var x = 0; x < (int)source.width; x++)
                if (sx + x < from.W && sy + y < from.H && destX + x < W && destY + y < H && sx + x >= 0 && sy + y >= 0 && destX + x >= 0 && destY + y >= 0)
                    Pixels[(destY + y) * W + destX + x] = from.Pixels[(sy + y) * from.W + sx + x];
    }
}

public class RenderTexture : Texture
{
    private RenderTexture(int width, int height) => Resize(width, height);

    public static RenderTexture active { get; set; }

    /// <summary>
    /// Depth, format and read/write mode are ignored, and each call makes a new texture with no
    /// pool behind it, unlike Unity's temporary textures.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
        new(width, height);

    public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
}

public static class Graphics
{
    public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

    // Nearest sampling at each destination pixel's centre: uv = (pixel + 0.5) / size * scale + offset.
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
        for (var y = 0; y < dest.H; y++)
        {
            var v = (y + 0.5f) / dest.H * scale.y + offset.y;
            for (var x = 0; x < dest.W; x++)
            {
                var u = (x + 0.5f) / dest.W * scale.x + offset.x;
                dest.Pixels[y * dest.W + x] = source.At((int)MathF.Floor(u * source.W), (int)MathF.Floor(v * source.H));
            }
        }
    }
}

public static class ImageConversion
{
    // Decodes a PNG/JPEG into the texture, resizing it; false (texture unchanged) when the data isn't a picture.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        // markNonReadable is ignored, so the pixels stay readable, where Unity drops its readable
        // copy when it is true.
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
        int w = image.Width, h = image.Height;
        tex.Resize(w, h);
        // The file's top row becomes row h - 1.
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = ((h - 1 - y) * w + x) * 4;
                tex.Pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            }
        return true;
    }
}
