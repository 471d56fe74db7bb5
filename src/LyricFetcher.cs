namespace LyrAh;

using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

public sealed record WordSpan(double Start, double End, string Text);

/// <summary>
/// Words stays null when per-word timing is unknown; Text still carries the whole line.
/// </summary>
public sealed class LyricLine
{
    public required double Start { get; init; }           // seconds (track time)
    public required string Text { get; init; }            // full display EN/AR
    public List<WordSpan>? Words { get; init; }           // if known (syllable timing)
}

public sealed record LyricsResult(List<LyricLine> Lines, bool RealTiming);

/// <summary>
/// Fetches a track's lyrics from the lyrics host's get endpoint: synced LRC where it has it,
/// else plain lyrics spread over the track. Any failure gives null; it never throws.
/// </summary>
public sealed class LyricFetcher
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    static readonly Regex Stamp = new(@"^\[(\d+):(\d+(?:\.\d+)?)\]");
    static readonly Regex WordStamp = new(@"<(\d+):(\d+(?:\.\d+)?)>");

    public async Task<LyricsResult?> FetchAsync(string title, string artist, double durationSec)
    {
        try
        {
            var url = Spotify.Host("https://lrclib.net") + "/api/get?track_name=" + Uri.EscapeDataString(title)
                    + "&artist_name=" + Uri.EscapeDataString(artist)
                    + "&duration=" + Math.Round(durationSec).ToString(CultureInfo.InvariantCulture);
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            string? Field(string name) =>
                doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            var synced = ParseLrc(Field("syncedLyrics") ?? "", durationSec);
            if (synced.Count > 0) return new LyricsResult(synced, true);
            var plain = (Field("plainLyrics") ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (plain.Count == 0) return null;
            // Without timing the lines share the track evenly.
            return new LyricsResult(plain.Select((text, i) => new LyricLine
            {
                Start = durationSec * i / plain.Count, Text = text,
            }).ToList(), false);
        }
        catch { return null; }
    }

    static List<LyricLine> ParseLrc(string lrc, double durationSec)
    {
        var stamped = new List<(double Start, string Text)>();
        foreach (var raw in lrc.Split('\n'))
        {
            var rest = raw.Trim();
            var starts = new List<double>();
            // One line may carry several stamps; tags such as [ar:...] carry none and are skipped.
            for (var m = Stamp.Match(rest); m.Success; m = Stamp.Match(rest))
            {
                starts.Add(Seconds(m));
                rest = rest[m.Length..];
            }
            foreach (var s in starts) stamped.Add((s, rest.Trim()));
        }
        var ordered = stamped.OrderBy(e => e.Start).ToList();
        var lines = new List<LyricLine>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            var (start, rest) = ordered[i];
            double next = i + 1 < ordered.Count ? ordered[i + 1].Start : Math.Max(durationSec, start);
            var marks = WordStamp.Matches(rest);
            if (marks.Count == 0)
            {
                lines.Add(new LyricLine { Start = start, Text = rest });
                continue;
            }
            // Each word runs from its stamp to the next stamp, the last one to the next line.
            var words = new List<WordSpan>();
            for (int k = 0; k < marks.Count; k++)
            {
                int from = marks[k].Index + marks[k].Length;
                var text = rest[from..(k + 1 < marks.Count ? marks[k + 1].Index : rest.Length)].Trim();
                if (text.Length > 0)
                    words.Add(new WordSpan(Seconds(marks[k]), k + 1 < marks.Count ? Seconds(marks[k + 1]) : next, text));
            }
            lines.Add(new LyricLine { Start = start, Text = string.Join(" ", words.Select(w => w.Text)), Words = words });
        }
        return lines;
    }

    static double Seconds(Match m) =>
        int.Parse(m.Groups[1].Value) * 60 + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
}
