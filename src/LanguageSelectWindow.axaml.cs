/*
 * Lets the user pick an installer language before continuing. The constructor fills the combo box
 * from InstallerLocalization, preselects the current language or else the first one, then sets the
 * window texts. Changing the selection switches the global language at once and relabels the
 * window. After it closes, callers read Continued and SelectedLanguageCode to learn the outcome.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace NLauncher.Installer;

public partial class LanguageSelectWindow : Window
{
    public string? SelectedLanguageCode { get; private set; }
    public bool Continued { get; private set; }

    public LanguageSelectWindow()
    {
        InitializeComponent();
        PopulateLanguages();
        ApplyLocalization();
    }

    private void PopulateLanguages()
    {
        var languages = InstallerLocalization.GetAvailableLanguages();
        LanguageComboBox.ItemsSource = languages;

        // Select current language
        var current = languages.FirstOrDefault(l => l.Code == InstallerLocalization.CurrentLanguageCode)
                      ?? languages.FirstOrDefault();
        if (current != null)
            LanguageComboBox.SelectedItem = current;

        // Subscribing after the initial SelectedItem is set keeps that preselection from calling
        // SetLanguage and relabelling a second time.
        LanguageComboBox.SelectionChanged += OnLanguageSelectionChanged;
    }

    private void OnLanguageSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LanguageComboBox.SelectedItem is InstallerLanguage lang)
        {
            InstallerLocalization.SetLanguage(lang.Code);
            ApplyLocalization();
        }
    }

    private void ApplyLocalization()
    {
        TitleText.Text = InstallerLocalization.Get("installer.title");
        DescriptionText.Text = InstallerLocalization.Get("installer.select_language_desc");
        SelectLabel.Text = InstallerLocalization.Get("installer.select_language");
        ContinueButton.Content = InstallerLocalization.Get("installer.continue");
        CloseButton.Content = InstallerLocalization.Get("installer.close");
    }

    private void OnContinueClick(object? sender, RoutedEventArgs e)
    {
        if (LanguageComboBox.SelectedItem is InstallerLanguage lang)
        {
            // With no item selected, SelectedLanguageCode stays null even though Continued becomes
            // true.
            SelectedLanguageCode = lang.Code;
        }

        Continued = true;
        Close();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // If the window closes without either button, Continued keeps its default of false.
        Continued = false;
        Close();
    }
}
