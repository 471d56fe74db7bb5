/*
 * Drives a Player by hand. Each test writes a config that starts playback at a given position,
 * calls Tick through TickUntil until the condition it needs holds, and moves the shared playback
 * with Stub.Seek. The checks cover the snapshot and lines, CurrentLineIndex following Position,
 * and word spans spread over untimed lines. They also cover per-track nudge offsets that are saved
 * and reloaded, the cover cross-fade on a track change, colours taken from the cover, and a
 * position that holds while paused.
 */
using System.Text.Json.Nodes;
using SkiaSharp;
using static LyrAh.Tests.Harness;

namespace LyrAh.Tests;

/// <summary>The Player over the stand-in: polling, lyrics, timing, covers and colours.</summary>
public class PlayerTests
{
    /// <summary>
    /// Ids of the first two tracks, as they appear in snapshots and as keys under the config's
    /// offsets.
    /// </summary>
    const string Track1 = "trk1paperlanterns", Track2 = "trk2harborlights";

    /// <summary>
    /// Paused by default, so Position stays where the config put it unless a test seeks.
    /// </summary>
    static Player Playing(double at, bool paused = true) => new(WriteConfig(at: at, paused: paused));

    [Fact]
    public void PlayingTrack_GivesSnapshotAndLines_AndLineIndexFollowsPosition()
    {
        using var player = Playing(0.5);
        TickUntil(player, () => player.Lines != null);
        Assert.Equal("Paper Lanterns", player.Snapshot!.Title);
        // At 0.5 s the first line, which starts at 1.0, has not begun, so the index is -1.
        Assert.Equal(-1, player.CurrentLineIndex);

        Stub.Seek(3);
        TickUntil(player, () => player.Position > 2.9);
        Assert.Equal(0, player.CurrentLineIndex);
        Stub.Seek(5.5);
        TickUntil(player, () => player.Position > 5.4);
        Assert.Equal(1, player.CurrentLineIndex);
        Assert.Equal("We keep the fire burning", player.Lines![player.CurrentLineIndex].Text);
    }

    [Fact]
    public void LinesWithoutWordTiming_SpreadWordsOverTheLine()
    {
        // 27 + 2 lands 2 s into the second track, whose lines have no word stamps.
        using var player = Playing(27 + 2);
        TickUntil(player, () => player.Snapshot?.TrackId == Track2 && player.Lines != null);
        var spans = player.SpansFor(0);
        Assert.Equal(["Harbor", "lights", "are", "calling", "me", "home"], spans.Select(s => s.Text));
        // The words fill the line exactly, from its start at 1.0 to the next line's start at 5.5,
        // and each span starts where the one before ends.
        Assert.Equal(1.0, spans[0].Start, 6);
        Assert.Equal(5.5, spans[^1].End, 6);
        for (int i = 1; i < spans.Count; i++) Assert.Equal(spans[i - 1].End, spans[i].Start, 6);
        // Longer words take longer.
        Assert.True(spans[3].End - spans[3].Start > spans[4].End - spans[4].Start);
        // SpansFor caches its result, so a second call returns the very same list.
        Assert.Same(spans, player.SpansFor(0));
        // The closing empty line has no words.
        Assert.Empty(player.SpansFor(player.Lines!.Count - 1));

        // On the plain-lyrics track the last line runs to the track's end.
        Stub.Seek(27 + 27 + 1);
        TickUntil(player, () => player.Snapshot?.TrackId == "trk3sloworbit" && player.Lines != null);
        // 27 + 27 + 1 is 1 s into the third track, the plain-lyrics one. With no next line, its
        // last span ends at 20.0, the track's duration.
        Assert.Equal(20.0, player.SpansFor(player.Lines!.Count - 1)[^1].End, 6);
    }

