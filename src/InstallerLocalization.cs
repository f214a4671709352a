/*
 * Serves the installer's translated strings from JSON files embedded in the assembly. Initialize
 * reads each resource whose name contains .Lang. and ends with .json, stores its flat key-to-text
 * map under the name segment after Lang, and adds a display entry per language. SetLanguage
 * switches the active map. Get tries the active map, then the en_us map, and then returns the key
 * itself, which is also all it returns before Initialize runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace NLauncher.Installer;

/// <summary>
/// Localization system for the NLauncher standalone installer/updater.
/// Loads embedded language files
/// from NLauncher-Installer/Lang/*.json.
/// </summary>
public static class InstallerLocalization
{
    private static readonly Dictionary<string, Dictionary<string, string>> Languages
        = new();
    private static readonly List<InstallerLanguage> AvailableLanguages = new();
    /// <summary>
    /// The active table. After Initialize it is the en_us table until SetLanguage picks another.
    /// </summary>
    private static Dictionary<string, string> _currentStrings = new();
    /// <summary>
    /// Stays empty if no en_us resource is embedded, in which case Get falls straight back to the
    /// key.
    /// </summary>
    private static Dictionary<string, string> _fallbackStrings = new();

    public static string CurrentLanguageCode { get; private set; } = "en_us";

    /// <summary>Returns all available languages from embedded resources.</summary>
    public static IReadOnlyList<InstallerLanguage> GetAvailableLanguages() => AvailableLanguages;

    /// <summary>Initializes the localization system by loading embedded language files.</summary>
    public static void Initialize()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceNames = assembly.GetManifestResourceNames()
            .Where(n => n.Contains(".Lang.") && n.EndsWith(".json"));

        // A resource that fails to read or parse is skipped by the empty catch, so one bad file
        // does not block the others.
        foreach (var name in resourceNames)
        {
            try
            {
                using var stream = assembly.GetManifestResourceStream(name);
                if (stream == null) continue;
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (dict == null) continue;

                var code = ExtractLanguageCode(name);
                if (string.IsNullOrEmpty(code)) continue;

                // A later resource with the same code replaces this table, yet AvailableLanguages
                // still gains another entry.
                Languages[code] = dict;
                dict.TryGetValue("language.name", out var langName);
                dict.TryGetValue("language.native_name", out var nativeName);

                // Display names fall back in order: native_name, then name, then the code itself.
                AvailableLanguages.Add(new InstallerLanguage
                {
                    Code = code,
                    Name = langName ?? code,
                    NativeName = nativeName ?? langName ?? code,
                });
            }
            catch { }
        }

        // Sorts by Name, ignoring case, not by the NativeName that ToString shows.
        AvailableLanguages.Sort((a, b)
            => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        if (Languages.TryGetValue("en_us", out var fallback))
            _fallbackStrings = fallback;

        _currentStrings = _fallbackStrings;
    }

    /// <summary>Sets the language by language code (e.g. "en_us", "de_de").</summary>
    public static void SetLanguage(string code)
    {
        // Lowercasing matches the keys ExtractLanguageCode produces, so "DE_DE" becomes "de_de".
        // An unknown code is still stored as CurrentLanguageCode while the text falls back to
        // en_us.
        code = code.ToLowerInvariant();
        CurrentLanguageCode = code;

        if (Languages.TryGetValue(code, out var strings))
            _currentStrings = strings;
        else
            _currentStrings = _fallbackStrings;
    }

    /// <summary>Gets the localized string for a key. Falls back to en_us then to key name.</summary>
    public static string Get(string key)
    {
        if (_currentStrings.TryGetValue(key, out var value))
            return value;
        if (_fallbackStrings.TryGetValue(key, out var fallbackValue))
            return fallbackValue;
        return key;
    }

    /// <summary>Gets a localized string with string.Format arguments.</summary>
    public static string Get(string key, params object[] args)
    {
        var template = Get(key);
        // A template whose placeholders do not match the arguments, such as {1} with one argument,
        // is returned unformatted instead of throwing.
        try { return string.Format(template, args); }
        catch { return template; }
    }

    private static string ExtractLanguageCode(string resourceName)
    {
        // e.g. "NLauncher.Installer.Lang.en_us.json" -> "en_us"
        var parts = resourceName.Split('.');
        // The loop stops one short of the end so parts[i + 1] exists. For example,
        // "X.Lang.de_de.json" yields de_de, while a name with no Lang segment yields an empty
        // string, which Initialize skips.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (parts[i].Equals("Lang", StringComparison.OrdinalIgnoreCase))
                return parts[i + 1].ToLowerInvariant();
        }
        return string.Empty;
    }
}

/// <summary>Represents a language available in the installer.</summary>
public class InstallerLanguage
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string NativeName { get; set; } = string.Empty;
    /// <summary>
    /// Shows the native name and falls back to Name when NativeName is empty.
    /// </summary>
    public override string ToString() => !string.IsNullOrEmpty(NativeName) ? NativeName : Name;
}
