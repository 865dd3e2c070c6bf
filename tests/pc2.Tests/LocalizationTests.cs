/*
 * Exercises LocalizationManager with two registered tables: SetLanguage swaps the table the
 * indexer reads and raises PropertyChanged for the indexer. An unregistered code leaves the
 * language unchanged, and a missing key comes back as the key itself.
 */
using pc2.Localization;
using pc2.Localization.Languages;
using Xunit;

namespace pc2.Tests;

public class LocalizationManagerTests
{
    [Fact]
    public void SwitchesLanguageAndFallsBackToKey()
    {
        var loc = new LocalizationManager();
        loc.RegisterLanguage("zh-CN", "简体中文", Chinese.Strings);
        loc.RegisterLanguage("en-US", "English", English.Strings);
        var changed = new List<string?>();
        loc.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        loc.SetLanguage("en-US");
        Assert.Equal("Connected", loc["Connected"]);
        loc.SetLanguage("zh-CN");
        Assert.Equal(Chinese.Strings["Connected"], loc["Connected"]);
        // Item[] is the property name that tells bindings all of an indexer's values changed.
        Assert.Contains("Item[]", changed);

        // Unknown code: the current language stays.
        loc.SetLanguage("fr-FR");
        Assert.Equal("zh-CN", loc.CurrentLanguage);
        Assert.Equal("NoSuchKey", loc["NoSuchKey"]);
    }
}
