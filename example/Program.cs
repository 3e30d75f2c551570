// The start: plays the host's part and no more. It opens an empty drawing, makes the ribbon, loads
// the plug-in as NETLOAD does, raises one idle and prints the ribbon. Then each line of standard
// input is a command name or a ribbon button's text; at the end of input the plug-in is unloaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

var document = new Document(new Database(true, false));
Application.DocumentManager.MdiActiveDocument = document;
ComponentManager.Ribbon = new RibbonControl();

Assembly plugin = Assembly.Load("Plant3DOpenEndMarker");
Type[] types;
try
{
    types = plugin.GetTypes();
}
catch (ReflectionTypeLoadException exception)
{
    // The WPF windows don't load here; the types that did load are enough.
    types = exception.Types.OfType<Type>().ToArray();
}

List<IExtensionApplication> applications = types
    .Where(type => typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (IExtensionApplication)Activator.CreateInstance(type)!)
    .ToList();
applications.ForEach(application => application.Initialize());
Application.RaiseIdle();

List<RibbonButton> buttons = new();
foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
{
    Console.WriteLine("Ribbon tab: " + tab.Title);
    foreach (RibbonButton button in tab.Panels.SelectMany(panel => panel.Source!.Items).OfType<RibbonButton>())
    {
        Console.WriteLine("  [" + button.Text + "] sends " + button.CommandParameter);
        buttons.Add(button);
    }
}

// As the host does, only the classes named by [assembly: CommandClass] are searched when it names any.
Type[] commandClasses = plugin.GetCustomAttributes<CommandClassAttribute>().Select(attribute => attribute.Type).ToArray();
Dictionary<string, MethodInfo> commands = (commandClasses.Length > 0 ? commandClasses : types)
    .SelectMany(type => type.GetMethods())
    .Where(method => method.GetCustomAttribute<CommandMethodAttribute>() != null)
    .ToDictionary(method => method.GetCustomAttribute<CommandMethodAttribute>()!.GlobalName, StringComparer.OrdinalIgnoreCase);

string? line;
while ((line = Console.ReadLine()) != null)
{
    Run(line.Trim());
    while (document.CommandLine.TryDequeue(out string? sent))
    {
        Run(sent.Trim());
    }
}

applications.ForEach(application => application.Terminate());

void Run(string input)
{
    if (commands.TryGetValue(input, out MethodInfo? command))
    {
        try
        {
            command.Invoke(Activator.CreateInstance(command.DeclaringType!), null);
        }
        catch (TargetInvocationException exception)
        {
            Console.WriteLine(input + ": " + exception.InnerException?.Message);
        }

        return;
    }

    RibbonButton? clicked = buttons.Find(button => button.Text == input);
    if (clicked != null)
    {
        clicked.CommandHandler?.Execute(clicked);
    }
    else if (input.Length > 0)
    {
        Console.WriteLine("Unknown command: " + input);
    }
}
