/*
 * Walks every model-space entity in one transaction and collects ports that ConnectionManager
 * reports as unconnected, keeping tallies in a ScanSummary. Non-Part entities and parts rejected
 * by PartClassifier are counted by category where one applies, then skipped. Eligible parts have
 * their non-symbolic ports checked, and repeated port identities within a part are skipped.
 * Exceptions are caught per entity and recorded, so one bad object does not stop the scan.
 * FINDOPENENDS treats any recorded error as an incomplete scan. Each OpenEndInfo carries the part
 * and port data needed to place a marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Autodesk.ProcessPower.PnP3dObjects;

using Exception = System.Exception;

namespace Plant3DOpenEndMarker
{
    /// <summary>
    /// Scans model-space piping components for unconnected physical ports.
    /// Ports are identified by their name or physical geometry.
    /// </summary>
    internal static class PipingScanner
    {
        /// <summary>
        /// Caps stored messages only; ErrorCount keeps counting past it.
        /// </summary>
        private const int MaximumReportedErrors = 10;

        internal static ScanSummary Scan(Database database, Transaction transaction)
        {
            var summary = new ScanSummary();
            // IDs are gathered first and each object is opened separately, so an exception affects
            // only that entity.
            List<ObjectId> modelSpaceIds = CollectModelSpaceIds(database, transaction);
            // A single ConnectionManager is reused for every IsConnected query in the scan.
            var connectionManager = new ConnectionManager();

            foreach (ObjectId id in modelSpaceIds)
            {
                Part? part = null;

                try
                {
                    // The false argument keeps erased objects from being opened.
                    DBObject databaseObject = transaction.GetObject(
                        id,
                        OpenMode.ForRead,
                        false);

                    part = databaseObject as Part;

                    if (part == null)
                    {
                        // Non-Part equipment and nozzles are counted; other non-Part entities,
                        // such as plain geometry, are skipped without any count.
                        if (PartClassifier.IsEquipmentOrNozzleObject(databaseObject))
                        {
                            summary.ExcludedEquipmentOrNozzles++;
                        }

                        continue;
                    }

                    PartScanClassification classification = PartClassifier.ClassifyPipelinePart(part, out string partType);

                    if (classification != PartScanClassification.Eligible)
                    {
                        RecordExcludedPart(summary, classification);
                        continue;
                    }

                    // Counted before the port check, so a part whose port check throws is both
                    // counted and reported as an error.
                    summary.CandidateParts++;
                    CheckPartPorts(part, partType, connectionManager, summary);
                }
                catch (Exception exception)
                {
                    // part is still null if the failure happened before the cast, and
                    // FormatPartError then uses the ObjectId text.
                    AddError(summary, FormatPartError(part, id, exception));
                }
            }

            return summary;
        }

        private static List<ObjectId> CollectModelSpaceIds(
            Database database,
            Transaction transaction)
        {
            var ids = new List<ObjectId>();

            BlockTable blockTable = (BlockTable)transaction.GetObject(
                database.BlockTableId,
                OpenMode.ForRead);

            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                blockTable[BlockTableRecord.ModelSpace],
                OpenMode.ForRead);

            foreach (ObjectId id in modelSpace)
            {
                ids.Add(id);
            }

            return ids;
        }

        private static void CheckPartPorts(
            Part part,
            string partType,
            ConnectionManager connectionManager,
            ScanSummary summary)
        {
            // A null collection means the part has no ports to check and adds nothing to the
            // summary.
            PortCollection? ports = part.GetPorts(PortType.Both);

            if (ports == null)
            {
                return;
            }

            // Deduplicate by physical port identity only.
            var checkedPortIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Port port in ports)
            {
                // Symbolic ports are skipped; only physical ports are checked and counted.
                if (port == null || port.IsNull || port.IsSymbolic)
                {
                    continue;
                }

                string portIdentity = BuildPortIdentity(port);

                // The identity set is per part, so the same identity on two different parts is
                // checked on both.
                if (!checkedPortIdentities.Add(portIdentity))
                {
                    summary.DuplicatePhysicalPortsSkipped++;
                    continue;
                }

                summary.PortsChecked++;

                // IsConnected takes the owning part id together with the port.
                var pair = new Pair
                {
                    ObjectId = part.ObjectId,
                    Port = port
                };

                if (!connectionManager.IsConnected(pair))
                {
                    // "<unnamed>" is only a display name; duplicate detection uses
                    // BuildPortIdentity instead.
                    summary.OpenEnds.Add(new OpenEndInfo(
                        part.ObjectId,
                        part.Handle,
                        partType,
                        string.IsNullOrWhiteSpace(port.Name) ? "<unnamed>" : port.Name,
                        port.Position,
                        port.Direction));
                }
            }
        }

        private static void RecordExcludedPart(
            ScanSummary summary,
            PartScanClassification classification)
        {
            switch (classification)
            {
                case PartScanClassification.Connector:
                    summary.ExcludedConnectors++;
                    break;
                case PartScanClassification.Gasket:
                    summary.ExcludedGaskets++;
                    break;
                case PartScanClassification.Equipment:
                case PartScanClassification.EquipmentNozzle:
                    summary.ExcludedEquipmentOrNozzles++;
                    break;
                case PartScanClassification.NotPipelineAsset:
                    summary.ExcludedNonPipelineParts++;
                    break;
            }
        }

        /// <summary>
        /// A named port is identified by its trimmed name, compared case-insensitively by the set.
        /// An unnamed port is identified by position to 6 decimals and direction to 9, so ports
        /// closer than that rounding merge. For example, position (1.5,0,0) with direction (1,0,0)
        /// gives "G:1.500000|0.000000|0.000000|1.000000000|0.000000000|0.000000000". The N: and G:
        /// prefixes keep a name from equalling a geometry key.
        /// </summary>
        private static string BuildPortIdentity(Port port)
        {
            string? portName = port.Name;

            if (!string.IsNullOrWhiteSpace(portName))
            {
                return "N:" + portName.Trim();
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "G:{0:F6}|{1:F6}|{2:F6}|{3:F9}|{4:F9}|{5:F9}",
                port.Position.X,
                port.Position.Y,
                port.Position.Z,
                port.Direction.X,
                port.Direction.Y,
                port.Direction.Z);
        }

        private static string FormatPartError(Part? part, ObjectId id, Exception exception)
        {
            string handleText;

            try
            {
                // Reading the handle can itself throw, so the fallback uses the ObjectId text.
                handleText = part == null
                    ? id.ToString()
                    : part.Handle.ToString();
            }
            catch
            {
                handleText = id.ToString();
            }

            return "Part " + handleText + ": " + exception.Message;
        }

        private static void AddError(ScanSummary summary, string message)
        {
            // For example, with 12 errors, messages 1 to 10 are stored, the 11th adds the
            // suppression note and the 12th adds nothing, leaving 11 entries.
            summary.ErrorCount++;

            if (summary.ErrorCount <= MaximumReportedErrors)
            {
                summary.ErrorMessages.Add(message);
                return;
            }

            if (summary.ErrorCount == MaximumReportedErrors + 1)
            {
                summary.ErrorMessages.Add("Additional errors were suppressed.");
            }
        }
    }

    /// <summary>
    /// Mutable tallies filled during Scan and read by FINDOPENENDS once the scan returns.
    /// </summary>
    internal sealed class ScanSummary
    {
        internal ScanSummary()
        {
            OpenEnds = new List<OpenEndInfo>();
            ErrorMessages = new List<string>();
        }

        internal int CandidateParts { get; set; }
        internal int PortsChecked { get; set; }
        internal int ExcludedConnectors { get; set; }
        internal int ExcludedGaskets { get; set; }
        internal int ExcludedEquipmentOrNozzles { get; set; }
        internal int ExcludedNonPipelineParts { get; set; }
        internal int DuplicatePhysicalPortsSkipped { get; set; }
        internal int ErrorCount { get; set; }
        internal List<OpenEndInfo> OpenEnds { get; }
        internal List<string> ErrorMessages { get; }
    }

    /// <summary>
    /// Immutable record of one unconnected port, including the part's handle, the classifier label
    /// and the port's position and direction.
    /// </summary>
    internal sealed class OpenEndInfo
    {
        internal OpenEndInfo(
            ObjectId partId,
            Handle partHandle,
            string partType,
            string portName,
            Autodesk.AutoCAD.Geometry.Point3d position,
            Autodesk.AutoCAD.Geometry.Vector3d direction)
        {
            PartId = partId;
            PartHandle = partHandle;
            PartType = partType;
            PortName = portName;
            Position = position;
            Direction = direction;
        }

        internal ObjectId PartId { get; }
        internal Handle PartHandle { get; }
        internal string PartType { get; }
        internal string PortName { get; }
        internal Autodesk.AutoCAD.Geometry.Point3d Position { get; }
        internal Autodesk.AutoCAD.Geometry.Vector3d Direction { get; }
    }
}
