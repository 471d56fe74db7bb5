using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace LyrAh;

/// <summary>Shared drawing helpers used by every skin.</summary>
internal static class Gfx
{
    /// <summary>UI + lyric typeface, swapped live by the settings panel.</summary>
    public static SKTypeface Bold { get; private set; } = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) ?? SKTypeface.Default;
    public static SKTypeface Regular { get; private set; } = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Normal) ?? SKTypeface.Default;

    public static void SetFont(string family)
    {
        // A blank family falls back to the default UI font, and a family that cannot be found
        // falls back to the system default typeface.
        if (string.IsNullOrWhiteSpace(family)) family = "Segoe UI";
        Bold = SKTypeface.FromFamilyName(family, SKFontStyle.Bold) ?? SKTypeface.Default;
        Regular = SKTypeface.FromFamilyName(family, SKFontStyle.Normal) ?? SKTypeface.Default;
    }

    /// <summary>Built-in fonts offered in the dropdown.</summary>
    public static readonly string[] FontFamilies =
        { "Segoe UI", "Arial", "Georgia", "Trebuchet MS", "Verdana", "Tahoma", "Times New Roman", "Consolas" };

    public static readonly SKTypeface Serif = SKTypeface.FromFamilyName("Georgia", SKFontStyle.Bold) ?? SKTypeface.Default;
    // MatchFamily gives null for a missing family, where FromFamilyName would give a substitute.
    public static readonly SKTypeface Mono = SKFontManager.Default.MatchFamily("Cascadia Code")
                                             ?? SKTypeface.FromFamilyName("Consolas") ?? SKTypeface.Default;
    public static readonly SKTypeface Emoji = SKTypeface.FromFamilyName("Segoe UI Emoji") ?? SKTypeface.Default;

    /// <summary>User colour overrides. A null colour or MatchCover=true means
    /// the skin decides (text inherits from the album art).</summary>
    public static class Theme
    {
        public static SKColor? Lyric;     // unsung words
        public static SKColor? Highlight; // the word being sung
        public static SKColor? Secondary; // meta text

        public static bool MatchCover = true;

        public static void Load(Config cfg)
        {
            MatchCover = cfg.MatchCover;
            Lyric = Parse(cfg.ColorLyric);
            Highlight = Parse(cfg.ColorHighlight);
            Secondary = Parse(cfg.ColorSecondary);
        }

        /// <summary>Meta text colour: the user's Secondary where it applies, at the skin's alpha.</summary>
        public static SKColor Meta(SKColor skin) =>
            !MatchCover && Secondary is { } s ? s.WithAlpha(skin.Alpha) : skin;

        static SKColor? Parse(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            // Text that is malformed is treated like an empty value, so a bad config entry falls
            // back to the skin colour instead of throwing.
            try { return SKColor.Parse(hex); } catch { return null; }
        }
    }

    public static float Measure(string text, SKTypeface face, float size)
    {
        using var p = new SKPaint { Typeface = face, TextSize = size };
        return p.MeasureText(text);
    }

    /// <summary>Ascent (negative) and descent of a font at a given size.</summary>
    public static (float Ascent, float Descent) Metrics(SKTypeface face, float size)
    {
        using var p = new SKPaint { Typeface = face, TextSize = size };
        return (p.FontMetrics.Ascent, p.FontMetrics.Descent);
    }

    public static void Text(SKCanvas canvas, string text, float x, float baseline,
        SKTypeface face, float size, SKColor color, SKPaint extra = null)
    {
        using var font = new SKFont(face, size);
        // A caller-supplied paint is disposed here too, so it must not be used again after this
        // call, and its colour is overwritten.
        using var paint = extra ?? new SKPaint { IsAntialias = true };
        paint.Color = color;
        canvas.DrawText(text, x, baseline, font, paint);
    }

    /// <summary>0..1 progress of the sweep across one word.</summary>
    public static double Prog(WordSpan span, double pos)
    {
        if (pos < span.Start) return 0;
        if (pos > span.End) return 1;
        // The 0.01 floor keeps zero-length or reversed spans from dividing by zero; such a word
        // jumps from 0 straight to 1 once pos passes End.
        return (pos - span.Start) / Math.Max(span.End - span.Start, 0.01);
    }

    /// <summary>
    /// Draws a line of timed words with a left-to-right sweep: unsung
    /// colour first, then the highlight clipped to each word's progress.
    /// Optional emoji icons float above keyword words.
    /// </summary>
    public static void KaraokeLine(SKCanvas canvas, IReadOnlyList<WordSpan> spans, double pos,
        float cx, float cy, SKTypeface face, float size, SKColor sung, SKColor unsung,
        bool icons = false, float maxW = 0)
    {
        // Returning early avoids a negative space count in the total width when there are no
        // words.
        if (spans.Count == 0) return;

        // Overrides apply only when MatchCover is off; a null colour keeps the skin's own choice.
        if (!Theme.MatchCover)
        {
            if (Theme.Lyric is { } l) unsung = l;
            if (Theme.Highlight is { } h) sung = h;
        }

        float[] widths = spans.Select(s => Measure(s.Text, face, size)).ToArray();
        float spaceW = Measure(" ", face, size);
        float total = widths.Sum() + spaceW * (spans.Count - 1);

        // shrink if too wide, instead of running off the edges
        if (maxW > 0 && total > maxW)
        {
            // Scaling the size by maxW / total assumes width grows linearly with size, so the
            // widths are measured again at the new size rather than multiplied. For example, total
            // 800 and maxW 600 give k = 0.75.
            float k = maxW / total;
            size *= k;
            widths = spans.Select(s => Measure(s.Text, face, size)).ToArray();
            spaceW = Measure(" ", face, size);
            total = widths.Sum() + spaceW * (spans.Count - 1);
        }

        float x = cx - total / 2;
        var (asc, desc) = Metrics(face, size);
        // Centres the glyph box on cy: ascent is negative, so cy - (asc + desc) / 2 puts the
        // midpoint between ascent and descent on cy. With ascent -30 and descent 8, the baseline
        // sits 11 below cy.
        float baseline = cy - (asc + desc) / 2;

        for (int i = 0; i < spans.Count; i++)
        {
            double p = Prog(spans[i], pos);

            Text(canvas, spans[i].Text, x, baseline, face, size, unsung);
            if (p > 0)
            {
                canvas.Save();
                // Only the x range matters here; the huge vertical extent keeps tall glyphs and
                // descenders from being cut, and Save/Restore stops the clip leaking into later
                // words.
                canvas.ClipRect(new SKRect(x, 0, x + widths[i] * (float)p, 100000));
                Text(canvas, spans[i].Text, x, baseline, face, size, sung);
                canvas.Restore();
            }

            if (icons)
            {
                string icon = IconMap.For(spans[i].Text);
                if (icon != null)
                {
                    float isz = size * 0.52f;
                    float iw = Measure(icon, Emoji, isz);
                    var (ia, id) = Metrics(Emoji, isz);
                    // The icon is centred over its word and lifted about one line height above the
                    // baseline; it shows faint until the word starts being sung.
                    Text(canvas, icon, x + widths[i] / 2 - iw / 2, baseline - size * 0.95f - (ia + id) / 2,
                        Emoji, isz, new SKColor(255, 255, 255, (byte)(p > 0 ? 235 : 110)));
                }
            }
            x += widths[i] + spaceW;
        }
    }

    public static void CentreLine(SKCanvas canvas, string text, float cx, float cy,
        SKTypeface face, float size, SKColor color)
    {
        float w = Measure(text, face, size);
        var (asc, desc) = Metrics(face, size);
        Text(canvas, text, cx - w / 2, cy - (asc + desc) / 2, face, size, color);
    }
}
