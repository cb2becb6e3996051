//  Builds native AutoCAD tables that LIST every tag of a type and STAY
//  IN SYNC with the tags.
//
//   - Get() finds the table by a remembered handle, then by a hidden tag
//     (XData), then by its title.
//   - Sync() copies cell edits back to the tags: every cell is compared
//     against what the table was last filled with (the row map kept in the
//     drawing - each row's tag handle followed by its values) - so an edit
//     is pushed to the tag once, a tag value that changed elsewhere wins,
//     and a failed push keeps the edit in the table for a later run.
//   - Create/Sync/reconnecting all RE-FILL from the real tags.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TagSync;

/// <summary>
/// Keeps one AutoCAD table per tag type tied to the block references it lists, storing the table's
/// handle and a row map through Settings under keys built from the type name. Get resolves the
/// table, with Find as the fallback that re-marks and re-fills it, while Create builds a new one.
/// Fill rewrites the data rows from the tags and saves the row map. Sync compares cells with that
/// map, pushes differences through Tags.SetAttr, then calls Fill unless some tags lacked a field.
/// All work runs inside the caller's Transaction.
/// </summary>
public static class Schedules
{
    /// <summary>
    /// Application name for the table's XData; Mark registers it in the drawing the first time it
    /// is needed, and MarkOf reads under the same name.
    /// </summary>
    const string RegApp = "NUMTAG";
    /// <summary>
    /// Joins one row's tag handle and values into a single saved string; Sync splits on it, so part
    /// 0 is the handle and part c+1 is column c's value.
    /// </summary>
    const char Sep = '\x1E';

    // key per tag type, so the tables are remembered independently
    static string TableKey(TagType t) => "TABLE-" + t.Name;
    /// <summary>
    /// Key for the saved row map, kept apart from TableKey so the handle and the map are stored
    /// separately.
    /// </summary>
    static string RowsKey(TagType t) => "ROWS-" + t.Name;

    // ---------- table text ----------

    static double TextHeight(Transaction tr, Database db) => Settings.Size(tr, db) / 4.0;
    /// <summary>
    /// Backslashes are escaped first so the backslashes added before braces are not doubled again;
    /// for example "a{b}" becomes "a\{b\}", which shows the braces literally instead of as MText
    /// formatting.
    /// </summary>
    static string Escape(string s) => s.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
    /// <summary>
    /// Reads the cell without MText formatting so it compares directly with raw attribute values,
    /// and maps null to "".
    /// </summary>
    static string CellText(Table t, int r, int c)
        => t.Cells[r, c].GetTextString(FormatOption.IgnoreMtextFormat) ?? "";

    // ---------- reading tags ----------

    // One row per tag (number order), one value per column.
    static List<(BlockReference Br, string[] Values)> TagRows(Transaction tr, Database db, TagType type)
        => Tags.SortByNumber(tr, Tags.All(tr, db, type))
            .Select(br => (br, type.Columns.Select(c => Tags.Attr(tr, br, c.Tag)).ToArray()))
            .ToList();

    // ---------- finding the table ----------