    [Fact]
    public void Nudge_MovesPosition_IsSaved_AndAppliesAfterRestart()
    {
        double before;
        using (var player = Playing(3))
        {
            TickUntil(player, () => player.Lines != null);
            before = player.Position;
            // Two nudges of 0.25 add up to a 0.5 s offset for Track1.
            player.Nudge(0.25);
            player.Nudge(0.25);
            // Position is checked after a Tick, once the offset has been applied to it.
            player.Tick();
            Assert.Equal(before + 0.5, player.Position, 6);
        }
        // The offset is stored in the saved config under offsets, keyed by track id.
        Assert.Equal(0.5, SavedConfig()["offsets"]![Track1]!.GetValue<double>());
        // A fresh Player built from Config.Load picks up the saved offset, so its position shows
        // the same +0.5.
        using var again = new Player(Config.Load());
        TickUntil(again, () => again.Snapshot != null);
        again.Tick();
        Assert.Equal(before + 0.5, again.Position, 6);
    }

    [Fact]
    public void TrackChange_LoadsNextLyrics_AndCrossFadesTheCover()
    {
        using var player = Playing(3, paused: false);
        TickUntil(player, () => player.Cover != null && player.Lines != null);
        var first = player.Cover;

        // 27 + 1 moves playback into the second track while playing.
        Stub.Seek(27 + 1);
        TickUntil(player, () => player.Snapshot?.TrackId == Track2);
        // Right after the track change, the old lines are cleared and LyricsLoading stays set
        // until the new lyrics arrive.
        Assert.True(player.LyricsLoading);
        Assert.Null(player.Lines);
        // The new cover replaces Cover and the old one moves to PrevCover, while CoverFade counts
        // up to 1 as they blend.
        TickUntil(player, () => player.Cover != first);
        Assert.Same(first, player.PrevCover);
        Assert.True(player.CoverFade < 1);
        TickUntil(player, () => player.Lines != null);
        Assert.Equal("Harbor lights are calling me home", player.Lines![0].Text);
        TickUntil(player, () => player.CoverFade >= 1);
    }

    /// <summary>
    /// Compares red, green and blue, each within ±tol; alpha is not checked.
    /// </summary>
    static void Near(SKColor expected, SKColor actual, int tol)
    {
        Assert.InRange(actual.Red, expected.Red - tol, expected.Red + tol);
        Assert.InRange(actual.Green, expected.Green - tol, expected.Green + tol);
        Assert.InRange(actual.Blue, expected.Blue - tol, expected.Blue + tol);
    }

    [Fact]
    public void AccentsAndEdgeColours_ComeFromTheCover()
    {
        using var player = Playing(3);
        TickUntil(player, () => player.Cover != null);
        // The colours the stand-in drew for track 1: top, right, bottom, left, and the middle.
        string[] edges = ["#D04A2A", "#2A9D5C", "#2A4FD0", "#C8B020"];
        for (int i = 0; i < 4; i++) Near(SKColor.Parse(edges[i]), player.EdgeColors[i], 2);
        // The middle #6A2A8A, brightened until its strongest channel reaches 230.
        Near(new SKColor(176, 70, 230), player.Accent2, 3);
        // The primary Accent is only checked to lean red, not for an exact value.
        Assert.True(player.Accent.Red > player.Accent.Green);
    }

    [Fact]
    public void Paused_PositionHolds_AndNothingPlayingGivesNoSnapshot()
    {
        using var player = Playing(3);
        TickUntil(player, () => player.Snapshot != null);
        // The config started playback paused, so the snapshot reports not playing.
        Assert.False(player.Snapshot!.Playing);
        double held = player.Position;
        // Ticks for 1.5 s of wall-clock time to show that Position does not advance while paused.
        var until = DateTime.UtcNow.AddSeconds(1.5);
        TickUntil(player, () => DateTime.UtcNow > until);
        Assert.Equal(held, player.Position);

        // 25 falls between the first two tracks, where nothing plays, so the snapshot becomes null
        // and no line is current.
        Stub.Seek(25);
        TickUntil(player, () => player.Snapshot == null);
        Assert.Equal(-1, player.CurrentLineIndex);
    }
}
