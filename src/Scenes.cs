using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;

namespace LyrAh;

/// <summary>
/// Background scenes drawn behind the stage with SkiaSharp. Every parameter
/// drifts slowly over time.
/// </summary>
internal static class Scenes
{
    /// <summary>Available scenes. Order controls the dots and keyboard cycle.</summary>
    public static readonly (string Key, string Label)[] All =
    {
        ("cover", "Live Cover"),
        ("aurora", "Aurora Field"),
        ("starfield", "Starfield"),
        ("particles", "Particles"),
        ("waves", "Waves"),
        ("nebula", "Nebula"),
    };

    /// <summary>Draws the given scene, then a readability scrim over it.</summary>
    public static void Draw(string scene, SKCanvas canvas, Player player, float w, float h, double time)
    {
        // "cover" and any unknown key draw no scene here, so only the scrim is painted over what
        // is already on the canvas.
        switch (scene)
        {
            case "aurora": Styles.Aurora(canvas, player, w, h, time, false); break;
            case "starfield": Starfield(canvas, player, w, h, time); break;
            case "particles": Particles(canvas, player, w, h, time); break;
            case "waves": Waves(canvas, player, w, h, time); break;
            case "nebula": Nebula(canvas, player, w, h, time); break;
        }
        // readability scrim so lyrics always contrast with whatever's behind
        using var scrim = new SKPaint { Color = new SKColor(0, 0, 0, 120) };
        canvas.DrawRect(new SKRect(0, 0, w, h), scrim);
    }

