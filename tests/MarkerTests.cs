using System;
using System.Linq;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;

using Plant3DOpenEndMarker.Settings;

using Xunit;

namespace Plant3DOpenEndMarker.Tests;

public sealed class MarkerTests : HostTest
{
    [Fact]
    public void FindOpenEndsMarksEachOpenEndAndReplacesTheMarkersOnTheNextPass()
    {
        AddPiping();

        // A second pass over the same drawing must replace the markers, not add to them; the
        // position check below allows exactly two.
        ScanSummary summary = FindOpenEnds();
        FindOpenEnds();

        // The shared port at x = 10 is connected, which leaves x = 0 and x = 20 open. The
        // connector is excluded, and so is the gasket, even though its ports at 50 and 51 touch
        // nothing.
        Assert.Equal((2, 1, 1), (summary.OpenEnds.Count, summary.ExcludedConnectors, summary.ExcludedGaskets));
        Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 0) }, Markers().Select(marker => marker.Position).OrderBy(point => point.X));
        Assert.All(Markers(), marker => Assert.Equal(PluginConstants.MarkerLayerName, marker.Layer));
    }

    [Fact]
    public void ClearOpenEndMarkersRemovesTheMarkersOnly()
    {
        AddPiping();
        FindOpenEnds();

        string output = Capture(new OpenEndCommands().ClearOpenEndMarkers);

        Assert.Contains("CLEAROPENENDMARKERS completed. 2 marker(s) removed.", output);
        Assert.Empty(Markers());
        // Four entities remain: the two pipes, the connector and the gasket.
        Assert.Equal(4, Entities().Count);
    }

    [Fact]
    public void SavedColorRecoloursTheMarkersOnlyAndColoursLaterMarkers()
    {
        AddPiping();
        FindOpenEnds();
        using Color green = Color.FromColorIndex(ColorMethod.ByAci, 3);

        MarkerColorSettings.SaveColor(green);
        using (Transaction transaction = Database.TransactionManager.StartTransaction())
        {
            // The return value is the number of markers recoloured, here the two from the first
            // pass.
            Assert.Equal(2, MarkerManager.UpdateMarkerColors(Database, transaction, green));
        }

        Assert.All(Markers(), marker => Assert.Equal(3, marker.Color.ColorIndex));
        // Piping parts stay at colour index 256; only markers take the new colour.
        Assert.All(Entities().OfType<Part>(), part => Assert.Equal(256, part.Color.ColorIndex));
        Append(WithPorts(new Pipe(), new Point3d(30, 0, 0), new Point3d(40, 0, 0)));
        FindOpenEnds();
        // The new pipe adds open ends at 30 and 40. All four markers, old and new, come out in the
        // saved colour index 3.
        Assert.Equal(4, Markers().Count(marker => marker.Color.ColorIndex == 3));
    }

    [Fact]
    public void PartClassifierSortsConnectorsGasketsNozzlesAndOtherParts()
    {
        Assert.Equal(PartScanClassification.Connector, Classify(new Connector()));
        // The property name is matched regardless of case, and "Ring-Gasket" counts as a gasket
        // while "GasketSet" on the next line does not.
        Assert.Equal(PartScanClassification.Gasket, Classify(new InlineAsset { PartSizeProperties = new() { Values = { ["componentdesignation"] = "Ring-Gasket" } } }));
        Assert.Equal(PartScanClassification.Eligible, Classify(new InlineAsset { PartSizeProperties = new() { Values = { ["ComponentDesignation"] = "GasketSet" } } }));
        // A Type of "EQUIPMENT-nozzle" in mixed case still classifies as a nozzle.
        Assert.Equal(PartScanClassification.EquipmentNozzle, Classify(new Pipe { PartSizeProperties = new() { Type = "EQUIPMENT-nozzle" } }));
        Assert.Equal(PartScanClassification.NotPipelineAsset, Classify(new Part()));
    }

    [Fact]
    public void ScanSkipsSymbolicPortsAndMergesPortsOfOneName()
    {
        var pipe = new Pipe();
        pipe.Ports.Add(new Port { Name = "S1", Position = new Point3d(0, 0, 0) });
        // " s1 " matches S1 once trimmed and compared regardless of case, so it counts as a
        // duplicate and the first port, at x = 0, is kept.
        pipe.Ports.Add(new Port { Name = " s1 ", Position = new Point3d(5, 0, 0) });
        // Symbolic ports are skipped and not counted in PortsChecked, which is why that count is
        // 1.
        pipe.Ports.Add(new Port { Name = "S2", Position = new Point3d(9, 0, 0), IsSymbolic = true });
        Append(pipe);

        ScanSummary summary = Scan();

        Assert.Equal((1, 1), (summary.PortsChecked, summary.DuplicatePhysicalPortsSkipped));
        Assert.Equal(new Point3d(0, 0, 0), Assert.Single(summary.OpenEnds).Position);
    }

    [Fact]
    public void ScanCountsEveryPartThatThrowsAndNotesTheSuppressionOnce()
    {
        // Twelve parts whose GetPorts always throws.
        Append(Enumerable.Range(0, 12).Select(_ => new BrokenPipe()).ToArray());

        ScanSummary summary = Scan();

        // Every failure is counted, but only 10 messages are kept, and the suppression note is
        // added as the 11th.
        Assert.Equal(12, summary.ErrorCount);
        Assert.Equal(11, summary.ErrorMessages.Count);
        Assert.EndsWith(": ports unreadable", summary.ErrorMessages[0]);
        Assert.Equal("Additional errors were suppressed.", summary.ErrorMessages[10]);
    }

    private static PartScanClassification Classify(Part part) => PartClassifier.ClassifyPipelinePart(part, out _);

    /// <summary>
    /// Two pipes joined at x = 10 with a connector there, open at x = 0 and x = 20, and a gasket.
    /// </summary>
    private void AddPiping()
    {
        Append(
            WithPorts(new Pipe(), new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
            WithPorts(new Pipe(), new Point3d(10, 0, 0), new Point3d(20, 0, 0)),
            WithPorts(new Connector(), new Point3d(10, 0, 0), new Point3d(10, 0, 0)),
            WithPorts(new InlineAsset { PartSizeProperties = new() { Type = "Flat Gasket" } }, new Point3d(50, 0, 0), new Point3d(51, 0, 0)));
    }

    /// <summary>
    /// What FINDOPENENDS does behind its licence checks.
    /// </summary>
    private ScanSummary FindOpenEnds()
    {
        using Transaction transaction = Database.TransactionManager.StartTransaction();
        // The transaction is committed so that later transactions, such as Markers(), see the new
        // markers.
        ScanSummary summary = PipingScanner.Scan(Database, transaction);
        MarkerManager.ClearMarkers(Database, transaction);
        MarkerManager.CreateMarkers(Database, transaction, summary.OpenEnds);
        transaction.Commit();
        return summary;
    }

    private sealed class BrokenPipe : Pipe
    {
        public override PortCollection GetPorts(PortType type) => throw new InvalidOperationException("ports unreadable");
    }
}
