using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using System;
using System.Diagnostics;

namespace LyrAh;

/// <summary>
/// What the rim keeps between frames. Each view that draws a rim has its own.
/// </summary>
public sealed class RimState
{
    public double Pulse;                             // decaying kick on a new line/word
    /// <summary>
    /// Starting at -2 rather than -1 means the first frame always registers a change, even when the
    /// player reports index -1 for "no line".
    /// </summary>
    public int LastLine = -2, LastWord = -2;
    public double Level = 0.5;                       // smoothed rim intensity
}

/// <summary>
/// Draws the ambient light rim around the stage. It swells on each new lyric
/// line and word, and rides the beat and bass levels while a track plays.
/// </summary>
public sealed class RimView : Control
{
    private readonly Player _player;
    private readonly Config _cfg;
    private readonly BeatEngine _beat;
    private readonly RimState _state = new();

    public RimView(Player player, Config cfg, BeatEngine beat)
    {
        _player = player;
        _cfg = cfg;
        _beat = beat;
    }

    public override void Render(DrawingContext context)
    {
        context.Custom(new SkiaOp(Bounds, DrawSkia));
    }

    private void DrawSkia(SKCanvas canvas)
    {
        float w = (float)Bounds.Width, h = (float)Bounds.Height;
        if (w < 10 || h < 10) return;
        RimRenderer.Draw(canvas, _player, _cfg, _beat, _state, w, h);
    }
}

