/*
 * Settings page that reads and writes app preferences: language, developer mode, theme colour, and
 * whether the app starts with Windows. Each control change is saved right away through
 * AppSettings.Instance.Save, except auto-start, which lives in the current user's Run registry
 * key. The constructor fills the controls from the current values. While it does, the _initialized
 * and _suppressAutoStart flags keep the change handlers from writing those same values back. The
 * update button runs UpdateService.CheckAsync and turns its status into a message box, or into a
 * prompt that can open the download link.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using pc2.Localization;
using pc2.Services;
using pc2.Settings;

namespace pc2.Controls
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Stays false until the constructor finishes, so selection events raised while the
        /// controls are being filled do not call SetLanguage or Save.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Setting IsChecked in the constructor raises Checked, which would rewrite the registry
        /// value; this flag makes the handlers ignore that one change.
        /// </summary>
        private bool _suppressAutoStart;
        private const string AutoStartRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AutoStartRegName = "N-Dashboard";

        public SettingsView()
        {
            InitializeComponent();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version != null ? $"V{version.Major}.{version.Minor}.{version.Build}" : "V1.0.0";

            LanguageComboBox.SelectedValue = LocalizationManager.Instance.CurrentLanguage;
            DeveloperModeToggle.IsChecked = AppSettings.Instance.DeveloperMode;

            _suppressAutoStart = true;
            AutoStartToggle.IsChecked = IsAutoStartEnabled();
            _suppressAutoStart = false;

            HighlightCurrentTheme();
            _initialized = true;
        }

        /// <summary>
        /// Checks only that the Run value exists, not what path it holds. Any registry error counts
        /// as disabled.
        /// </summary>
        private static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegPath);
                return key?.GetValue(AutoStartRegName) != null;
            }
            catch
            {
                return false;
            }
        }

        private void SetAutoStart(bool enable)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it if it is absent, so
                // enabling works even when the Run key is missing.
                using var key = Registry.CurrentUser.CreateSubKey(AutoStartRegPath);
                if (key == null) return;
                if (enable)
                {
                    var exePath = Process.GetCurrentProcess().MainModule!.FileName!;
                    // Quoting the path keeps a path with spaces as one argument. The --minimized
                    // switch is added after it, as in "C:\Apps\x.exe" --minimized.
                    key.SetValue(AutoStartRegName, $"\"{exePath}\" --minimized");
                }
                else
                {
                    // Passing false means disabling when no entry exists does not throw.
                    key.DeleteValue(AutoStartRegName, throwOnMissingValue: false);
                }
            }
            catch
            {
            }
        }

        private void AutoStartToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressAutoStart) return;
            SetAutoStart(true);
        }

        private void AutoStartToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressAutoStart) return;
            SetAutoStart(false);
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_initialized) return;
            if (LanguageComboBox.SelectedValue is string code)
            {
                LocalizationManager.Instance.SetLanguage(code);
                AppSettings.Instance.Language = code;
                AppSettings.Instance.Save();
            }
        }

        private void DeveloperModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            AppSettings.Instance.DeveloperMode = true;
            AppSettings.Instance.Save();
        }

        private void DeveloperModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            AppSettings.Instance.DeveloperMode = false;
            AppSettings.Instance.Save();
        }

        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var l10n = LocalizationManager.Instance;
            // Disabled while the check is pending so a second click cannot start another one; the
            // finally block enables it again even if the check throws.
            CheckUpdateButton.IsEnabled = false;
            try
            {
                var result = await UpdateService.CheckAsync();
                switch (result.Status)
                {
                    case UpdateCheckStatus.UpToDate:
                        MessageBox.Show(l10n["UpToDate"], l10n["About"], MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case UpdateCheckStatus.Available:
                        PromptUpdate(result.Info!, false);
                        break;
                    case UpdateCheckStatus.Required:
                        PromptUpdate(result.Info!, true);
                        break;
                    // Any status other than the three handled ones is shown as a failed check.
                    default:
                        MessageBox.Show(l10n["UpdateFailed"], l10n["About"], MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
            }
            finally
            {
                CheckUpdateButton.IsEnabled = true;
            }
        }

        private static void PromptUpdate(UpdateInfo info, bool mandatory)
        {
            var l10n = LocalizationManager.Instance;
            // A non-empty notes list becomes a blank line, the localized heading, then one
            // bulleted line per note; with notes ["A","B"] the tail is heading, "• A", "• B". Null
            // or empty notes add nothing.
            string notes = info.Notes is { Length: > 0 }
                ? Environment.NewLine + Environment.NewLine + l10n["ReleaseNotes"] + Environment.NewLine
                  + string.Join(Environment.NewLine, info.Notes.Select(n => "• " + n))
                : string.Empty;

            string message;
            MessageBoxButton buttons;
            MessageBoxImage icon;
            if (mandatory)
            {
                // A required update offers only OK with a warning icon, so there is no way to
                // decline it in this dialog.
                message = string.Format(l10n["UpdateRequired"], info.LatestVersion) + notes;
                buttons = MessageBoxButton.OK;
                icon = MessageBoxImage.Warning;
            }
            else
            {
                message = string.Format(l10n["UpdateFound"], info.LatestVersion) + notes;
                buttons = MessageBoxButton.YesNo;
                icon = MessageBoxImage.Information;
            }

            var choice = MessageBox.Show(message, l10n["CheckUpdate"], buttons, icon);
            // Continues only on Yes (optional update) or OK (required update); No or any other
            // result leaves without opening anything.
            if (choice != MessageBoxResult.Yes && choice != MessageBoxResult.OK) return;

            if (string.IsNullOrEmpty(info.DownloadUrl)) return;

            try
            {
                // UseShellExecute lets the system open the URL with its default handler instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void ThemeColor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each theme swatch is a Border whose Tag holds its colour string; clicks on anything
            // else are ignored.
            if (sender is Border border && border.Tag is string hex)
            {
                ThemeManager.Apply(hex);
                AppSettings.Instance.ThemeColor = hex;
                AppSettings.Instance.Save();
                HighlightCurrentTheme();
            }
        }

        /// <summary>
        /// Marks the swatch whose Tag equals the saved theme colour and clears the border on every
        /// other swatch.
        /// </summary>
        private void HighlightCurrentTheme()
        {
            var current = AppSettings.Instance.ThemeColor;
            foreach (var child in ThemeSwatches.Children)
            {
                if (child is Border b && b.Tag is string hex)
                {
                    // Comparison ignores case, so a saved "#aabbcc" still matches a swatch tagged
                    // "#AABBCC".
                    b.BorderBrush = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase)
                        ? new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33))
                        : Brushes.Transparent;
                }
            }
        }
    }
}
