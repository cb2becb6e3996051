// Stands in for AutoCAD's Autodesk.AutoCAD.DatabaseServices: a drawing kept in memory, with only the
// members TagSync calls. Nothing is drawn, and a transaction changes the drawing in place (one that
// isn't committed is not rolled back here).
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead, ForWrite }
public enum DxfCode { Text = 1, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001 }
public enum MeasurementValue { English, Metric }
public enum AttachmentPoint { BaseLeft, MiddleCenter }
public enum CellAlignment { MiddleCenter }
public enum FormatOption { IgnoreMtextFormat }

public readonly record struct Handle(long Value)
{
    public override string ToString() => Value.ToString("X");
}

public readonly record struct ObjectId
{
    internal DBObject? Object { get; init; }
    public bool IsErased => false; // nothing erases objects in this stand-in
    public RXClass ObjectClass => new(Object?.DxfName ?? "");
}

public sealed class ObjectIdCollection(IEnumerable<ObjectId> ids) : IEnumerable<ObjectId>
{
    private readonly List<ObjectId> ids = ids.ToList();
    public IEnumerator<ObjectId> GetEnumerator() => ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly record struct TypedValue(int TypeCode, object Value);

public sealed class ResultBuffer(params TypedValue[] values) : IDisposable
{
    public TypedValue[] AsArray() => [.. values];
    public void Dispose() { }
}

public static class HostApplicationServices
{
    public static Database? WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
}

public sealed class TransactionManager
{
    public Transaction StartTransaction() => new();
}

public sealed class Transaction : IDisposable
{
    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        var obj = id.Object ?? throw new Runtime.Exception("eNullObjectId");
        obj.IsWriteEnabled = mode == OpenMode.ForWrite;
        return obj;
    }
    /// <summary>
    /// Both arguments are ignored here, since AppendEntity, AppendAttribute, SetAt and
    /// SymbolTable.Add already make the object part of the drawing. AutoCAD needs this call for a
    /// new object to join the transaction.
    /// </summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
    public void Commit() { }
    public void Dispose() { }
}

public sealed class Database
{
    private readonly Dictionary<long, DBObject> objects = [];
    private long next = 0x10;

    public Database()
    {
        var blocks = new BlockTable();
        BlockTableId = Add(blocks, default);
        // Only model space is created here. A new AutoCAD drawing also holds a paper space block,
        // so walking the block table finds one fewer record.
        CurrentSpaceId = blocks.Add(new BlockTableRecord { Name = "*Model_Space", IsLayout = true });
        var layers = new LayerTable();
        LayerTableId = Add(layers, default);
        layers.Add(new LayerTableRecord { Name = "0" });
        var styles = new TextStyleTable();
        TextStyleTableId = Add(styles, default);
        Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard" });
        RegAppTableId = Add(new RegAppTable(), default);
        var nod = new DBDictionary();
        NamedObjectsDictionaryId = Add(nod, default);
        var tableStyles = new DBDictionary();
        nod.SetAt("ACAD_TABLESTYLE", tableStyles);
        Tablestyle = tableStyles.SetAt("Standard", new TableStyle());
    }

    public TransactionManager TransactionManager { get; } = new();
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId TextStyleTableId { get; }
    public ObjectId RegAppTableId { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    public ObjectId CurrentSpaceId { get; }
    public ObjectId Textstyle { get; }
    public ObjectId Tablestyle { get; }
    public double Dimscale { get; set; } = 1;
    public MeasurementValue Measurement { get; set; } = MeasurementValue.English;

    public bool TryGetObjectId(Handle handle, out ObjectId id)
    {
        id = objects.TryGetValue(handle.Value, out var obj) ? obj.ObjectId : default;
        return id.Object != null;
    }

    internal IEnumerable<DBObject> Objects => objects.Values;

    // Makes the object part of this drawing: a handle of its own, and its owner.
    internal ObjectId Add(DBObject obj, ObjectId owner)
    {
        obj.Database = this;
        obj.Handle = new Handle(next++);
        obj.OwnerId = owner;
        obj.ObjectId = new ObjectId { Object = obj };
        objects[obj.Handle.Value] = obj;
        return obj.ObjectId;
    }
}

public class DBObject
{
    public Database Database { get; internal set; } = null!;
    public ObjectId ObjectId { get; internal set; }
    public ObjectId OwnerId { get; internal set; }
    public Handle Handle { get; internal set; }
    public bool IsWriteEnabled { get; internal set; } = true;
    public void UpgradeOpen() => IsWriteEnabled = IsWriteEnabled ? throw new Runtime.Exception("eWasOpenForWrite") : true;

