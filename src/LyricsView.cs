/*
 * Draws the whole lyrics screen with Skia on every render. Render wraps DrawSkia in a SkiaOp
 * passed to context.Custom. DrawSkia clears to black and paints a backdrop unless the style paints
 * its own. It then shows the idle screen with no snapshot, a status message with no lines, or the
 * lyric styles, and draws the rim and toast on top last. State kept between frames drives
 * animation: the line pulse, the eased scroll position, and per-word springs keyed by track and
 * line. Measure, Metrics and CentreText are the shared text helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SkiaSharp;

namespace LyrAh;

public sealed class LyricsView : Control
{
    /// <summary>
    /// Styles in this set draw their own background, so DrawSkia skips the scene or cover backdrop
    /// for them; the match is exact and case-sensitive.
    /// </summary>
    static readonly HashSet<string> OwnBackground = new()
    {
        "aurora", "canvas", "glow", "editorial", "codestyle", "imessage", "urdu"
    };

    /// <summary>
    /// Falls back to the default typeface when the family is not found; used for the icons
    /// DrawVisual floats above words.
    /// </summary>
    static readonly SKTypeface Emoji =
        SKTypeface.FromFamilyName("Segoe UI Emoji") ?? SKTypeface.Default;

    readonly Player _player;
    readonly Func<string> _style, _scene;
    readonly Func<bool> _rimOn;
    readonly Config _cfg;
    readonly BeatEngine _beat;
    readonly RimState _rimState;
    /// <summary>
    /// Started at construction; its elapsed seconds drive time-based motion (blobs, parallax,
    /// scenes, styles), separate from playback position.
    /// </summary>
    readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Last line index DrawSkia saw; a change resets _pulse to 1, so the first frame pulses unless
    /// the index happens to be -2.
    /// </summary>
    int _lastLine = -2;
    /// <summary>
    /// Below the -100 threshold in DrawSkia, which marks it unset so the first lyric frame snaps to
    /// the current line instead of easing in from far away.
    /// </summary>
    double _lineAnim = -1000;
    /// <summary>
    /// Multiplied by 0.94 every frame, so after 10 frames it is about 0.54.
    /// </summary>
    double _pulse;
    // Spring position per word for the constellation style.
    float[]? _springX, _springV;
    /// <summary>
    /// Holds "trackId:line" for the line the spring arrays were built for; a different key rebuilds
    /// them.
    /// </summary>
    string _springKey = "";

    public LyricsView(Player player, Func<string> style, Func<string> scene,
        Func<bool> rimOn, Config cfg, BeatEngine beat, RimState rimState,
        Func<string>? toast = null)
    {
        _player = player; _style = style; _scene = scene; _rimOn = rimOn;
        _cfg = cfg; _beat = beat; _rimState = rimState;
        // A null toast source becomes a function returning null, so DrawToast can always call it.
        _toast = toast ?? (() => null);
    }

    readonly Func<string?> _toast;

    // Skia route for text measurement.
    static float Measure(string text, SKTypeface face, float size)
    {
        // Returns the advance width in pixels at the given size, using a throwaway paint per call.
        using var p = new SKPaint { Typeface = face, TextSize = size };
        return p.MeasureText(text);
    }

    // Ascent and descent for centring.
    static (float ascent, float descent) Metrics(SKTypeface face, float size)
    {
        using var p = new SKPaint { Typeface = face, TextSize = size };
        // In Skia ascent is negative and descent positive, so callers subtract (ascent + descent)
        // / 2 from a centre y to get a baseline that centres the glyphs visually.
        var fm = p.FontMetrics;
        return (fm.Ascent, fm.Descent);
    }

    void DrawToast(SKCanvas canvas, float w, float h)
    {
        // A null message means no toast this frame.
        var msg = _toast();
        if (msg == null) return;
        // The pill is the text width plus 22 px padding each side, 44 px tall, with its bottom 34
        // px above the view's bottom edge.
        float width = Gfx.Measure(msg, Gfx.Bold, 20) + 44, height = 44;
        float x = (w - width) / 2, y = h - height - 34;
        // Corner radius of half the height gives fully rounded ends.
        using (var pill = new SKPaint { Color = new SKColor(16, 14, 26, 205), IsAntialias = true })
            canvas.DrawRoundRect(new SKRect(x, y, x + width, y + height), height / 2, height / 2, pill);
        var (asc, des) = Gfx.Metrics(Gfx.Bold, 20);
        Gfx.Text(canvas, msg, x + 22, y + height / 2 - (asc + des) / 2, Gfx.Bold, 20,
            new SKColor(255, 255, 255, 235));
    }

    public override void Render(DrawingContext context)
    {
        context.Custom(new SkiaOp(Bounds, DrawSkia));
    }

    void DrawSkia(SKCanvas canvas)
    {
        float w = (float)Bounds.Width, h = (float)Bounds.Height;
        canvas.Clear(SKColors.Black);
        string style = _style();
        // Scene "cover" uses the blurred album art from DrawBackdrop; other scene names go to
        // Scenes.Draw.
        if (!OwnBackground.Contains(style))
        {
            string sceneName = _scene();
            if (sceneName == "cover") DrawBackdrop(canvas, w, h);
            else Scenes.Draw(sceneName, canvas, _player, w, h, _clock.Elapsed.TotalSeconds);
        }

        if (_player.CurrentLineIndex != _lastLine)
        {
            _lastLine = _player.CurrentLineIndex;
            _pulse = 1.0;
        }
        _pulse *= 0.94;

        // No snapshot means nothing is playing. Both early returns still draw rim and toast so
        // those overlays stay visible in every state.
        if (_player.Snapshot == null)
        {
            DrawAttract(canvas, w, h);
            if (_rimOn()) RimRenderer.Draw(canvas, _player, _cfg, _beat, _rimState, w, h);
            DrawToast(canvas, w, h);
            return;
        }
        if (_player.Lines == null)
        {
            CentreText(canvas, _player.LyricsLoading ? "Loading lyrics..." : "No lyrics found",
                w / 2, h / 2, 30, new SKColor(200, 200, 200, 160), Gfx.Regular);
            if (_rimOn()) RimRenderer.Draw(canvas, _player, _cfg, _beat, _rimState, w, h);
            DrawToast(canvas, w, h);
            return;
        }

        int i = _player.CurrentLineIndex;
        // Snaps on the first frame or on a jump of more than 2.5 lines, such as a seek, so the
        // view never scrolls through many lines.
        if (_lineAnim < -100 || Math.Abs(i - _lineAnim) > 2.5) _lineAnim = i;
        // Moves 13% of the remaining gap per frame. Example: i = 5 and _lineAnim = 4 give 4.13, so
        // off = 0.87 * 48 ≈ 41.8 px lower, and prox = 1 - 0.435 = 0.565.
        _lineAnim += (i - _lineAnim) * 0.13;
        // Snaps once within 0.01, so the offset reaches exactly zero and the fade layer stops
        // being used.
        if (Math.Abs(i - _lineAnim) < 0.01) _lineAnim = i;
        float off = (float)((i - _lineAnim) * 48);
        // Opacity falls with distance from the target line but never below 0.5.
        double prox = 1 - Math.Min(0.5, Math.Abs(i - _lineAnim) * 0.5);

        float scale = (float)_cfg.TextScale;
        canvas.Save();
        // The layer applies one alpha to everything the style draws; it is skipped once prox is
        // effectively 1.
        if (prox < 0.999)
        {
            using var fade = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(255 * prox))
            };
            canvas.SaveLayer(fade);
        }
        // Translate, scale, translate back scales about the view centre; off is added inside the
        // scaled space, so the scroll distance is scaled too.
        canvas.Translate(w / 2, h / 2);
        canvas.Scale(scale, scale);
        canvas.Translate(-w / 2, -h / 2 + off);

        switch (style)
        {
            case "visual": DrawVisual(canvas, w, h); break;
            case "constellation": DrawConstellation(canvas, w, h); break;
            default:
                LyrAh.Styles.Draw(style, canvas, _player, w, h, _pulse, _clock.Elapsed.TotalSeconds);
                break;
        }
        // Pops the fade layer first, then the Save from before it; rim and toast come after both,
        // so they are not faded, scaled or scrolled.
        if (prox < 0.999) canvas.Restore();

        canvas.Restore();
        if (_rimOn()) RimRenderer.Draw(canvas, _player, _cfg, _beat, _rimState, w, h);
        DrawToast(canvas, w, h);
    }

    internal static uint NextRandom(ref uint state)
    {
        // Linear congruential step; uint overflow wraps modulo 2^32. Only the top 24 bits are
        // returned because the low bits of such a generator repeat quickly.
        state = state * 1664525u + 1013904223u;
        return state >> 8;
    }

    // Idle screen: drifting colour blobs, clock and connection status.
    void DrawAttract(SKCanvas canvas, float w, float h)
    {
        // The blur radius equals the circle radius, spreading each circle into a soft glow.
        void Blob(float cx, float cy, float r, SKColor color)
        {
            using var p = new SKPaint { Color = color, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, r * 0.5f) };
            canvas.DrawCircle(cx, cy, r * 0.5f, p);
        }
        double t = _clock.Elapsed.TotalSeconds;
        // Centres drift about ±6% of the width; sin(0.1t) takes about 63 seconds per cycle.
        Blob(w * (0.28f + 0.06f * (float)Math.Sin(t * 0.1)),
             h * (0.34f), Math.Min(w, h) * 0.55f, _player.Accent.WithAlpha(52));
        Blob(w * (0.74f + 0.06f * (float)Math.Cos(t * 0.08)),
             h * (0.62f), Math.Min(w, h) * 0.5f, _player.Accent2.WithAlpha(44));

        var now = DateTime.Now;
        // Looks up a weight-300 face every frame and falls back to Gfx.Regular if none is found.
        var thin = SKTypeface.FromFamilyName("Segoe UI",
            new SKFontStyle(300, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)) ?? Gfx.Regular;
        // The clock's text size is 30% of the view height.
        CentreText(canvas, now.ToString("h:mm"), w / 2, h * 0.44f, h * 0.30f,
            new SKColor(255, 255, 255, 235), thin);
        CentreText(canvas, now.ToString("dddd, d MMMM"), w / 2, h * 0.615f, 27,
            new SKColor(255, 255, 255, 165), Gfx.Regular);
        CentreText(canvas, "L Y R A H", w / 2, h * 0.70f, 19,
            new SKColor(255, 255, 255, 110), Gfx.Bold);
        CentreText(canvas, "Open Spotify and press play", w / 2, h * 0.755f, 18,
            new SKColor(255, 255, 255, 95), Gfx.Regular);
        // A null or empty error shows a dim connected message; otherwise the error shows brighter,
        // with alpha 150.
        string err = Spotify.LastError;
        CentreText(canvas, string.IsNullOrEmpty(err) ? "Connected - waiting for a track"
            : err + "  -  press Enter to reconnect",
            w / 2, h * 0.815f, 16, new SKColor(255, 255, 255, string.IsNullOrEmpty(err) ? (byte)80 : (byte)150), Gfx.Regular);
    }

    void DrawBackdrop(SKCanvas canvas, float w, float h)
    {
        void Blob(float cx, float cy, float r, SKColor color)
        {
            using var p = new SKPaint { Color = color, MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, r * 0.5f) };
            canvas.DrawCircle(cx, cy, r * 0.5f, p);
        }
        double t = _clock.Elapsed.TotalSeconds;

        // The cover's huge blur stands in for a mood wash. Previous art
        // rides underneath while the new cover fades in.
        var cur = _player.Cover;
        var prev = _player.PrevCover;
        // The previous cover is drawn only during a crossfade: it exists, CoverFade is below 1,
        // and it differs from the current cover.
        if (prev != null && _player.CoverFade < 1 && prev != cur)
        {
            // Taking the larger ratio makes the image cover the view, with the overflow cropped
            // equally. Example: 640x640 art in 1920x1080 gives max(3, 1.69) = 3, so 1920x1920 with
            // its top at -420.
            float sc2 = Math.Max(w / prev.Width, h / prev.Height);
            float dw2 = prev.Width * sc2, dh2 = prev.Height * sc2;
            using var b2 = new SKPaint
            {
                Color = new SKColor(255, 255, 255, 108),
                ImageFilter = SKImageFilter.CreateBlur(28, 28)
            };
            canvas.DrawBitmap(prev, new SKRect((w - dw2) / 2, (h - dh2) / 2,
                                               (w + dw2) / 2, (h + dh2) / 2), b2);
        }
        if (cur != null)
        {
            // Gentle parallax: a few px of drift plus a slow breath.
            double breath = 1.05 + 0.045 * (0.5 + 0.5 * Math.Sin(t * 0.11));
            float sc = (float)(Math.Max(w / cur.Width, h / cur.Height) * breath);
            float dw = cur.Width * sc, dh = cur.Height * sc;
            float px = (float)(Math.Sin(t * 0.07) * w * 0.012),
                  py = (float)(Math.Cos(t * 0.09) * h * 0.012);
            using var bg = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(108 * (prev == null || prev == cur ? 1 : _player.CoverFade))),
                ImageFilter = SKImageFilter.CreateBlur(28, 28)
            };
            canvas.DrawBitmap(cur, new SKRect((w - dw) / 2 + px, (h - dh) / 2 + py,
                                              (w + dw) / 2 + px, (h + dh) / 2 + py), bg);
        }
        Blob(w * (0.24f + 0.10f * (float)Math.Sin(t * 0.13)),
             h * (0.26f + 0.08f * (float)Math.Cos(t * 0.10)),
             Math.Min(w, h) * 0.52f, _player.Accent.WithAlpha(64));
        Blob(w * (0.78f + 0.09f * (float)Math.Cos(t * 0.09 + 2)),
             h * (0.72f + 0.09f * (float)Math.Sin(t * 0.12 + 1)),
             Math.Min(w, h) * 0.46f, _player.Accent2.WithAlpha(54));
        // Darkens the whole backdrop with a flat scrim, then a vignette from clear at the centre
        // to alpha 96 at 72% of the larger dimension.
        using (var scrim = new SKPaint { Color = new SKColor(0, 0, 0, 148) })
            canvas.DrawRect(new SKRect(0, 0, w, h), scrim);
        using (var vig = new SKPaint
        {
            Shader = SKShader.CreateRadialGradient(new SKPoint(w / 2, h / 2),
                Math.Max(w, h) * 0.72f,
                new[] { new SKColor(0, 0, 0, 0), new SKColor(0, 0, 0, 96) }, null, SKShaderTileMode.Clamp)
        }) canvas.DrawRect(new SKRect(0, 0, w, h), vig);
    }

    // Stars with the current line's words near them, strung into a shape.
    void DrawConstellation(SKCanvas canvas, float w, float h)
    {
        // Builds two thin diamonds, each 0.22 r wide, crossed at the point.
        void Sparkle(SKPoint at, float r, SKColor color)
        {
            using var p = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
            using (var path = new SKPath())
            {
                // A four-point glint rather than a dot.
                path.MoveTo(at.X, at.Y - r);
                path.LineTo(at.X + r * 0.22f, at.Y);
                path.LineTo(at.X, at.Y + r);
                path.LineTo(at.X - r * 0.22f, at.Y);
                path.Close();
                canvas.DrawPath(path, p);
                using var path2 = new SKPath();
                path2.MoveTo(at.X - r, at.Y);
                path2.LineTo(at.X, at.Y - r * 0.22f);
                path2.LineTo(at.X + r, at.Y);
                path2.LineTo(at.X, at.Y + r * 0.22f);
                path2.Close();
                canvas.DrawPath(path2, p);
            }
        }

        var list = _player.Lines;
        int line = Math.Max(_player.CurrentLineIndex, 0);
        if (line >= list.Count) return;
        var spans = _player.SpansFor(line);
        if (spans.Count == 0) return;

        double pos = _player.Position;
        float cy = h * 0.52f;
        float[] growS = new float[spans.Count], growW = new float[spans.Count];
        float normal = 0;
        using (var probe = new SKPaint())
        {
            // With no snapshot the track part of the key is empty.
            var key = $"{_player.Snapshot?.TrackId}:{line}";
            // Also rebuilds when the span count changes, so the arrays always match spans.
            if (_springKey != key || _springX == null || _springX.Length != spans.Count)
            {
                // New line: start every word at the resting size.
                _springKey = key;
                _springX = new float[spans.Count];
                _springV = new float[spans.Count];
                // The rest size of 19.2 is below the smallest target of 26.9 (64 * 0.42), so words
                // grow in when a line starts.
                for (int k = 0; k < spans.Count; k++) _springX[k] = 64f * 0.3f;
            }
            for (int i = 0; i < spans.Count; i++)
            {
                // Gaussian with sigma 1.15 on the distance from the word's midpoint to the play
                // position: at d = 0 the target is 87.7, and at d = 1.15 near is about 0.61,
                // giving about 63.7.
                double d = Math.Abs((spans[i].Start + spans[i].End) / 2 - pos);
                double near = Math.Exp(-(d * d) / (2 * 1.15 * 1.15));
                float target = 64f * (0.42f + 0.95f * (float)near);
                // Damped spring per word rather than a recomputed curve, so a missed
                // frame or a long line can never snap a word to final size.
                _springV![i] += (target - _springX[i]) * 0.16f;
                _springV[i] *= 0.72f;
                _springX[i] += _springV[i];
                growS[i] = _springX[i];
                growW[i] = Measure(spans[i].Text, Gfx.Bold, growS[i]);
                // Total row width at spring sizes with 21.76 px gaps; the trailing gap is removed
                // after the loop.
                normal += growW[i] + 64f * 0.34f;
            }
            normal -= 64f * 0.34f;
            // Shrinks every word when the row exceeds 94% of the width. Example: 1500 px in w =
            // 1280 gives 1203.2 / 1500 ≈ 0.80.
            float fit = normal > w * 0.94f ? w * 0.94f / normal : 1;

            // The seed comes from the key, so star positions hold steady within a line and change
            // between lines. string.GetHashCode varies between .NET processes, so layouts differ
            // from run to run.
            uint state = (uint)(_springKey.GetHashCode() & 0x7fffffff) * 2654435761u;
            var pts = new SKPoint[spans.Count];
            for (int i = 0; i < spans.Count; i++)
            {
                // Each word gets its own seed offset and draws x jitter, then y jitter.
                uint g = state + (uint)i * 7919u;
                float along = spans.Count == 1 ? 0.5f : i / (float)(spans.Count - 1);
                float jx = (NextRandom(ref g) % 1000) / 1000f - 0.5f;
                float jy = (NextRandom(ref g) % 1000) / 1000f - 0.5f;
                // Words are spread evenly from 13% to 87% of the width, with x jitter of ±2.25% of
                // the width and y jitter of ±18% of the height around cy.
                float px = w * (0.13f + 0.74f * along) + jx * w * 0.045f;
                float py = cy + jy * h * 0.36f;
                pts[i] = new SKPoint(px, py);
            }

            // Connect in reading order.
            using (var link = new SKPaint
            {
                Color = new SKColor(255, 255, 255, 54),
                StrokeWidth = 1.3f, Style = SKPaintStyle.Stroke, IsAntialias = true
            })
            using (var path = new SKPath())
            {
                for (int i = 0; i < pts.Length; i++)
                    if (i == 0) path.MoveTo(pts[i]); else path.LineTo(pts[i]);
                canvas.DrawPath(path, link);
            }

            for (int i = 0; i < spans.Count; i++)
            {
                var span = spans[i];
                float size = growS[i] * fit;
                using var f = new SKFont(Gfx.Bold, size, 1, 0);
                // Progress is 0 before the word and 1 after it; the 0.01 floor keeps zero-length
                // spans from dividing by zero.
                double p = pos < span.Start ? 0 : pos > span.End ? 1
                    : (pos - span.Start) / Math.Max(span.End - span.Start, 0.01);
                bool sung = p >= 1, now = p > 0 && p < 1;
                float wScaled = growW[i] * fit;
                float left = pts[i].X - wScaled / 2;
                var (asc, des) = Metrics(Gfx.Bold, size);
                float y = pts[i].Y - (asc + des) / 2;

                // Each word is a star; the current one burns.
                Sparkle(pts[i], now ? 15 : 9,
                    now ? _player.Accent.WithAlpha(230) : new SKColor(255, 255, 255, (byte)(sung ? 170 : 95)));

                // Glow covers the word being sung and also a just-started or just-finished word
                // whose midpoint is within 0.9 of the position.
                if (now || (p > 0 && Math.Abs((span.Start + span.End) / 2 - pos) < 0.9))
                {
                    using (var glow = new SKPaint
                    {
                        Color = _player.Accent.WithAlpha(190), IsAntialias = true,
                        MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 13)
                    })
                    canvas.DrawText(span.Text, left, y, f, glow);
                }
                using var ink = new SKPaint
                    { Color = new SKColor(255, 255, 255, (byte)(sung ? 235 : 92)), IsAntialias = true };
                canvas.DrawText(span.Text, left, y, f, ink);
                if (now)
                {
                    canvas.Save();
                    // Clipping to the first p of the word's width lays white over the dim ink as a
                    // left-to-right wipe.
                    canvas.ClipRect(new SKRect(left, 0, left + wScaled * (float)p, h), SKClipOperation.Intersect);
                    using var bright = new SKPaint { Color = SKColors.White, IsAntialias = true };
                    canvas.DrawText(span.Text, left, y, f, bright);
                    canvas.Restore();
                }
            }
        }
    }

    void DrawVisual(SKCanvas canvas, float w, float h)
    {
        var list = _player.Lines;
        int i = _player.CurrentLineIndex;
        float cy = h * 0.5f;

        // The previous line sits 118 px above centre, dimmer and smaller.
        if (i > 0)
            CentreText(canvas, list[i - 1].Text, w / 2, cy - 118, 30, new SKColor(255, 255, 255, 96), Gfx.Regular);
        if (i >= 0 && i < list.Count)
        {
            var spans = _player.SpansFor(i);
            double pos = _player.Position;
            // First pass at size 58 finds the fit factor; widths are then measured again at the
            // fitted size so placement matches the drawn font.
            float[] wordW = spans.Select(s => Measure(s.Text, Gfx.Bold, 58)).ToArray();
            float space = Measure(" ", Gfx.Bold, 58);
            float normal = wordW.Sum() + space * Math.Max(spans.Count - 1, 0);
            float fit = normal > w * 0.94f ? w * 0.94f / normal : 1;
            using var f = new SKFont(Gfx.Bold, 58 * fit, 1, 0);
            wordW = spans.Select(s => Measure(s.Text, Gfx.Bold, 58 * fit)).ToArray();
            space = Measure(" ", Gfx.Bold, 58 * fit);
            float width = wordW.Sum() + space * Math.Max(spans.Count - 1, 0);
            float x = (w - width) / 2;
            var (asc, des) = Metrics(Gfx.Bold, 58 * fit);
            float baseY = cy - (asc + des) / 2;
            for (int n = 0; n < spans.Count; n++)
            {
                var span = spans[n];
                double p = pos < span.Start ? 0 : pos > span.End ? 1
                    : (pos - span.Start) / Math.Max(span.End - span.Start, 0.01);

                // Words with an icon get a small emoji floated above them.
                string? icon = IconMap.For(span.Text);
                if (icon != null)
                {
                    // The icon is 52% of the word size, centred over the word and about 0.92 of
                    // the word size above the baseline.
                    float isz = 58 * fit * 0.52f;
                    using var fi = new SKFont(Emoji, isz, 1, 0);
                    // The icon brightens once the word has begun.
                    using var ip = new SKPaint { Color = new SKColor(255, 255, 255, (byte)(p > 0 ? 235 : 110)), IsAntialias = true };
                    float iw = Measure(icon, Emoji, isz);
                    var (ia, id) = Metrics(Emoji, isz);
                    canvas.DrawText(icon, x + wordW[n] / 2 - iw / 2,
                        baseY - 58 * fit * 0.92f - (ia + id) / 2, fi, ip);
                }
                using var dim = new SKPaint { Color = new SKColor(122, 119, 116), IsAntialias = true };
                canvas.DrawText(span.Text, x, baseY, f, dim);
                if (p > 0)
                {
                    canvas.Save();
                    // The white copy is clipped to the sung fraction of the word, as in the
                    // constellation style.
                    canvas.ClipRect(new SKRect(x, 0, x + wordW[n] * (float)p, h), SKClipOperation.Intersect);
                    using var bright = new SKPaint { Color = SKColors.White, IsAntialias = true };
                    canvas.DrawText(span.Text, x, baseY, f, bright);
                    canvas.Restore();
                }
                // Advances by the word width plus one fitted space.
                x += wordW[n] + space;
            }
        }
        // The next line sits 118 px below centre, dimmer than the previous one.
        if (i + 1 < list.Count)
            CentreText(canvas, list[i + 1].Text, w / 2, cy + 118, 30, new SKColor(255, 255, 255, 74), Gfx.Regular);
    }

    static void CentreText(SKCanvas canvas, string text, float cx, float cy, float size, SKColor colour, SKTypeface face)
    {
        using var f = new SKFont(face, size, 1, 0);
        using var paint = new SKPaint { Color = colour, IsAntialias = true };
        float width = Measure(text, face, size);
        var (asc, des) = Metrics(face, size);
        // Puts the visual middle of the glyphs at cy and centres the text horizontally on cx.
        float y = cy - (asc + des) / 2;
        canvas.DrawText(text, cx - width / 2, y, f, paint);
    }
}
