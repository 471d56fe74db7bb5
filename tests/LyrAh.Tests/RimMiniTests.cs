/*
 * Renders headless Avalonia windows and checks their pixels. The subjects are the ambient rim's
 * colour along each edge as the R key turns it off, a RimView laid over other content, and the
 * mini window that N opens, closes and reopens with its state saved. A last test checks aurora's
 * previous line drawn in the secondary colour. Frames from Frame are judged by averaging or
 * counting pixels in fixed bands, not by exact images.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using SkiaSharp;
using static LyrAh.Tests.Harness;

namespace LyrAh.Tests;

/// <summary>The ambient rim, the mini window and the secondary text colour.</summary>
public class RimMiniTests
{
    /// <summary>
    /// Averages each channel over the rectangle, with Right and Bottom exclusive; an empty
    /// rectangle leaves n = 0 and gives NaN.
    /// </summary>
    static (double R, double G, double B) Mean(SKBitmap f, SKRectI r)
    {
        double red = 0, green = 0, blue = 0; int n = 0;
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++)
            {
                var p = f.GetPixel(x, y);
                red += p.Red; green += p.Green; blue += p.Blue; n++;
            }
        return (red / n, green / n, blue / n);
    }

    /// <summary>
    /// Index of the strongest channel (0 red, 1 green, 2 blue). Ties go to the earlier channel, so
    /// (10, 10, 5) gives 0.
    /// </summary>
    static int Strongest(double r, double g, double b) => r >= g && r >= b ? 0 : g >= b ? 1 : 2;

    [AvaloniaFact]
    public void Rim_ShowsTheCoversEdgeColoursAlongTheEdges_OnlyWhenOn()
    {
        var stage = OpenStage(WriteConfig(new JsonObject { ["rim_cs"] = true, ["style_cs"] = "glow" }, at: 3));
        PumpUntil(() => stage.PlayerRef.Cover != null);
        Pump(30);
        var on = Frame(stage);
        // R turns the rim off and saves rim_cs as false, giving a second frame of the same scene
        // without the rim.
        stage.KeyPress(Key.R, RawInputModifiers.None);
        Assert.False(SavedConfig()["rim_cs"]!.GetValue<bool>());
        var off = Frame(stage);

        // Each strip is d = 4 pixels deep and covers the middle half of its edge, ordered top,
        // right, bottom, left to match EdgeColors.
        int w = on.Width, h = on.Height, d = 4;
        SKRectI[] strips =
        [
            new(w / 4, 0, w * 3 / 4, d), new(w - d, h / 4, w, h * 3 / 4),
            new(w / 4, h - d, w * 3 / 4, h), new(0, h / 4, d, h * 3 / 4),
        ];
        for (int i = 0; i < 4; i++)
        {
            var (r1, g1, b1) = Mean(on, strips[i]);
            var (r0, g0, b0) = Mean(off, strips[i]);
            // Subtracting the rim-off mean leaves what the rim adds. Its strongest channel must
            // match the edge colour's, and it must rise by more than 8.
            var (dr, dg, db) = (r1 - r0, g1 - g0, b1 - b0);
            var edge = stage.PlayerRef.EdgeColors[i];
            Assert.Equal(Strongest(edge.Red, edge.Green, edge.Blue), Strongest(dr, dg, db));
            Assert.True(Math.Max(dr, Math.Max(dg, db)) > 8, $"edge {i}: the rim adds too little");
        }
        stage.Close();
    }

    [AvaloniaFact]
    public void RimView_DrawsOverWhatIsBeneathIt()
    {
        var cfg = WriteConfig(at: 6, paused: true);
        using var beat = new BeatEngine();
        // A red Border shares the Grid cell under the RimView; the centre pixel must stay red, so
        // the view leaves its middle unpainted.
        var window = new Window
        {
            Width = 400, Height = 300,
            Content = new Grid { Children = { new Border { Background = Avalonia.Media.Brushes.Red }, new RimView(new Player(cfg), cfg, beat) } },
        };
        window.Show();
        var f = Frame(window);
        window.Close();
        Assert.Equal(SKColors.Red, f.GetPixel(f.Width / 2, f.Height / 2));
    }

    [AvaloniaFact]
    public void MiniMode_ShowsTheLine_HidesOnClose_AndShowsAgain()
    {
        var stage = OpenStage(WriteConfig(at: 6, paused: true));
        // Counting Opened before the key press lets Skip pick out just the window that N opens.
        int before = Opened.Count;
        stage.KeyPress(Key.N, RawInputModifiers.None);
        var mini = Assert.IsType<MiniWindow>(Opened.Skip(before).Single());
        Assert.True(mini.IsVisible && mini.Topmost);
        Assert.True(SavedConfig()["mini_cs"]!.GetValue<bool>());
        // At 6 s the current line is track 1's second line, which runs from 5 s to 9 s.
        Assert.Equal("We keep the fire burning", mini.GetLogicalDescendants().OfType<TextBlock>().Single().Text);

        mini.Close();
        // One Pump lets the close be processed before the visibility and the saved flag are
        // checked.
        Pump();
        Assert.False(mini.IsVisible);
        // Closing the mini window itself turns mini mode off, both in the stage and in the config.
        Assert.False(stage.MiniOnState);
        Assert.False(SavedConfig()["mini_cs"]!.GetValue<bool>());

        // N again shows the same MiniWindow instance and sets mini_cs back to true.
        stage.KeyPress(Key.N, RawInputModifiers.None);
        Assert.True(mini.IsVisible);
        Assert.True(SavedConfig()["mini_cs"]!.GetValue<bool>());
        stage.Close();
    }

    /// <summary>Green pixels in the band where aurora draws the previous line.</summary>
    static int GreenInPreviousLine(JsonObject colours)
    {
        colours["style_cs"] = "aurora";
        colours["rim_cs"] = false;
        var stage = OpenStage(WriteConfig(colours, at: 6, paused: true));
        Pump(40);
        var f = Frame(stage);
        stage.Close();
        int n = 0;
        // The band reaches 18 px either side of the row 112 px above the frame's middle, across
        // the full width.
        for (int y = f.Height / 2 - 112 - 18; y < f.Height / 2 - 112 + 18; y++)
            for (int x = 0; x < f.Width; x++)
            {
                var p = f.GetPixel(x, y);
                // A pixel counts as green when green beats red by more than 25 and blue by more
                // than 10.
                if (p.Green > p.Red + 25 && p.Green > p.Blue + 10) n++;
            }
        return n;
    }

    [AvaloniaFact]
    public void SecondaryColour_DrawsAurorasPreviousLine_WhenNotMatchingTheCover()
    {
        int skin = GreenInPreviousLine(new JsonObject());
        int chosen = GreenInPreviousLine(new JsonObject { ["match_cover"] = false, ["color_secondary"] = "#30D158" });
        int matched = GreenInPreviousLine(new JsonObject { ["match_cover"] = true, ["color_secondary"] = "#30D158" });
        // An explicit secondary colour must add over 200 green pixels to the skin's count. With
        // match_cover on, the same colour must stay within 50 of the skin.
        Assert.True(chosen > skin + 200, $"{chosen} vs {skin}");
        Assert.True(matched < skin + 50, $"{matched} vs {skin}");
    }
}
