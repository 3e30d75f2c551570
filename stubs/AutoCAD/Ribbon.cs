// Stand-in for Autodesk.Windows, the host's ribbon (part of a CAD system, not rebuilt here): plain
// lists of tabs, panels and buttons. The host sets Ribbon once it has made its ribbon, and a click
// on a button calls its CommandHandler with the button.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Autodesk.Windows;

public static class ComponentManager
{
    /// <summary>Null until the host has made its ribbon.</summary>
    public static RibbonControl? Ribbon { get; set; }

    /// <summary>Raised by the host when a ribbon item has come up.</summary>
    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized;
}

public sealed class RibbonItemEventArgs : EventArgs
{
}

public sealed class RibbonControl
{
    public List<RibbonTab> Tabs { get; } = new();
}

public sealed class RibbonTab
{
    public string? Title { get; set; }

    public string? Id { get; set; }

    public List<RibbonPanel> Panels { get; } = new();
}

public sealed class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public sealed class RibbonPanelSource
{
    public string? Title { get; set; }

    public List<RibbonItem> Items { get; } = new();
}

public class RibbonItem
{
    public string? Text { get; set; }

    public bool ShowText { get; set; }
}

public sealed class RibbonButton : RibbonItem
{
    public object? CommandParameter { get; set; }

    public ICommand? CommandHandler { get; set; }
}
