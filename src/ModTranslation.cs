using System;
using System.Collections.Generic;
using System.IO;
using Mafi.Localization;
using UnityEngine;

namespace WorldGenPP;

/// <summary>
/// Translates the mod's UI texts from a table for the game's language, read from
/// Translations/&lt;language code&gt;.txt beside the assembly when such a file is there: one
/// "English text=translated text" pair a line (\n in either side stands for a line break). A text
/// with no entry, or a language with no table, stays as it is.
/// </summary>
public static class ModTranslation
{
    private static string s_lang;
    private static Dictionary<string, string> s_table = new Dictionary<string, string>();

    public static string Get(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        EnsureTable();
        return s_table.TryGetValue(text, out string translated) ? translated : text;
    }

    public static string GetFmt(string text, params object[] args)
    {
        return string.Format(Get(text), args);
    }

    private static void EnsureTable()
    {
        string lang = LocalizationManager.CurrentLangCode ?? "";
        if (lang == s_lang) return;
        s_lang = lang;
        s_table = new Dictionary<string, string>();
        try
        {
            string dir = Path.GetDirectoryName(typeof(ModTranslation).Assembly.Location) ?? "";
            string path = Path.Combine(dir, "Translations", lang + ".txt");
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                s_table[line.Substring(0, eq).Replace("\\n", "\n")] = line.Substring(eq + 1).Replace("\\n", "\n");
            }
        }
        catch (Exception ex)
        {
            Debug.Log("[WG++] ModTranslation load EXCEPTION: " + ex.Message);
        }
    }
}
