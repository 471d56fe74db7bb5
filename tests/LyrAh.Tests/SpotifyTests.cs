/*
 * Exercises Spotify sign-in and polling. The Setup window's login button is clicked under a
 * headless Avalonia loop with a browser script first on PATH. Results are read back from the saved
 * config, from the client ids recorded in Stub.ClientIds, and from the windows opened. Direct
 * Spotify.PollAsync calls check a refused refresh token, a normal snapshot and an empty 204 reply.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using static LyrAh.Tests.Harness;

namespace LyrAh.Tests;

/// <summary>Connecting through the Setup window, and polling, against the stand-ins.</summary>
public class SpotifyTests
{
    static SetupWindow OpenSetup()
    {
        // The browser stand-in first on PATH, as the README runs it.
        var browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/browser"));
        var path = Environment.GetEnvironmentVariable("PATH")!;
        if (!path.StartsWith(browser)) Environment.SetEnvironmentVariable("PATH", browser + ":" + path);
        // connected: false writes a config without a refresh token, so the login has to run.
        var setup = new SetupWindow(WriteConfig(connected: false));
        setup.Show();
        return setup;
    }

    [AvaloniaFact]
    public void Login_SavesRefreshToken_AndOpensTheStage()
    {
        var setup = OpenSetup();
        bool closed = false;
        setup.Closed += (_, _) => closed = true;
        int before = Opened.Count;

        Click(Find<Button>(setup, "Login with Spotify"));
        // Waits for the Setup window to close itself once login succeeds.
        PumpUntil(() => closed);

        Assert.False(string.IsNullOrEmpty(SavedConfig()["refresh_token"]?.GetValue<string>()));
        // With no client id typed, the built-in EmbeddedClientId is the one sent.
        Assert.Equal(Spotify.EmbeddedClientId, Stub.ClientIds[^1]);
        var stage = Assert.IsType<StageWindow>(Opened.Skip(before).Single());
        Assert.True(stage.IsVisible);
        stage.Close();
    }

    [AvaloniaFact]
    public void PastedClientId_IsSaved_AndIsTheOneSignedInWith()
    {
        var setup = OpenSetup();
        // The padded input checks that the saved and the sent id both come out trimmed.
        setup.GetLogicalDescendants().OfType<TextBox>().Single().Text = "  my-own-app ";
        int before = Opened.Count;

        Click(Find<Button>(setup, "Login with Spotify"));
        PumpUntil(() => Opened.Count > before);

        Assert.Equal("my-own-app", SavedConfig()["client_id"]!.GetValue<string>());
        Assert.Equal("my-own-app", Stub.ClientIds[^1]);
        ((Window)Opened[^1]).Close();

        // Clearing the box again goes back to the built-in app.
        var again = new SetupWindow(Config.Load());
        again.Show();
        again.GetLogicalDescendants().OfType<TextBox>().Single().Text = "";
        Click(Find<Button>(again, "Login with Spotify"));
        PumpUntil(() => Opened.Count > before + 2);
        Assert.Equal(Spotify.EmbeddedClientId, Stub.ClientIds[^1]);
        ((Window)Opened[^1]).Close();
    }

    [AvaloniaFact]
    public void DeniedAccess_EndsTheLoginAtOnce_AndTheBrowserIsNotToldItConnected()
    {
        var setup = OpenSetup();
        // A browser whose user denies: the redirect carries an error and no code.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var page = Path.Combine(dir, "page.html");
        var script = Path.Combine(dir, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\ncurl -s 'http://127.0.0.1:8765/callback?error=access_denied' > '{page}.part'; mv '{page}.part' '{page}'\n");
        // The script must be executable to be run from PATH.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Put first on PATH so it is found before any other xdg-open, and restored in finally.
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            Click(Find<Button>(setup, "Login with Spotify"));
            PumpUntil(() => File.Exists(page) && setup.GetLogicalDescendants().OfType<TextBlock>()
                .Any(t => t.Text?.StartsWith("That didn't complete. Spotify access was denied") == true));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The page sent back to the browser must not report a successful connection.
        Assert.DoesNotContain("is connected", File.ReadAllText(page));
        Assert.True(setup.IsVisible);
        setup.Close();
    }

    [Fact]
    public async Task RefusedRefreshToken_GivesNullAndSaysWhy()
    {
        // The server refuses this refresh token, so PollAsync gives null and LastError records the
        // 400 status.
        var spotify = new Spotify(WriteConfig(new JsonObject { ["refresh_token"] = "not-issued" }));
        Assert.Null(await spotify.PollAsync());
        Assert.Equal("Spotify login expired (400)", Spotify.LastError);
    }

    [Fact]
    public async Task Poll_ReadsTheAnswer_And204GivesNullWithoutError()
    {
        // At 27 + 2, paused, the second track is 2 s in, which ProgressSec must report.
        var spotify = new Spotify(WriteConfig(at: 27 + 2, paused: true));
        var snap = (await spotify.PollAsync())!;
        Assert.Equal(("trk2harborlights", "Harbor Lights", "Mira Sol, Deen"), (snap.TrackId, snap.Title, snap.Artist));
        Assert.Equal((24.0, 2.0, false), (snap.DurationSec, snap.ProgressSec, snap.Playing));
        Assert.Equal(Stub.BaseUrl + "/art/trk2harborlights.png", snap.ArtUrl);

        // 25 is between tracks, where the poll gets a 204 reply; PollAsync gives null without
        // setting an error.
        Stub.Seek(25);
        Assert.Null(await spotify.PollAsync());
        // LastError is static, so this shows a poll without error leaves it empty.
        Assert.Equal("", Spotify.LastError);
    }
}