    public ResultBuffer? XData { get; set; }

    // The values that follow the application's name, up to the next application's.
    public ResultBuffer? GetXDataForApplication(string appName)
    {
        var values = (XData?.AsArray() ?? [])
            .SkipWhile(v => !(v.TypeCode == (int)DxfCode.ExtendedDataRegAppName && (string)v.Value == appName))
            .TakeWhile((v, i) => i == 0 || v.TypeCode != (int)DxfCode.ExtendedDataRegAppName)
            .ToArray();
        return values.Length == 0 ? null : new ResultBuffer(values);
    }

    internal virtual string DxfName => GetType().Name.ToUpperInvariant();
}

public sealed class TableStyle : DBObject;

public sealed class Xrecord : DBObject
{
    public ResultBuffer? Data { get; set; }
}

public sealed class DBDictionary : DBObject
{
    private readonly Dictionary<string, ObjectId> entries = new(StringComparer.OrdinalIgnoreCase);
    public bool Contains(string key) => entries.ContainsKey(key);
    /// <summary>
    /// A missing key throws .NET's KeyNotFoundException here, rather than the AutoCAD
    /// Runtime.Exception that the real DBDictionary raises.
    /// </summary>
    public ObjectId GetAt(string key) => entries[key];
    public ObjectId SetAt(string key, DBObject value) => entries[key] = Database.Add(value, ObjectId);
}

public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    private readonly List<SymbolTableRecord> records = [];
    public bool Has(string name) => records.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    public ObjectId this[string name] =>
        records.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.ObjectId
        ?? throw new Runtime.Exception("eKeyNotFound");
    public ObjectId Add(SymbolTableRecord record)
    {
        records.Add(record);
        return Database.Add(record, ObjectId);
    }
    public IEnumerator<ObjectId> GetEnumerator() => records.Select(r => r.ObjectId).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class BlockTable : SymbolTable;
public sealed class LayerTable : SymbolTable;
public sealed class TextStyleTable : SymbolTable;
public sealed class RegAppTable : SymbolTable;

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public Colors.Color? Color { get; set; }
}

public sealed class TextStyleTableRecord : SymbolTableRecord;
public sealed class RegAppTableRecord : SymbolTableRecord;

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    private readonly List<Entity> entities = [];
    public Point3d Origin { get; set; }
    public bool IsLayout { get; internal set; }

    public ObjectId AppendEntity(Entity entity)
    {
        entities.Add(entity);
        return Database.Add(entity, ObjectId);
    }

    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
        new(Database.Objects.OfType<BlockReference>().Where(br => br.BlockTableRecord == ObjectId).Select(br => br.ObjectId));

    public IEnumerator<ObjectId> GetEnumerator() => entities.Select(e => e.ObjectId).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";
    public int ColorIndex { get; set; } = 256;
    public void Highlight() { }
    public void Unhighlight() { }
}

public sealed class Circle(Point3d center, Vector3d normal, double radius) : Entity
{
    public Point3d Center { get; } = center;
    public Vector3d Normal { get; } = normal;
    public double Radius { get; } = radius;
}

public sealed class Polyline : Entity
{
    private readonly List<Point2d> vertices = [];
    public bool Closed { get; set; }
    /// <summary>
    /// Only the point is stored here. The bulge and both widths that AutoCAD keeps for each vertex
    /// are dropped, so every segment is a straight line with no width.
    /// </summary>
    public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) =>
        vertices.Insert(index, point);
}

public abstract class DBText : Entity
{
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public string TextString { get; set; } = "";
    public double Height { get; set; }
    public double WidthFactor { get; set; } = 1;
    public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
    public ObjectId TextStyleId { get; set; }
    public bool IsDefaultAlignment => Justify == AttachmentPoint.BaseLeft;
    public void AdjustAlignment(Database database) { } // text layout is not computed here
}

public sealed class AttributeDefinition : DBText
{
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public bool Invisible { get; set; }
    public bool Constant { get; set; }
}

