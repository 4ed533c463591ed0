using System.Windows;
using System.Windows.Media;

namespace Dalrotec;

/// <summary>Switches the app between the light and dark palettes.</summary>
internal static class Theme
{
    /// <remarks>Name, light, dark — the keys are the names of the application brush resources.</remarks>
    private static readonly (string Key, string Light, string Dark)[] Palette =
    {
        ("CanvasBrush",      "#F4F2EF", "#1F1E1C"),
        ("CardBrush",        "#FFFFFF", "#2A2826"),
        ("InsetBrush",       "#F7F5F2", "#242220"),
        ("BorderBrush",      "#E8E5E0", "#3C3A37"),
        ("SelectionBrush",   "#E9E5DF", "#3E3C39"),
        ("HoverBrush",       "#EFECE7", "#343230"),
        ("AccentBrush",      "#F2A33C", "#F2A33C"),
        ("AccentSoftBrush",  "#1FF2A33C", "#1FF2A33C"),
        ("AccentLineBrush",  "#59F2A33C", "#59F2A33C"),
        ("OnAccentBrush",    "#1E1602", "#1E1602"),
        ("TextBrush",        "#1E1C1A", "#F0EEEA"),
        ("MutedBrush",       "#6E6A64", "#A29D96"),
        ("OkBrush",          "#3E7C4F", "#7BC68F"),
        ("OkSoftBrush",      "#263E7C4F", "#267BC68F"),
        ("DangerBrush",      "#C0504B", "#E07A75"),
        ("DangerSoftBrush",  "#26C0504B", "#26E07A75"),
    };

    public static bool IsDark { get; private set; }

    public static event Action? Changed;

    /// <summary>Repaints every dynamic resource for the current Settings.Appearance.</summary>
    public static void Apply()
    {
        var appearance = Dalrotec.Core.Settings.Appearance;
        // Any value other than "dark" or "light", including "system", follows the Windows app
        // theme.
        IsDark = appearance switch
        {
            "dark" => true,
            "light" => false,
            _ => WindowsIntegration.SystemUsesDarkTheme(),
        };

        // Brush resources are not live bindings — replacing a resource key repaints every
        // {DynamicResource} that references it.
        var resources = Application.Current.Resources;
        foreach (var (key, light, dark) in Palette)
        {
            // Eight-digit values are ARGB: #1FF2A33C is the accent colour at alpha 0x1F, 31 of
            // 255, about 12%.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(IsDark ? dark : light));
            // A frozen brush can't be changed later, so every Apply builds new brushes rather than
            // editing old ones.
            brush.Freeze();
            resources[key] = brush;
        }

        // Raised only after every key has been replaced, so handlers see the complete palette.
        Changed?.Invoke();
    }
}
