/*
 * Draws karaoke-style lyric scenes onto a SkiaSharp canvas. Draw picks a routine by style name,
 * and each routine paints its own background and the current lyric line using the Player's Lines,
 * Position, accent colours, cover and snapshot. Most routines clamp the current line index into
 * range, fetch word spans through Spans, and measure and place text with the Gfx helpers, lighting
 * words as playback passes them. The iMessage style keeps state in two static fields, so its
 * bubble glide carries over from one draw to the next. Urdu reuses Aurora for its background, and
 * every canvas Save here is paired with a Restore before the routine returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace LyrAh;

/// <summary>
/// Decorative lyric styles drawn onto the player's canvas, picked by name.
/// </summary>
internal static class Styles
{
    /// <summary>
    /// Vertical offset in pixels applied to the whole iMessage scene. It is set to 26 when the
    /// current line changes and shrinks by a fifth on each draw, so successive frames read 20.8,
    /// 16.64, 13.3 and so on.
    /// </summary>
    static float _msgGlide;

    /// <summary>
    /// Dispatches on the exact, case-sensitive style name; an unknown name draws nothing. With no
    /// lyric lines nothing at all is drawn, not even a background. That early return also
    /// guarantees at least one line to every routine reached from here, which their index clamps
    /// need.
    /// </summary>
    public static void Draw(string style, SKCanvas canvas, Player player,
                            float w, float h, double pulse, double time)
    {
        var lines = player.Lines;
        if (lines == null || lines.Count == 0) return;

        switch (style)
        {
            case "aurora": Aurora(canvas, player, w, h, time, withLines: true); break;
            case "canvas": LivingCanvas(canvas, player, w, h); break;
            case "glow": Glow(canvas, player, w, h, pulse, time); break;
            case "inkfall": Inkfall(canvas, player, w, h); break;
            case "fisheye": Fisheye(canvas, player, w, h, icons: false); break;
            case "fisheyevisual": Fisheye(canvas, player, w, h, icons: true); break;
            case "editorial": Editorial(canvas, player, w, h); break;
            case "codestyle": Codestyle(canvas, player, w, h, icons: false, time); break;
            case "codestylevisual": Codestyle(canvas, player, w, h, icons: true, time); break;
            case "imessage": Imessage(canvas, player, w, h); break;
            case "stack": Stack(canvas, player, w, h); break;
            case "urdu": Urdu(canvas, player, w, h, time); break;
            case "ship": Ship(canvas, player, w, h); break;
            case "branches": Branches(canvas, player, w, h); break;
            case "web": Web(canvas, player, w, h); break;
        }
    }

    /// <summary>
    /// Shorthand for the player's word spans of one line; each span's Text, Start and End are what
    /// the styles compare against Position.
    /// </summary>
    static List<WordSpan> Spans(Player p, int idx) => p.SpansFor(idx);

    // ------------------------------------------------------------ Aurora
    public static void Aurora(SKCanvas canvas, Player player, float w, float h,
                              double time, bool withLines)
    {
        using (var bg = new SKPaint())
        {
            // A diagonal three-stop gradient from the top-left to the bottom-right corner forms
            // the dark base under the light bands.
            bg.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(w, h),
                new[] { new SKColor(8, 10, 26), new SKColor(10, 6, 20), new SKColor(4, 4, 10) },
                SKShaderTileMode.Clamp);
            canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        }

        // Three translucent ribbons alternate the two accent colours. Band i sits at 22%, 38% or
        // 54% of the height and drifts at its own rate (0.24, 0.31 or 0.38 per unit of time), with
        // a 2.1 radian phase step so the bands do not move in step.
        var orbs = new[] { player.Accent, player.Accent2, player.Accent };
        for (int i = 0; i < 3; i++)
        {
            using (var path = new SKPath())
            {
                float baseY = h * (0.22f + i * 0.16f);
                double phase = time * (0.24 + i * 0.07) + i * 2.1;
                path.MoveTo(-50, baseY);
                // The top edge is sampled every 60 px from 50 px off the left to 50 px off the
                // right, so the blurred ends fall outside the view. The bottom edge walks back 130
                // px lower with the same sine, giving a band of constant thickness that waves by
                // up to 52 px.
                for (float x = -50; x <= w + 50; x += 60)
                {
                    float y = baseY + (float)Math.Sin(x * 0.004 + phase) * 52f;
                    path.LineTo(x, y);
                }
                for (float x = w + 50; x >= -50; x -= 60)
                {
                    float y = baseY + 130f + (float)Math.Sin(x * 0.004 + phase) * 52f;
                    path.LineTo(x, y);
                }
                path.Close();
                // The low alpha of 46 and a 34 px blur turn the hard-edged ribbon into a soft
                // glow.
                using var pb = new SKPaint
                {
                    Color = orbs[i].WithAlpha(46),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 34),
                    IsAntialias = true
                };
                canvas.DrawPath(path, pb);
            }
        }

        // Urdu calls this with withLines false to reuse only the background.
        if (!withLines) return;

        var lines = player.Lines;
        // Clamping pins any out-of-range CurrentLineIndex, such as -1, to the first or last line.
        // The clamp needs at least one line, which Draw checks first.
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        double pos = player.Position;
        // The previous and next lines are plain centred text 112 px above and below the karaoke
        // line; the previous one is slightly brighter (alpha 92 against 70).
        if (idx > 0)
            Gfx.CentreLine(canvas, lines[idx - 1].Text, w / 2f, h * 0.5f - 112f,
                           Gfx.Regular, 29f, Gfx.Theme.Meta(new SKColor(255, 255, 255, 92)));
        Gfx.KaraokeLine(canvas, Spans(player, idx), pos, w / 2f, h * 0.5f, Gfx.Bold, 55f, SKColors.White, new SKColor(150, 148, 160), false, w * 0.94f);
        if (idx + 1 < lines.Count)
            Gfx.CentreLine(canvas, lines[idx + 1].Text, w / 2f, h * 0.5f + 112f,
                           Gfx.Regular, 29f, Gfx.Theme.Meta(new SKColor(255, 255, 255, 70)));
    }

    // ------------------------------------------------- Living canvas
    private static void LivingCanvas(SKCanvas canvas, Player player, float w, float h)
    {
        // Scales the cover by the larger of the two ratios so it fills the canvas and the overflow
        // is cropped evenly. For example, a 400x400 cover on a 1000x500 canvas scales by 2.5 to
        // 1000x1000 and is drawn from y = -250.
        if (player.Cover is { } img)
        {
            float scale = Math.Max(w / img.Width, h / img.Height);
            float dw = img.Width * scale, dh = img.Height * scale;
            using var paint = new SKPaint { Color = new SKColor(255, 255, 255, 225) };
            canvas.DrawBitmap(img, new SKRect((w - dw) / 2, (h - dh) / 2,
                                              (w + dw) / 2, (h + dh) / 2), paint);
        }

        // A gradient from clear at 35% height to mostly black at the bottom keeps the caption and
        // lyric readable over the cover.
        using (var dim = new SKPaint())
        {
            dim.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, h * 0.35f), new SKPoint(0, h),
                new[] { new SKColor(0, 0, 0, 0), new SKColor(0, 0, 0, 215) },
                SKShaderTileMode.Clamp);
            canvas.DrawRect(new SKRect(0, h * 0.35f, w, h), dim);
        }

        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);

        // Snapshot may be null; in that case only the lyric line is drawn, with no caption.
        var snap = player.Snapshot;
        if (snap != null)
            Gfx.CentreLine(canvas, snap.Title + " — " + snap.Artist, w / 2f, h * 0.8f,
                           Gfx.Regular, 22f, Gfx.Theme.Meta(new SKColor(255, 255, 255, 170)));

        Gfx.KaraokeLine(canvas, Spans(player, idx), player.Position, w / 2f, h * 0.885f, Gfx.Bold, 47f, SKColors.White, new SKColor(168, 165, 160), false, w * 0.94f);
    }

    // ------------------------------------------------------------ Glow
    private static void Glow(SKCanvas canvas, Player player, float w, float h, double pulse, double time)
    {
        using var bg = new SKPaint { Color = new SKColor(3, 3, 5) };
        canvas.DrawRect(new SKRect(0, 0, w, h), bg);

        // breathe swings between 0.44 and 1.0, and a1 mixes it with pulse above a floor of 30.
        // With breathe 1 and pulse 1, a1 = 120 + 30 = 150; with breathe 0.44 and pulse 0, a1 =
        // 120*0.44*0.55 + 30 ≈ 59.
        double breathe = 0.72 + 0.28 * Math.Sin(time * 0.8);
        byte a1 = (byte)(120 * breathe * (0.55 + 0.45 * pulse) + 30);
        using (var p = new SKPaint
        {
            Color = player.Accent.WithAlpha(a1),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 130)
        })
            canvas.DrawOval(new SKRect(w * 0.16f, h * 0.14f, w * 0.84f, h * 0.86f), p);
        // The second oval is offset towards the lower right, blurred more and drawn at 55% of the
        // first alpha, so the two accent colours blend unevenly.
        using (var p = new SKPaint
        {
            Color = player.Accent2.WithAlpha((byte)(a1 * 0.55)),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 150)
        })
            canvas.DrawOval(new SKRect(w * 0.30f, h * 0.30f, w * 0.98f, h * 1.02f), p);

        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        Gfx.KaraokeLine(canvas, Spans(player, idx), player.Position, w / 2f, h * 0.5f, Gfx.Bold, 58f, SKColors.White, new SKColor(140, 138, 145), false, w * 0.94f);
    }

    // ------------------------------------------------------------ Inkfall
    private static void Inkfall(SKCanvas canvas, Player player, float w, float h)
    {
        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        var spans = Spans(player, idx);
        double pos = player.Position;

        const float size = 54f;
        var widths = spans.Select(s => Gfx.Measure(s.Text, Gfx.Bold, size)).ToArray();
        float space = Gfx.Measure(" ", Gfx.Bold, size);
        // Words form one centred row with a measured space between each pair. The Max keeps an
        // empty span list from producing a negative gap count.
        float total = widths.Sum() + space * Math.Max(spans.Count - 1, 0);
        float x = (w - total) / 2f;
        float anchor = h * 0.52f;
        var (asc, desc) = Gfx.Metrics(Gfx.Bold, size);
        // The baseline is moved half of asc + desc from the anchor; the other styles repeat this
        // step to centre text vertically.
        float baseline = anchor - (asc + desc) / 2;

        for (int i = 0; i < spans.Count; i++)
        {
            // d is the time since the word's start in units of 0.45. Words not yet started (d <=
            // 0) are skipped, but their width still advances x, so later words keep their places.
            double d = (pos - spans[i].Start) / 0.45;
            if (d > 0)
            {
                // Cubic ease-out for a fall from 170 px above. At d = 0.5, eased = 1 - 0.5³ =
                // 0.875, so dy = -21.25 px and alpha = 255*0.8 = 204. Alpha reaches full at d =
                // 0.625, and the fall ends at d = 1.
                double eased = 1 - Math.Pow(1 - Math.Min(d, 1), 3);
                float dy = (float)((1 - eased) * -170);
                byte alpha = (byte)(255 * Math.Min(d * 1.6, 1));
                // A word keeps the accent colour while it is sung and turns white once Position
                // passes its End.
                bool done = pos > spans[i].End;
                var col = done ? new SKColor(255, 255, 255, alpha) : player.Accent.WithAlpha(alpha);
                Gfx.Text(canvas, spans[i].Text, x, baseline + dy, Gfx.Bold, size, col);
                // A small blurred accent dot under the falling word fades as 120*(1-d). It
                // disappears when the fall finishes or the word ends.
                if (!done && d < 1)
                {
                    using var dot = new SKPaint
                    {
                        Color = player.Accent.WithAlpha((byte)(120 * (1 - d))),
                        MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 6)
                    };
                    canvas.DrawCircle(x + widths[i] / 2, baseline + dy + 44, 5f, dot);
                }
            }
            x += widths[i] + space;
        }
    }

    // ----------------------------------------------- Fisheye (+ icons)
    private static void Fisheye(SKCanvas canvas, Player player, float w, float h, bool icons)
    {
        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        var spans = Spans(player, idx);
        double pos = player.Position;

        const float baseSize = 46f;
        var baseW = spans.Select(s => Gfx.Measure(s.Text, Gfx.Bold, baseSize)).ToArray();
        float space = Gfx.Measure(" ", Gfx.Bold, baseSize);
        // The first pass lays the words out at the base size only to find each word's centre. That
        // centre, not the word's final place, decides its scale.
        float totalBase = baseW.Sum() + space * Math.Max(spans.Count - 1, 0);

        // Arc scale: words near the stage centre loom larger.
        var scales = new float[spans.Count];
        var wsc = new float[spans.Count];
        float totalSc = 0;
        float baseX = (w - totalBase) / 2;
        for (int i = 0; i < spans.Count; i++)
        {
            float mid = baseX + baseW[i] / 2;
            // d is the normalised distance from the stage centre: 0 at the middle and 1 at an
            // edge. Scale = 1 + 0.95(1 - d²) gives 1.95 at the centre and 1.0 at the edge; with w
            // = 1000, a word centred at x = 250 has d = 0.5 and scale 1.7125.
            float d = Math.Abs(mid - w / 2) / Math.Max(w / 2, 1);
            scales[i] = (float)(1 + 0.95 * (1 - d * d));
            wsc[i] = Gfx.Measure(spans[i].Text, Gfx.Bold, baseSize * scales[i]);
            // Scaled words are joined by a fixed gap of 0.3 base size (13.8 px); the trailing gap
            // is removed after the loop.
            totalSc += wsc[i] + baseSize * 0.3f;
            baseX += baseW[i] + space;
        }
        totalSc -= baseSize * 0.3f;

        const float refW = 0.95f;
        // If the enlarged row is wider than 95% of the canvas, every size and gap shrinks by one
        // shared factor. A 1200 px row on a 1000 px canvas gives 950/1200 ≈ 0.79.
        float shrink = totalSc > w * refW ? w * refW / totalSc : 1f;
        float sx = (w - totalSc * shrink) / 2;
        float anchorY = h * 0.5f;

        for (int i = 0; i < spans.Count; i++)
        {
            float size = baseSize * scales[i] * shrink;
            float ww = wsc[i] * shrink;
            // The second pass uses final positions. d is recomputed so that outer words drop up to
            // 52 px below the centre line, bending the row into a curve.
            float mid = sx + ww / 2;
            float d = Math.Abs(mid - w / 2) / Math.Max(w / 2, 1);
            float y = anchorY + d * d * 52f;
            var (asc, desc) = Gfx.Metrics(Gfx.Bold, size);
            float baseline = y - (asc + desc) / 2;

            double prog = Gfx.Prog(spans[i], pos);
            // Finished words are bright (alpha 240) and the rest dim (96). An active word also
            // gets a full-white copy clipped to prog of its width, which reads as a left-to-right
            // wipe.
            Gfx.Text(canvas, spans[i].Text, sx, baseline, Gfx.Bold, size,
                     new SKColor(255, 255, 255, (byte)(prog >= 1 ? 240 : 96)));
            if (prog > 0 && prog < 1)
            {
                canvas.Save();
                canvas.ClipRect(new SKRect(sx, 0, sx + ww * (float)prog, h), SKClipOperation.Intersect);
                Gfx.Text(canvas, spans[i].Text, sx, baseline, Gfx.Bold, size, SKColors.White);
                canvas.Restore();
            }

            // The icon sits centred above its word once the word is reached.
            if (icons && prog > 0)
            {
                string? emoji = IconMap.For(spans[i].Text);
                if (emoji != null)
                {
                    // The emoji is drawn at half the word size, centred over the word's midpoint
                    // and raised by 0.95 of the word size.
                    float es = size * 0.5f;
                    float ew = Gfx.Measure(emoji, Gfx.Emoji, es);
                    var (ia, id) = Gfx.Metrics(Gfx.Emoji, es);
                    Gfx.Text(canvas, emoji, mid - ew / 2, baseline - size * 0.95f - (ia + id) / 2,
                             Gfx.Emoji, es,
                             new SKColor(255, 255, 255, 235));
                }
            }
            // The gap shrinks by the same factor as the words, so the row keeps the total width
            // computed above.
            sx += ww + baseSize * 0.3f * shrink;
        }
    }

    // ------------------------------------------------------- Editorial
    private static void Editorial(SKCanvas canvas, Player player, float w, float h)
    {
        using var bg = new SKPaint { Color = new SKColor(244, 239, 230) };
        canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        var ink = new SKColor(20, 16, 12);
        var dim = new SKColor(168, 156, 138);
        // Layout is left-aligned at an 8% margin, below a ruled header line at 13% height.
        float margin = w * 0.08f;

        using (var rule = new SKPaint { Color = ink, StrokeWidth = 2f })
            canvas.DrawLine(margin, h * 0.13f, w - margin, h * 0.13f, rule);

        var snap = player.Snapshot;
        if (snap != null)
        {
            Gfx.Text(canvas, "NOW PLAYING", margin, h * 0.105f, Gfx.Bold, 17f,
                     new SKColor(140, 60, 40));
            // The title and artist label is upper-cased and right-aligned by subtracting its
            // measured width from the right margin.
            string label = (snap.Title + " — " + snap.Artist).ToUpperInvariant();
            float lw = Gfx.Measure(label, Gfx.Regular, 17f);
            Gfx.Text(canvas, label, w - margin - lw, h * 0.105f, Gfx.Regular, 17f, dim);
        }

        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        double pos = player.Position;

        if (idx > 0)
            Gfx.Text(canvas, lines[idx - 1].Text, margin, h * 0.4f, Gfx.Serif, 30f, dim);

        var spans = Spans(player, idx);
        float x = margin;
        var (asc, desc) = Gfx.Metrics(Gfx.Serif, 63f);
        // The current line is set in the serif face at 63 px, centred at 56% height; the previous
        // and next lines sit at 40% and 70% in smaller dim text.
        float ty = h * 0.56f - (asc + desc) / 2;
        float space = Gfx.Measure(" ", Gfx.Serif, 63f);
        foreach (var s in spans)
        {
            float ww = Gfx.Measure(s.Text, Gfx.Serif, 63f);
            double prog = Gfx.Prog(s, pos);
            // Each word is drawn pale first; the ink copy is clipped to prog of its width, so the
            // word fills in left to right and stays fully inked once prog reaches 1.
            Gfx.Text(canvas, s.Text, x, ty, Gfx.Serif, 63f, new SKColor(196, 186, 168));
            if (prog > 0)
            {
                canvas.Save();
                canvas.ClipRect(new SKRect(x, 0, x + ww * (float)prog, h), SKClipOperation.Intersect);
                Gfx.Text(canvas, s.Text, x, ty, Gfx.Serif, 63f, ink);
                canvas.Restore();
            }
            // An accent underline marks only the word currently being sung.
            if (prog > 0 && prog < 1)
            {
                using var bar = new SKPaint { Color = player.Accent };
                canvas.DrawRect(new SKRect(x, ty + 14, x + ww, ty + 19), bar);
            }
            x += ww + space;
        }

        if (idx + 1 < lines.Count)
            Gfx.Text(canvas, lines[idx + 1].Text, margin, h * 0.7f, Gfx.Serif, 30f, dim);
    }

    // -------------------------------------------------- Code (+ icons)
    private static void Codestyle(SKCanvas canvas, Player player, float w, float h, bool icons, double time)
    {
        using var bg = new SKPaint { Color = new SKColor(13, 17, 23) };
        canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        float margin = w * 0.07f;
        // Three coloured circles 30 px apart and a file name imitate an editor title bar.
        var dots = new[] { new SKColor(255, 95, 86), new SKColor(255, 189, 46), new SKColor(39, 201, 63) };
        for (int i = 0; i < 3; i++)
        {
            using var p = new SKPaint { Color = dots[i], IsAntialias = true };
            canvas.DrawCircle(margin + 12 + i * 30, h * 0.075f, 8f, p);
        }
        Gfx.Text(canvas, "now_playing.txt", margin + 120, h * 0.082f, Gfx.Mono, 19f,
                 new SKColor(139, 148, 158));

        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        double pos = player.Position;
        var grey = new SKColor(110, 118, 129);
        var dim = new SKColor(139, 148, 158);
        var green = new SKColor(126, 231, 135);
        var baseCol = new SKColor(201, 209, 217);

        const float baseSz = 34f;
        var (asc, desc) = Gfx.Metrics(Gfx.Mono, baseSz);
        float lineH = 64.6f;
        // Rows are lineH apart. The anchor puts the current row (anchor + 1.5 lineH) exactly at
        // mid-height, with its neighbours one row above and below.
        float anchor = h * 0.5f - lineH * 1.5f;

        // Row uses the metrics and colours captured above. Rows other than the current one become
        // dim comment lines; the current row is laid out word by word.
        void Row(int li, float cy, bool current)
        {
            float baseline = cy - (asc + desc) / 2;
            // Line numbers are shown one-based.
            Gfx.Text(canvas, (li + 1).ToString(), margin, baseline, Gfx.Mono, baseSz, grey);
            float x = margin + 90;
            if (!current)
            {
                Gfx.Text(canvas, "// " + lines[li].Text, x, baseline, Gfx.Mono, baseSz, dim);
                return;
            }
            Gfx.Text(canvas, "> ", x, baseline, Gfx.Mono, baseSz, green);
            x += Gfx.Measure("> ", Gfx.Mono, baseSz);
            var spans = Spans(player, li);
            float space = Gfx.Measure(" ", Gfx.Mono, baseSz);
            for (int k = 0; k < spans.Count; k++)
            {
                float ww = Gfx.Measure(spans[k].Text, Gfx.Mono, baseSz);
                double prog = Gfx.Prog(spans[k], pos);
                // Finished words turn green; the active word gets a dark chip behind it and white
                // text.
                var col = prog >= 1 ? green : baseCol;
                if (prog > 0 && prog < 1)
                {
                    using var chip = new SKPaint { Color = new SKColor(33, 38, 45) };
                    canvas.DrawRect(new SKRect(x - 3, baseline + asc - 6, x + ww + 3, baseline + desc + 6), chip);
                    col = SKColors.White;
                }
                Gfx.Text(canvas, spans[k].Text, x, baseline, Gfx.Mono, baseSz, col);
                x += ww;

                // An icon trails its word once the word is reached.
                if (icons)
                {
                    // When icons are on, a reached word's emoji follows it directly and x moves
                    // past the emoji, so the following words shift right as icons appear.
                    string? emoji = IconMap.For(spans[k].Text);
                    if (emoji != null && prog > 0)
                    {
                        Gfx.Text(canvas, emoji, x + 4, baseline, Gfx.Emoji, baseSz * 0.92f, SKColors.White);
                        x += Gfx.Measure(emoji, Gfx.Emoji, baseSz * 0.92f) + 6;
                    }
                }
                x += space;

                // The caret blinks by half units of time: (long)(time*2) is even in the first half
                // of each unit and odd in the second. It is drawn after x has advanced, so x -
                // space is the end of the word or of its icon.
                if (prog > 0 && prog < 1 && ((long)(time * 2) % 2 == 0))
                    using (var caret = new SKPaint { Color = new SKColor(88, 166, 255) })
                        canvas.DrawRect(new SKRect(x - space + 2, baseline + asc - 4, x - space + 12, baseline + desc + 4), caret);
            }
        }

        // The neighbour rows are skipped at the first and last lines.
        if (idx > 0)
            Row(idx - 1, anchor + lineH * 0.5f, false);
        Row(idx, anchor + lineH * 1.5f, true);
        if (idx + 1 < lines.Count)
            Row(idx + 1, anchor + lineH * 2.5f, false);
    }

    // ------------------------------------------------------ iMessage
    static int _msgLastIdx = -2;

    private static void Imessage(SKCanvas canvas, Player player, float w, float h)
    {
        using (var bg = new SKPaint())
        {
            bg.Shader = SKShader.CreateLinearGradient(
                new SKPoint(0, 0), new SKPoint(0, h),
                new[] { new SKColor(43, 30, 71), new SKColor(16, 11, 30) },
                SKShaderTileMode.Clamp);
            canvas.DrawRect(new SKRect(0, 0, w, h), bg);
        }

        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        // _msgLastIdx starts at -2, which a clamped index cannot equal, so the first draw always
        // starts a glide, and any line change restarts it at 26 px. The decay happens once per
        // draw, so its speed follows the frame rate.
        if (_msgLastIdx != idx) { _msgLastIdx = idx; _msgGlide = 26f; }
        _msgGlide *= 0.8f;
        canvas.Save();
        // The translation moves every bubble down by the glide amount; the matching Restore at the
        // end undoes it.
        canvas.Translate(0, _msgGlide);

        var blue = new SKColor(10, 132, 255);
        var grey = new SKColor(46, 44, 48);
        // The font size follows the height, clamped to 23..34; at h = 1080 it is 31.32.
        float size = Math.Clamp(h * 0.029f, 23f, 34f);
        float rightEdge = w * 0.945f;
        float leftEdge = w * 0.055f;
        float maxBubbleW = Math.Min(w * 0.52f, 600f);

        // Greedy word wrap against maxW less 44 px of padding. A word that alone exceeds the limit
        // still gets its own line, because a break needs cur to be non-empty. Height is 1.3 sizes
        // per line plus 25 px, so two lines at size 31.32 give about 106.4 px.
        static (List<string> lines, float width, float height)
            Wrap(string text, float maxW, float size)
        {
            var words = text.Split(' ');
            var lines = new List<string>();
            var cur = "";
            float widest = 0;
            foreach (var word in words)
            {
                var test = cur.Length == 0 ? word : cur + " " + word;
                if (Gfx.Measure(test, Gfx.Regular, size) > maxW - 44f && cur.Length > 0)
                {
                    lines.Add(cur);
                    widest = Math.Max(widest, Gfx.Measure(cur, Gfx.Regular, size));
                    cur = word;
                }
                else cur = test;
            }
            if (cur.Length > 0)
            {
                lines.Add(cur);
                widest = Math.Max(widest, Gfx.Measure(cur, Gfx.Regular, size));
            }
            return (lines, widest + 44f, lines.Count * size * 1.3f + 25f);
        }

        // Bubble draws one message whose bottom edge is at bottomY, aligned to the right edge or
        // to the left edge. The radius is capped at half the height, so short bubbles become
        // pills.
        void Bubble(string text, float bottomY, SKColor bg, bool right, bool tail)
        {
            var (lns, bw, bh) = Wrap(text, maxBubbleW, size);
            float left = right ? rightEdge - bw : leftEdge;
            float rightX = right ? rightEdge : leftEdge + bw;
            float top = bottomY - bh;
            float radius = Math.Min(26f, bh / 2);

            using (var b = new SKPaint { Color = bg, IsAntialias = true })
            {
                canvas.DrawRoundRect(new SKRect(left, top, rightX, bottomY), radius, radius, b);
                // The tail is a small triangle poking past the bottom corner on the bubble's own
                // side, filled with the same paint.
                if (tail)
                {
                    using var tailPath = new SKPath();
                    if (right)
                    {
                        tailPath.MoveTo(rightX - 24, bottomY - 6);
                        tailPath.LineTo(rightX + 8, bottomY + 5);
                        tailPath.LineTo(rightX - 3, bottomY - 19);
                    }
                    else
                    {
                        tailPath.MoveTo(left + 24, bottomY - 6);
                        tailPath.LineTo(left - 8, bottomY + 5);
                        tailPath.LineTo(left + 3, bottomY - 19);
                    }
                    tailPath.Close();
                    canvas.DrawPath(tailPath, b);
                }
            }

            var (asc, desc) = Gfx.Metrics(Gfx.Regular, size);
            for (int i = 0; i < lns.Count; i++)
            {
                // Rows start 12.5 px below the top, half of Wrap's 25 px padding, and each row is
                // centred in its slot of 1.3 sizes. Text starts 22 px in, half of the 44 px
                // padding.
                float baseY = top + 12.5f + (i + 0.5f) * size * 1.3f;
                Gfx.Text(canvas, lns[i], left + 22, baseY - (asc + desc) / 2,
                         Gfx.Regular, size, SKColors.White);
            }
        }

        // Collects up to four lines ending at the current one, oldest first.
        var sentIdx = new List<int>();
        for (int i = 3; i >= 0; i--)
            if (idx - i >= 0) sentIdx.Add(idx - i);

        float bottom = h * 0.6f;
        float y = bottom;
        // Stacks upward from 60% height with the newest bubble at the bottom; each step moves up
        // by the wrapped height plus a 5 px gap. Only the current line's bubble has a tail. Wrap
        // runs twice per bubble: once here and once inside Bubble.
        for (int k = sentIdx.Count - 1; k >= 0; k--)
        {
            int li = sentIdx[k];
            Bubble(lines[li].Text, y, blue, right: true, tail: li == idx);
            y -= Wrap(lines[li].Text, maxBubbleW, size).height + 5f;
        }

        // Up to two upcoming lines hang below as grey left-side bubbles, starting 16 px under the
        // sent stack. Bubble takes a bottom edge, so each call passes y + hgt; the tail goes on
        // the last of them.
        y = bottom + 16;
        var nextIdx = new List<int>();
        for (int i = 1; i <= 2 && idx + i < lines.Count; i++) nextIdx.Add(idx + i);
        foreach (int li in nextIdx)
        {
            float hgt = Wrap(lines[li].Text, maxBubbleW, size).height;
            Bubble(lines[li].Text, y + hgt, grey, right: false, tail: li == nextIdx[^1]);
            y += hgt + 5f;
        }

        canvas.Restore();
    }

    // ------------------------------------------------------- Word stack
    private static void Stack(SKCanvas canvas, Player player, float w, float h)
    {
        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        var spans = Spans(player, idx);
        double pos = player.Position;

        // Each word of the current line gets its own row, and the column is centred vertically on
        // the canvas.
        float rowH = 60.9f;
        float total = spans.Count * rowH;
        float y = h * 0.5f - total / 2f;
        for (int i = 0; i < spans.Count; i++)
        {
            double prog = Gfx.Prog(spans[i], pos);
            // The active word is drawn larger in the accent colour, finished words in white, and
            // upcoming words at alpha 64.
            bool active = prog > 0 && prog < 1;
            float size = active ? 51.24f : 42f;
            var col = active ? player.Accent : prog >= 1 ? SKColors.White : new SKColor(255, 255, 255, 64);
            if (active)
            {
                float ww = Gfx.Measure(spans[i].Text, Gfx.Bold, size);
                var (asc, desc) = Gfx.Metrics(Gfx.Bold, size);
                // A blurred accent copy is drawn first as a halo behind the active word. Its x and
                // baseline are computed here by centring the measured width at w/2 and the row's
                // mid-height.
                using var glow = new SKPaint
                {
                    Color = player.Accent.WithAlpha(150),
                    MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 14)
                };
                using var font = new SKFont(Gfx.Bold, size);
                canvas.DrawText(spans[i].Text, w / 2f - ww / 2f, y + rowH / 2f - (asc + desc) / 2f, font, glow);
            }
            Gfx.CentreLine(canvas, spans[i].Text, w / 2f, y + rowH / 2f, Gfx.Bold, size, col);
            y += rowH;
        }
    }

    // ------------------------------------------------------------ Urdu
    private static void Urdu(SKCanvas canvas, Player player, float w, float h, double time)
    {
        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        string text = lines[idx].Text;

        // Lines without Arabic-script characters use the plain aurora style.
        if (!text.Any(c => c >= '\u0600' && c <= '\u06FF'))
        {
            Aurora(canvas, player, w, h, time, withLines: true);
            return;
        }

        Aurora(canvas, player, w, h, time, withLines: false);
        // The ?? chain tries each family name in turn and uses the default typeface last.
        var face = SKTypeface.FromFamilyName("Noto Nastaliq Urdu")
                   ?? SKTypeface.FromFamilyName("Segoe UI")
                   ?? SKTypeface.Default;
        // SKShaper shapes the line through HarfBuzz so joined Arabic-script letters render
        // correctly, and the line is centred from its measured width.
        using var shaper = new SKShaper(face);
        float tw = Gfx.Measure(text, face, 57f);
        float x = w / 2f - tw / 2f;
        double pos = player.Position;
        double start = lines[idx].Start;
        // Progress here covers the whole line, not single words. It runs from this line's start to
        // the next line's start; for the last line it runs to the track duration, but at least 4
        // after the start (start + 4 if there is no snapshot). With start 10, next start 14 and
        // pos 11, prog = 0.25.
        double end = idx + 1 < lines.Count
            ? lines[idx + 1].Start
            : Math.Max(start + 4, player.Snapshot?.DurationSec ?? start + 4);
        // The 0.1 floor avoids dividing by zero when two lines share a start time.
        double prog = Math.Clamp((pos - start) / Math.Max(end - start, 0.1), 0, 1);

        using (var paint = new SKPaint { Typeface = face, TextSize = 57f, Color = SKColors.White, IsAntialias = true })
            canvas.DrawShapedText(shaper, text, x, h * 0.52f, paint);

        if (prog > 0)
        {
            // Right-to-left script: the highlight grows from the right edge.
            canvas.Save();
            // With prog 0.25, the clip covers the rightmost quarter, from x + 0.75 tw to x + tw.
            canvas.ClipRect(new SKRect(x + tw * (1f - (float)prog), 0, x + tw, h));
            using var lit = new SKPaint { Typeface = face, TextSize = 57f, Color = player.Accent2, IsAntialias = true };
            canvas.DrawShapedText(shaper, text, x, h * 0.52f, lit);
            canvas.Restore();
        }
    }

    // -------------------------------------------------- Ship on a sea
    private static void Ship(SKCanvas canvas, Player player, float w, float h)
    {
        canvas.Save();
        // The whole scene is tilted 4 degrees anticlockwise about the centre; the Restore at the
        // end undoes it.
        canvas.RotateDegrees(-4f, w / 2, h / 2);
        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        double pos = player.Position;

        void Row(int li, float cy, float size, byte ghostAlpha)
        {
            // Row checks its own index, so the calls below can pass idx - 1 and idx + 1 freely.
            if (li < 0 || li >= lines.Count) return;
            var spans = Spans(player, li);
            float x = w * 0.09f;
            float space = Gfx.Measure(" ", Gfx.Bold, size);
            var (asc, desc) = Gfx.Metrics(Gfx.Bold, size);
            float baseline = cy - (asc + desc) / 2;
            for (int i = 0; i < spans.Count; i++)
            {
                float ww = Gfx.Measure(spans[i].Text, Gfx.Bold, size);
                // Earlier lines count as fully sung and later lines as unsung; only the current
                // line consults word timing.
                double prog = li < idx ? 1 : li > idx ? 0 : Gfx.Prog(spans[i], pos);
                // The active word is inverted: black text on a white rounded box padded 10 px
                // sideways and 8 px vertically.
                if (li == idx && prog > 0 && prog < 1)
                {
                    using (var box = new SKPaint { Color = SKColors.White, IsAntialias = true })
                    {
                        canvas.DrawRoundRect(new SKRect(x - 10, baseline + asc - 8, x + ww + 10, baseline + desc + 8), 12, 12, box);
                        Gfx.Text(canvas, spans[i].Text, x, baseline, Gfx.Bold, size, SKColors.Black);
                    }
                }
                else
                {
                    // Other words are white once sung and otherwise ghosted at the row's alpha: 78
                    // on the current line, 60 on its neighbours.
                    byte a = prog >= 1 ? (byte)255 : ghostAlpha;
                    Gfx.Text(canvas, spans[i].Text, x, baseline, Gfx.Bold, size, new SKColor(255, 255, 255, a));
                }
                x += ww + space;
            }
        }

        Row(idx - 1, h * 0.30f, 40f, 60);
        Row(idx, h * 0.52f, 54f, 78);
        Row(idx + 1, h * 0.74f, 40f, 60);
        canvas.Restore();
    }

    // --------------------------------------------------- Branching rail
    private static void Branches(SKCanvas canvas, Player player, float w, float h)
    {
        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        var spans = Spans(player, idx);
        double pos = player.Position;

        // The bend comes from the line's start time, so a line always curves
        // the same way.
        int bend = (int)(lines[idx].Start * 10) % 40 - 20;
        float x0 = w * 0.50f, y0 = h * 0.88f;
        float cx = w * (0.5f + bend / 100f), cy = h * 0.55f;
        float x1 = w * (0.5f - bend / 130f), y1 = h * 0.24f;

        // Point evaluates the same quadratic Bézier that QuadTo draws, (1-t)²P0 + 2(1-t)t C +
        // t²P1, so the nodes sit on the rail.
        SKPoint Point(double t) => new(
            (float)((1 - t) * (1 - t) * x0 + 2 * (1 - t) * t * cx + t * t * x1),
            (float)((1 - t) * (1 - t) * y0 + 2 * (1 - t) * t * cy + t * t * y1));

        using (var path = new SKPath())
        {
            path.MoveTo(x0, y0);
            path.QuadTo(cx, cy, x1, y1);
            using var rail = new SKPaint
            {
                Color = new SKColor(122, 86, 52), StrokeWidth = 5, Style = SKPaintStyle.Stroke, IsAntialias = true
            };
            canvas.DrawPath(path, rail);
        }

        var (asc, desc) = Gfx.Metrics(Gfx.Bold, 33f);
        for (int i = 0; i < spans.Count; i++)
        {
            // Words sit at the centres of equal slices of the curve: four words land at t = 0.125,
            // 0.375, 0.625 and 0.875, and a single word at 0.5.
            double t = spans.Count <= 1 ? 0.5 : (i + 0.5) / spans.Count;
            var p = Point(t);
            double prog = Gfx.Prog(spans[i], pos);
            // Reached words get an accent node, and the active word's node is enlarged to an 8 px
            // radius.
            using (var node = new SKPaint { Color = prog > 0 ? player.Accent : new SKColor(120, 118, 120), IsAntialias = true })
                canvas.DrawCircle(p, prog > 0 && prog < 1 ? 8f : 5.5f, node);

            var ww = Gfx.Measure(spans[i].Text, Gfx.Bold, 33f);
            // Labels alternate sides: even-indexed words go to the right of and above their node,
            // odd ones to the left of and below it.
            bool left = i % 2 == 0;
            float x = p.X + (left ? 12f : -12f - ww);
            float y = p.Y + (left ? -18 : 30);
            float baseline = y - (asc + desc) / 2;
            Gfx.Text(canvas, spans[i].Text, x, baseline, Gfx.Bold, 33f,
                     prog >= 1 ? SKColors.White : new SKColor(255, 255, 255, 110));
        }
    }

    // -------------------------------------------------------- Web weave
    private static void Web(SKCanvas canvas, Player player, float w, float h)
    {
        float cx = w / 2, cy = h / 2;
        float maxR = Math.Min(w, h) * 0.44f;

        using var thread = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 52),
            StrokeWidth = 1.2f, Style = SKPaintStyle.Stroke, IsAntialias = true
        };
        // Eight spokes 45 degrees apart run from the centre to maxR, which is 44% of the smaller
        // canvas side.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            canvas.DrawLine(cx, cy, cx + (float)Math.Cos(a) * maxR, cy + (float)Math.Sin(a) * maxR, thread);
        }
        // Three rings sit at 36%, 68% and full radius. The ninth vertex repeats the first, one
        // full turn later, to close each ring. Alternate vertices are pulled in by 16% or 6.4%,
        // giving the rings a slight star shape.
        foreach (float f in new[] { 0.36f, 0.68f, 1f })
        {
            using var path = new SKPath();
            for (int i = 0; i <= 8; i++)
            {
                double a = i * Math.PI / 4 + 0.39;
                float rr = maxR * f * (1f - 0.16f * (i % 2 == 0 ? 1f : 0.4f));
                float x = cx + (float)Math.Cos(a) * rr;
                float y = cy + (float)Math.Sin(a) * rr;
                if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            canvas.DrawPath(path, thread);
        }

        var lines = player.Lines;
        int idx = Math.Clamp(player.CurrentLineIndex, 0, lines.Count - 1);
        var spans = Spans(player, idx);
        double pos = player.Position;
        for (int i = 0; i < spans.Count; i++)
        {
            // Words follow an outward spiral: each word turns 0.92 rad further and steps out by
            // (maxR - 60)/count from 44 px. On a 1920x1080 canvas maxR is 475.2, so five words
            // step 83.04 px and the last sits at 376.2 px.
            double a = i * 0.92;
            float rr = 44f + i * (maxR - 60f) / Math.Max(spans.Count, 1);
            float x = cx + (float)Math.Cos(a) * rr;
            float y = cy + (float)Math.Sin(a) * rr;
            double prog = Gfx.Prog(spans[i], pos);
            var ww = Gfx.Measure(spans[i].Text, Gfx.Bold, 31f);
            var (asc, desc) = Gfx.Metrics(Gfx.Bold, 31f);
            float baseline = y - (asc + desc) / 2;
            // Sung words are white, the active word is in the accent colour and upcoming words are
            // dim; each label is centred on its spiral point.
            var col = prog >= 1 ? SKColors.White : prog > 0 ? player.Accent : new SKColor(255, 255, 255, 96);
            Gfx.Text(canvas, spans[i].Text, x - ww / 2, baseline, Gfx.Bold, 31f, col);
        }
    }
}
