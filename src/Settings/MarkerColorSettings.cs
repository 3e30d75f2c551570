using System.Globalization;
using System.IO;

using Autodesk.AutoCAD.Colors;

using Plant3DOpenEndMarker.Licensing;

namespace Plant3DOpenEndMarker.Settings;

/// <summary>
/// The marker colour, kept as an AutoCAD colour index in a small file in the plug-in's
/// application-data folder, beside the licence state.
/// </summary>
internal static class MarkerColorSettings
{
    private const string FileName = "marker-color.txt";

    /// <summary>
    /// Red, while no colour is saved.
    /// </summary>
    private const short DefaultColorIndex = 1;

    /// <summary>
    /// Returns a new Color that the caller disposes.
    /// </summary>
    internal static Color GetColor()
    {
        string path = FilePath;
        short colorIndex = File.Exists(path)
            && short.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out short saved)
                ? saved
                : DefaultColorIndex;
        return Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
    }

    internal static void SaveColor(Color color)
    {
        File.WriteAllText(FilePath, color.ColorIndex.ToString(CultureInfo.InvariantCulture));
    }

    private static string FilePath => Path.Combine(LocalLicenseStore.GetStateDirectory(), FileName);
}
