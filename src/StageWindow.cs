/*
 * Hosts the lyrics view in a borderless, fullscreen, topmost, transparent window and drives it
 * once per animation frame. Keyboard shortcuts, both context menus and the public Apply methods
 * used by other windows all end in the same setters. Each setter updates a field and the shared
 * Config, then saves Config, so the next launch starts with the same choices. The LyricsView reads
 * style, scene, rim and toast state through delegates, so it picks up changes on its next repaint
 * with no extra notification. Settings and Gallery are kept to one window each, while the mini
 * window is created once and then shown or hidden.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace LyrAh;

/// <summary>
/// The fullscreen lyrics window - the app's whole canvas. Enter opens the
/// setup/connection window.
/// </summary>
public sealed class StageWindow : Window
{
    private readonly Config _cfg;
    private readonly Player _player;
    private readonly LyricsView _view;
    /// <summary>
    /// One instance is shared with the LyricsView for the window's whole life.
    /// </summary>
    private readonly RimState _rimState = new();
    private bool _rimOn;
    private string _toastText = "";
    /// <summary>
    /// An absolute time in seconds on _toastClock. It starts at 0, so no toast is active until
    /// Toast is called.
    /// </summary>
    private double _toastUntil;
    private readonly Stopwatch _toastClock = Stopwatch.StartNew();
    private MiniWindow? _mini;
    private string _style;
    private DateTime _lastMouseMove = DateTime.UtcNow;
    private bool _cursorHidden;
    /// <summary>
    /// Shared with the view and the gallery. It is started when the rim turns on and disposed when
    /// the window closes.
    /// </summary>
    private readonly BeatEngine _beat = new();
    private string _scene;
    private SettingsWindow? _settings;

    /// <summary>
    /// A later call replaces the text and restarts the timer. For example, a call at clock 10.0 s
    /// shows the text until 12.2 s.
    /// </summary>
    public void Toast(string text)
    {
        _toastText = text;
        _toastUntil = _toastClock.Elapsed.TotalSeconds + 2.2;
    }

    /// <summary>
    /// Returns null once the 2.2-second window has passed, which the view reads through a delegate
    /// each frame.
    /// </summary>
    public string? ActiveToast => _toastClock.Elapsed.TotalSeconds < _toastUntil ? _toastText : null;

    /// <summary>
    /// The S key cycles through this order, the Style menu lists it in this order, and ApplyStyle
    /// looks up labels here by Id.
    /// </summary>
    public static readonly (string Id, string Label)[] StyleList =
    [
        ("constellation", "Constellation"),
        ("aurora", "Aurora"),
        ("canvas", "Living Canvas"),
        ("glow", "Ambient Glow"),
        ("inkfall", "Inkfall"),
        ("fisheye", "Fisheye"),
        ("editorial", "Editorial"),
        ("codestyle", "Codestyle"),
        ("imessage", "Native Design"),
        ("urdu", "Urdu Cinema"),
        ("stack", "Stack"),
        ("ship", "Ship"),
        ("branches", "Branches"),
        ("web", "Web"),
        ("visual", "Visual"),
        ("fisheyevisual", "Fisheye Visual"),
        ("codestylevisual", "Codestyle Visual"),
    ];

    /// <summary>
    /// This is a Win32 call. On other platforms the call throws, and UpdateKeepAwake catches that.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
    /// <summary>
    /// Holds the last state sent to the OS, so the API is called only when the wanted state
    /// changes.
    /// </summary>
    private bool _awakeHeld;

    public StageWindow(Config cfg)
    {
        _cfg = cfg;
        _style = cfg.Style ?? "constellation";
        _scene = cfg.Scene;
        Gfx.SetFont(cfg.FontFamily);
        _player = new Player(cfg);
        AppIcon.Apply(this);
        Gfx.Theme.Load(_cfg);
        // The lambdas give the view live reads of these fields rather than copies, so setters need
        // not notify it.
        _view = new LyricsView(_player, () => _style, () => _scene, () => _rimOn, _cfg, _beat, _rimState, () => ActiveToast);

        Title = "LyrAh";
        SystemDecorations = SystemDecorations.None;
        WindowState = WindowState.FullScreen;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Avalonia.Media.Brushes.Transparent;
        Topmost = true;
        Content = _view;
        // Two separate menus are built, so each has its own Opened handler to sync its checkmarks.
        // The M key opens the view's menu.
        _view.ContextMenu = BuildMenu();
        ContextMenu = BuildMenu();
        KeyDown += OnKeyDown;
        // The cursor vanishes after 5 seconds of stillness while the
        // stage is fullscreen, and any movement brings it back.
        PointerMoved += (_, _) =>
        {
            _lastMouseMove = DateTime.UtcNow;
            if (_cursorHidden)
            {
                Cursor = Cursor.Default;
                _cursorHidden = false;
            }
        };

        // Rim and mini state are restored only once the window is shown, and the frame loop starts
        // here.
        Opened += (_, _) =>
        {
            _rimOn = _cfg.RimOn;
            if (_rimOn)
            {
                _beat.Start();
            }
            if (_cfg.MiniOn)
            {
                ToggleMini(true);
            }
            RequestAnimationFrame(Frame);
        };
        Closed += (_, _) =>
        {
            _player.Dispose();
            _beat.Dispose();
        };
    }

    private void Frame(TimeSpan _)
    {
        // Returning here requests no further frame, so the loop stops until RequestAnimationFrame
        // is called again. Only the Opened handler does that.
        if (!IsVisible)
        {
            return;
        }
        _player.Tick();
        UpdateKeepAwake();
        _view.InvalidateVisual();
        // The cursor hides only in fullscreen and only after more than 5 seconds since the last
        // PointerMoved.
        if (WindowState == WindowState.FullScreen && !_cursorHidden &&
            (DateTime.UtcNow - _lastMouseMove).TotalSeconds > 5)
        {
            Cursor = new Cursor(StandardCursorType.None);
            _cursorHidden = true;
        }
        // Each frame schedules the next one, which keeps the loop running.
        RequestAnimationFrame(Frame);
    }

    /// <summary>Keyboard shortcuts.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: new SetupWindow(_cfg).Show(this); break;
            case Key.S:
                // FindIndex gives -1 for an unknown style. Adding Length keeps the sum
                // non-negative, because C#'s % keeps the sign. For example, with 17 styles and i =
                // 0, Shift+S gives (0 - 1 + 17) % 17 = 16, the last style. An unknown style with
                // plain S gives 0.
                var i = Array.FindIndex(StyleList, s => s.Id == _style);
                var dir = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
                SetStyle(StyleList[(i + dir + StyleList.Length) % StyleList.Length].Id);
                break;
            case Key.R: ToggleRim(!_rimOn); break;
            case Key.M: _view.ContextMenu?.Open(); break;
            case Key.G: OpenGallery(); break;
            case Key.N:
                ToggleMini(!(_mini?.IsVisible ?? false));
                break;
            case Key.T:
                // An unlisted or missing font gives -1, so (−1 + 1) % n picks the first family.
                var fi = Array.IndexOf(Gfx.FontFamilies, _cfg.FontFamily ?? "Segoe UI");
                SetFont(Gfx.FontFamilies[(fi + 1) % Gfx.FontFamilies.Length]);
                break;
            case Key.B:                // B - cycle the scene background
                // The same wraparound applies: an unknown scene gives index -1 and advances to the
                // first scene.
                var bi = Array.FindIndex(Scenes.All, x => x.Key == _scene);
                SetScene(Scenes.All[(bi + 1) % Scenes.All.Length].Key);
                break;
            // The arrow keys shift the player's timing by a quarter of a second each press.
            case Key.Left: _player.Nudge(-0.25); break;
            case Key.Right: _player.Nudge(0.25); break;
            case Key.F: ToggleFullscreen(); break;
            // Closing raises Closed, which disposes the player and beat engine.
            case Key.Escape: Close(); break;
        }
    }

    /// <summary>
    /// Applies the font right away and saves it to Config on every change.
    /// </summary>
    private void SetFont(string family)
    {
        Gfx.SetFont(family);
        _cfg.FontFamily = family;
        _cfg.Save();
    }

    /// <summary>
    /// The view reads _scene through its delegate, so only the field and Config need updating.
    /// </summary>
    private void SetScene(string id)
    {
        _scene = id;
        _cfg.Scene = id;
        _cfg.Save();
    }

    // ---- State and actions exposed to other surfaces ----
    public string CurrentStyle => _style;
    public string CurrentFont => _cfg.FontFamily ?? "Segoe UI";
    public string CurrentScene => _scene;
    public bool RimOnState => _rimOn;
    public bool MiniOnState => _mini?.IsVisible ?? false;

    /// <summary>
    /// The id must appear in StyleList, because the label lookup uses First. This path shows a
    /// toast, while the key and menu style changes do not.
    /// </summary>
    public void ApplyStyle(string id)
    {
        SetStyle(id);
        Toast(StyleList.First(s => s.Id == id).Label);
    }

    public void ApplyFont(string family) => SetFont(family);

    public void ApplyScene(string id) => SetScene(id);

    public void ApplyRim(bool on) => ToggleRim(on);

    public void ApplyMini(bool on) => ToggleMini(on);

    /// <summary>Opens Settings, or brings the open window forward.</summary>
    private void OpenSettings()
    {
        // If the window is open, it is brought forward instead of opening a second one. The Closed
        // handler clears the field so the next call builds a new window.
        if (_settings != null)
        {
            _settings.Activate();
            return;
        }
        _settings = new SettingsWindow(this, _cfg);
        _settings.Closed += (_, _) => _settings = null;
        _settings.Show(this);
    }

    private GalleryWindow? _gallery;

    /// <summary>Opens the Style Gallery, or brings the open window forward.</summary>
    private void OpenGallery()
    {
        if (_gallery != null)
        {
            _gallery.Activate();
            return;
        }
        _gallery = new GalleryWindow(this, _player, _cfg, _beat);
        _gallery.Closed += (_, _) => _gallery = null;
        _gallery.Show(this);
    }

    public Player PlayerRef => _player;

    /// <summary>
    /// Keep the machine awake while music is actually playing.
    /// Each change is re-asserted with ES_CONTINUOUS.
    /// </summary>
    private void UpdateKeepAwake()
    {
        // Keep-awake needs the setting on and a non-null snapshot that reports Playing.
        bool want = _cfg.KeepAwake && _player.Snapshot is { Playing: true };
        if (want == _awakeHeld)
        {
            return;
        }
        _awakeHeld = want;
        const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 1, ES_DISPLAY_REQUIRED = 2;
        try
        {
            // Sending ES_CONTINUOUS alone clears the earlier system and display requirements.
            // Sending it with both flags holds them until the next change.
            SetThreadExecutionState(want ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS);
        }
        catch
        {
            // The API is Windows-only; elsewhere the flag is ignored.
        }
    }

    /// <summary>Move the lyrics display to a monitor (by index) and
    /// re-maximise there if it was fullscreen.</summary>
    public void MoveToScreen(int index)
    {
        var screens = Screens.All;
        if (index < 0 || index >= screens.Count)
        {
            return;
        }
        // The window leaves fullscreen first so it can be repositioned. It is then placed 40 px
        // inside the target screen's top-left and made fullscreen again on that screen. For a
        // screen whose bounds start at X = 1920, the window goes to 1960, 40.
        bool wasMax = WindowState == WindowState.FullScreen;
        WindowState = WindowState.Normal;
        Position = new PixelPoint(screens[index].Bounds.X + 40, screens[index].Bounds.Y + 40);
        if (wasMax)
        {
            WindowState = WindowState.FullScreen;
        }
        // The toast shows the index plus one, so index 0 reads "Display 1".
        Toast($"Display {index + 1}");
    }

    /// <summary>Which monitor the lyrics window is on.</summary>
    public int CurrentScreenIndex
    {
        get
        {
            // Screens are matched by bounds. If there is no match or no current screen, the result
            // is 0.
            var current = Screens.ScreenFromWindow(this);
            var all = Screens.All;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Bounds == current?.Bounds)
                {
                    return i;
                }
            }
            return 0;
        }
    }

    private void SetStyle(string id)
    {
        _style = id;
        _cfg.Style = id;
        _cfg.Save();
    }

    private void ToggleFullscreen()
    {
        if (WindowState == WindowState.FullScreen)
        {
            // Windowed mode brings back decorations and resizing at a fixed 1280×720 size.
            SystemDecorations = SystemDecorations.Full;
            CanResize = true;
            Width = 1280;
            Height = 720;
            WindowState = WindowState.Normal;
            Toast("Windowed - drag the title bar to move");
        }
        else
        {
            SystemDecorations = SystemDecorations.None;
            WindowState = WindowState.FullScreen;
            Toast("Fullscreen");
        }
    }

    private void Minimise() => WindowState = WindowState.Minimized;

    private void ToggleMini(bool on)
    {
        // Config is saved before the window is shown or hidden. Mini stays on after a restart
        // until the user turns it off.
        _cfg.MiniOn = on;
        _cfg.Save();
        if (on)
        {
            if (_mini == null)
            {
                // The mini window is created once and then reused. Hiding it keeps the instance.
                _mini = new MiniWindow(_player);
                // Keeps Config in step when the mini window is hidden from its own side.
                _mini.HiddenByUser += () =>
                {
                    _cfg.MiniOn = false;
                    _cfg.Save();
                };
            }
            _mini.Show();
        }
        else
        {
            _mini?.Hide();
        }
    }

    private ContextMenu BuildMenu()
    {
        var root = new ContextMenu();

        var styleItem = new MenuItem { Header = "Style" };
        foreach (var (id, label) in StyleList)
        {
            // Each item gets its own copy of the loop value for its handler.
            var captured = id;
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => SetStyle(captured);
            styleItem.Items.Add(item);
        }
        root.Items.Add(styleItem);

        var fontItem = new MenuItem { Header = "Font" };
        foreach (var family in Gfx.FontFamilies)
        {
            var captured = family;
            var item = new MenuItem { Header = family };
            item.Click += (_, _) => SetFont(captured);
            fontItem.Items.Add(item);
        }
        root.Items.Add(fontItem);

        var bgItem = new MenuItem { Header = "Background" };
        foreach (var (id, label) in Scenes.All)
        {
            var captured = id;
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => SetScene(captured);
            bgItem.Items.Add(item);
        }
        root.Items.Add(bgItem);
        root.Items.Add(new Separator());

        var thicknessItem = new MenuItem { Header = "Rim thickness" };
        foreach (var (label, val) in new[] { ("Thin", 0.6), ("Default", 1.0), ("Thick", 1.5), ("Extra thick", 2.2) })
        {
            // The chosen multiplier is only stored and saved here.
            var v = val;
            var item = new MenuItem { Header = label };
            item.Click += (_, _) =>
            {
                _cfg.RimThickness = v;
                _cfg.Save();
            };
            thicknessItem.Items.Add(item);
        }
        root.Items.Add(thicknessItem);

        var glowItem = new MenuItem { Header = "Rim glow" };
        foreach (var (label, val) in new[] { ("Soft", 0.6), ("Default", 1.0), ("Strong", 1.5), ("Max", 2.1) })
        {
            var v = val;
            var item = new MenuItem { Header = label };
            item.Click += (_, _) =>
            {
                _cfg.RimGlow = v;
                _cfg.Save();
            };
            glowItem.Items.Add(item);
        }
        root.Items.Add(glowItem);
        root.Items.Add(new Separator());

        var rimItem = new MenuItem { Header = "Ambient Rim", ToggleType = MenuItemToggleType.CheckBox };
        // Passes the item's current IsChecked to ToggleRim. The Opened handler resets the
        // checkmarks from live state before each showing.
        rimItem.Click += (_, _) => ToggleRim(rimItem.IsChecked);
        root.Items.Add(rimItem);

        var miniItem = new MenuItem { Header = "Mini Mode", ToggleType = MenuItemToggleType.CheckBox };
        miniItem.Click += (_, _) => ToggleMini(miniItem.IsChecked);
        root.Items.Add(miniItem);

        var fsItem = new MenuItem { Header = "Fullscreen", ToggleType = MenuItemToggleType.CheckBox };
        // This item ignores its checkmark and simply flips the current window state.
        fsItem.Click += (_, _) => ToggleFullscreen();
        root.Items.Add(fsItem);

        var scaleItem = new MenuItem { Header = "Text size" };
        foreach (var (label, val) in new[] { ("Small", 0.85), ("Default", 1.0), ("Large", 1.18), ("Extra large", 1.35) })
        {
            var v = val;
            var item = new MenuItem { Header = label };
            item.Click += (_, _) =>
            {
                _cfg.TextScale = v;
                _cfg.Save();
            };
            scaleItem.Items.Add(item);
        }
        root.Items.Add(scaleItem);
        root.Items.Add(new Separator());

        var galleryItem = new MenuItem { Header = "Style Gallery..." };
        galleryItem.Click += (_, _) => OpenGallery();
        root.Items.Add(galleryItem);

        var settingsItem = new MenuItem { Header = "Settings..." };
        settingsItem.Click += (_, _) => OpenSettings();
        root.Items.Add(settingsItem);

        var exitItem = new MenuItem { Header = "Quit" };
        exitItem.Click += (_, _) => Close();
        root.Items.Add(exitItem);

        // Sync the checkmarks whenever the menu opens (state may have
        // changed from another surface or the keyboard).
        root.Opened += (_, _) =>
        {
            rimItem.IsChecked = _rimOn;
            miniItem.IsChecked = _mini?.IsVisible ?? false;
            fsItem.IsChecked = WindowState == WindowState.FullScreen;
        };
        return root;
    }

    /// <summary>
    /// The toast is posted before the state changes. Only the on state calls Start, and turning the
    /// rim off leaves the beat engine as it is.
    /// </summary>
    private void ToggleRim(bool on)
    {
        Toast(on ? "Ambient Rim ON" : "Ambient Rim OFF");
        _rimOn = on;
        _cfg.RimOn = on;
        _cfg.Save();
        if (on)
        {
            _beat.Start();
        }
    }
}
