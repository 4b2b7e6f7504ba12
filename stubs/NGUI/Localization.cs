// Stand-in for NGUI's Localization (NGUI is not available here): texts per language from Resources/Localization.csv.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Reads Resources/Localization.csv beside the program (first row: KEY and the language names; then a key and its
/// text in each language; fields may be quoted, "" is a quote inside one, and a quoted field may span lines).
/// The first language is the current one until another is set. A key that is missing, or has no text in the
/// current language, returns the key itself.
/// </summary>
public static class Localization
{
    static string[] mLanguages;
    static Dictionary<string, string[]> mDictionary;
    static int mIndex;
    static string mLanguage;

    public static string[] knownLanguages
    {
        get { Load(); return mLanguages; }
    }

    public static string language
    {
        get { Load(); return mLanguage; }
        set
        {
            Load();
            int i = Array.IndexOf(mLanguages, value);
            if (i < 0)
            {
                Debug.LogWarning("Localization: unknown language '" + value + "'");
                return;
            }
            mIndex = i;
            mLanguage = value;
        }
    }

    public static string Get(string key) { return Get(key, false); }

    public static string Get(string key, bool warnIfMissing)
    {
        Load();
        if (key != null && mDictionary.TryGetValue(key, out string[] texts) && mIndex < texts.Length && texts[mIndex] != "")
            return texts[mIndex];
        if (warnIfMissing) Debug.LogWarning("Localization: no '" + mLanguage + "' text for key '" + key + "'");
        return key;
    }

    static void Load()
    {
        if (mDictionary != null) return;
        mDictionary = new Dictionary<string, string[]>();
        mLanguages = new string[0];
        string path = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization.csv");
        if (!File.Exists(path))
        {
            Debug.LogError("Localization: " + path + " not found");
            return;
        }
        List<List<string>> rows = ReadCsv(File.ReadAllText(path, Encoding.UTF8));
        if (rows.Count == 0) return;
        mLanguages = rows[0].GetRange(1, rows[0].Count - 1).ToArray();
        mLanguage = mLanguages.Length > 0 ? mLanguages[0] : null;
        for (int r = 1; r < rows.Count; r++)
        {
            List<string> row = rows[r];
            if (row[0] == "") continue;
            string[] texts = new string[mLanguages.Length];
            for (int i = 0; i < texts.Length; i++)
                texts[i] = i + 1 < row.Count ? row[i + 1] : "";
            mDictionary[row[0]] = texts;
        }
    }

    static List<List<string>> ReadCsv(string text)
    {
        List<List<string>> rows = new List<List<string>>();
        List<string> row = new List<string>();
        StringBuilder field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRow(rows, ref row, field);
            }
            else field.Append(c);
        }
        EndRow(rows, ref row, field);
        return rows;
    }

    static void EndRow(List<List<string>> rows, ref List<string> row, StringBuilder field)
    {
        row.Add(field.ToString());
        field.Clear();
        if (row.Count > 1 || row[0] != "") rows.Add(row);
        row = new List<string>();
    }
}
