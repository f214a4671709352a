/*
 * Checks InstallerLocalization. SetLanguage lowercases the code, and Get falls back from the
 * current language to English and then to the key itself. Get with arguments fills the message's
 * placeholders.
 */
using Avalonia.Headless.XUnit;
using NLauncher.Installer;

namespace NLauncher.Installer.Tests;

// Avalonia tests, so that the strings are loaded as the program loads them: by App.
public class LocalizationTests
{
    [AvaloniaFact]
    public void LookupGoesFromTheCurrentLanguageToEnglishToTheKey()
    {
        // "DE_DE" is stored as "de_de". A key that no language has comes back unchanged.
        InstallerLocalization.SetLanguage("DE_DE");
        Assert.Equal("de_de", InstallerLocalization.CurrentLanguageCode);
        Assert.Equal("Weiter", InstallerLocalization.Get("installer.continue"));
        Assert.Equal("no.such.key", InstallerLocalization.Get("no.such.key"));

        // An unknown code is kept as given, while lookups fall back to English.
        InstallerLocalization.SetLanguage("xx_yy");
        Assert.Equal("xx_yy", InstallerLocalization.CurrentLanguageCode);
        Assert.Equal("Continue", InstallerLocalization.Get("installer.continue"));
    }

    [AvaloniaFact]
    public void FormattedMessagesTakeTheirArguments()
    {
        InstallerLocalization.SetLanguage("en_us");
        Assert.Equal("The release signature could not be downloaded (NotFound).",
                     InstallerLocalization.Get("installer.signature_unavailable", "NotFound"));
    }
}
