/*
 * Tests that loading the plug-in adds its ribbon tab only once, that each button queues its
 * command on the active document, and that without a ribbon the tab is added on a later Idle only
 * while the plug-in is still loaded.
 */
using System.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

using Xunit;

namespace Plant3DOpenEndMarker.Tests;

public sealed class RibbonTests : HostTest
{
    [Fact]
    public void LoadingAddsThePluginTabOnceWithButtonsThatSendTheirCommands()
    {
        ComponentManager.Ribbon = new RibbonControl();
        var plugin = new OpenEndCommands();
        var reloaded = new OpenEndCommands();

        string output = Capture(plugin.Initialize);
        // A second loaded instance must not add a second tab.
        reloaded.Initialize();
        plugin.Terminate();
        reloaded.Terminate();

        Assert.Contains("CD Open Ends loaded. Commands: FINDOPENENDS, CLEAROPENENDMARKERS, OPENENDMARKERSETTINGS, CDOPENENDLICENSE.", output);
        RibbonTab tab = Assert.Single(ComponentManager.Ribbon.Tabs);
        Assert.Equal(PluginConstants.DisplayName, tab.Title);
        foreach (RibbonButton button in tab.Panels.SelectMany(panel => panel.Source!.Items).OfType<RibbonButton>())
        {
            // Each handler is called with its own button, as a click would do.
            button.CommandHandler!.Execute(button);
        }

        // Each string ends in a space, which the AutoCAD command line takes as Enter.
        Assert.Equal(new[] { "FINDOPENENDS ", "CLEAROPENENDMARKERS ", "OPENENDMARKERSETTINGS ", "CDOPENENDLICENSE " }, Document.CommandLine);
    }

    [Fact]
    public void WithoutARibbonTheTabComesOnALaterIdleWhileLoaded()
    {
        ComponentManager.Ribbon = null;
        var unloaded = new OpenEndCommands();
        unloaded.Initialize();
        // Terminate removes the Idle handler, so the Idle raised below adds nothing.
        unloaded.Terminate();
        ComponentManager.Ribbon = new RibbonControl();
        Application.RaiseIdle();
        Assert.Empty(ComponentManager.Ribbon.Tabs);

        ComponentManager.Ribbon = null;
        var plugin = new OpenEndCommands();
        plugin.Initialize();
        ComponentManager.Ribbon = new RibbonControl();
        // A ribbon that appears after loading gets no tab until the next Idle.
        Assert.Empty(ComponentManager.Ribbon.Tabs);
        Application.RaiseIdle();
        plugin.Terminate();

        Assert.Single(ComponentManager.Ribbon.Tabs);
    }
}
