/*
 * Base class for the xUnit tests, which all share process-wide state. Its constructor gives each
 * test an empty config folder through XDG_CONFIG_HOME, points the licence client at the refusing
 * server through an environment variable, and makes a new drawing the active document. The helpers
 * work on that drawing's model space inside their own transactions, and Capture collects what the
 * code under test writes to the console. The refusing server is started once for the whole test
 * run, on a loopback port the operating system picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;

using LicenseServer;

using Plant3DOpenEndMarker.Licensing;

using Xunit;

// The host, the licence state and the server setting are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plant3DOpenEndMarker.Tests;

/// <summary>
/// Each test gets a new empty drawing as the active document, its own application-data folder,
/// and the refusing licence-server stand-in.
/// </summary>
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// Used where a test needs the licence server to be unreachable, as opposed to one that answers
    /// with a refusal.
    /// </summary>
    internal const string UnreachableServer = "http://127.0.0.1:1/";

    /// <summary>
    /// A static initializer runs once, so one listener serves every test.
    /// </summary>
    internal static readonly string RefusingServer = StartRefusingServer();

    private readonly string _applicationData = Directory.CreateTempSubdirectory().FullName;

    protected HostTest()
    {
        // Environment variables are process-wide, so this folder only belongs to the test that is
        // running; that is why parallel runs are off.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _applicationData);
        // Reset each time because a test that calls UseServer changes the address for every later
        // test.
        UseServer(RefusingServer);
        // Property initializers run before the constructor body, so Document already exists here.
        Application.DocumentManager.MdiActiveDocument = Document;
    }

    internal Document Document { get; } = new(new Database(true, false));

    internal Database Database => Document.Database;

    public void Dispose() => Directory.Delete(_applicationData, true);

    internal static void UseServer(string address) => Environment.SetEnvironmentVariable(LemonSqueezyLicenseClient.ServerVariable, address);

    /// <summary>
    /// Editor.WriteMessage writes to Console, so this captures command messages; the finally block
    /// puts the real writer back even when the action throws.
    /// </summary>
    internal static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }

    internal static T WithPorts<T>(T part, params Point3d[] positions)
        where T : Part
    {
        foreach (Point3d position in positions)
        {
            // Names come from the running count (S0, S1, …), so the ports of one part never share
            // a name.
            part.Ports.Add(new Port { Name = "S" + part.Ports.Count, Position = position, Direction = new Vector3d(1, 0, 0) });
        }

        return part;
    }

    internal void Append(params Entity[] entities)
    {
        using Transaction transaction = Database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = MarkerManager.OpenModelSpace(Database, transaction);
        foreach (Entity entity in entities)
        {
            modelSpace.AppendEntity(entity);
        }
    }

    internal List<Entity> Entities()
    {
        using Transaction transaction = Database.TransactionManager.StartTransaction();
        return MarkerManager.OpenModelSpace(Database, transaction).Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead)).ToList();
    }

    internal List<BlockReference> Markers() => Entities().OfType<BlockReference>().ToList();

    internal ScanSummary Scan()
    {
        using Transaction transaction = Database.TransactionManager.StartTransaction();
        return PipingScanner.Scan(Database, transaction);
    }

    private static string StartRefusingServer()
    {
        // Binding to port 0 makes the operating system choose a free port, which is released and
        // then used for the listener's prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        RefusingLicenseServer.Start(prefix);
        return prefix;
    }
}
