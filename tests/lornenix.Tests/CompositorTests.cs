/*
 * Checks the pixel size of each print that ImageCompositor builds, and how margins and exposure
 * change the printed pixels. The compositor's log goes into a list, so a test can check that
 * rejected margins were reported. The expected sizes match sheets at 300 pixels per inch:
 * 1800x1200 for 6x4, 600x1800 for 2x6 and 1800x2400 for 6x8.
 */
using lornenix.Services;
using SkiaSharp;
using Xunit;

namespace lornenix.Tests;

public class CompositorTests
{
    private readonly List<string> _log = new();
    private readonly ImageCompositor _compositor;
    /// <summary>
    /// One portrait and one landscape source, so that every layout gets photos of both
    /// orientations.
    /// </summary>
    private readonly byte[] _portrait = TestPhotos.Jpeg(300, 400);
    private readonly byte[] _landscape = TestPhotos.Jpeg(400, 300);

    public CompositorTests() => _compositor = new ImageCompositor(_log.Add);

    [Fact]
    public void EachPrint_HasItsPaperSize()
    {
        Assert.Equal((1800, 1200), TestPhotos.SizeOf(_compositor.Create2x6Composite(_portrait, _landscape)));
        Assert.Equal((600, 1800), TestPhotos.SizeOf(_compositor.CreateSingle2x6(_landscape)));
        Assert.Equal((1800, 2400), TestPhotos.SizeOf(_compositor.CreateGridComposite(new() { _portrait, _landscape, _portrait, _portrait })));
        // With the "6x4" argument, a grid of two photos comes out on the 1800x1200 sheet instead
        // of the 1800x2400 one.
        Assert.Equal((1800, 1200), TestPhotos.SizeOf(_compositor.CreateGridComposite(new() { _portrait, _landscape }, 2, 2, null, "6x4")));
        Assert.Equal((1800, 1200), TestPhotos.SizeOf(_compositor.CreateStandard6x4(_portrait)));
        Assert.Equal((1800, 2400), TestPhotos.SizeOf(_compositor.CreateIdPrint(_landscape, "6x8")));
        // A 4x4 ID print is laid out on the 6x4 sheet, not a sheet of its own.
        Assert.Equal((1800, 1200), TestPhotos.SizeOf(_compositor.CreateIdPrint(_portrait, "4x4")));
    }

    [Fact]
    public void MarginsAndExposure_ApplyToThePrint_AndImpossibleMarginsAreIgnored()
    {
        // 10 mm comes to 118 px, so the first probe at y 59 lies inside the top margin and the
        // second probe at y 138 lies on the photo.
        int tenMm = UnitConverter.ParseToPixels("10mm");
        var framed = Pixels(_compositor.CreateStandard6x4(_landscape, new MarginSettings { Top = tenMm }));
        Assert.True(IsWhite(framed.GetPixel(900, tenMm / 2)));
        Assert.False(IsWhite(framed.GetPixel(900, tenMm + 20)));

        // Left plus right is 1800 px, the full width of the 6x8 sheet, so the margins are dropped
        // and the photo reaches the corner pixel.
        var tooWide = Pixels(_compositor.CreateIdPrint(_landscape, "6x8", new MarginSettings { Left = 1000, Right = 800 }));
        Assert.False(IsWhite(tooWide.GetPixel(5, 5)));
        Assert.Contains(_log, l => l.Contains("Invalid margins"));

        var plain = Pixels(_compositor.CreateStandard6x4(_landscape)).GetPixel(900, 600);
        // The third argument of 150 raises the exposure, so the same centre pixel must come out
        // brighter.
        var brighter = Pixels(_compositor.CreateStandard6x4(_landscape, null, 150)).GetPixel(900, 600);
        Assert.True(brighter.Red > plain.Red && brighter.Green > plain.Green, $"{plain} {brighter}");
    }

    private static SKBitmap Pixels(byte[] jpeg) => SKBitmap.Decode(jpeg);

    private static bool IsWhite(SKColor c) => c.Red > 240 && c.Green > 240 && c.Blue > 240;
}
