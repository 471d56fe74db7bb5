/*
 * Checks LyricFetcher.FetchAsync end to end. Each test looks a song up by title, artist and
 * duration, then inspects the returned LyricsResult: its RealTiming flag, line start times, texts
 * and per-word spans. The cases are synced lyrics with word stamps, synced lyrics without them,
 * plain lyrics, and three lookups that must give null.
 */
using static LyrAh.Tests.Harness;

namespace LyrAh.Tests;

/// <summary>LyricFetcher against the stand-in's lyrics host.</summary>
public class LyricFetcherTests
{
    static LyricsResult? Fetch(string title, string artist, double duration)
    {
        // Stub is read, and its value discarded, before any request is made.
        _ = Stub;
        // .Result blocks on the async fetch, so this helper and the tests stay synchronous.
        return new LyricFetcher().FetchAsync(title, artist, duration).Result;
    }

    [Fact]
    public void SyncedWithWordStamps_GivesTimedLinesAndWords()
    {
        var r = Fetch("paper lanterns", "the quiet hours", 24)!;
        Assert.True(r.RealTiming);
        // The [ar:] and [ti:] tags give no lines; the bare [00:09.00] stays as an empty line.
        Assert.Equal([1.0, 5.0, 9.0, 10.0, 14.0], r.Lines.Select(l => l.Start));
        Assert.Equal("We keep the fire burning", r.Lines[1].Text);
        Assert.Equal("", r.Lines[2].Text);
        var words = r.Lines[1].Words!;
        Assert.Equal(["We", "keep", "the", "fire", "burning"], words.Select(w => w.Text));
        Assert.Equal((5.0, 5.4), (words[0].Start, words[0].End));
        // The last word runs to the next line's start; a closing stamp ends it instead.
        Assert.Equal(9.0, words[^1].End);
        // 17.0 comes from the last line's closing stamp, not from the track's 24 s duration.
        Assert.Equal(17.0, r.Lines[4].Words![^1].End);
    }

    [Fact]
    public void SyncedWithoutWordStamps_RepeatsMultiStampLinesInOrder_AndKeepsArabic()
    {
        var r = Fetch("Harbor Lights", "Mira Sol, Deen", 24)!;
        Assert.True(r.RealTiming);
        Assert.Equal([1.0, 5.5, 10.0, 13.5, 17.0, 21.0], r.Lines.Select(l => l.Start));
        Assert.All(r.Lines, l => Assert.Null(l.Words));
        Assert.Equal("دل کی روشنی ساتھ ہے", r.Lines[1].Text);
        Assert.Equal(r.Lines[2].Text, r.Lines[4].Text);
    }

    [Fact]
    public void PlainOnly_SpreadsTheLinesOverTheTrack()
    {
        var r = Fetch("Slow Orbit", "Northfield", 20)!;
        Assert.False(r.RealTiming);
        // With no timing, four lines over 20 s start evenly: 20 / 4 = 5 s apart, from 0.
        Assert.Equal([0.0, 5.0, 10.0, 15.0], r.Lines.Select(l => l.Start));
        Assert.Equal("Slow orbit, slow orbit", r.Lines[2].Text);
        Assert.All(r.Lines, l => Assert.Null(l.Words));
    }

    [Fact]
    public void NotFound_NoLyrics_OrNoServer_GiveNull()
    {
        Assert.Null(Fetch("No Such Song", "Nobody", 200));
        // This song is found but has no lyrics, which is the second null case.
        Assert.Null(Fetch("Static Bloom", "Glass Avenue", 16));
        // The old LYRAH_SERVER value is kept so the finally block restores it for later tests,
        // even when an assertion fails.
        var server = Environment.GetEnvironmentVariable("LYRAH_SERVER");
        try
        {
            // Loopback port 9 is an address with no lyrics server, so the fetch must come back
            // null rather than throw.
            Environment.SetEnvironmentVariable("LYRAH_SERVER", "http://127.0.0.1:9");
            Assert.Null(Fetch("Paper Lanterns", "The Quiet Hours", 24));
        }
        finally { Environment.SetEnvironmentVariable("LYRAH_SERVER", server); }
    }
}
