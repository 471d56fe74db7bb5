/*
 * The code chooses the startup window from saved settings, measures bass and loudness from the
 * audio the system is playing, and keeps settings in a JSON file. At framework start, App loads a
 * Config and opens StageWindow when both a client id (from Spotify.EffectiveClientId) and a
 * refresh token are present, and SetupWindow otherwise. BeatEngine reads loopback audio buffers on
 * the capture callback and updates smoothed levels and a last-beat time that callers poll through
 * its properties. Config keeps the whole parsed JSON object in memory and writes it back in full
 * on Save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SkiaSharp;

namespace LyrAh;

// ═══ entry ═══════════════════════════════════════════════════════════════
public sealed class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var cfg = Config.Load();
            // Whitespace-only values count as missing, so setup is shown unless both values hold
            // real text.
            if (!string.IsNullOrWhiteSpace(Spotify.EffectiveClientId(cfg)) &&
                !string.IsNullOrWhiteSpace(cfg.RefreshToken))
                desktop.MainWindow = new StageWindow(cfg);
            else desktop.MainWindow = new SetupWindow(cfg);
        }
        base.OnFrameworkInitializationCompleted();
    }
}

public sealed class BeatEngine : IDisposable
{
    public double Pulse
    {
        get
        {
            // The pulse falls linearly from 1 to 0 over 0.45 s after a beat; 0.09 s after a beat
            // gives 1 - 0.09/0.45 = 0.8. Because _lastBeatAt starts at -10, the pulse stays 0
            // until the first beat is detected.
            double since = _clock.Elapsed.TotalSeconds - _lastBeatAt;
            return since < 0.45 ? 1.0 - since / 0.45 : 0.0;
        }
    }
    /// <summary>
    /// The gains raise the raw levels before clamping to [0,1]; for example, a smoothed bass of 0.3
    /// gives 0.66, and 0.5 or more gives 1.
    /// </summary>
    public double BassLevel => Math.Clamp(_bassSmooth * 2.2, 0, 1);
    public double FullLevel => Math.Clamp(_fullSmooth * 1.8, 0, 1);
    public bool Running { get; private set; }

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private WasapiLoopbackCapture? _capture;
    private double _avgBass = 0;
    private double _lastBeatAt = -10;
    private double _bassSmooth = 0, _fullSmooth = 0;
    private float _lowState = 0;

    public void Start()
    {
        // Calling Start again while capture runs does nothing; if the capture device cannot be
        // created or started, Running stays false.
        if (Running) return;
        try
        {
            _capture = new WasapiLoopbackCapture();
            _capture.DataAvailable += OnData;
            _capture.StartRecording();
            Running = true;
        }
        catch { try { _capture?.Dispose(); } catch { } _capture = null; Running = false; }   // unavailable → silent, never throws
    }

    /// <summary>
    /// For each buffer, channels are averaged to mono, run through a low-pass filter, and summed
    /// into a bass measure and a sum of squares for RMS.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        try
        {
            var wf = _capture?.WaveFormat;
            if (wf == null || e.BytesRecorded < 4) return;
            int ch = Math.Max(wf.Channels, 1);
            int bytesPerSample = wf.BitsPerSample / 8;
            if (bytesPerSample <= 0) return;
            // Only whole frames are used. For example, 3528 bytes of 32-bit stereo (4 bytes × 2
            // channels) give 441 frames.
            int frames = e.BytesRecorded / (bytesPerSample * ch);
            if (frames <= 0) return;
            bool float32 = wf.Encoding == WaveFormatEncoding.IeeeFloat;

            double chunkMax = 0, sumSq = 0;
            for (int i = 0; i < frames; i++)
            {
                double m = 0;
                for (int c = 0; c < ch; c++)
                {
                    int o = (i * ch + c) * bytesPerSample;
                    double s = float32 ? BitConverter.ToSingle(e.Buffer, o)
                                       : BitConverter.ToInt16(e.Buffer, o) / 32768.0;
                    m += s;
                }
                m /= ch;
                // This is a one-pole low-pass filter with coefficient 0.0196. _lowState persists
                // between callbacks, so the filter carries on across buffer boundaries.
                _lowState += (float)(0.0196 * (m - _lowState));
                chunkMax += Math.Abs(_lowState);
                sumSq += m * m;
            }
            // NORMALISED bass = low-pass band averaged over the chunk.
            double bass = chunkMax / frames * 3.2;
            // Exponential smoothing moves each value 35% (bass) or 30% (RMS) of the way toward the
            // new chunk's value.
            _bassSmooth += (bass - _bassSmooth) * 0.35;
            _fullSmooth += (Math.Sqrt(sumSq / frames) - _fullSmooth) * 0.30;
            // The long-run bass average is seeded with the current chunk while it is near zero,
            // then gives each new chunk a weight of 1.5%.
            _avgBass = _avgBass <= 0.001 ? bass : _avgBass * 0.985 + bass * 0.015;
            double now = _clock.Elapsed.TotalSeconds;
            // A beat needs bass above 1.45× the running average, and at least 0.012, plus 0.18 s
            // since the last beat. With an average of 0.04, the threshold is 0.058.
            if (bass > Math.Max(_avgBass * 1.45, 0.012) && now - _lastBeatAt > 0.18)
                _lastBeatAt = now;
        }
        catch { }
    }

    public void Dispose()
    {
        // After Dispose, Running is false, so Start can open a fresh capture.
        try { _capture?.StopRecording(); _capture?.Dispose(); } catch { }
        _capture = null; Running = false;
    }
}

public sealed class Config
{
    private readonly JsonObject _root;          // whole file, round-tripped losslessly
    private readonly string _path;

    private Config(JsonObject root, string path) { _root = root; _path = path; }

    public string ClientId      { get => Get("client_id");     set => Set("client_id", value); }
    public string RefreshToken  { get => Get("refresh_token"); set => Set("refresh_token", value); }
    public string Style         { get => Get("style_cs");      set => Set("style_cs", value); }
    public bool   MatchCover    { get => (_root["match_cover"]?.GetValue<bool>() ?? true); set => _root["match_cover"] = value; }
    public string ColorLyric    { get => _root["color_lyric"]?.GetValue<string>()     ?? ""; set => _root["color_lyric"] = value; }
    public string ColorHighlight{ get => _root["color_highlight"]?.GetValue<string>() ?? ""; set => _root["color_highlight"] = value; }
    public string ColorSecondary{ get => _root["color_secondary"]?.GetValue<string>() ?? ""; set => _root["color_secondary"] = value; }
    public bool KeepAwake        { get => (_root["keep_awake"]?.GetValue<bool>() ?? true); set => _root["keep_awake"] = value; }
    public string Pinned         { get => _root["pinned_styles"]?.GetValue<string>() ?? ""; set => _root["pinned_styles"] = value; }
    public double TextScale      { get => _root["text_scale"]?.GetValue<double>() ?? 1.0; set => _root["text_scale"] = value; }
    public string? FontFamily    { get => _root["font_cs"]?.GetValue<string>(); set => _root["font_cs"] = value; }
    public string Scene          { get => _root["scene_cs"]?.GetValue<string>() ?? "cover"; set => _root["scene_cs"] = value; }
    public double RimThickness   { get => _root["rim_thickness"]?.GetValue<double>() ?? 1.0; set => _root["rim_thickness"] = value; }
    public double RimGlow        { get => _root["rim_glow"]?.GetValue<double>() ?? 1.0; set => _root["rim_glow"] = value; }
    public bool MiniOn           { get => _root["mini_cs"]?.GetValue<bool>() ?? false; set => _root["mini_cs"] = value; }

    // per-track lyric timing nudge (seconds) — stored once per track ever heard
    public Dictionary<string, double> LoadOffsets()
    {
        var d = new Dictionary<string, double>();
        // Offsets load only when "offsets" is a JSON object; null entries are skipped.
        if (_root["offsets"] is JsonObject o)
            foreach (var kv in o)
                if (kv.Value != null) d[kv.Key] = kv.Value!.GetValue<double>();
        return d;
    }
    /// <summary>
    /// Unlike the property setters, which change only memory, SaveOffset writes the whole file at
    /// once.
    /// </summary>
    public void SaveOffset(string trackId, double value)
    {
        var o = _root["offsets"] as JsonObject;
        if (o == null) { o = new JsonObject(); _root["offsets"] = o; }
        o[trackId] = value;
        Save();
    }
    public bool RimOn
    {
        get => _root["rim_cs"]?.GetValue<bool>() ?? true;
        set => _root["rim_cs"] = value;
    }

    private string? Get(string key) => _root[key]?.GetValue<string>();
    private void Set(string key, string? value)
    {
        // Passing null deletes the key, so it is left out of the next save.
        if (value == null) { _root.Remove(key); return; }
        _root[key] = value;          // existing key updates in place → key order kept
    }

    public static Config Load()
    {
        // Paths are tried in order. The first file that exists and parses to a JSON object wins,
        // and its path is reused by Save.
        foreach (var p in CandidatePaths())
        {
            try
            {
                if (File.Exists(p) &&
                    JsonNode.Parse(File.ReadAllText(p)) is JsonObject o)
                    return new Config(o, p);
            }
            catch { /* try next path */ }
        }
        // When no file is usable, an empty config is created that will save to the first candidate
        // path, next to the executable.
        return new Config(new JsonObject(), CandidatePaths()[0]);
    }

    public void Save()
    {
        // The full root is written, including keys this class never reads; write errors are
        // ignored.
        try { File.WriteAllText(_path, _root.ToJsonString()); }
        catch { }
    }
    /// <summary>
    /// The order sets precedence: the app directory first, then the desktop locations, with the
    /// older file name last.
    /// </summary>
    private static List<string> CandidatePaths() => new()
    {
        Path.Combine(AppContext.BaseDirectory, "lyrah_spotify.json"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     "OneDrive", "Desktop", "lyrah_spotify.json"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                     "lyrah_spotify.json"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     "OneDrive", "Desktop", "lyricsapp_spotify.json"),
    };
}