/// <summary>The rim's drawing, on top of whatever the canvas already holds.</summary>
public static class RimRenderer
{
    public static void Draw(SKCanvas canvas, Player player, Config cfg, BeatEngine beatEngine, RimState s, float w, float h)
    {
        bool playing = player.Snapshot?.Playing == true;
        // pulse on new line, then on each word as it becomes current
        if (player.CurrentLineIndex != s.LastLine)
        {
            s.LastLine = player.CurrentLineIndex;
            // Resetting the word to -2 makes the first word of the new line count as a change and
            // fire its own kick.
            s.LastWord = -2;
            s.Pulse = 1.0;
        }
        int wi = CurrentWordIndex(player);
        // A word change only raises the pulse to 0.55, never lowers it, so a word landing just
        // after a line kick does not cut that kick short.
        if (wi != s.LastWord) { s.LastWord = wi; if (wi >= 0) s.Pulse = Math.Max(s.Pulse, 0.55); }
        // Decay is per frame, not per second: after 30 frames the pulse is about 0.93^30 ≈ 0.11,
        // so the fade speed follows the frame rate.
        s.Pulse *= 0.93;

        double beat = beatEngine.Pulse, bass = beatEngine.BassLevel;
        // Base level reads the bass: a calm structural glow, with transients
        // layered on top, so the rim behaves like light riding the track.
        double target = playing ? Math.Clamp(0.34 + 0.26 * s.Pulse + 0.52 * beat + 0.30 * bass, 0.0, 1.12) : 0.16;
        // Moves 9% of the remaining gap per frame, which eases the level toward the target instead
        // of jumping.
        s.Level += (target - s.Level) * 0.09;
        // When paused the target is 0.16, so the level settles above 0.02 and the rim stays
        // faintly lit rather than vanishing.
        bool rimVisible = s.Level > 0.02;
        if (!rimVisible) return;

        // The target can reach 1.12, so the level is clamped here; without the clamp a level of
        // 1.1 would overflow the byte cast.
        byte a = (byte)(255 * Math.Clamp(s.Level, 0.0, 1.0));

        // One color per edge from the player, with the beat pumping the thickness.
        var colors = player.EdgeColors;
        // Example: a 600 px short side, thickness 1.0 and beat 0.5 give 600 * 0.016 * 1.15 ≈ 11
        // px. The 10 px floor keeps the rim visible on small windows and at low slider values.
        float baseThick = Math.Max(10f, (float)(Math.Min(w, h) * 0.016f * cfg.RimThickness * (1.0 + beat * 0.30)));
        float glow = Math.Max(28f, (float)(Math.Min(w, h) * 0.075f * cfg.RimGlow));

        void Edge(SKRect rect, SKColor color)
        {
            using var paint = new SKPaint { Color = color.WithAlpha(a), IsAntialias = true };
            canvas.DrawRect(rect, paint);
        }
        void EdgeSoft(SKRect rect, SKColor color)
        {
            using var paint = new SKPaint { Color = color.WithAlpha((byte)(a * 0.4)), IsAntialias = true };
            canvas.DrawRect(rect, paint);
        }

        using (var blur = SKImageFilter.CreateBlur(glow, glow))
        using (var glowPaint = new SKPaint())
        {
            glowPaint.ImageFilter = blur;
            // Every band is drawn into one blurred layer, so overlapping bands blur together
            // rather than each being blurred on its own.
            canvas.SaveLayer(glowPaint);

            // Colors are indexed top, right, bottom, left, so EdgeColors must hold at least four
            // entries.
            Edge(new SKRect(0, 0, w, baseThick * 2.6f), colors[0]);
            Edge(new SKRect(w - baseThick * 2.6f, 0, w, h), colors[1]);
            Edge(new SKRect(0, h - baseThick * 2.6f, w, h), colors[2]);
            Edge(new SKRect(0, 0, baseThick * 2.6f, h), colors[3]);

            // Broader, softer edge bands.
            float cw = baseThick * 7f;
            EdgeSoft(new SKRect(0, 0, w, cw), colors[0]);
            EdgeSoft(new SKRect(w - cw, 0, w, h), colors[1]);
            EdgeSoft(new SKRect(0, h - cw, w, h), colors[2]);
            EdgeSoft(new SKRect(0, 0, cw, h), colors[3]);
            canvas.Restore();
        }

        // crisp inner line, tinted with each edge's color
        using (var line = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.2f,
            Color = new SKColor(255, 255, 255, (byte)(120 * Math.Clamp(s.Level, 0.0, 1.0))),
            IsAntialias = true
        })
        {
            void Line(SKPoint a, SKPoint b, SKColor color)
            {
                // The color from the initializer is replaced on every call, so only this 170-based
                // alpha ever takes effect.
                line.Color = color.WithAlpha((byte)(170 * Math.Clamp(s.Level, 0.0, 1.0)));
                canvas.DrawLine(a, b, line);
            }
            Line(new SKPoint(0, 1), new SKPoint(w, 1), colors[0]);
            Line(new SKPoint(w - 1, 0), new SKPoint(w - 1, h), colors[1]);
            Line(new SKPoint(0, h - 1), new SKPoint(w, h - 1), colors[2]);
            Line(new SKPoint(1, 0), new SKPoint(1, h), colors[3]);
        }

    }

    private static int CurrentWordIndex(Player player)
    {
        var lines = player.Lines;
        int li = player.CurrentLineIndex;
        if (lines == null || li < 0 || li >= lines.Count) return -1;
        var spans = player.SpansFor(li);
        double pos = player.Position;
        for (int i = 0; i < spans.Count; i++)
            if (pos >= spans[i].Start && pos <= spans[i].End) return i;
        return -1;
    }
}

/// <summary>Custom draw op that hands Skia a lease on the AvaloniaUI canvas.</summary>
internal sealed class SkiaOp : ICustomDrawOperation
{
    private readonly Action<SKCanvas> _draw;
    public SkiaOp(Rect bounds, Action<SKCanvas> draw) { Bounds = bounds; _draw = draw; }
    public Rect Bounds { get; }
    public void Dispose() { }
    public bool HitTest(Avalonia.Point p) => Bounds.Contains(p);
    public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);
    public void Render(ImmediateDrawingContext context)
    {
        // Without a Skia-backed renderer the feature is missing and the frame draws nothing
        // instead of throwing.
        var feature = context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) as ISkiaSharpApiLeaseFeature;
        if (feature == null) return;
        using var lease = feature.Lease();
        // Clipped to the control, so a view that shares its window draws over nothing else.
        lease.SkCanvas.Save();
        lease.SkCanvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));
        _draw(lease.SkCanvas);
        lease.SkCanvas.Restore();
    }
}
