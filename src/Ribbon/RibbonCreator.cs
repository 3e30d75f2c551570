using System;
using System.Windows.Input;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace Plant3DOpenEndMarker.Ribbon;

/// <summary>
/// Adds the plug-in's ribbon tab: one panel with a button for each command of the load message.
/// </summary>
internal static class RibbonCreator
{
    private const string TabId = "Plant3DOpenEndMarker.Tab";

    private static readonly (string Text, string Command)[] Buttons =
    {
        ("Find Open Ends", PluginConstants.FindCommand),
        ("Clear Markers", PluginConstants.ClearCommand),
        ("Marker Color", PluginConstants.ColorCommand),
        ("License", PluginConstants.LicenseCommand)
    };

    /// <summary>
    /// False while the host has no ribbon yet, so the caller tries again later; true once the tab
    /// is there, whether added now or before.
    /// </summary>
    internal static bool EnsureRibbon()
    {
        RibbonControl? ribbon = ComponentManager.Ribbon;
        if (ribbon == null)
        {
            return false;
        }

        if (ribbon.Tabs.Exists(tab => tab.Id == TabId))
        {
            return true;
        }

        var source = new RibbonPanelSource { Title = PluginConstants.DisplayName };
        foreach ((string text, string command) in Buttons)
        {
            source.Items.Add(new RibbonButton
            {
                Text = text,
                ShowText = true,
                CommandParameter = command + " ",
                CommandHandler = CommandHandler.Instance
            });
        }

        var pluginTab = new RibbonTab { Title = PluginConstants.DisplayName, Id = TabId };
        pluginTab.Panels.Add(new RibbonPanel { Source = source });
        ribbon.Tabs.Add(pluginTab);
        return true;
    }

    /// <summary>
    /// Sends the clicked button's command to the active drawing's command line.
    /// </summary>
    private sealed class CommandHandler : ICommand
    {
        internal static readonly CommandHandler Instance = new();

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            if (parameter is RibbonButton { CommandParameter: string command })
            {
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command, true, false, false);
            }
        }
    }
}
