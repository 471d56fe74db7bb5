/*
 * Builds a fixed-width dark window that collects an optional Client ID and runs the Spotify
 * browser login. The constructor stacks a title, a hint, the login button, a status line and an
 * expander holding setup steps and the ID box. Whether any Client ID is available decides the hint
 * text and whether the expander starts open. Clicking login runs ConnectAsync, which saves the box
 * to the shared config, awaits Spotify.AuthorizeAsync and reports failures in the status line. On
 * success it shows a StageWindow, makes it the main window where the app has a classic desktop
 * lifetime, and closes itself.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace LyrAh;

public sealed class SetupWindow : Window
{
    /// <summary>
    /// Shared config: ConnectAsync overwrites and saves its ClientId, then passes the same instance
    /// to Spotify and StageWindow.
    /// </summary>
    readonly Config _cfg;
    readonly TextBox _clientId;
    readonly TextBlock _status;
    readonly Expander _advanced;

    public SetupWindow(Config cfg)
    {
        AppIcon.Apply(this);
        _cfg = cfg;
        Title = "LyrAh - Connect Spotify";
        Width = 560;
        // Width stays fixed while height follows the content, so the window grows when the
        // expander opens or the status text wraps.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(14, 12, 22));

        // A null saved ID shows as an empty box rather than null text.
        _clientId = new TextBox { Watermark = "Spotify Client ID", Text = cfg.ClientId ?? "" };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(165, 163, 178)) };

        var login = new Button
        {
            Content = "Login with Spotify",
            FontSize = 16.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(29, 185, 84)),
            CornerRadius = new CornerRadius(24),
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(0),
        };
        login.Click += async (_, _) => await ConnectAsync();

        _advanced = new Expander
        {
            Header = "Use your own Spotify app (advanced)",
            Foreground = Brushes.White,
            Content = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    new TextBlock
                    {
                        // This URI must match Spotify's RedirectUri exactly, because both the
                        // authorize and token requests send that value.
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = new SolidColorBrush(Color.FromRgb(190, 188, 200)),
                        Text = "1. Create an app at developer.spotify.com/dashboard\n"
                             + "2. In its settings, add this Redirect URI:\n"
                             + "     http://127.0.0.1:8765/callback\n"
                             + "3. Paste its Client ID here - the Login button will use it "
                             + "instead of the built-in app.",
                    },
                    _clientId,
                },
            },
        };
        // EffectiveClientId falls back to EmbeddedClientId when the saved ID is blank, so this is
        // false only when both are blank.
        var hasClientId = !string.IsNullOrWhiteSpace(Spotify.EffectiveClientId(cfg));
        _advanced.IsExpanded = !hasClientId;   // open it only when there's no app yet

        var panel = new StackPanel { Margin = new Thickness(30), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = "LyrAh", FontSize = 30, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(190, 188, 200)),
            Text = hasClientId
                ? "One click: your browser opens, you approve, and LyrAh is connected."
                : "Connect once and LyrAh remembers you. Expand Advanced below for the one-time setup.",
        });
        panel.Children.Add(login);
        panel.Children.Add(_status);
        panel.Children.Add(_advanced);
        Content = panel;
    }

    /// <summary>
    /// Chooses the pasted ID over the built-in one, saves the box (a cleared box clears the
    /// saved ID) before login so Spotify.EffectiveClientId picks it up, then runs the browser login.
    /// </summary>
    async Task ConnectAsync()
    {
        var id = (_clientId.Text ?? "").Trim();
        // Trimmed box text wins: "  abc " becomes "abc", and an empty box falls back to the
        // embedded ID.
        var candidate = id.Length > 0 ? id : Spotify.EmbeddedClientId;
        if (candidate.Length == 0)
        {
            _status.Text = "No Client ID yet - open Advanced and paste one.";
            _advanced.IsExpanded = true;
            return;
        }
        // Saves the trimmed box even when empty, clearing any old ID so EffectiveClientId falls
        // back to the embedded one. It must run before Spotify is built, since AuthorizeAsync
        // reads the ID from this config.
        _cfg.ClientId = id; _cfg.Save();

        _status.Text = "Opening your browser - approve access, then come back here.";
        var sp = new Spotify(_cfg);
        bool ok;
        // Exceptions here cover failures before or during the login, such as the loopback listener
        // failing to start on port 8765.
        try { ok = await sp.AuthorizeAsync(); }
        catch (Exception e)
        {
            _status.Text = "Couldn't start the login (" + e.GetType().Name + "). " +
                "Close every other LyrAh copy - an old one may be holding the login port - " +
                "then try again.";
            return;
        }
        if (!ok)
        {
            // LastError holds the token-endpoint reason when the exchange failed, the error the
            // redirect carried, or that no browser opened; after a timeout or cancel it may hold
            // an older message or be empty.
            _status.Text = "That didn't complete. " + Spotify.LastError +
                           " Check the Client ID and that the redirect URI matches exactly, " +
                           "then try again.";
            return;
        }
        // Hand off to the stage.
        var stage = new StageWindow(_cfg);
        // Showing the stage before Close keeps a window open, and reassigning MainWindow keeps a
        // lifetime that shuts down with its main window from ending the app.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = stage;
        stage.Show();
        Close();
    }
}
