/*
 * Pairs a language code with the name shown for that language.
 */
namespace pc2.Localization;

public sealed record LanguageInfo(string Code, string NativeName);
