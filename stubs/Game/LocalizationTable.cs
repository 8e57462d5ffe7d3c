// Stand-in for the game's LocalizationTable (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;

/// <summary>The game's translations: English text -> text per language.</summary>
public partial class LocalizationTable
{
    public static readonly Dictionary<Language, Dictionary<string, string>> table = new Dictionary<Language, Dictionary<string, string>>();

    public static void SetText(string enText, Language lang, string text)
    {
        if (!table.TryGetValue(lang, out var d)) table[lang] = d = new Dictionary<string, string>();
        d[enText] = text;
    }

    /// <summary>The table's text for enText in lang; enText itself if the table has none.</summary>
    public static string GetText(string enText, Language lang)
    {
        if (enText != null && table.TryGetValue(lang, out var d) && d.TryGetValue(enText, out var text)) return text;
        return enText;
    }
}