    static void Mark(Transaction tr, Database db, Table t, TagType type)
    {
        // The regapp table is opened for read and upgraded only when the name is missing.
        var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (!apps.Has(RegApp))
        {
            var app = new RegAppTableRecord { Name = RegApp };
            apps.UpgradeOpen();
            apps.Add(app);
            tr.AddNewlyCreatedDBObject(app, true);
        }
        // Stores the type name as an ASCII string under the app name; MarkOf returns the first
        // such string.
        t.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegApp),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, type.Name));
    }

    /// <summary>
    /// Returns null when the table has no XData for the app, which lets Find fall back to the title
    /// test.
    /// </summary>
    public static string? MarkOf(Table t)
    {
        using var xd = t.GetXDataForApplication(RegApp);
        return xd?.AsArray()
            .Where(v => v.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
            .Select(v => (string)v.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// The saved value is the hex text of Handle.ToString(). An unparsable, unknown or erased
    /// handle, or one that is not a Table, falls through to Find. A table found here is returned
    /// open for read.
    /// </summary>
    public static Table? Get(Transaction tr, Database db, TagType type, Action<string> log)
    {
        string? saved = Settings.Get(tr, db, TableKey(type));
        if (saved != null
            && long.TryParse(saved, System.Globalization.NumberStyles.HexNumber, null, out long handle)
            && db.TryGetObjectId(new Handle(handle), out ObjectId id)
            && !id.IsErased
            && tr.GetObject(id, OpenMode.ForRead) is Table t)
            return t;
        return Find(tr, db, type, log);
    }

    /// <summary>
    /// Scans only layout blocks, so tables nested inside other blocks are not found, and the first
    /// match wins. A marked table matches by name. An unmarked one matches when it has the same
    /// column count and its top-left cell contains, for example, "VALVE SCHEDULE" in any case.
    /// </summary>
    static Table? Find(Transaction tr, Database db, TagType type, Action<string> log)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        Table? found = null;
        foreach (ObjectId btrId in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
            if (!btr.IsLayout) continue;
            foreach (ObjectId id in btr)
            {
                if (id.ObjectClass.DxfName != "ACAD_TABLE") continue;
                var t = (Table)tr.GetObject(id, OpenMode.ForRead);
                string? mark = MarkOf(t);
                if (mark == type.Name
                    || mark == null && t.Columns.Count == type.Columns.Length
                       && CellText(t, 0, 0).ToUpperInvariant().Contains(type.Name.ToUpperInvariant() + " SCHEDULE"))
                {
                    found = t;
                    break;
                }
            }
            // Leaves the outer loop as well once a table is found.
            if (found != null) break;
        }
        if (found == null) return null;
        // The table is marked and its handle saved, so the next Get resolves it directly. Fill
        // runs only when the column counts agree, because it indexes table columns by
        // type.Columns.
        found.UpgradeOpen();
        Mark(tr, db, found, type);
        Settings.Set(tr, db, TableKey(type), found.Handle.ToString());
        if (found.Columns.Count == type.Columns.Length)
            Fill(tr, db, found, type, false);
        log("Reconnected to the " + type.Name + " schedule (filled from the tags).");
        return found;
    }

    // ---------- writing the table ----------

    public static Table Create(Transaction tr, Database db, ObjectId spaceId, TagType type, Point3d wcs)
    {
        var cols = type.Columns;
        var rows = TagRows(tr, db, type);
        double h = TextHeight(tr, db);
        double rowHeight = 2.0 * h;
        Tags.EnsureLayer(tr, db, "A-ANNO-SCHD", 7);
        var t = new Table { TableStyle = db.Tablestyle, Position = wcs, Layer = "A-ANNO-SCHD" };
        // Two rows for the title and header plus at least one data row, so an empty tag list still
        // gives a blank data row.
        t.SetSize(2 + Math.Max(1, rows.Count), cols.Length);
        ((BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite)).AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        Mark(tr, db, t, type);
        for (int c = 0; c < cols.Length; c++)
        {
            // Width fits the longest of the column's values and its label, at 0.9 text heights per
            // character plus one height on each side. For h = 0.25 and 8 characters: 0.9*0.25*8 +
            // 0.5 = 2.3.
            int widest = rows.Select(row => row.Values[c].Length).Append(cols[c].Label.Length).Max();
            t.Columns[c].Width = 0.9 * h * widest + 2.0 * h;
        }
        for (int r = 0; r < t.Rows.Count; r++)
            t.Rows[r].Height = rowHeight;
        t.Rows[0].Style = "_TITLE";
        t.Rows[1].Style = "_HEADER";
        try
        {
            // A failed merge is ignored, so the table is still made, with an unmerged title row.
            t.MergeCells(CellRange.Create(t, 0, 0, 0, cols.Length - 1));
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
        }
        // This title text is what Find's fallback searches for in an unmarked table.
        SetCell(t, 0, 0, type.Name.ToUpperInvariant() + " SCHEDULE", 1.4 * h);
        for (int c = 0; c < cols.Length; c++)
            SetCell(t, 1, c, cols[c].Label.ToUpperInvariant(), h);
        // Fill is called with isNew true, so it styles every data row, not just added ones.
        Settings.Set(tr, db, TableKey(type), t.Handle.ToString());
        Fill(tr, db, t, type, true);
        return t;
    }

    static void SetCell(Table t, int r, int c, string text, double height)
    {
        var cell = t.Cells[r, c];
        cell.TextString = Escape(text);
        cell.TextHeight = height;
        cell.Alignment = CellAlignment.MiddleCenter;
    }

    // Brings the data rows in line with the tags, touching only cells that
    // differ, and remembers what was written for the next sync.
    static void Fill(Transaction tr, Database db, Table t, TagType type, bool isNew)
    {
        // Upgrades the table only once. After any write it stays open for write, which the end of
        // Fill checks to decide whether to regenerate the layout.
        void Write()
        {
            if (!t.IsWriteEnabled) t.UpgradeOpen();
        }

        var rows = TagRows(tr, db, type);
        double h = TextHeight(tr, db);
        double rowHeight = 2.0 * h;
        // The number of data rows below the title and header; want keeps at least one.
        int had = t.Rows.Count - 2;
        int want = Math.Max(1, rows.Count);

        // a first-column header still reading "NO." takes the column's name
        if (!isNew && CellText(t, 1, 0).Trim().Equals("NO.", StringComparison.OrdinalIgnoreCase))
        {
            Write();
            var head = t.Cells[1, 0];
            // Height and alignment are read before the text is replaced and written back only when
            // they hold a value. The column is widened, never narrowed.
            double? height = head.TextHeight;
            var align = head.Alignment;
            head.TextString = Escape(type.Columns[0].Label.ToUpperInvariant());
            if (height > 0) head.TextHeight = height;
            if (align.HasValue) head.Alignment = align;
            double width = 0.9 * h * type.Columns[0].Label.Length + 2.0 * h;
            if (t.Columns[0].Width < width) t.Columns[0].Width = width;
        }

        if (had < want)
        {
            Write();
            // Missing rows are appended at the bottom; surplus rows are removed from the bottom.
            // For example, had 5 and want 3 gives DeleteRows(5, 2), which removes table rows 5 and
            // 6.
            t.InsertRows(t.Rows.Count, rowHeight, want - had);
        }
        else if (had > want)
        {
            Write();
            t.DeleteRows(2 + want, had - want);
        }

        // On a new table this styles every data row; otherwise it styles only rows just inserted.
        // After a deletion the start equals the end, so nothing is styled.
        for (int r = isNew ? 2 : 2 + Math.Min(had, want); r < 2 + want; r++)
        {
            Write();
            t.Rows[r].Style = "_DATA";
            for (int c = 0; c < type.Columns.Length; c++)
            {
                t.Cells[r, c].TextHeight = h;
                t.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
            }
        }

        for (int r = 0; r < want; r++)
            for (int c = 0; c < type.Columns.Length; c++)
            {
                // Rows past the tags, which is only the blank row when there are no tags, get "".
                // Equal cells are skipped, so an unchanged table is never opened for write.
                string value = r < rows.Count ? rows[r].Values[c] : "";
                if (CellText(t, 2 + r, c) == value) continue;
                Write();
                var cell = t.Cells[2 + r, c];
                double? height = cell.TextHeight;
                var align = cell.Alignment;
                cell.TextString = Escape(value);
                if (height > 0) cell.TextHeight = height;
                if (align.HasValue) cell.Alignment = align;
            }

        // The layout is rebuilt only if a write happened.
        if (t.IsWriteEnabled)
        {
            t.GenerateLayout();
            t.RecomputeTableBlock(true);
        }
        // The map is built from the tag values, not the cells, so the next Sync sees any later
        // cell change as an edit.
        Settings.SetList(tr, db, RowsKey(type),
            rows.Select(row => string.Join(Sep, row.Values.Prepend(row.Br.Handle.ToString()))));
    }

    // ---------- the per-row durable map (sync-back) ----------

    public static int? Sync(Transaction tr, Database db, TagType type, Action<string> log)
    {
        // Returns null when there is no table or its columns no longer match; otherwise returns
        // the number of cells pushed to tags.
        var t = Get(tr, db, type, log);
        if (t == null) return null;
        var cols = type.Columns;
        if (t.Columns.Count != cols.Length)
        {
            log("The " + type.Name + " schedule's columns were changed, so it can't sync. Erase it and run TAGSCHED to make a new one.");
            return null;
        }

        var saved = Settings.GetList(tr, db, RowsKey(type)).Select(s => s.Split(Sep)).ToList();
        int dataRows = t.Rows.Count - 2;
        int pushed = 0;
        int orphaned = 0;
        var missing = new SortedSet<string>();
        List<BlockReference>? all = null;
        double h = TextHeight(tr, db);

        // On a row-count mismatch no edits are pushed, but Fill still runs below and rewrites the
        // rows from the tags. An empty map skips straight to Fill.
        if (saved.Count > 0 && dataRows != saved.Count)
        {
            log("Rows were added or removed directly in the " + type.Name + " schedule; cell edits were skipped. Add or erase tags instead.");
        }
        else
        {
            for (int i = 0; i < saved.Count; i++)
            {
                string[] parts = saved[i];
                // A row is handled only if some cell differs from its saved value; short saved
                // entries limit which columns are compared.
                if (!Enumerable.Range(0, cols.Length)
                        .Any(c => c + 1 < parts.Length && CellText(t, 2 + i, c) != parts[c + 1]))
                    continue;

                // The tag is found by its saved handle. Failing that, the code takes the single
                // tag whose NUMBER attribute equals column 0's saved value. No match, or several,
                // counts the row as orphaned. Tags.All is loaded at most once.
                BlockReference? br = null;
                if (long.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out long handle)
                    && db.TryGetObjectId(new Handle(handle), out ObjectId id)
                    && !id.IsErased)
                    br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null && parts.Length > 1)
                {
                    all ??= Tags.All(tr, db, type);
                    var matches = all.Where(b => Tags.Attr(tr, b, "NUMBER") == parts[1]).ToList();
                    if (matches.Count == 1) br = matches[0];
                }
                if (br == null)
                {
                    orphaned++;
                    continue;
                }

                for (int c = 0; c < cols.Length && c + 1 < parts.Length; c++)
                {
                    string text = CellText(t, 2 + i, c);
                    if (text == parts[c + 1]) continue;
                    // A false result is treated as the tag lacking that field. A successful push
                    // resets the cell's text height to h.
                    if (Tags.SetAttr(tr, br, cols[c].Tag, text))
                    {
                        if (!t.IsWriteEnabled) t.UpgradeOpen();
                        t.Cells[2 + i, c].TextHeight = h;
                        pushed++;
                    }
                    else
                    {
                        missing.Add(cols[c].Tag);
                    }
                }
            }
        }

        if (orphaned > 0)
            log($"{orphaned} edited row(s) in the {type.Name} schedule belong to tags that no longer exist; those edits were dropped.");
        // Returning before Fill leaves the edited cells and the old map in place, so the same
        // edits are detected again next run.
        if (missing.Count > 0)
        {
            log($"Some {type.Name} tags have no {string.Join(", ", missing)} field (placed with an older version). "
                + "Your table edits are kept; run TAGUPGRADE to add the fields and apply them.");
            return pushed;
        }
        // Re-fills from the tags, which also overwrites the cells of orphaned rows with the
        // current tag values.
        Fill(tr, db, t, type, false);
        return pushed;
    }
}
