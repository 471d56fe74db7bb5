namespace LyrAh;

using System.Net.Http;
using System.Text.Json;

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
