using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValvaVexSetup;

/// <summary>
/// A tiling brush of faint monochrome noise on a 120px tile. The seed is fixed
/// so the tile is the same on every run.
/// </summary>
internal static class Grain
{
    private static ImageBrush? brush;

    public static ImageBrush Brush => brush ??= Create();

    private static ImageBrush Create()
    {
        // Fixed seed: the tile is identical each run.
        var random = new Random(1410);
        byte[] px = new byte[120 * 120 * 4];
        for (int i = 0; i < 120 * 120; i++)
        {
            // Clamped to 1, so each pixel is at most 6 percent of 255, which rounds to 15.
            double v = Math.Min(1, Math.Abs(Gaussian(random)) * 0.3 + Math.Abs(Gaussian(random)) * 0.15);
            byte g = (byte)Math.Round(255 * 0.06 * v);
            // All four channels equal: premultiplied grey noise whose alpha matches its colour.
            px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = px[i * 4 + 3] = g;
        }
        var src = BitmapSource.Create(120, 120, 96, 96, PixelFormats.Pbgra32, null, px, 120 * 4);
        src.Freeze();
        var b = new ImageBrush(src)
        {
            TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 120, 120), Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        // Nearest neighbour keeps the grain sharp instead of blurring it when scaled.
        RenderOptions.SetBitmapScalingMode(b, BitmapScalingMode.NearestNeighbor);
        b.Freeze();
        return b;
    }

    /// <summary>Box-Muller from two uniforms.</summary>
    private static double Gaussian(Random random)
    {
        // 1 minus NextDouble lies in (0, 1], so the log never sees zero.
        double u1 = 1 - random.NextDouble(), u2 = random.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }
}
