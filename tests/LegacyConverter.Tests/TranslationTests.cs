/*
 * Checks the localization resources. The neutral Strings.resx and every Strings.*.resx satellite
 * are loaded as name→value maps; each satellite must have the same keys, and each value must use
 * the same placeholders as the neutral one. The test then formats a language-menu label through
 * the Danish satellite, via ResourceManager.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LegacyConverter.App.Localization;

namespace LegacyConverter.Tests;

public class TranslationTests
{
    [Fact]
    public void EverySatelliteHasTheNeutralKeysAndPlaceholders_AndDanishIsFoundAsASatellite()
    {
        var dir = Path.Combine(TestEnvironment.RepoRoot, "src", "Localization");
        var neutral = Read(Path.Combine(dir, "Strings.resx"));
        var satellites = Directory.GetFiles(dir, "Strings.*.resx");
        // Expects exactly 13 satellites, so adding or removing a language means updating this
        // count.
        Assert.Equal(13, satellites.Length);
        foreach (var file in satellites)
        {
            var translated = Read(file);
            Assert.True(neutral.Keys.Order().SequenceEqual(translated.Keys.Order()), $"{file}: keys differ");
            foreach (var (key, english) in neutral)
                Assert.True(Placeholders(english) == Placeholders(translated[key]), $"{file}: {key} placeholders differ");
        }

        // Format gets a lookup bound to the Danish culture. The expected text is the English label
        // followed by its Danish name.
        Assert.Equal("English — Engelsk", LanguageMenuLabels.Format("en", "da",
            key => Strings.ResourceManager.GetString(key, new CultureInfo("da"))));
    }

    /// <summary>
    /// ToDictionary throws if two data elements share a name.
    /// </summary>
    private static Dictionary<string, string> Read(string path)
        => XDocument.Load(path).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);

    private static string Placeholders(string value)
        => string.Join(",", Regex.Matches(value, @"\{\d+\}").Select(m => m.Value).Distinct().Order());
}
