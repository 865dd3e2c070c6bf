/*
 * Derives hover, pressed and tint colors from one base hex color, stores them as four brushes in
 * the application's top-level resources under fixed keys, then raises ThemeChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace pc2.Services;

/// <summary>
/// 主题配色管理：应用运行期可切换主题底色，全局动态资源（<see cref="Application.Resources"/>
/// 顶层的 ThemePrimaryBrush 系列）随之实时更新。控件样式通过 DynamicResource 引用这些资
/// 源，因而会跟随切换。
/// </summary>
public static class ThemeManager
{
    public const string DefaultThemeColor = "#1A6FC4";

    /// <summary>主题切换后通知外部响应（如菜单图标需要重新着色）。</summary>
    public static event System.Action? ThemeChanged;

    /// <summary>
    /// 由主题底色 <paramref name="hex"/>（如 #1A6FC4）派生出各状态的 Brush 并应用：
    /// 悬停为 85% 明度、按下为 70% 明度、浅色为输入色与白色按 87% 混合。
    /// </summary>
    public static void Apply(string hex)
    {
        var baseColor = ParseHex(hex);

        // Darkening scales each channel and truncates: #1A6FC4 (26,111,196) gives hover
        // (22,94,166) at 0.85 and pressed (18,77,137) at 0.70.
        var hover = Darken(baseColor, 0.85);
        var pressed = Darken(baseColor, 0.70);
        // For #1A6FC4 the red channel is 26 × 0.13 + 255 × 0.87 ≈ 225.2, truncated to 225, giving
        // a tint of (225,236,247).
        var tint = MixWithWhite(baseColor, 0.87);

        var resources = Application.Current.Resources;
        resources["ThemePrimaryBrush"] = new SolidColorBrush(baseColor);
        resources["ThemePrimaryHoverBrush"] = new SolidColorBrush(hover);
        resources["ThemePrimaryPressedBrush"] = new SolidColorBrush(pressed);
        resources["ThemePrimaryTintBrush"] = new SolidColorBrush(tint);

        // Raised only after all four brushes are in place, so handlers see the new colors.
        ThemeChanged?.Invoke();
    }

    static Color ParseHex(string hex)
    {
        object converted = ColorConverter.ConvertFromString(hex);
        if (converted is Color c)
            return c;
        // The default color is used when the converter returns something other than a Color.
        return (Color)ColorConverter.ConvertFromString(DefaultThemeColor);
    }

    static Color Darken(Color c, double factor) =>
        Color.FromRgb((byte)(c.R * factor), (byte)(c.G * factor), (byte)(c.B * factor));

    static Color MixWithWhite(Color c, double whiteRatio) =>
        Color.FromRgb(
            (byte)(c.R * (1 - whiteRatio) + 255 * whiteRatio),
            (byte)(c.G * (1 - whiteRatio) + 255 * whiteRatio),
            (byte)(c.B * (1 - whiteRatio) + 255 * whiteRatio));
}
