using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

// The tests share the console and the loaded plug-in.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TagSync.Tests;

/// <summary>The start program's path: TagSync loaded once as NETLOAD does, and commands typed on a drawing.</summary>
internal static class Acad
{
    /// <summary>The drawing open when TagSync was loaded, as in the start program.</summary>
    public static readonly Document StartDrawing = Application.DocumentManager.Add("");

    /// <summary>
    /// Declared after StartDrawing because static fields start in textual order, so that drawing
    /// already exists when the plug-in loads.
    /// </summary>
    public static readonly string LoadMessage = Run("", () => Application.NetLoad(typeof(Plugin).Assembly));

    public static Document NewDrawing()
    {
        // Forces the plug-in to load first, so every drawing made here counts as opened after
        // loading.
        _ = LoadMessage;
        return Application.DocumentManager.Add("");
    }

    /// <summary>Types the lines as the start program does; returns what was printed.</summary>
    public static string Type(Document doc, params string[] lines) => Run(string.Join("\n", lines), () =>
    {
        // Console.In holds every line, so a command's prompts read the lines after it, as in the
        // start program.
        while (Console.ReadLine() is string line)
            if (line.Trim() != "") doc.SendStringToExecute(line.Trim() + " ", true, false, true);
    });

    private static string Run(string input, Action act)
    {
        var (stdin, stdout) = (Console.In, Console.Out);
        var printed = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(printed);
        // The console is restored even when the action throws, so later tests still print to the
        // real console.
        try { act(); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }
        return printed.ToString();
    }

    /// <summary>Place's steps, past its licence gate and prompts: the next tag of the type at x,y.</summary>
    public static BlockReference Tag(Transaction tr, Database db, TagType type, double x = 0, double y = 0)
    {
        Tags.EnsureLayer(tr, db, type.Layer, type.Color);
        Tags.EnsureBlock(tr, db, type);
        // The prefix goes before the mark: prefix "D" and next number 3 give "D3".
        string num = Settings.Prefix(tr, db, type) + Tags.Mark(Tags.NextNumber(tr, db, type), Settings.Letters(tr, db, type));
        return Tags.Insert(tr, db, db.CurrentSpaceId, type, type.Layer, new Point3d(x, y, 0), Settings.Size(tr, db), num);
    }

    /// <summary>A door tag block from an older version: a NUMBER field and no data fields.</summary>
    public static void OldDoorBlock(Transaction tr, Database db)
    {
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var block = new BlockTableRecord { Name = TagType.Door.Block };
        blocks.Add(block);
        // Only NUMBER, so every data field of the door type is missing from tags on this block.
        block.AppendEntity(new AttributeDefinition { Tag = "NUMBER" });
    }

    /// <summary>A door tag and the door schedule, in the drawing.</summary>
    public static (Database Db, BlockReference Tag, Table Table) Scheduled(Document doc)
    {
        var db = doc.Database;
        // Never committed: the drawing here keeps the changes anyway.
        using var tr = db.TransactionManager.StartTransaction();
        var tag = Tag(tr, db, TagType.Door);
        return (db, tag, DoorSchedule(tr, db));
    }

    public static string Attr(Database db, BlockReference tag, string field)
    {
        using var tr = db.TransactionManager.StartTransaction();
        return Tags.Attr(tr, tag, field);
    }

    public static Table DoorSchedule(Transaction tr, Database db) =>
        Schedules.Create(tr, db, db.CurrentSpaceId, TagType.Door, new Point3d(0, 20, 0));

    public static string Cell(Table t, int row, int column) => t.Cells[row, column].GetTextString(FormatOption.IgnoreMtextFormat);
}
