/*
 * Opens the stage through the shared harness with a freshly written config, then works the Style
 * Gallery and Settings windows the way a user would. Each action is checked twice: against the
 * stage's live state and against the config file that SavedConfig reads back from disk. Click and
 * the key presses run the UI's queued jobs before returning, so each assert sees the result of the
 * step before it.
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

/// <summary>The Style Gallery and the Settings window, opened from the stage.</summary>
public class GallerySettingsTests
{
    /// <summary>
    /// The stage is opened without waiting for lyrics. G opens the gallery, and LastOpened takes
    /// the newest one, because Opened keeps every window opened during the whole test run.
    /// </summary>
    static (StageWindow, GalleryWindow) OpenGallery()
    {
        var stage = OpenStage(WriteConfig(new JsonObject { ["style_cs"] = "constellation" }), waitForLyrics: false);
        stage.KeyPress(Key.G, RawInputModifiers.None);
        return (stage, LastOpened<GalleryWindow>());
    }

    /// <summary>
    /// The style name shown is taken to be the only TextBlock at font size 40, so a change to that
    /// size breaks every gallery test.
    /// </summary>
    static string Shown(GalleryWindow g) => g.GetLogicalDescendants().OfType<TextBlock>().First(t => t.FontSize == 40).Text!;

    [AvaloniaFact]
    public void Gallery_BrowsesBothWaysWrapping_AndSelectAppliesWithToast()
    {
        var (stage, gallery) = OpenGallery();
        // Owned by the stage, so it stays above the topmost stage.
        Assert.Same(stage, gallery.Owner);
        Assert.Equal("Constellation", Shown(gallery));
        // The preview keeps to its row: the window's own background shows above it.
        Assert.Equal(new SKColor(11, 9, 20), Frame(gallery).GetPixel(4, 4));
        // Left from Constellation lands on Codestyle Visual and Right returns to Constellation.
        // The › button then steps one further to Aurora, showing that the keys and the button move
        // through the same list.
        gallery.KeyPress(Key.Left, RawInputModifiers.None);
        Assert.Equal("Codestyle Visual", Shown(gallery));
        gallery.KeyPress(Key.Right, RawInputModifiers.None);
        Click(gallery.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "›"));
        Assert.Equal("Aurora", Shown(gallery));
        // Clicking a style's name jumps straight to it, without stepping through the styles in
        // between.
        Click(Find<Button>(gallery, "Living Canvas"));
        Assert.Equal("Living Canvas", Shown(gallery));
        // Browsing alone leaves the stage as it was.
        Assert.Equal("constellation", stage.CurrentStyle);

        // The Closed handler is attached before Select, so the flag proves that Select closes the
        // gallery after applying and saving the style.
        bool closed = false;
        gallery.Closed += (_, _) => closed = true;
        Click(Find<Button>(gallery, "Select"));
        Assert.Equal("canvas", stage.CurrentStyle);
        Assert.Equal("canvas", SavedConfig()["style_cs"]!.GetValue<string>());
        Assert.Equal("Living Canvas", stage.ActiveToast);
        Assert.True(closed);
        stage.Close();
    }

    [AvaloniaFact]
    public void Gallery_PinAndPanels_SaveWhatTheyShow()
    {
        var (stage, gallery) = OpenGallery();
        // The pin button toggles: the first click saves "constellation" and relabels the button "★
        // Pinned", and the second click saves an empty list.
        Click(Find<Button>(gallery, "☆ Pin"));
        Assert.Equal("constellation", SavedConfig()["pinned_styles"]!.GetValue<string>());
        Click(Find<Button>(gallery, "★ Pinned"));
        Assert.Equal("", SavedConfig()["pinned_styles"]!.GetValue<string>());

        Click(Find<Button>(gallery, "Size"));
        Click(Find<Button>(gallery, "Large"));
        Assert.Equal(1.18, SavedConfig()["text_scale"]!.GetValue<double>());
        // Find uses First, so it throws when no "Large  ✓" button exists; this line is the
        // assertion that Large is now marked.
        Find<Button>(gallery, "Large  ✓");

        Click(Find<Button>(gallery, "Font"));
        Click(Find<Button>(gallery, "Georgia"));
        Assert.Equal("Georgia", stage.CurrentFont);
        Assert.Equal("Georgia", SavedConfig()["font_cs"]!.GetValue<string>());

        Click(Find<Button>(gallery, "Displays"));
        // The switches are found by their content and set directly, with no Pump afterwards, so
        // the asserts below rely on their handlers running at once.
        gallery.GetLogicalDescendants().OfType<ToggleSwitch>().First(t => t.Content as string == "Ambient Rim").IsChecked = false;
        gallery.GetLogicalDescendants().OfType<ToggleSwitch>().First(t => (t.Content as string)!.StartsWith("Keep")).IsChecked = false;
        Assert.False(stage.RimOnState);
        Assert.False(SavedConfig()["rim_cs"]!.GetValue<bool>());
        Assert.False(SavedConfig()["keep_awake"]!.GetValue<bool>());

        Click(Find<Button>(gallery, "Aesthetics"));
        var secondaryRow = (StackPanel)Find<TextBlock>(gallery, "Secondary text").Parent!;
        // The row's second child holds the colour swatches, and the seventh is expected to save
        // #30D158. Picking any colour also switches cover matching off, which is why only one
        // ToggleSwitch is left to check.
        Click(((StackPanel)secondaryRow.Children[1]).Children.OfType<Button>().ElementAt(6));
        Assert.Equal("#30D158", SavedConfig()["color_secondary"]!.GetValue<string>());
        Assert.False(SavedConfig()["match_cover"]!.GetValue<bool>());
        Assert.False(Gfx.Theme.MatchCover);
        Assert.True(gallery.GetLogicalDescendants().OfType<ToggleSwitch>().Single().IsChecked == false);

        // Reset stores an empty string rather than removing the key, and turns cover matching back
        // on.
        Click(Find<Button>(gallery, "Reset colors"));
        Assert.Equal("", SavedConfig()["color_secondary"]!.GetValue<string>());
        Assert.True(SavedConfig()["match_cover"]!.GetValue<bool>());
        Assert.Null(Gfx.Theme.Secondary);
        stage.Close();
    }

    [AvaloniaFact]
    public void Settings_CombosApplyToTheStage_SlidersAndChecksSave()
    {
        var stage = OpenStage(WriteConfig(new JsonObject { ["style_cs"] = "aurora", ["scene_cs"] = "cover" }), waitForLyrics: false);
        Click(Menu(stage, "Settings..."));
        var settings = LastOpened<SettingsWindow>();
        Assert.Same(stage, settings.Owner);
        var combos = settings.GetLogicalDescendants().OfType<ComboBox>().ToList();
        // The combos show display names such as "Aurora", while the stage and the config use
        // lower-case keys such as "aurora". The combos are found in the order style, font, scene.
        Assert.Equal("Aurora", combos[0].SelectedItem);

        combos[0].SelectedItem = "Web";
        combos[1].SelectedItem = "Verdana";
        combos[2].SelectedItem = "Starfield";
        Assert.Equal(("web", "Verdana", "starfield"), (stage.CurrentStyle, stage.CurrentFont, stage.CurrentScene));
        Assert.Equal("starfield", SavedConfig()["scene_cs"]!.GetValue<string>());

        // The sliders are found in the order text scale, rim thickness, rim glow; each value is
        // saved as soon as it is set.
        var sliders = settings.GetLogicalDescendants().OfType<Slider>().ToList();
        sliders[0].Value = 1.3;
        sliders[1].Value = 2.0;
        sliders[2].Value = 0.5;
        var saved = SavedConfig();
        Assert.Equal((1.3, 2.0, 0.5), (saved["text_scale"]!.GetValue<double>(), saved["rim_thickness"]!.GetValue<double>(), saved["rim_glow"]!.GetValue<double>()));

        // The first check box is the ambient rim and the second is the mini window.
        var checks = settings.GetLogicalDescendants().OfType<CheckBox>().ToList();
        checks[0].IsChecked = false;
        checks[1].IsChecked = true;
        Assert.False(stage.RimOnState);
        Assert.True(stage.MiniOnState);
        Assert.False(SavedConfig()["rim_cs"]!.GetValue<bool>());
        Assert.True(SavedConfig()["mini_cs"]!.GetValue<bool>());
        stage.Close();
    }
}
