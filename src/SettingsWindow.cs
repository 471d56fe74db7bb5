/*
 * Builds a fixed-width dark settings dialog whose controls apply each change the moment it
 * happens, so nothing waits for the Done button. Combo boxes and check boxes call back into the
 * stage window. Sliders write the shared config and save it. Small factories build each control,
 * seed it with the current value and wire a single callback. The style and scene combos show
 * labels and map a chosen label back to its id by lookup, so a repeated label would always resolve
 * to its first entry.
 */
using System;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace LyrAh;

/// <summary>Minimal settings: style, font, background, text size, rim and mini mode.</summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(StageWindow stage, Config cfg)
    {
        AppIcon.Apply(this);
        Title = "LyrAh Settings";
        Width = 430;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Background = new SolidColorBrush(Color.FromRgb(18, 18, 26));
        Foreground = Brushes.White;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 13 };
        panel.Children.Add(new TextBlock { Text = "LyrAh Settings", FontSize = 19, FontWeight = FontWeight.Bold });

        panel.Children.Add(SettingLabel("Style"));
        // The stage's current style id must appear in StyleList, or First throws while the window
        // is being built; the scene combo below has the same rule.
        panel.Children.Add(SettingCombo(
            StageWindow.StyleList.Select(s => s.Label).ToArray(),
            StageWindow.StyleList.First(s => s.Id == stage.CurrentStyle).Label,
            name => stage.ApplyStyle(StageWindow.StyleList.First(s => s.Label == name).Id)));

        panel.Children.Add(SettingLabel("Font"));
        panel.Children.Add(SettingCombo(Gfx.FontFamilies, stage.CurrentFont, stage.ApplyFont));

        panel.Children.Add(SettingLabel("Background"));
        panel.Children.Add(SettingCombo(
            Scenes.All.Select(s => s.Label).ToArray(),
            Scenes.All.First(s => s.Key == stage.CurrentScene).Label,
            name => stage.ApplyScene(Scenes.All.First(s => s.Label == name).Key)));

        panel.Children.Add(SettingLabel("Text size"));
        // Save runs on every value change, so dragging a slider writes the config once per step it
        // reports.
        panel.Children.Add(SettingSlider(0.7, 1.5, cfg.TextScale, v => { cfg.TextScale = v; cfg.Save(); }));
        panel.Children.Add(SettingLabel("Rim thickness"));
        panel.Children.Add(SettingSlider(0.4, 2.4, cfg.RimThickness, v => { cfg.RimThickness = v; cfg.Save(); }));
        panel.Children.Add(SettingLabel("Rim glow"));
        panel.Children.Add(SettingSlider(0.4, 2.2, cfg.RimGlow, v => { cfg.RimGlow = v; cfg.Save(); }));
        panel.Children.Add(SettingCheck("Ambient Rim", stage.RimOnState, stage.ApplyRim));
        panel.Children.Add(SettingCheck("Mini Mode", stage.MiniOnState, stage.ApplyMini));

        var done = new Button { Content = "Done", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        // Done only closes the window, because every setting has already been applied and saved as
        // it changed.
        done.Click += (_, _) => Close();
        panel.Children.Add(done);
        Content = panel;
    }

    internal static TextBlock SettingLabel(string text) => new()
    {
        Text = text,
        FontSize = 12.5,
        Foreground = new SolidColorBrush(Color.FromRgb(165, 163, 175)),
    };

    internal static ComboBox SettingCombo(string[] items, string current, Action<string> apply)
    {
        // SelectedItem is set before the handler is attached, so seeding the current value does
        // not call apply.
        var combo = new ComboBox { ItemsSource = items, SelectedItem = current, HorizontalAlignment = HorizontalAlignment.Stretch };
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string s) apply(s); };
        return combo;
    }

    internal static Slider SettingSlider(double min, double max, double value, Action<double> apply)
    {
        var s = new Slider { Minimum = min, Maximum = max, Value = value, HorizontalAlignment = HorizontalAlignment.Stretch };
        s.ValueChanged += (_, e) => apply(e.NewValue);
        return s;
    }

    internal static CheckBox SettingCheck(string text, bool value, Action<bool> apply)
    {
        var check = new CheckBox { Content = text, IsChecked = value };
        // IsChecked can be null, so the comparison with true turns the null state into false.
        check.IsCheckedChanged += (_, _) => apply(check.IsChecked == true);
        return check;
    }
}