public sealed class AttributeReference : DBText
{
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }

    public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
    {
        Tag = def.Tag;
        TextString = def.TextString;
        Invisible = def.Invisible;
        Layer = def.Layer;
        ColorIndex = def.ColorIndex;
        TextStyleId = def.TextStyleId;
        Justify = def.Justify;
        WidthFactor = def.WidthFactor;
        Height = def.Height * blockTransform.Scale.Y;
        Position = def.Position.TransformBy(blockTransform);
        AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform);
    }
}

public class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
        AttributeCollection = new AttributeCollection(this);
    }
    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; }
    /// <summary>
    /// This is always the block's own record here. In AutoCAD, a changed dynamic block's reference
    /// points to an anonymous block, and this property gives the definition it came from.
    /// </summary>
    public ObjectId DynamicBlockTableRecord => BlockTableRecord;
    public Scale3d ScaleFactors { get; set; } = new(1);
    public Matrix3d BlockTransform => new(ScaleFactors, Position);
    public AttributeCollection AttributeCollection { get; }
    internal override string DxfName => "INSERT";
}

public sealed class AttributeCollection(BlockReference owner) : IEnumerable<ObjectId>
{
    private readonly List<AttributeReference> attributes = [];
    public ObjectId AppendAttribute(AttributeReference attribute)
    {
        attributes.Add(attribute);
        return owner.Database.Add(attribute, owner.ObjectId);
    }
    public IEnumerator<ObjectId> GetEnumerator() => attributes.Select(a => a.ObjectId).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Table : Entity
{
    private readonly List<Row> rows = [];
    private readonly List<Column> columns = [];

    public Table()
    {
        Rows = new(rows);
        Columns = new(columns);
        Cells = new CellRange(this);
    }
    public ObjectId TableStyle { get; set; }
    public Point3d Position { get; set; }
    public Collection<Row> Rows { get; }
    public Collection<Column> Columns { get; }
    public CellRange Cells { get; }
    internal override string DxfName => "ACAD_TABLE";

    public void SetSize(int rowCount, int columnCount)
    {
        columns.Clear();
        columns.AddRange(Enumerable.Range(0, columnCount).Select(_ => new Column()));
        rows.Clear();
        InsertRows(0, 0, rowCount);
    }

    public void InsertRows(int row, double height, int count) =>
        rows.InsertRange(row, Enumerable.Range(0, count).Select(_ => new Row(columns.Count) { Height = height }));

    public void DeleteRows(int row, int count) => rows.RemoveRange(row, count);

    // Merging, layout and the table's block only change how it is drawn; nothing is drawn here.
    public void MergeCells(CellRange range) { }
    public void GenerateLayout() { }
    public void RecomputeTableBlock(bool forceUpdate) { }

    internal Cell Cell(int row, int column) => rows[row].Cells[column];

    public sealed class Collection<T>(List<T> items)
    {
        public int Count => items.Count;
        public T this[int index] => items[index];
    }
}

public sealed class CellRange(Table table)
{
    /// <summary>
    /// The row and column bounds are ignored here and the range stands for the whole table, unlike
    /// AutoCAD's, which covers only the cells given.
    /// </summary>
    public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) => new(table);
    public Cell this[int row, int column] => table.Cell(row, column);
}

public sealed class Row(int columns)
{
    internal Cell[] Cells { get; } = Enumerable.Range(0, columns).Select(_ => new Cell()).ToArray();
    public double Height { get; set; }
    public string Style { get; set; } = "_DATA";
}

public sealed class Column
{
    public double Width { get; set; }
}

public sealed class Cell
{
    public string TextString { get; set; } = "";
    public double? TextHeight { get; set; }
    public CellAlignment? Alignment { get; set; }

    // The plain text: the \\, \{ and \} escapes of MText undone.
    public string GetTextString(FormatOption option)
    {
        // Only the three escapes are undone here. AutoCAD's IgnoreMtextFormat also strips other
        // MText codes, such as font, color and paragraph switches, which stay in the text in this
        // stub.
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < TextString.Length; i++)
        {
            if (TextString[i] == '\\' && i + 1 < TextString.Length && TextString[i + 1] is '\\' or '{' or '}') i++;
            text.Append(TextString[i]);
        }
        return text.ToString();
    }
}
