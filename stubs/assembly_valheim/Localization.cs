// Stand-in for the game's translations (Localization).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Localization
{
    /// <summary>Not the game's: how many times LoadCSV has read a file.</summary>
    public static int Reads;
    /// <summary>The translation files SetupLanguage reads, as the game ships them.</summary>
    public static readonly List<TextAsset> LanguageFiles = new List<TextAsset>();

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Reads every translation file for the language; false when none has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        bool found = false;
        foreach (TextAsset file in LanguageFiles)
            found |= LoadCSV(file, language);
        return found;
    }

    /// <summary>
    /// Reads a file whose first line is "key,Language1,Language2,..." and whose other lines are "key,text1,text2,...",
    /// adding each key with its text in the language's column. False when the file has no such column.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(TextAsset file, string language)
    {
        Reads++;
        string[] lines = file.text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;
        int column = Array.IndexOf(lines[0].TrimEnd('\r').Split(','), language);
        if (column < 1) return false;
        for (int i = 1; i < lines.Length; i++)
        {
            string[] cells = lines[i].TrimEnd('\r').Split(',');
            if (cells.Length > column && cells[0].Length > 0 && cells[column].Length > 0)
                AddWord(cells[0], cells[column]);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWord(string key, string text)
    {
        m_translations.Remove(key);
        m_translations.Add(key, text);
    }
}
