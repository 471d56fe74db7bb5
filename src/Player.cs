using System.Diagnostics;
using SkiaSharp;

namespace LyrAh;

/// <summary>
/// The playback state every surface reads: the polled track, its lyrics, the position in it,
/// the cover and the colours taken from it. Tick runs once a frame on the UI thread; the
/// network work runs in tasks whose results are only picked up by Tick, so every property
/// changes on that one thread.
/// </summary>
public sealed class Player : IDisposable
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    static readonly SKColor DefaultAccent = new(124, 140, 255), DefaultAccent2 = new(255, 110, 170);
    static readonly SKColor[] DefaultEdges = [DefaultAccent, DefaultAccent2, DefaultAccent, DefaultAccent2];

    readonly Config _cfg;
    readonly Spotify _spotify;
    readonly LyricFetcher _fetcher = new();
    readonly Dictionary<string, double> _offsets;
    readonly Stopwatch _clock = Stopwatch.StartNew();

    Task<TrackSnapshot?>? _poll;
    Task<LyricsResult?>? _lyrics;
    Task<SKBitmap?>? _cover;
    // The task results belong to this track; a result that lands after a change is dropped.
    string? _trackId;
    double _lastPollAt = -10, _snapAt, _lastTick;
    List<WordSpan>?[] _spans = [];
    bool _disposed;

    public TrackSnapshot? Snapshot { get; private set; }
    public double Position { get; private set; }
    public List<LyricLine>? Lines { get; private set; }
    public bool LyricsLoading { get; private set; }
    public int CurrentLineIndex { get; private set; } = -1;

    public SKBitmap? Cover { get; private set; }
    public SKBitmap? PrevCover { get; private set; }
    public double CoverFade { get; private set; } = 1;
    public SKColor Accent { get; private set; } = DefaultAccent;
    public SKColor Accent2 { get; private set; } = DefaultAccent2;
    /// <summary>Top, right, bottom, left.</summary>
    public SKColor[] EdgeColors { get; private set; } = DefaultEdges;

    public Player(Config cfg)
    {
        _cfg = cfg;
        _spotify = new Spotify(cfg);
        _offsets = cfg.LoadOffsets();
    }

    public void Tick()
    {
        if (_disposed) return;
        double now = _clock.Elapsed.TotalSeconds;

        if (_lyrics is { IsCompleted: true })
        {
            var result = _lyrics.IsCompletedSuccessfully ? _lyrics.Result : null;
            _lyrics = null;
            Lines = result?.Lines;
            _spans = new List<WordSpan>?[Lines?.Count ?? 0];
            LyricsLoading = false;
        }
        if (_cover is { IsCompleted: true })
        {
            SetCover(_cover.IsCompletedSuccessfully ? _cover.Result : null);
            _cover = null;
        }

        if (_poll is { IsCompleted: true })
        {
            Apply(_poll.IsCompletedSuccessfully ? _poll.Result : null, now);
            _poll = null;
        }
        // At most one poll in flight, about once a second.
        if (_poll == null && now - _lastPollAt >= 1)
        {
            _lastPollAt = now;
            _poll = _spotify.PollAsync();
        }

        // The cross-fade runs over about a second of frames.
        CoverFade = Math.Min(1, CoverFade + (now - _lastTick));
        _lastTick = now;

        var snap = Snapshot;
        if (snap == null) { Position = 0; CurrentLineIndex = -1; return; }
        double pos = snap.ProgressSec + (snap.Playing ? now - _snapAt : 0) + _offsets.GetValueOrDefault(_trackId!);
        Position = Math.Clamp(pos, 0, Math.Max(snap.DurationSec, 0));

        int index = -1;
        if (Lines != null)
            while (index + 1 < Lines.Count && Lines[index + 1].Start <= Position) index++;
        CurrentLineIndex = index;
    }

    void Apply(TrackSnapshot? snap, double now)
    {
        Snapshot = snap;
        _snapAt = now;
        // A local file has no id; its title stands in for it.
        var id = snap?.TrackId ?? snap?.Title;
        if (snap == null || id == _trackId) return;

        _trackId = id;
        Lines = null;
        _spans = [];
        LyricsLoading = true;
        _lyrics = _fetcher.FetchAsync(snap.Title, snap.Artist, snap.DurationSec);
        _cover = LoadCover(snap.ArtUrl);
    }

    static async Task<SKBitmap?> LoadCover(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try { return SKBitmap.Decode(await Http.GetByteArrayAsync(url)); }
        catch { return null; }
    }

    void SetCover(SKBitmap? bmp)
    {
        // The bitmap before last is left to the collector rather than disposed: the render
        // thread may still be drawing it.
        PrevCover = Cover;
        Cover = bmp;
        CoverFade = 0;
        if (bmp == null)
        {
            Accent = DefaultAccent; Accent2 = DefaultAccent2;
            EdgeColors = DefaultEdges;
            return;
        }
        int w = bmp.Width, h = bmp.Height;
        // Mean of the whole cover, and of its middle for the second accent.
        Accent = Brighten(Mean(bmp, 0, 0, w, h));
        Accent2 = Brighten(Mean(bmp, w / 4, h / 4, w * 3 / 4, h * 3 / 4));
        // Strips an eighth deep along each edge, leaving out the corners that two edges share.
        int dx = Math.Max(1, w / 8), dy = Math.Max(1, h / 8);
        EdgeColors =
        [
            Mean(bmp, dx, 0, w - dx, dy),
            Mean(bmp, w - dx, dy, w, h - dy),
            Mean(bmp, dx, h - dy, w - dx, h),
            Mean(bmp, 0, dy, dx, h - dy),
        ];
    }

    static SKColor Mean(SKBitmap bmp, int x0, int y0, int x1, int y1)
    {
        // Sampling about 64 points a side keeps a large cover cheap.
        int step = Math.Max(1, Math.Max(x1 - x0, y1 - y0) / 64);
        long r = 0, g = 0, b = 0, n = 0;
        for (int y = y0; y < y1; y += step)
            for (int x = x0; x < x1; x += step)
            {
                var c = bmp.GetPixel(x, y);
                r += c.Red; g += c.Green; b += c.Blue; n++;
            }
        return n == 0 ? SKColors.Gray : new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n));
    }

    /// <summary>Scales a colour up until its brightest channel reaches 230, keeping its hue.</summary>
    static SKColor Brighten(SKColor c)
    {
        double k = 230.0 / Math.Max((int)Math.Max(c.Red, Math.Max(c.Green, c.Blue)), 1);
        if (k <= 1) return c;
        return new SKColor((byte)Math.Min(255, c.Red * k), (byte)Math.Min(255, c.Green * k), (byte)Math.Min(255, c.Blue * k));
    }

    public List<WordSpan> SpansFor(int line)
    {
        var lines = Lines;
        if (lines == null || line < 0 || line >= lines.Count || _spans.Length != lines.Count) return [];
        if (_spans[line] is { } cached) return cached;

        var l = lines[line];
        if (l.Words != null) return _spans[line] = l.Words;
        var words = l.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double end = line + 1 < lines.Count ? lines[line + 1].Start : Snapshot?.DurationSec ?? l.Start;
        double span = Math.Max(end - l.Start, 0), total = words.Sum(w => w.Length), at = l.Start;
        var spans = new List<WordSpan>(words.Length);
        // Each word gets a share of the line's time in proportion to its length.
        foreach (var word in words)
        {
            double d = span * word.Length / total;
            spans.Add(new WordSpan(at, at + d, word));
            at += d;
        }
        return _spans[line] = spans;
    }

    public void Nudge(double seconds)
    {
        if (_trackId == null) return;
        double value = _offsets.GetValueOrDefault(_trackId) + seconds;
        _offsets[_trackId] = value;
        _cfg.SaveOffset(_trackId, value);
    }

    public void Dispose()
    {
        _disposed = true;
        var (cover, prev) = (Cover, PrevCover);
        Cover = PrevCover = null;
        cover?.Dispose();
        prev?.Dispose();
    }
}
