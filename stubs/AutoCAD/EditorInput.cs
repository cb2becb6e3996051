// Stands in for AutoCAD's Autodesk.AutoCAD.EditorInput: the command line on standard input and output.
// Each prompt prints its message and reads one line: an empty line is Enter, ESC (or the end of input) is
// Cancel. Keywords match without regard to case, points are typed x,y or x,y,z, an entity is picked by its
// handle, and a selection is handles or ALL.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus { OK, None, Keyword, Cancel, Error }

public sealed class KeywordCollection
{
    private readonly List<string> names = [];
    public string? Default { get; set; }
    public void Add(string globalName) => names.Add(globalName);
    /// <summary>
    /// localName and displayName are dropped, so only the global name is shown and matched, unlike
    /// AutoCAD, which also accepts and displays the local names.
    /// </summary>
    public void Add(string globalName, string localName, string displayName) => names.Add(globalName);
    internal int Count => names.Count;
    internal string? Find(string typed) => names.Find(k => k.Equals(typed, StringComparison.OrdinalIgnoreCase));

    // "Tag type" reads "Tag type [Door/Window] <Door>: ", as AutoCAD shows it.
    internal string Show(string message) =>
        names.Count == 0 || message.Contains('[') ? message
        : message.TrimEnd(' ', ':') + " [" + string.Join("/", names) + "]" + (Default == null ? "" : $" <{Default}>") + ": ";
}

public abstract class PromptOptions(string message)
{
    public string Message { get; set; } = message;
    public bool AllowNone { get; set; }
    public KeywordCollection Keywords { get; } = new();
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }
    public PromptKeywordOptions(string message, string globalKeywords) : base(message)
    {
        foreach (var k in globalKeywords.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
    }
}

public sealed class PromptStringOptions(string message) : PromptOptions(message)
{
    public bool AllowSpaces { get; set; }
}

public sealed class PromptIntegerOptions(string message) : PromptOptions(message)
{
    public int LowerLimit { get; set; } = int.MinValue;
    public int UpperLimit { get; set; } = int.MaxValue;
}

public sealed class PromptDistanceOptions(string message) : PromptOptions(message)
{
    public bool AllowZero { get; set; } = true;
    public bool AllowNegative { get; set; } = true;
}

public sealed class PromptPointOptions(string message) : PromptOptions(message);

public sealed class PromptEntityOptions(string message) : PromptOptions(message)
{
    private readonly List<(Type Type, bool Exact)> allowed = [];
    private string reject = "\nInvalid selection.";
    public void SetRejectMessage(string message) => reject = message;
    public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));
    internal string Reject => reject;
    internal bool Allows(DBObject obj) =>
        obj is Entity && (allowed.Count == 0 || allowed.Any(a => a.Exact ? obj.GetType() == a.Type : a.Type.IsInstanceOfType(obj)));
}

public sealed class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "\nSelect objects: ";
}

public sealed class SelectionFilter(TypedValue[] values)
{
    // DXF 0 the object's type, DXF 2 a block reference's block name; either may be a comma list.
    internal bool Matches(DBObject obj) => values.All(v => v.TypeCode switch
    {
        0 => In(v, obj.DxfName),
        2 => obj is BlockReference br && In(v, ((SymbolTableRecord)br.BlockTableRecord.Object!).Name),
        _ => true,
    });
    private static bool In(TypedValue v, string name) =>
        ((string)v.Value).Split(',').Any(n => n.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
}

public sealed class SelectionSet(ObjectId[] ids)
{
    public ObjectId[] GetObjectIds() => ids;
}

public class PromptResult(PromptStatus status, string stringResult = "")
{
    public PromptStatus Status { get; } = status;
    public string StringResult { get; } = stringResult;
}

public sealed class PromptIntegerResult(PromptStatus status, int value = 0) : PromptResult(status)
{
    public int Value { get; } = value;
}

public sealed class PromptDoubleResult(PromptStatus status, double value = 0) : PromptResult(status)
{
    public double Value { get; } = value;
}

public sealed class PromptPointResult(PromptStatus status, Point3d value = default, string keyword = "") : PromptResult(status, keyword)
{
    public Point3d Value { get; } = value;
}

public sealed class PromptEntityResult(PromptStatus status, ObjectId id = default) : PromptResult(status)
{
    public ObjectId ObjectId { get; } = id;
}

public sealed class PromptSelectionResult(PromptStatus status, SelectionSet? value = null)
{
    public PromptStatus Status { get; } = status;
    public SelectionSet Value { get; } = value ?? new SelectionSet([]);
}

public sealed class Editor
{
    private readonly Document doc;
    internal Editor(Document doc) => this.doc = doc;

