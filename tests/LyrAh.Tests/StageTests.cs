/*
 * Drives StageWindow and App under the headless Avalonia loop. App start picks Setup or Stage from
 * the config. Keys step the style, scene and font and save them, arrows nudge timing, F toggles
 * fullscreen, Escape closes and Enter on the idle screen reopens Setup. Rendering checks count
 * bright or coloured pixels in captured frames: every style at moments covering each kind of line,
 * and every background scene with and without a cover.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SkiaSharp;
using static LyrAh.Tests.Harness;

namespace LyrAh.Tests;

/// <summary>The stage window: start, keys, idle screen, styles, backgrounds and the rim.</summary>
public class StageTests
{
    [AvaloniaFact]
    public void Start_OpensSetupWithoutRefreshToken_AndStageWithOne()
    {
        // OnExplicitShutdown keeps the lifetime from shutting down as windows come and go, so one
        // lifetime serves both starts.
        var life = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        WriteConfig(connected: false);
        // Calling OnFrameworkInitializationCompleted directly runs the start logic that chooses
        // MainWindow.
        new App { ApplicationLifetime = life }.OnFrameworkInitializationCompleted();
        Assert.IsType<SetupWindow>(life.MainWindow);

        WriteConfig();
        new App { ApplicationLifetime = life }.OnFrameworkInitializationCompleted();
        Assert.IsType<StageWindow>(life.MainWindow);
    }

    [AvaloniaFact]
    public void StyleSceneFontAndNudgeKeys_StepWrapAndSave()
    {
        var stage = OpenStage(WriteConfig(new JsonObject
        {
            ["style_cs"] = "codestylevisual", ["scene_cs"] = "nebula", ["font_cs"] = "Consolas",
        }), waitForLyrics: false);

        // S steps forward and Shift+S steps back. From codestylevisual, forward gives
        // constellation, and the step before codestylevisual is fisheyevisual.
        stage.KeyPress(Key.S, RawInputModifiers.None);
        Assert.Equal("constellation", stage.CurrentStyle);
        stage.KeyPress(Key.S, RawInputModifiers.Shift);
        Assert.Equal("codestylevisual", stage.CurrentStyle);
        stage.KeyPress(Key.S, RawInputModifiers.Shift);
        Assert.Equal("fisheyevisual", SavedConfig()["style_cs"]!.GetValue<string>());

        // From nebula, B gives cover and then aurora, which is saved as scene_cs.
        stage.KeyPress(Key.B, RawInputModifiers.None);
        Assert.Equal("cover", stage.CurrentScene);
        stage.KeyPress(Key.B, RawInputModifiers.None);
        Assert.Equal("aurora", SavedConfig()["scene_cs"]!.GetValue<string>());

        // T moves from Consolas to Segoe UI and saves it at once.
        stage.KeyPress(Key.T, RawInputModifiers.None);
        Assert.Equal("Segoe UI", stage.CurrentFont);
        Assert.Equal("Segoe UI", SavedConfig()["font_cs"]!.GetValue<string>());

        // Left and Right nudge the playing track's timing.
        PumpUntil(() => stage.PlayerRef.Snapshot != null);
        // The offset is keyed by the playing track, hence the wait for a snapshot. Two Rights and
        // one Left leave one step of 0.25.
        stage.KeyPress(Key.Right, RawInputModifiers.None);
        stage.KeyPress(Key.Right, RawInputModifiers.None);
        stage.KeyPress(Key.Left, RawInputModifiers.None);
        Assert.Equal(0.25, SavedConfig()["offsets"]!["trk1paperlanterns"]!.GetValue<double>());
        stage.Close();
    }

    [AvaloniaFact]
    public void FullscreenToggles_AndEscapeCloses()
    {
        var stage = OpenStage(WriteConfig(), waitForLyrics: false);
        bool closed = false;
        stage.Closed += (_, _) => closed = true;

        // The stage opens fullscreen, so the first F switches to a normal decorated window and the
        // second switches back.
        stage.KeyPress(Key.F, RawInputModifiers.None);
        Assert.Equal(WindowState.Normal, stage.WindowState);
        Assert.Equal(SystemDecorations.Full, stage.SystemDecorations);
        stage.KeyPress(Key.F, RawInputModifiers.None);
        Assert.Equal(WindowState.FullScreen, stage.WindowState);
        Assert.Equal(SystemDecorations.None, stage.SystemDecorations);

        stage.KeyPress(Key.Escape, RawInputModifiers.None);
        Assert.True(closed);
    }

    /// <summary>Bright pixels in the idle screen's status line.</summary>
    static int StatusInk(SKBitmap f)
    {
        int n = 0;
        // The band runs from 79.5% to 83.5% of the frame height; any pixel with red above 60
        // counts.
        for (int y = (int)(f.Height * 0.795); y < f.Height * 0.835; y++)
            for (int x = 0; x < f.Width; x++)
                if (f.GetPixel(x, y).Red > 60) n++;
        return n;
    }

    [AvaloniaFact]
    public void IdleScreen_ShowsStatusOrError_AndEnterReconnects()
    {
        // Between two tracks the stand-in plays nothing.
        var stage = OpenStage(WriteConfig(new JsonObject { ["rim_cs"] = false }, at: 25, paused: true), waitForLyrics: false);
        // Waits for no snapshot, an empty error and at least one opened window, so the idle screen
        // shows its waiting status.
        PumpUntil(() => stage.PlayerRef.Snapshot == null && Spotify.LastError == "" && Opened.Count > 0);
        Pump(20);
        int waiting = StatusInk(Frame(stage));
        Assert.True(waiting > 0);
        stage.Close();

        // A refused refresh token makes polling fail with 400, so the idle screen shows the error
        // line instead.
        stage = OpenStage(WriteConfig(new JsonObject { ["rim_cs"] = false, ["refresh_token"] = "refused" }), waitForLyrics: false);
        PumpUntil(() => Spotify.LastError == "Spotify login expired (400)");
        Pump(3);
        // The error line is longer and brighter than "Connected - waiting for a track".
        Assert.True(StatusInk(Frame(stage)) > waiting * 2);

        int before = Opened.Count;
        stage.KeyPress(Key.Enter, RawInputModifiers.None);
        // Enter opens a SetupWindow owned by the stage.
        Assert.Same(stage, Assert.IsType<SetupWindow>(Opened.Skip(before).Single()).Owner);
        stage.Close();
    }

    // Track 1 before its first line, on a word-timed line and on its empty line; track 2 on a
    // line without word timing and on its Arabic line.
    static readonly double[] Moments = [0.5, 3, 9.5, 27 + 2, 27 + 7];

    [AvaloniaFact]
    public void EveryStyle_DrawsEveryKindOfLine()
    {
        var stage = OpenStage(WriteConfig(new JsonObject { ["rim_cs"] = false }, at: Moments[0], paused: true), waitForLyrics: false);
        var player = stage.PlayerRef;
        foreach (var at in Moments)
        {
            Stub.Seek(at);
            // Moments below 27 s fall in track 1 and the rest in track 2; at % 27 is the position
            // within the track, so 27 + 7 gives 7.
            var track = at < 27 ? "trk1paperlanterns" : "trk2harborlights";
            PumpUntil(() => player.Snapshot?.TrackId == track && player.Lines != null && Math.Abs(player.Position - at % 27) < 0.01);
            // Only the 0.5 s moment comes before the first line at 1 s, so only it has index -1.
            Assert.Equal(at < 1, player.CurrentLineIndex == -1);
            foreach (var (id, _) in StageWindow.StyleList)
            {
                // Every style in StyleList is applied in turn and must draw a frame whose Colours
                // count exceeds 20.
                stage.ApplyStyle(id);
                var frame = Frame(stage);
                Assert.True(Colours(frame) > 20, $"{id} at {at}s drew a blank frame");
            }
        }
        stage.Close();
    }

    static (double R, double B) MeanRB(SKBitmap f, int top, int bottom)
    {
        // Samples every second row and column; bottom is exclusive.
        double r = 0, b = 0; int n = 0;
        for (int y = top; y < bottom; y += 2)
            for (int x = 0; x < f.Width; x += 2) { var p = f.GetPixel(x, y); r += p.Red; b += p.Blue; n++; }
        return (r / n, b / n);
    }

    [AvaloniaFact]
    public void EveryBackground_Draws_LiveCoverWithAndWithoutACover()
    {
        // Not connected: nothing plays and there is no cover.
        var idle = OpenStage(WriteConfig(new JsonObject { ["rim_cs"] = false, ["scene_cs"] = "cover" }, connected: false), waitForLyrics: false);
        Pump(5);
        // Without a connection Cover stays null, yet the cover scene must still draw.
        Assert.Null(idle.PlayerRef.Cover);
        Assert.True(Colours(Frame(idle)) > 20);
        idle.Close();

        var stage = OpenStage(WriteConfig(new JsonObject { ["rim_cs"] = false, ["style_cs"] = "stack" }, at: 3, paused: true));
        PumpUntil(() => stage.PlayerRef.Cover != null);
        Pump(70);
        var frames = new List<SKBitmap>();
        foreach (var (key, _) in Scenes.All)
        {
            stage.ApplyScene(key);
            frames.Add(Frame(stage));
            Assert.True(Colours(frames[^1]) > 20, $"{key} drew a blank frame");
        }
        // The blurred cover: its red top above, its blue bottom below.
        var (topR, topB) = MeanRB(frames[0], 0, frames[0].Height / 20);
        var (bottomR, bottomB) = MeanRB(frames[0], frames[0].Height * 19 / 20, frames[0].Height);
        // frames[0] must be the blurred cover: its red-minus-blue gap must be over 8 larger in the
        // top twentieth than in the bottom twentieth.
        Assert.True((topR - topB) - (bottomR - bottomB) > 8);
        // Each scene draws something of its own.
        for (int i = 0; i < frames.Count; i++)
            for (int j = i + 1; j < frames.Count; j++)
                Assert.NotEqual(Convert.ToBase64String(frames[i].Bytes), Convert.ToBase64String(frames[j].Bytes));
        stage.Close();
    }
}
