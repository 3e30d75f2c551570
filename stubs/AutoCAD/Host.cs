// Stand-in for the host side of the AutoCAD .NET API (a CAD system, not rebuilt here): the
// application, its documents, the command line's editor and the plug-in attributes. The program
// that plays the host sets the active document, raises Idle and runs what reaches a command line.
using System;
using System.Collections.Generic;
using System.Windows;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        public static event EventHandler? Idle;

        /// <summary>Host side: raised when the host has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static bool? ShowModalWindow(Window window) => window.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Application : Core.Application
    {
    }

    public sealed class DocumentCollection
    {
        /// <summary>Set by the host.</summary>
        public Document? MdiActiveDocument { get; set; }
    }

    public sealed class Document
    {
        public Document(Database database)
        {
            Database = database;
        }

        public Database Database { get; }

        public Editor Editor { get; } = new();

        /// <summary>Host side: the strings handed to this document's command line, for the host to run.</summary>
        public Queue<string> CommandLine { get; } = new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            CommandLine.Enqueue(command);
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        public void WriteMessage(string message) => Console.Write(message);

        public void Regen()
        {
        }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    public enum CommandFlags
    {
        NoBlockEditor = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute(string globalName, CommandFlags flags = 0) : Attribute
    {
        public string GlobalName => globalName;

        public CommandFlags Flags => flags;
    }

    /// <summary>Names a class whose commands the host registers; with none, the host searches every type.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute(Type type) : Attribute
    {
        public Type Type => type;
    }

    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }
}