    /// <summary>Soft blurred color disc.</summary>
    private static void Blob(SKCanvas canvas, float cx, float cy, float r, SKColor color)
    {
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, r * 0.55f);
        using var paint = new SKPaint
        {
            Color = color,
            MaskFilter = blur,
        };
        canvas.DrawCircle(cx, cy, r * 0.5f, paint);
    }

    // ---------------- drifting starfield ----------------
    // Each star falls at a speed tied to its twinkle rate, giving gentle depth.

    // pseudo-random stars, deterministic so they're stable across frames
    private static readonly (float X, float Y, float R, float Phase, float Tw)[] Stars = MakeStars(150, 7);
    // Dust motes for the particles scene
    private static readonly (float X, float Y, float R, float Phase, float Tw)[] Dust = MakeStars(70, 13);

    private static (float, float, float, float, float)[] MakeStars(int n, int seed)
    {
        // A fixed seed yields the same positions on every run, so the stars do not reshuffle
        // between frames or launches. The two arrays use different seeds so the dust does not copy
        // the star layout.
        var rnd = new Random(seed);
        var s = new (float, float, float, float, float)[n];
        for (int i = 0; i < n; i++)
            s[i] = ((float)rnd.NextDouble(),                 // x
                    (float)rnd.NextDouble(),                 // y
                    0.8f + (float)rnd.NextDouble() * 1.9f,   // radius
                    (float)(rnd.NextDouble() * Math.PI * 2), // phase
                    0.5f + (float)rnd.NextDouble() * 1.6f);  // twinkle rate
        return s;
    }

    // ---------------- starfield: drifting stars, slow parallax ----------------
    private static void Starfield(SKCanvas canvas, Player player, float w, float h, double time)
    {
        // deep night base with faint accent washes
        using var bg = new SKPaint { Color = new SKColor(3, 4, 12) };
        canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        Blob(canvas, w * (0.26f + 0.05f * (float)Math.Sin(time * 0.05)), h * 0.30f,
            MathF.Min(w, h) * 0.55f, player.Accent.WithAlpha(40));
        Blob(canvas, w * 0.80f, h * (0.66f + 0.05f * (float)Math.Cos(time * 0.04)),
            MathF.Min(w, h) * 0.50f, player.Accent2.WithAlpha(34));

        foreach (var s in Stars)
        {
            // The fall speed grows with the twinkle rate, so faster-twinkling stars also fall
            // faster and read as closer. At Tw = 1 a star needs 250 s to cross the screen once.
            float dy = (float)((time * 0.004 * s.Tw) % 1.0);
            // The second modulo wraps a star that would leave the bottom back to the top.
            float y = ((s.Y + dy) % 1f) * h;
            // gentle twinkle
            double tw = 0.45 + 0.55 * Math.Abs(Math.Sin(time * s.Tw + s.Phase));
            using var star = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(200 * tw)),
                IsAntialias = true,
            };
            canvas.DrawCircle(s.X * w, y, s.R, star);
        }
    }

    // ---------------- particles: rising dust motes ----------------
    // Each mote stays in a stable lane with a gentle sway and rises at its own
    // steady speed, wrapping off the top.
    private static void Particles(SKCanvas canvas, Player player, float w, float h, double time)
    {
        using var bg = new SKPaint { Color = new SKColor(5, 5, 9) };
        canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        // soft accent wash bottom-center
        Blob(canvas, w * 0.5f, h * 0.85f, MathF.Min(w, h) * 0.7f, player.Accent.WithAlpha(36));

        for (int i = 0; i < Dust.Length; i++)
        {
            var d = Dust[i];
            // steady independent rise
            float dy = (float)((time * 0.014 * d.Tw) % 1.1);
            // bottom (1.05) to above the top (-0.05): mote enters from the bottom
            float y = h * (1.05f - ((d.Y + dy) % 1.1f));

            // stable horizontal lane with a gentle sine sway
            float sway = (float)(Math.Sin(time * 0.5 + d.Phase) * 22.0);
            float x = d.X * w + sway;

            // mostly white motes, every third tinted with the second accent
            var color = i % 3 == 0 ? player.Accent2 : SKColors.White;
            // The alpha ranges from 90 to 180, so motes never fully disappear.
            byte a = (byte)(90 + 90 * Math.Abs(Math.Sin(time * 0.7 + d.Phase)));
            using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, d.R);
            using var mote = new SKPaint
            {
                Color = color.WithAlpha(a),
                MaskFilter = blur,
                IsAntialias = true,
            };
            // The blur radius equals the star radius and the disc is drawn 1.7 times larger, so a
            // mote reads as a soft glow rather than a dot.
            canvas.DrawCircle(x, y, d.R * 1.7f, mote);
        }
    }

    // ---------------- waves: layered sine curves ----------------
    private static void Waves(SKCanvas canvas, Player player, float w, float h, double time)
    {
        using (var shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(0, h),
                new[] { new SKColor(6, 8, 18), new SKColor(3, 3, 7) },
                SKShaderTileMode.Clamp))
        using (var bg = new SKPaint { Shader = shader })
            canvas.DrawRect(new SKRect(0, 0, w, h), bg);

        int lines = 4;
        for (int li = 0; li < lines; li++)
        {
            // Runs from 0 to 1 across the layers, shading them from Accent to Accent2; this needs
            // at least two layers or it divides by zero.
            double k = li / (double)(lines - 1);
            var col = Lerp(player.Accent, player.Accent2, k).WithAlpha((byte)(36 + li * 26));
            // Later layers sit lower (from 0.52 h to 0.85 h) and are drawn later with higher
            // alpha, so the front waves cover the back ones.
            float baseY = h * (0.52f + li * 0.11f);
            using var path = new SKPath();
            // The path starts and ends 20 px outside the bottom corners, so the filled shape
            // reaches past every edge and shows no seam.
            path.MoveTo(-20, h + 20);
            // The 46 px step means x may stop short of w + 20; the LineTo after the loop closes
            // that remaining gap.
            for (float x = -20; x <= w + 20; x += 46)
            {
                float y = baseY + (float)(Math.Sin(x * 0.005 + time * (0.35 + li * 0.12) + li * 1.7) * 30);
                path.LineTo(x, y);
            }
            path.LineTo(w + 20, h + 20);
            path.Close();
            using var p = new SKPaint { Color = col, IsAntialias = true };
            canvas.DrawPath(path, p);
        }
    }

    // ---------------- nebula: slow-drifting color blobs over stars ----------------
    // Three slow blobs, the third a whitened accent for a small pop of light.
    private static void Nebula(SKCanvas canvas, Player player, float w, float h, double time)
    {
        using var bg = new SKPaint { Color = new SKColor(4, 3, 10) };
        canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        float a = MathF.Min(w, h);
        // Slow orbital drift: three blobs orbit calm center positions.
        Blob(canvas, w * (0.30f + 0.07f * (float)Math.Sin(time * 0.06)), h * (0.34f + 0.06f * (float)Math.Cos(time * 0.05)), a * 0.85f, player.Accent.WithAlpha(66));
        Blob(canvas, w * (0.72f + 0.06f * (float)Math.Cos(time * 0.045 + 3)), h * (0.60f + 0.07f * (float)Math.Sin(time * 0.055 + 1)), a * 0.75f, player.Accent2.WithAlpha(58));
        Blob(canvas, w * (0.55f), h * (0.20f + 0.04f * (float)Math.Sin(time * 0.07)), a * 0.50f, Lerp(player.Accent, SKColors.White, 0.25).WithAlpha(36));
        // a few stable white stars over the color field
        foreach (var s in Stars.Take(60))
        {
            double tw = 0.4 + 0.6 * Math.Abs(Math.Sin(time * s.Tw + s.Phase));
            using var pt = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(150 * tw)),
                IsAntialias = true,
            };
            canvas.DrawCircle(s.X * w, s.Y * h, s.R * 0.8f, pt);
        }
    }

    /// <summary>Linear interpolation between two colors.</summary>
    private static SKColor Lerp(SKColor a, SKColor b, double t) => new(
        (byte)(a.Red + (b.Red - a.Red) * t),
        (byte)(a.Green + (b.Green - a.Green) * t),
        (byte)(a.Blue + (b.Blue - a.Blue) * t),
        (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
}
