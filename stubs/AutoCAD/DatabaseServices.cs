// Stand-in for Autodesk.AutoCAD.DatabaseServices (part of a CAD system, not rebuilt here): a drawing
// held in memory, with a block table holding model space, a layer table holding layer "0" and a
// registered-application table. It reads no DWG file. There is no undo: an object changes at once,
// and Commit and Abort only end the transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode
{
    ForRead,
    ForWrite
}

public enum DxfCode
{
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001
}

public readonly record struct Handle(long Value)
{
    public override string ToString() => Value.ToString("X");
}

public readonly record struct ObjectId
{
    internal ObjectId(DBObject value)
    {
        Object = value;
    }

    internal DBObject? Object { get; }

    public override string ToString() => "(" + (Object?.Handle.ToString() ?? "0") + ")";
}

public readonly struct TypedValue
{
    public TypedValue(int typeCode, object value)
    {
        TypeCode = (short)typeCode;
        Value = value;
    }

    public short TypeCode { get; }

    public object Value { get; }
}

public sealed class ResultBuffer(params TypedValue[] values)
{
    public TypedValue[] AsArray() => (TypedValue[])values.Clone();
}

public abstract class DBObject
{
    private ResultBuffer? _xData;

    public ObjectId ObjectId { get; private set; }

    public ObjectId OwnerId { get; private set; }

    public Handle Handle { get; private set; }

    public Database? Database { get; private set; }

    public bool IsErased { get; private set; }

    /// <summary>Throws, as the host does, when the data names an application the drawing has not registered.</summary>
    public ResultBuffer? XData
    {
        get => _xData;
        set
        {
            foreach (TypedValue item in value?.AsArray() ?? [])
            {
                if (item.TypeCode == (short)DxfCode.ExtendedDataRegAppName
                    && !(Database?.RegisteredApplications.Has((string)item.Value) ?? false))
                {
                    throw new InvalidOperationException("eRegappIdNotFound: " + item.Value);
                }
            }

            _xData = value;
        }
    }

    /// <summary>The application's name and the values that follow it, up to the next application.</summary>
    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        TypedValue[] items = _xData?.AsArray() ?? [];
        int start = Array.FindIndex(items, item => item.TypeCode == (short)DxfCode.ExtendedDataRegAppName && applicationName.Equals(item.Value));
        if (start < 0)
        {
            return null;
        }

        int end = Array.FindIndex(items, start + 1, item => item.TypeCode == (short)DxfCode.ExtendedDataRegAppName);
        return new ResultBuffer(items[start..(end < 0 ? items.Length : end)]);
    }

    /// <summary>
    /// Does nothing in this stub, so every object can be changed whether it was opened ForRead or
    /// ForWrite; in AutoCAD it switches an object opened for read to write.
    /// </summary>
    public void UpgradeOpen()
    {
    }

    public void Erase() => IsErased = true;

    internal void AddTo(Database database, ObjectId ownerId)
    {
        Database = database;
        OwnerId = ownerId;
        ObjectId = new ObjectId(this);
        Handle = database.NextHandle();
    }

    internal DBObject MemberwiseCopy() => (DBObject)MemberwiseClone();
}

public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";

    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 256);
}

public sealed class BlockReference(Point3d position, ObjectId blockTableRecord) : Entity
{
    public Point3d Position { get; set; } = position;

    public ObjectId BlockTableRecord { get; } = blockTableRecord;

    public Vector3d Normal { get; set; } = new(0, 0, 1);
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

public sealed class LayerTableRecord : SymbolTableRecord
{
}

public sealed class RegAppTableRecord : SymbolTableRecord
{
}

/// <summary>Enumerating yields the ids of the entities that are not erased.</summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";

    private readonly List<Entity> _entities = new();

    public ObjectId AppendEntity(Entity entity)
    {
        entity.AddTo(Database!, ObjectId);
        _entities.Add(entity);
        return entity.ObjectId;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(entity => !entity.IsErased).Select(entity => entity.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Names are compared without regard to case, as the host does.</summary>
public abstract class SymbolTable : DBObject
{
    private readonly Dictionary<string, SymbolTableRecord> _records = new(StringComparer.OrdinalIgnoreCase);

    public ObjectId this[string name] => _records[name].ObjectId;

    public bool Has(string name) => _records.ContainsKey(name);

    public ObjectId Add(SymbolTableRecord record)
    {
        _records.Add(record.Name, record);
        record.AddTo(Database!, ObjectId);
        return record.ObjectId;
    }
}

public sealed class BlockTable : SymbolTable
{
}

public sealed class LayerTable : SymbolTable
{
}

public sealed class RegAppTable : SymbolTable
{
}

public sealed class Transaction : IDisposable
{
    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    /// <summary>
    /// The mode is ignored here, and the same in-memory object comes back either way, unlike
    /// AutoCAD, which opens it for read or for write.
    /// </summary>
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        DBObject value = id.Object ?? throw new InvalidOperationException("eNullObjectId");
        return value.IsErased && !openErased ? throw new InvalidOperationException("eWasErased") : value;
    }

    /// <summary>
    /// Empty in this stub, where an object is already in the drawing once it is appended or added;
    /// AutoCAD adds it to the transaction so that Commit keeps it and Abort drops it.
    /// </summary>
    public void AddNewlyCreatedDBObject(DBObject value, bool add)
    {
    }

    public void Commit()
    {
    }

    public void Abort()
    {
    }

    public void Dispose()
    {
    }
}

public sealed class TransactionManager
{
    public Transaction StartTransaction() => new();
}

public sealed class Database : IDisposable
{
    private long _nextHandle = 1;

    /// <summary>
    /// Both arguments are ignored, so the tables, model space and layer "0" always exist; in
    /// AutoCAD, false for buildDefaultDrawing gives an empty drawing meant to be filled by
    /// ReadDwgFile.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        BlockTableId = AddTable(new BlockTable());
        LayerTableId = AddTable(new LayerTable());
        RegAppTableId = AddTable(new RegAppTable());
        Blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        ((LayerTable)LayerTableId.Object!).Add(new LayerTableRecord { Name = "0" });
    }

    public ObjectId BlockTableId { get; }

    public ObjectId LayerTableId { get; }

    public ObjectId RegAppTableId { get; }

    public TransactionManager TransactionManager { get; } = new();

    internal RegAppTable RegisteredApplications => (RegAppTable)RegAppTableId.Object!;

    private BlockTable Blocks => (BlockTable)BlockTableId.Object!;

    /// <summary>Throws when the file is missing; otherwise the drawing stays empty, since no DWG is read.</summary>
    public void ReadDwgFile(string fileName, FileShare shareOption, bool allowCPConversion, string password)
    {
        if (!File.Exists(fileName))
        {
            throw new FileNotFoundException("eFileNotFound", fileName);
        }
    }

    /// <summary>Adds a block definition of that name holding the source's model-space entities.</summary>
    public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
    {
        var block = new BlockTableRecord { Name = blockName };
        ObjectId blockId = Blocks.Add(block);
        var sourceModelSpace = (BlockTableRecord)dataBase.Blocks[BlockTableRecord.ModelSpace].Object!;
        foreach (ObjectId id in sourceModelSpace)
        {
            block.AppendEntity((Entity)id.Object!.MemberwiseCopy());
        }

        return blockId;
    }

    public void Dispose()
    {
    }

    internal Handle NextHandle() => new(_nextHandle++);

    private ObjectId AddTable(SymbolTable table)
    {
        table.AddTo(this, default);
        return table.ObjectId;
    }
}