    /// <summary>
    /// Always the identity matrix, as if the world coordinate system were current, where AutoCAD
    /// returns the user coordinate system in force.
    /// </summary>
    public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

    public void WriteMessage(string message) => Console.Write(message);

    // Prints the prompt and reads the answer: null for ESC or the end of input.
    private static string? Ask(string prompt)
    {
        Console.Write(prompt);
        string? line = Console.ReadLine()?.Trim();
        return line == null || line.Equals("ESC", StringComparison.OrdinalIgnoreCase) ? null : line;
    }

    /// <summary>
    /// AllowSpaces is not read: the whole trimmed line is the answer, spaces included, where
    /// AutoCAD ends the input at a space when AllowSpaces is false.
    /// </summary>
    public PromptResult GetString(PromptStringOptions o) =>
        Ask(o.Message) is string line ? new(PromptStatus.OK, line) : new(PromptStatus.Cancel);

    // Asks until the answer is understood: ESC is cancel, Enter is enter, and an answer that reads as
    // nothing prints retry and asks again.
    private T Until<T>(string prompt, T cancel, T enter, Func<string, T?> answer, string retry) where T : class
    {
        while (true)
        {
            string? line = Ask(prompt);
            if (line == null) return cancel;
            if (line == "") return enter;
            if (answer(line) is T result) return result;
            WriteMessage(retry);
        }
    }

    public PromptResult GetKeywords(PromptKeywordOptions o) =>
        Until(o.Keywords.Show(o.Message), new PromptResult(PromptStatus.Cancel),
            o.Keywords.Default is string d ? new(PromptStatus.OK, d) : new(PromptStatus.None),
            line => o.Keywords.Find(line) is string k ? new PromptResult(PromptStatus.OK, k) : null,
            "\nInvalid option keyword.");

    public PromptIntegerResult GetInteger(PromptIntegerOptions o) =>
        Until(o.Message, new PromptIntegerResult(PromptStatus.Cancel), new(PromptStatus.None),
            line => int.TryParse(line, out int v) && v >= o.LowerLimit && v <= o.UpperLimit ? new PromptIntegerResult(PromptStatus.OK, v) : null,
            $"\nRequires a whole number from {o.LowerLimit} to {o.UpperLimit}.");

    /// <summary>
    /// Only a typed number is accepted here, where AutoCAD also takes a distance picked as two
    /// points.
    /// </summary>
    public PromptDoubleResult GetDistance(PromptDistanceOptions o) =>
        Until(o.Message, new PromptDoubleResult(PromptStatus.Cancel), new(PromptStatus.None),
            line => double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && (v != 0 || o.AllowZero) && (v >= 0 || o.AllowNegative) ? new PromptDoubleResult(PromptStatus.OK, v) : null,
            "\nRequires a distance" + (o.AllowNegative ? "." : " above zero."));

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions o) =>
        Until(o.Keywords.Show(o.Message), new PromptPointResult(PromptStatus.Cancel), new(PromptStatus.None), line =>
        {
            if (o.Keywords.Find(line) is string k) return new PromptPointResult(PromptStatus.Keyword, keyword: k);
            var xyz = line.Split(',').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null).ToList();
            return xyz.Count is 2 or 3 && xyz.All(v => v != null)
                ? new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0]!.Value, xyz[1]!.Value, xyz.Count == 3 ? xyz[2]!.Value : 0))
                : null;
        }, "\nType a point as x,y or x,y,z.");

    public PromptEntityResult GetEntity(PromptEntityOptions o) =>
        Until(o.Message, new PromptEntityResult(PromptStatus.Cancel), new(PromptStatus.None),
            line => Find(line) is ObjectId id && o.Allows(id.Object!) ? new PromptEntityResult(PromptStatus.OK, id) : null,
            o.Reject);

    /// <summary>
    /// One line gives the whole selection, where AutoCAD keeps asking for more objects until Enter.
    /// </summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter filter)
    {
        string? line = Ask(o.MessageForAdding);
        if (line == null) return new(PromptStatus.Cancel);
        var picked = line.Equals("ALL", StringComparison.OrdinalIgnoreCase)
            ? doc.Database.Objects.Where(e => e.OwnerId == doc.Database.CurrentSpaceId).Select(e => e.ObjectId)
            : line.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Find).OfType<ObjectId>();
        var ids = picked.Where(id => id.Object is Entity e && filter.Matches(e)).Distinct().ToArray();
        return ids.Length == 0 ? new(PromptStatus.Error) : new(PromptStatus.OK, new SelectionSet(ids));
    }

    // The object with this handle (hex), as a pick on screen finds it.
    private ObjectId? Find(string handle) =>
        long.TryParse(handle, NumberStyles.HexNumber, null, out long h) && doc.Database.TryGetObjectId(new Handle(h), out var id)
            ? id : null;
}
