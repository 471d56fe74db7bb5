/*
 * Shows a live preview of one lyric style at a time and lets the user step through the styles,
 * select one, pin it, or change display settings. The preview reads the candidate style through a
 * closure over _index, and a 33 ms timer redraws it. So Step, SetIndex and the card buttons only
 * move _index and call RefreshInfo, which updates the name, tagline, pin label and dots. Option
 * panels are rebuilt each time they open, so after a change the code calls TogglePanel twice to
 * close and rebuild the same panel with fresh checkmarks. Each Config write is followed by Save,
 * while style, font, screen and rim changes go through StageWindow.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LyrAh;

public sealed class GalleryWindow : Window
{
    /// <summary>
    /// Keyed by style id. RefreshInfo falls back to an empty tagline for any id not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> Taglines = new()
    {
        ["constellation"] = "Every word a star, the line a constellation.",
        ["aurora"] = "Lyrics drifting on northern lights.",
        ["canvas"] = "Words land where the music throws them.",
        ["glow"] = "One line, breathing light.",
        ["inkfall"] = "Letters rain down the screen.",
        ["fisheye"] = "The current word, magnified.",
        ["editorial"] = "The song as a broadsheet front page.",
        ["codestyle"] = "The song as commented code.",
        ["imessage"] = "The song as a Messages thread, a bubble for every line.",
        ["urdu"] = "Nastaliq, like an old film title card.",
        ["stack"] = "Every word on its own line.",
        ["ship"] = "The line sails in, word by word.",
        ["branches"] = "Words grow along branches.",
        ["web"] = "Caught in a web of words.",
        ["visual"] = "Words become pictures as they are sung.",
        ["fisheyevisual"] = "Visual, through a fisheye lens.",
        ["codestylevisual"] = "Code editor, but the words light up.",
    };

    /// <summary>
    /// Card backgrounds keyed by style id. Ids not listed get the dark gray (40, 40, 52) fallback
    /// in the card loop.
    /// </summary>
    private static readonly Dictionary<string, Color> CardColors = new()
    {
        ["constellation"] = Color.FromRgb(38, 32, 84),
        ["aurora"] = Color.FromRgb(16, 84, 62),
        ["canvas"] = Color.FromRgb(94, 44, 92),
        ["glow"] = Color.FromRgb(120, 72, 20),
        ["inkfall"] = Color.FromRgb(24, 24, 30),
        ["fisheye"] = Color.FromRgb(20, 62, 110),
        ["editorial"] = Color.FromRgb(120, 106, 84),
        ["codestyle"] = Color.FromRgb(18, 52, 34),
        ["imessage"] = Color.FromRgb(10, 92, 190),
        ["urdu"] = Color.FromRgb(110, 30, 44),
        ["stack"] = Color.FromRgb(52, 52, 60),
        ["ship"] = Color.FromRgb(14, 66, 84),
        ["branches"] = Color.FromRgb(52, 74, 30),
        ["web"] = Color.FromRgb(64, 30, 96),
        ["visual"] = Color.FromRgb(146, 64, 24),
        ["fisheyevisual"] = Color.FromRgb(24, 84, 120),
        ["codestylevisual"] = Color.FromRgb(30, 40, 84),
    };

    /// <summary>
    /// SwatchRow compares these strings verbatim with the stored color string, so a swatch shows
    /// its selected ring only when the stored text matches exactly, case included.
    /// </summary>
    private static readonly string[] Swatches =
        ["#FFFFFF", "#FFD60A", "#FF9F0A", "#FF453A", "#FF6482", "#64D2FF", "#30D158", "#BF5AF2"];

    private readonly StageWindow _stage;
    private readonly Config _cfg;
    private readonly LyricsView _preview;
    private readonly TextBlock _nameText, _taglineText;
    private readonly StackPanel _dots;
    private readonly Border _panelHost;
    private readonly Button _pinButton;
    /// <summary>
    /// Position in StageWindow.StyleList of the style being previewed. Step wraps it and the cards
    /// pass their own positions, so it stays within the list's bounds.
    /// </summary>
    private int _index;
    /// <summary>
    /// Key of the option panel now shown, or null when none is. TogglePanel uses it to decide
    /// between closing and rebuilding.
    /// </summary>
    private string? _openPanel;

    /// <summary>
    /// Read by the preview on every render through its closure, and by the Select and Pin actions.
    /// </summary>
    private string CandidateId => StageWindow.StyleList[_index].Id;

    public GalleryWindow(StageWindow stage, Player player, Config cfg, BeatEngine beat)
    {
        AppIcon.Apply(this);
        _stage = stage;
        _cfg = cfg;
        Title = "LyrAh — Style Gallery";
        Width = 1180;
        Height = 780;
        Background = new SolidColorBrush(Color.FromRgb(11, 9, 20));
        Foreground = Brushes.White;

        // FindIndex returns -1 when the stage's current style is not in the list. Math.Max turns
        // that into 0, so the gallery then opens on the first style.
        _index = Math.Max(0, Array.FindIndex(StageWindow.StyleList, s => s.Id == stage.CurrentStyle));

        // The preview is given delegates rather than values, so each render picks up the current
        // candidate and scene. It also gets its own new RimState instance instead of sharing one
        // with the stage.
        _preview = new LyricsView(player, () => CandidateId, () => _stage.CurrentScene, () => false, cfg, beat, new RimState());
        // About 30 redraws per second, which keeps the preview animating. The timer is stopped on
        // Closed so it stops ticking once the window is gone.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        timer.Tick += (_, _) => _preview.InvalidateVisual();
        timer.Start();
        Closed += (_, _) => timer.Stop();

        var optionsBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        optionsBar.Children.Add(GroupButton("Size", "size"));
        optionsBar.Children.Add(GroupButton("Font", "font"));
        optionsBar.Children.Add(GroupButton("Displays", "displays"));
        optionsBar.Children.Add(GroupButton("Aesthetics", "aesthetics"));

        // Added last to the preview Grid, so it draws over the top-right corner of the preview. It
        // stays hidden until a group button opens a panel.
        _panelHost = new Border
        {
            Width = 308,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Color.FromArgb(235, 24, 22, 38)),
            Padding = new Thickness(18),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 52, 18, 0),
            IsVisible = false,
        };

        // The arrows and the panel share the preview's single Grid cell, so they overlay the
        // preview instead of taking layout space from it.
        var previewHost = new Grid();
        previewHost.Children.Add(_preview);
        var prev = new Button { Content = "‹", FontSize = 44, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        prev.Click += (_, _) => Step(-1);
        var next = new Button { Content = "›", FontSize = 44, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        next.Click += (_, _) => Step(1);
        previewHost.Children.Add(prev);
        previewHost.Children.Add(next);
        previewHost.Children.Add(_panelHost);

        _nameText = new TextBlock { FontFamily = new FontFamily("Georgia"), FontSize = 40, FontWeight = FontWeight.Bold };
        _taglineText = new TextBlock { FontSize = 14.5, Foreground = new SolidColorBrush(Color.FromRgb(178, 175, 190)) };

        var apply = new Button { Content = "Select", Padding = new Thickness(22, 8), CornerRadius = new CornerRadius(18), Background = Brushes.White, Foreground = Brushes.Black, FontWeight = FontWeight.SemiBold, BorderThickness = new Thickness(0) };
        // Browsing alone never touches the stage. Only Select applies the candidate, then closes
        // the gallery.
        apply.Click += (_, _) => { _stage.ApplyStyle(CandidateId); Close(); };
        _pinButton = new Button { Padding = new Thickness(14, 8), CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        _pinButton.Click += (_, _) => TogglePin();

        var info = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                new TextBlock { Text = "LyrAh styles", FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(150, 147, 165)) },
                _nameText, _taglineText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 10, 0, 0),
                    Children = { apply, _pinButton },
                },
            },
        };
        _dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(26, 10, 26, 4),
            Children = { info },
        };
        { var dotsHost = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { _dots } }; Grid.SetColumn(dotsHost, 1); footer.Children.Add(dotsHost); }

        var row = new WrapPanel { Margin = new Thickness(22, 4) };
        for (var s = 0; s < StageWindow.StyleList.Length; s++)
        {
            // A C# for-loop variable is shared across iterations. Without this per-iteration copy,
            // every card's handler would see the final value (the list length) and index past the
            // end.
            var captured = s;
            var (id, title) = StageWindow.StyleList[s];
            var card = new Button
            {
                Width = 196, Height = 56, Margin = new Thickness(5), CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(CardColors.GetValueOrDefault(id, Color.FromRgb(40, 40, 52))),
                BorderThickness = new Thickness(0),
                Content = new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 14.5, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            card.Click += (_, _) => SetIndex(captured);
            row.Children.Add(card);
        }
        // With horizontal scrolling disabled, the WrapPanel is limited to the viewport width and
        // wraps the cards into rows. Those rows scroll vertically within 148 px.
        ScrollViewer allScroll = new() { Content = row, Height = 148, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Rows from top to bottom: options bar, preview (taking the remaining height),
        // name/footer, "All styles" title, card grid.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto") };
        optionsBar.Margin = new Thickness(0, 12, 0, 8);
        grid.Children.Add(optionsBar);
        Grid.SetRow(previewHost, 1);
        grid.Children.Add(previewHost);
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);
        var allTitle = new TextBlock { Text = "All styles", FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(26, 8, 0, 2) };
        Grid.SetRow(allTitle, 3);
        grid.Children.Add(allTitle);
        Grid.SetRow(allScroll, 4);
        grid.Children.Add(allScroll);
        Content = grid;

        // Tunnelling, so the arrows reach the gallery before keyboard navigation takes them to
        // move focus between the buttons.
        AddHandler(KeyDownEvent, (object? _, KeyEventArgs e) =>
        {
            if (e.Key == Key.Left) Step(-1);
            else if (e.Key == Key.Right) Step(1);
            else if (e.Key == Key.Escape) Close();
        }, RoutingStrategies.Tunnel);

        // Fills the name, tagline, pin label and dots for the starting index.
        RefreshInfo();
    }

    private void Step(int delta)
    {
        var len = StageWindow.StyleList.Length;
        // The second modulo makes negative results wrap. With 5 styles at index 0, stepping -1
        // gives -1 % 5 = -1, then -1 + 5 = 4, and 4 % 5 = 4, which is the last style. Stepping +1
        // from 4 gives 5 % 5 = 0.
        SetIndex(((_index + delta) % len + len) % len);
    }

    private void SetIndex(int i)
    {
        // No range check here. Callers pass either a card's own position or Step's wrapped value.
        _index = i;
        RefreshInfo();
    }

    private void RefreshInfo()
    {
        var (id, title) = StageWindow.StyleList[_index];
        _nameText.Text = title;
        _taglineText.Text = Taglines.GetValueOrDefault(id, "");
        _pinButton.Content = IsPinned(id) ? "★ Pinned" : "☆ Pin";
        // The dots are rebuilt on every refresh: one per style, with the current one solid white
        // and the rest translucent.
        _dots.Children.Clear();
        for (var i = 0; i < StageWindow.StyleList.Length; i++)
            _dots.Children.Add(new Border
            {
                Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5),
                Background = new SolidColorBrush(i == _index ? Colors.White : Color.FromArgb(90, 255, 255, 255)),
            });
    }

    /// <summary>
    /// Pins are stored as one comma-separated string of ids. Empty entries are dropped, so an empty
    /// string means nothing is pinned. Matching is exact, whole-id.
    /// </summary>
    private bool IsPinned(string id) => _cfg.Pinned.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(id);

    private void TogglePin()
    {
        // Split, toggle the candidate's membership, and join back. List.Remove takes out only the
        // first matching entry.
        var pinned = _cfg.Pinned.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (pinned.Contains(CandidateId)) pinned.Remove(CandidateId);
        else pinned.Add(CandidateId);
        // The list is saved right away, then RefreshInfo switches the star label.
        _cfg.Pinned = string.Join(",", pinned);
        _cfg.Save();
        RefreshInfo();
    }

    private Button GroupButton(string text, string panel)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(16, 6), CornerRadius = new CornerRadius(16),
            Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0),
        };
        b.Click += (_, _) => TogglePanel(panel);
        return b;
    }

    private void TogglePanel(string panel)
    {
        // Clicking the button of the panel that is already open closes it. Clicking a different
        // button replaces the panel's content.
        if (_openPanel == panel)
        {
            _openPanel = null;
            _panelHost.IsVisible = false;
            return;
        }
        _openPanel = panel;
        // Any key other than the three named ones falls through to the aesthetics panel.
        _panelHost.Child = panel switch
        {
            "size" => SizePanel(),
            "font" => FontPanel(),
            "displays" => DisplaysPanel(),
            _ => AestheticsPanel(),
        };
        _panelHost.IsVisible = true;
    }

    private static TextBlock PanelLabel(string text) =>
        new() { Text = text, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(165, 163, 178)), Margin = new Thickness(0, 4, 0, 2) };

    private Control SizePanel()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(PanelLabel("Text size"));
        (string Name, double V)[] levels = [("Small", 0.85), ("Default", 1.0), ("Large", 1.18), ("Extra large", 1.35)];
        foreach (var (name, v) in levels)
        {
            var captured = v;
            var b = new Button { Content = name + (_cfg.TextScale == captured ? "  ✓" : ""), HorizontalAlignment = HorizontalAlignment.Stretch };
            // The first TogglePanel sees "size" already open and hides the panel. The second
            // rebuilds it, moving the checkmark to the new level.
            b.Click += (_, _) => { _cfg.TextScale = captured; _cfg.Save(); TogglePanel("size"); TogglePanel("size"); };
            panel.Children.Add(b);
        }

        return panel;
    }

    private Control FontPanel()
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(PanelLabel("Font"));
        foreach (var family in Gfx.FontFamilies)
        {
            var captured = family;
            var b = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            // Each name is drawn in its own font, and the checkmark compares against the stage's
            // current font.
            b.Content = new TextBlock { Text = family + (family == _stage.CurrentFont ? "  ✓" : ""), FontFamily = new FontFamily(family), FontSize = 17, Foreground = Brushes.White };
            // The font is applied through the stage rather than written to Config here. The double
            // toggle then rebuilds the panel so the checkmark moves.
            b.Click += (_, _) => { _stage.ApplyFont(captured); TogglePanel("font"); TogglePanel("font"); };
            panel.Children.Add(b);
        }

        return panel;
    }

    private Control DisplaysPanel()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(PanelLabel("Show on"));
        // Buttons are labelled from 1, but MoveToScreen receives the 0-based index.
        var screens = _stage.Screens.All;
        for (var s = 0; s < screens.Count; s++)
        {
            var captured = s;
            var b = new Button
            {
                Content = $"Display {s + 1} — {screens[s].Bounds.Width}×{screens[s].Bounds.Height}" + (s == _stage.CurrentScreenIndex ? "  ✓" : ""),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // No rebuild follows this call, so the checkmark keeps pointing at the old display
            // until the panel is reopened.
            b.Click += (_, _) => _stage.MoveToScreen(captured);
            panel.Children.Add(b);
        }

        var rim = new ToggleSwitch { Content = "Ambient Rim", IsChecked = _stage.RimOnState };
        // A null IsChecked is treated as off here.
        rim.IsCheckedChanged += (_, _) => _stage.ApplyRim(rim.IsChecked ?? false);
        panel.Children.Add(rim);

        var awake = new ToggleSwitch { Content = "Keep the screen awake while playing", IsChecked = _cfg.KeepAwake };
        // Unlike the rim switch, a null IsChecked is treated as on here.
        awake.IsCheckedChanged += (_, _) => { _cfg.KeepAwake = awake.IsChecked ?? true; _cfg.Save(); };
        panel.Children.Add(awake);

        return panel;
    }

    private Control AestheticsPanel()
    {
        var panel = new StackPanel { Spacing = 8 };

        var match = new ToggleSwitch { Content = "Match the album cover", IsChecked = _cfg.MatchCover };
        // The theme is reloaded after saving so that colors follow the cover right away.
        match.IsCheckedChanged += (_, _) => { _cfg.MatchCover = match.IsChecked ?? true; _cfg.Save(); Gfx.Theme.Load(_cfg); };
        panel.Children.Add(match);
        panel.Children.Add(new TextBlock { Text = "Colors follow whatever is playing.", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(150, 147, 165)) });

        panel.Children.Add(SwatchRow("Lyric text", () => _cfg.ColorLyric, v => _cfg.ColorLyric = v));
        panel.Children.Add(SwatchRow("Highlight", () => _cfg.ColorHighlight, v => _cfg.ColorHighlight = v));
        panel.Children.Add(SwatchRow("Secondary text", () => _cfg.ColorSecondary, v => _cfg.ColorSecondary = v));

        var reset = new Button { Content = "Reset colors" };
        // Clears all three custom colors and turns cover matching back on. It then saves, reloads
        // the theme, and rebuilds the panel so the switches and rings reflect the reset.
        reset.Click += (_, _) =>
        { _cfg.ColorLyric = ""; _cfg.ColorHighlight = ""; _cfg.ColorSecondary = ""; _cfg.MatchCover = true; _cfg.Save(); Gfx.Theme.Load(_cfg); TogglePanel("aesthetics"); TogglePanel("aesthetics"); };
        panel.Children.Add(reset);

        return panel;
    }

    /// <summary>
    /// The get and set delegates point at one Config color field, so a single builder serves all
    /// three color rows.
    /// </summary>
    private Control SwatchRow(string label, Func<string> get, Action<string> set)
    {
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(PanelLabel(label));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var hex in Swatches)
        {
            var captured = hex;
            var color = Color.Parse(hex);
            var b = new Button
            {
                Width = 27, Height = 27, CornerRadius = new CornerRadius(13.5),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(get() == hex ? 2.5 : 0),
                BorderBrush = Brushes.White, Padding = new Thickness(0),
            };
            // Picking a swatch also switches MatchCover off before saving and reloading the theme.
            // The rebuild then moves the ring and shows the match switch as off.
            b.Click += (_, _) => { set(captured); _cfg.MatchCover = false; _cfg.Save(); Gfx.Theme.Load(_cfg); TogglePanel("aesthetics"); TogglePanel("aesthetics"); };
            row.Children.Add(b);
        }

        panel.Children.Add(row);
        return panel;
    }
}
