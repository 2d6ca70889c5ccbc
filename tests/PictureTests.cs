/*
 * Picture tests check the dressing room's hanger colour for a club with a picture mapped in the
 * graphics folder, with the colour fix on and off. They also check the PNG club logos the bridge
 * serves. Logo decodes each answer with StbImageSharp and returns the X-FMKC-Logo header, which
 * tells the club's own picture from the generic badge.
 */
using System.Diagnostics;
using StbImageSharp;

namespace Tests;

/// The dressing room's kit colours and club badges as PNG.
public class PictureTests
{
    private static GameRun WithBlueKit(params (string, object)[] settings)
    {
        // The caller owns the returned run and has to dispose it.
        var game = new GameRun();
        var folder = Path.Combine(game.Graphics, "blue");
        Directory.CreateDirectory(folder);
        // A 16x16 blue picture mapped to 1008's home kit.
        File.WriteAllBytes(Path.Combine(folder, "blue.png"), GameRun.Png(16, 16, (_, _) => (0, 0, 255, 255)));
        File.WriteAllText(Path.Combine(folder, "config.xml"), """<record from="blue" to="graphics/pictures/team/1008/kit_textures/home"/>""");
        return game.Start(settings);
    }

    private static string Hangers(uint team, bool fix)
    {
        // Each call starts its own game, so the on and off cases share no state.
        using var game = WithBlueKit(("Fixes/DressingRoomKitColors", fix));
        return game.Do($"dressingroom {team}", $"hangers {team}:");
    }

    [Fact]
    public void DressingRoomShowsGraphicsKitsInTheirColours()
    {
        // With the fix the hanger shows the mapped picture's blue; without it the test expects
        // #FF00FF.
        Assert.EndsWith("#0000FF", Hangers(1008, true));
        Assert.EndsWith("#FF00FF", Hangers(1008, false));
    }

    [Fact]
    public void DressingRoomLeavesTheGamesOwnKits()
    {
        // 1001 has no mapped picture, so its own home colour, #1C3F94 as in ClubTests, shows
        // either way.
        Assert.EndsWith("#1C3F94", Hangers(1001, true));
        Assert.EndsWith("#1C3F94", Hangers(1001, false));
    }

    private static async Task<(string Header, ImageResult Image)> Logo(GameRun game, long id)
    {
        var (status, _, response) = await game.Call(HttpMethod.Get, $"/v1/teams/{id}/logo.png");
        Assert.Equal(System.Net.HttpStatusCode.OK, status);
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        var image = ImageResult.FromMemory(await response.Content.ReadAsByteArrayAsync(), ColorComponents.RedGreenBlueAlpha);
        return (response.Headers.GetValues("X-FMKC-Logo").Single(), image);
    }

    [Fact]
    public async Task ClubLogoIsItsOwnPictureCropped()
    {
        using var game = new GameRun().Start();
        var (header, image) = await Logo(game, 1005);
        Assert.Equal("club", header);
        var file = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(GameRun.Repo, "stubs", "world", "fenwick.png")), ColorComponents.RedGreenBlueAlpha);
        // Indexes of pixels with nonzero alpha in the source picture; index i is column i % width
        // and row i / width, so with width 100, i 250 is column 50, row 2.
        var opaque = Enumerable.Range(0, file.Width * file.Height).Where(i => file.Data[i * 4 + 3] != 0).ToList();
        int left = opaque.Min(i => i % file.Width), top = opaque.Min(i => i / file.Width);
        // The served logo is cropped to the opaque pixels' bounding box, so each side is max minus
        // min plus one.
        Assert.Equal(opaque.Max(i => i % file.Width) - left + 1, image.Width);
        Assert.Equal(opaque.Max(i => i / file.Width) - top + 1, image.Height);
        for (int y = 0; y < image.Height; y++)
            Assert.Equal(file.Data.AsSpan(((top + y) * file.Width + left) * 4, image.Width * 4).ToArray(), image.Data.AsSpan(y * image.Width * 4, image.Width * 4).ToArray());

        (header, image) = await Logo(game, 1001);
        Assert.Equal("club", header);
        // 1001's logo fits within 512 pixels each way and keeps more than 300 of width.
        Assert.True(image.Width <= 512 && image.Height <= 512 && image.Width > 300);
    }

    [Fact]
    public async Task ClubWithoutALogoGetsTheGenericBadge()
    {
        using var game = new GameRun().Start();
        Assert.Equal("generic", (await Logo(game, 1002)).Header);
    }

    [Fact]
    public async Task BadgeFallsBackToKitColoursThenPlainColours()
    {
        using var game = new GameRun().Start();
        // No badge data: after the wait for it, the badge in its home kit colours.
        var watch = Stopwatch.StartNew();
        var (header, image) = await Logo(game, 1004);
        // The first request waits more than 3 seconds for badge data before falling back.
        Assert.True(watch.Elapsed > TimeSpan.FromSeconds(3));
        game.WaitFor("badge 1004:");
        Assert.Equal("generic", header);
        Assert.Contains(Colours(image), c => c == (0x5A, 0x5A, 0x5A));
        // The second request is answered from what was loaded.
        watch.Restart();
        await Logo(game, 1004);
        // The second answer comes in under a second, so no new wait happened.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1));

        // No such club: the generic badge in white, black and grey.
        (header, image) = await Logo(game, 777);
        Assert.Equal("generic", header);
        // Every opaque colour is one of the three plain colours.
        Assert.All(Colours(image), c => Assert.Contains(c, new[] { (255, 255, 255), (0, 0, 0), (128, 128, 128) }));
    }

    private static IEnumerable<(int, int, int)> Colours(ImageResult image) =>
        Enumerable.Range(0, image.Width * image.Height).Where(i => image.Data[i * 4 + 3] == 255)
            .Select(i => ((int)image.Data[i * 4], (int)image.Data[i * 4 + 1], (int)image.Data[i * 4 + 2])).Distinct();
}
