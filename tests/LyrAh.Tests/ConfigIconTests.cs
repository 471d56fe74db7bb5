/*
 * Checks two behaviours through the public API: that Config.Load reads the first settings file
 * that parses, and that saving rewrites that same file while keeping keys it does not know, in
 * their order. It also checks which emoji IconMap.For returns for exact words, inflected forms,
 * words that contain a category word, and text with no match.
 */
using static LyrAh.Tests.Harness;

namespace LyrAh.Tests;

/// <summary>The settings file, and the word icons.</summary>
public class ConfigIconTests
{
    [Fact]
    public void Load_TakesTheFirstCandidateThatParses_AndSaveKeepsUnknownKeysInOrder()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        var temp = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Pointing HOME at the temp folder puts the second candidate, the OneDrive Desktop
            // file, inside it.
            Environment.SetEnvironmentVariable("HOME", temp);
            var second = Path.Combine(temp, "OneDrive", "Desktop", "lyrah_spotify.json");
            Directory.CreateDirectory(Path.GetDirectoryName(second)!);
            // The first candidate does not parse, so Load has to fall through to the second.
            File.WriteAllText(ConfigPath, "{ not json");
            File.WriteAllText(second, """{"zeta":1,"client_id":"from-second","style_cs":"web","alpha":{"x":[1,2]}}""");

            var cfg = Config.Load();
            Assert.Equal("web", cfg.Style);
            cfg.Style = "ship";
            // With ClientId null, its key is dropped from the saved file rather than written.
            cfg.ClientId = null!;
            cfg.SaveOffset("trk", -0.75);
            // The updated value stays in place, the nested object is unchanged, and the new
            // offsets key is added at the end.
            Assert.Equal("""{"zeta":1,"style_cs":"ship","alpha":{"x":[1,2]},"offsets":{"trk":-0.75}}""", File.ReadAllText(second));
            Assert.Equal("{ not json", File.ReadAllText(ConfigPath));
            Assert.Equal(-0.75, Config.Load().LoadOffsets()["trk"]);
        }
        finally
        {
            // Restoring HOME and deleting both files keeps later tests from loading these
            // settings.
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(temp, true);
            File.Delete(ConfigPath);
        }
    }

    [Fact]
    public void IconMap_ExactKeysStemsAndCategories_AndNothingForOtherText()
    {
        // Exact keys, whatever the case and punctuation; a later duplicate key wins.
        Assert.Equal("❤", IconMap.For("Love!"));
        Assert.Equal("🪙", IconMap.For("gold"));
        Assert.Equal("💭", IconMap.For("dreams"));
        // Stems: plural, -ies, -ing with an e, a doubled consonant, -ed and -ly.
        Assert.Equal("🌹", IconMap.For("roses"));
        Assert.Equal("⛅", IconMap.For("skies"));
        Assert.Equal("💃", IconMap.For("dancing"));
        Assert.Equal("🏃", IconMap.For("running"));
        Assert.Equal("💋", IconMap.For("kissed"));
        Assert.Equal("❤", IconMap.For("loved"));
        Assert.Equal("❤", IconMap.For("lovely"));
        // Category containment, in list order.
        Assert.Equal("⭐", IconMap.For("starfire"));
        Assert.Equal("☀️", IconMap.For("Sunday"));
        // Nothing for digits, punctuation, Arabic script or unknown words.
        Assert.Null(IconMap.For("123?"));
        Assert.Null(IconMap.For("دل"));
        Assert.Null(IconMap.For("only"));
    }
}
