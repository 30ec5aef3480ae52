/*
 * Holds the fixed colour palette and serif font name shared by MainForm's painting and its
 * controls.
 */
namespace AgonLauncher;

internal static class Theme
{
    public static readonly Color Bg        = Color.FromArgb(22, 17, 11);
    public static readonly Color Panel     = Color.FromArgb(34, 26, 17);
    public static readonly Color Border    = Color.FromArgb(107, 84, 39);
    public static readonly Color Gold      = Color.FromArgb(216, 178, 90);
    public static readonly Color GoldDark  = Color.FromArgb(138, 102, 34);
    public static readonly Color Text      = Color.FromArgb(236, 224, 196);
    public static readonly Color Dim       = Color.FromArgb(160, 143, 110);
    public static readonly Color Green     = Color.FromArgb(124, 196, 94);
    public static readonly Color Amber     = Color.FromArgb(227, 162, 59);
    public static readonly Color Red       = Color.FromArgb(208, 90, 68);
    /// <summary>
    /// Installed font families are checked once, when the type initialises: Palatino Linotype is
    /// used if present, otherwise Georgia.
    /// </summary>
    public static readonly string Serif     = System.Drawing.FontFamily.Families.Any(f => f.Name == "Palatino Linotype")
                        ? "Palatino Linotype" : "Georgia";
}
