using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace LyrAh;

/// <summary>
/// A small always-on-top window with the current lyric line. Closing it only hides it, so the
/// stage can show it again; a close while the program shuts down goes through.
/// </summary>
public sealed class MiniWindow : Window
{
    private readonly Player _player;
    private readonly TextBlock _line;

    /// <summary>Raised when the user closes the window, which hides it.</summary>
    public event Action? HiddenByUser;

    public MiniWindow(Player player)
    {
        AppIcon.Apply(this);
        _player = player;
        Title = "LyrAh Mini";
        Width = 460;
        Height = 120;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(14, 12, 22));
        _line = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16),
        };
        Content = _line;

        // The line is refreshed only while the window is shown.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += (_, _) => Refresh();
        PropertyChanged += (_, e) =>
        {
            if (e.Property != IsVisibleProperty) return;
            if (IsVisible) { Refresh(); timer.Start(); } else timer.Stop();
        };
        Closing += (_, e) =>
        {
            if (e.CloseReason == WindowCloseReason.ApplicationShutdown) return;
            e.Cancel = true;
            Hide();
            HiddenByUser?.Invoke();
        };
    }

    private void Refresh()
    {
        var lines = _player.Lines;
        int i = _player.CurrentLineIndex;
        var snap = _player.Snapshot;
        _line.Text = lines != null && i >= 0 && i < lines.Count ? lines[i].Text
            : snap != null ? snap.Title + " — " + snap.Artist
            : "Nothing playing";
    }
}
