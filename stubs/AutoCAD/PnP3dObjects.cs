// Stand-in for Autodesk.ProcessPower.PnP3dObjects, the Plant 3D piping objects (part of a CAD
// system, not rebuilt here). Whoever builds the drawing sets a part's ports and size properties.
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnP3dObjects;

public enum PortType
{
    Both
}

public sealed class Port
{
    public string? Name { get; set; }

    public Point3d Position { get; set; }

    public Vector3d Direction { get; set; }

    public bool IsNull { get; set; }

    public bool IsSymbolic { get; set; }
}

public sealed class PortCollection : List<Port>
{
}

public sealed class Pair
{
    public ObjectId ObjectId { get; set; }

    public Port? Port { get; set; }
}

public sealed class PartSizeProperties
{
    public string? Type { get; set; }

    /// <summary>Property values by name.</summary>
    public Dictionary<string, object?> Values { get; } = new();

    public IEnumerable<string> PropNames => Values.Keys;

    public object? PropValue(string name) => Values[name];
}

public class Part : Entity
{
    public PortCollection Ports { get; } = new();

    public PartSizeProperties? PartSizeProperties { get; set; }

    public virtual PortCollection GetPorts(PortType type) => Ports;
}

public class Pipe : Part
{
}

public class InlineAsset : Part
{
}

public class Connector : Part
{
}

public sealed class ConnectionManager
{
    private const double Tolerance = 1e-6;

    /// <summary>True when another part in the same block has a non-symbolic port at the pair's port position.</summary>
    public bool IsConnected(Pair pair)
    {
        DBObject part = pair.ObjectId.Object!;
        var owner = (BlockTableRecord)part.OwnerId.Object!;

        return owner.Any(id => id.Object is Part other
            && other != part
            && other.GetPorts(PortType.Both).Any(port => !port.IsSymbolic && port.Position.DistanceTo(pair.Port!.Position) <= Tolerance));
    }
}
