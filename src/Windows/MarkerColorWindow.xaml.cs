using System.Linq;
using System.Windows;

using Autodesk.AutoCAD.Colors;

namespace Plant3DOpenEndMarker.Windows;

/// <summary>
/// Lets the user choose the markers' AutoCAD colour index. Closing it other than by Save saves nothing.
/// </summary>
public partial class MarkerColorWindow : Window
{
    public MarkerColorWindow(Color current)
    {
        InitializeComponent();
        CurrentColorText.Text = "Current color index: " + current.ColorIndex;
        ColorIndexBox.ItemsSource = Enumerable.Range(1, 255).ToList();
        ColorIndexBox.SelectedItem = (int)current.ColorIndex;
    }

    public bool SettingsSaved { get; private set; }

    /// <summary>
    /// The chosen colour once saved: a new Color that the caller disposes.
    /// </summary>
    public Color? SelectedColor { get; private set; }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (ColorIndexBox.SelectedItem is not int colorIndex)
        {
            return;
        }

        SelectedColor = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
        SettingsSaved = true;
        Close();
    }
}
