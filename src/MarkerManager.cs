using System;
using System.Collections.Generic;
using System.IO;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

using Plant3DOpenEndMarker.Settings;

namespace Plant3DOpenEndMarker;

/// <summary>
/// Creates, finds, recolours and erases the open-end markers in model space. A marker is a block
/// reference whose XData for the plug-in's registered application has kind MarkerDataKind; the
/// marker layer and block are tagged with their own kinds.
/// </summary>
internal static class MarkerManager
{
    /// <summary>
    /// Adds one marker per open end, at its position and facing along its direction, making the
    /// registered application, layer and block first when the drawing lacks them.
    /// </summary>
    internal static int CreateMarkers(Database database, Transaction transaction, List<OpenEndInfo> openEnds)
    {
        var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (!regApps.Has(PluginConstants.MarkerRegAppName))
        {
            regApps.UpgradeOpen();
            var regApp = new RegAppTableRecord { Name = PluginConstants.MarkerRegAppName };
            regApps.Add(regApp);
            transaction.AddNewlyCreatedDBObject(regApp, true);
        }

        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(PluginConstants.MarkerLayerName))
        {
            layers.UpgradeOpen();
            var layer = new LayerTableRecord { Name = PluginConstants.MarkerLayerName };
            layers.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
            layer.XData = CreateTag(PluginConstants.LayerResourceKind);
        }

        ObjectId blockId = EnsureMarkerBlock(database, transaction);
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        modelSpace.UpgradeOpen();

        using Color color = MarkerColorSettings.GetColor();
        foreach (OpenEndInfo openEnd in openEnds)
        {
            var marker = new BlockReference(openEnd.Position, blockId)
            {
                Normal = openEnd.Direction,
                Layer = PluginConstants.MarkerLayerName,
                Color = color
            };
            modelSpace.AppendEntity(marker);
            transaction.AddNewlyCreatedDBObject(marker, true);
            marker.XData = CreateTag(PluginConstants.MarkerDataKind);
        }

        return openEnds.Count;
    }

    internal static int ClearMarkers(Database database, Transaction transaction)
    {
        List<Entity> markers = FindMarkers(database, transaction);
        foreach (Entity marker in markers)
        {
            marker.Erase();
        }

        return markers.Count;
    }

    internal static int UpdateMarkerColors(Database database, Transaction transaction, Color color)
    {
        List<Entity> markers = FindMarkers(database, transaction);
        foreach (Entity marker in markers)
        {
            marker.Color = color;
        }

        return markers.Count;
    }

    /// <summary>
    /// The markers in model space, opened for write; other entities stay open for read only.
    /// </summary>
    private static List<Entity> FindMarkers(Database database, Transaction transaction)
    {
        var markers = new List<Entity>();
        foreach (ObjectId id in OpenModelSpace(database, transaction))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity &&
                entity.GetXDataForApplication(PluginConstants.MarkerRegAppName) is ResultBuffer data &&
                data.AsArray() is [_, { Value: PluginConstants.MarkerDataKind }, ..])
            {
                entity.UpgradeOpen();
                markers.Add(entity);
            }
        }

        return markers;
    }

    /// <summary>
    /// Returns the marker block, inserting it from the embedded symbol drawing when missing. The
    /// drawing is read from a temporary copy that is deleted afterwards.
    /// </summary>
    private static ObjectId EnsureMarkerBlock(Database database, Transaction transaction)
    {
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        if (blockTable.Has(PluginConstants.MarkerBlockName))
        {
            return blockTable[PluginConstants.MarkerBlockName];
        }

        string path = Path.Combine(Path.GetTempPath(), PluginConstants.MarkerTemporaryFilePrefix + Guid.NewGuid().ToString("N") + ".dwg");
        try
        {
            using (Stream asset = typeof(MarkerManager).Assembly.GetManifestResourceStream(PluginConstants.MarkerAssetResourceName)
                ?? throw new InvalidOperationException("The marker symbol " + PluginConstants.MarkerAssetResourceName + " is missing from the plug-in."))
            using (FileStream file = File.Create(path))
            {
                asset.CopyTo(file);
            }

            ObjectId blockId;
            using (var symbol = new Database(false, true))
            {
                symbol.ReadDwgFile(path, FileShare.Read, true, string.Empty);
                blockId = database.Insert(PluginConstants.MarkerBlockName, symbol, true);
            }

            transaction.GetObject(blockId, OpenMode.ForWrite).XData = CreateTag(PluginConstants.BlockResourceKind);
            return blockId;
        }
        finally
        {
            File.Delete(path);
        }
    }

    internal static BlockTableRecord OpenModelSpace(Database database, Transaction transaction)
    {
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
    }

    private static ResultBuffer CreateTag(string kind)
    {
        return new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, PluginConstants.MarkerRegAppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, kind),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, PluginConstants.MarkerDataVersion));
    }
}
