using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LyrAh.Tests;
using SkiaSharp;
using WebStub;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyrAh.Tests;

/// <summary>The real App on the headless platform, drawing with Skia.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>One stand-in server for the whole run, with LYRAH_SERVER pointing at it.</summary>
public static class Harness
{
    static readonly Lazy<StubServer> LazyStub = new(() =>
    {
        var s = StubServer.StartOnFreePort();
        Environment.SetEnvironmentVariable("LYRAH_SERVER", s.BaseUrl);
        return s;
    });
    public static StubServer Stub => LazyStub.Value;

    /// <summary>Every window opened since the test run began, in order.</summary>
    public static readonly List<Window> Opened = new();

    static Harness() =>
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Opened.Add((Window)s!));

    public static T LastOpened<T>() where T : Window => Opened.OfType<T>().Last();

    /// <summary>Clicks a button or menu item the way a pointer release does.</summary>
    public static void Click(Control c)
    {
        c.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Pump();
    }

    /// <summary>The stage's context-menu item with this header, at any depth.</summary>
    public static MenuItem Menu(StageWindow stage, string header)
    {
        IEnumerable<MenuItem> All(ItemsControl c) =>
            c.Items.OfType<MenuItem>().SelectMany(m => All(m).Prepend(m));
        return All(stage.ContextMenu!).First(m => m.Header as string == header);
    }

    /// <summary>The control of type T under root whose text (or button content) is text.</summary>
    public static T Find<T>(Control root, string text) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c switch
        {
            TextBlock t => t.Text == text,
            ContentControl b => b.Content as string == text || (b.Content as TextBlock)?.Text == text,
            _ => false,
        });

    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "lyrah_spotify.json");

    /// <summary>
    /// Writes lyrah_spotify.json where Config.Load looks first and loads it; with connected, it
    /// holds a refresh token the stand-in issued. The stand-in's playhead goes to `at` seconds.
    /// </summary>
    public static Config WriteConfig(JsonObject? extra = null, bool connected = true, double at = 3, bool paused = false)
    {
        var root = extra ?? new JsonObject();
        if (connected)
        {
            root["client_id"] ??= "test-app";
            root["refresh_token"] ??= RefreshToken();
        }
        File.WriteAllText(ConfigPath, root.ToJsonString());
        Stub.Pause(false);
        Stub.Seek(at);
        Stub.Pause(paused);
        return Config.Load();
    }

    public static JsonObject SavedConfig() => JsonNode.Parse(File.ReadAllText(ConfigPath))!.AsObject();

    /// <summary>Signs in with the stand-in the way the program does, without a browser.</summary>
    static string RefreshToken()
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        const string redirect = "http://127.0.0.1:8765/callback";
        var auth = http.GetAsync($"{Stub.BaseUrl}/authorize?client_id=test-app&redirect_uri={Uri.EscapeDataString(redirect)}&code_challenge={challenge}").Result;
        var code = System.Web.HttpUtility.ParseQueryString(auth.Headers.Location!.Query)["code"]!;
        var token = http.PostAsync($"{Stub.BaseUrl}/api/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect,
            ["client_id"] = "test-app", ["code_verifier"] = verifier,
        })).Result;
        return JsonNode.Parse(token.Content.ReadAsStringAsync().Result)!["refresh_token"]!.GetValue<string>();
    }

    /// <summary>Runs the player's frames until the condition holds (10 s at most).</summary>
    public static void TickUntil(Player player, Func<bool> until)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting on the player");
            player.Tick();
            Thread.Sleep(15);
        }
    }

    /// <summary>Runs the UI's jobs and render frames until the condition holds (10 s at most).</summary>
    public static void PumpUntil(Func<bool> until)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting on the UI");
            Pump();
            Thread.Sleep(15);
        }
    }

    public static void Pump(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>Opens the stage and runs frames until its player has lyrics.</summary>
    public static StageWindow OpenStage(Config cfg, bool waitForLyrics = true)
    {
        var stage = new StageWindow(cfg) { Width = 960, Height = 540 };
        stage.Show();
        if (waitForLyrics) PumpUntil(() => stage.PlayerRef.Lines != null && stage.PlayerRef.CurrentLineIndex >= 0);
        return stage;
    }

    /// <summary>The window's next rendered frame as a Skia bitmap.</summary>
    public static SKBitmap Frame(TopLevel window)
    {
        Pump();
        using var frame = window.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        var bmp = new SKBitmap(new SKImageInfo(fb.Size.Width, fb.Size.Height,
            fb.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? SKColorType.Rgba8888 : SKColorType.Bgra8888, SKAlphaType.Premul));
        var bytes = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, bytes, 0, bytes.Length);
        for (int y = 0; y < fb.Size.Height; y++)
            Marshal.Copy(bytes, y * fb.RowBytes, bmp.GetPixels() + y * bmp.RowBytes, fb.Size.Width * 4);
        return bmp;
    }

    /// <summary>Distinct colours in the frame (sampled), a measure of whether anything was drawn.</summary>
    public static int Colours(SKBitmap bmp)
    {
        var seen = new HashSet<uint>();
        for (int y = 0; y < bmp.Height; y += 4)
            for (int x = 0; x < bmp.Width; x += 4)
                seen.Add((uint)bmp.GetPixel(x, y));
        return seen.Count;
    }
}
