/*
 * Keeps one string table per registered language code and serves lookups from the active table
 * through one shared instance; a code must be registered before SetLanguage can select it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace pc2.Localization;

public sealed class LocalizationManager : INotifyPropertyChanged
{
    public static LocalizationManager Instance => _instance;

    static readonly LocalizationManager _instance = new();

    readonly Dictionary<string, Dictionary<string, string>> _languages = new();
    readonly ObservableCollection<LanguageInfo> _languageInfos = new();

    Dictionary<string, string> _current = new();
    string _currentCode = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<LanguageInfo> AvailableLanguages => _languageInfos;

    public string CurrentLanguage => _currentCode;

    /// <summary>
    /// A missing key returns the key itself, so before any SetLanguage call every lookup just
    /// echoes its key.
    /// </summary>
    public string this[string key] => _current.TryGetValue(key, out var v) ? v : key;

    public void RegisterLanguage(string code, string nativeName, Dictionary<string, string> strings)
    {
        _languages[code] = strings;
        _languageInfos.Add(new LanguageInfo(code, nativeName));
    }

    public void SetLanguage(string code)
    {
        if (!_languages.TryGetValue(code, out var dict))
            return;
        _current = dict;
        _currentCode = code;
        // "Item[]" makes bindings that use the indexer re-read every key; an unregistered code
        // returns earlier and raises no event.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
    }
}
