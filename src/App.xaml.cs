using System.Linq;
using System.Threading;
using System.Windows;
using pc2.Localization;
using pc2.Localization.Languages;
using pc2.Services;
using pc2.Settings;

namespace pc2;

public partial class App : Application
{
    /// <summary>
    /// Held for the program's life; null when another copy already runs.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 已有实例运行时唤醒其主窗口并退出
        var mutex = new Mutex(true, SingleInstance.MutexName, out bool createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            SingleInstance.ActivateExistingInstance();
            Shutdown();
            return;
        }
        _singleInstanceMutex = mutex;

        var localization = LocalizationManager.Instance;
        localization.RegisterLanguage("zh-CN", "简体中文", Chinese.Strings);
        localization.RegisterLanguage("en-US", "English", English.Strings);
        localization.RegisterLanguage("ja-JP", "日本語", Japanese.Strings);
        localization.SetLanguage(AppSettings.Instance.Language);

        // Views look up ThemePrimaryBrush, so the theme is applied before the window is built.
        ThemeManager.Apply(AppSettings.Instance.ThemeColor);

        var window = new MainWindow();
        // The start-with-Windows entry passes --minimized (SettingsView.SetAutoStart).
        if (e.Args.Contains("--minimized"))
        {
            window.WindowState = WindowState.Minimized;
        }
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DeviceServiceManager.Instance.StopAll();
        _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
