/*
 * Checks the rules beneath the jobs, calling Tags and Schedules directly on drawings built with
 * Acad. The sync tests start from a door tag and the door schedule, change a cell, a tag or the
 * table's links, and then call Schedules.Sync through a helper that collects its messages. Each
 * test counts the edits that sync applies and checks which side, tag or cell, ends up holding the
 * value.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace TagSync.Tests;

/// <summary>The rules under the jobs: marks, the two-way sync of a schedule, duplicate numbers.</summary>
public class RuleTests
{
    [Fact]
    public void Marks_read_and_write_letters_and_numbers()
    {
        // Letters count in bijective base 26: 1 is A, 26 is Z and 27 is AA.
        Assert.Equal(["A", "Z", "AA"], new[] { 1, 26, 27 }.Select(Tags.Letters));
        // Reading ignores case, so "a" gives 1.
        Assert.Equal([1, 26, 27], new[] { "a", "Z", "AA" }.Select(Tags.FromLetters));
        // A mark that is not all letters, or is empty, reads as 0.
        Assert.Equal([0, 0], new[] { "A1", "" }.Select(Tags.FromLetters));
        // D12 reads its digits after the letter as 12; WB with prefix W reads the B that remains
        // as 2.
        Assert.Equal((12, 2), (Tags.NumOf("D12"), Tags.NumOf("WB", "W")));
    }

    /// <summary>
    /// Schedules.Sync sends each message to log.Add and returns the number of edits applied to
    /// tags.
    /// </summary>
    private static int? Sync(Database db, List<string> log)
    {
        using var tr = db.TransactionManager.StartTransaction();
        return Schedules.Sync(tr, db, TagType.Door, log.Add);
    }

    [Fact]
    public void Sync_pushes_an_edit_once()
    {
        var (db, tag, table) = Acad.Scheduled(Acad.NewDrawing());
        table.Cells[2, 1].TextString = "36";
        Assert.Equal(1, Sync(db, []));
        Assert.Equal("36", Acad.Attr(db, tag, "WIDTH"));
        // A second sync finds nothing new, so an edit is applied only once.
        Assert.Equal(0, Sync(db, []));
    }

    [Fact]
    public void Sync_lets_a_tag_changed_elsewhere_win_over_the_table()
    {
        var (db, tag, table) = Acad.Scheduled(Acad.NewDrawing());
        using (var tr = db.TransactionManager.StartTransaction()) Tags.SetAttr(tr, tag, "WIDTH", "42");
        // The tag changed outside the table, so sync applies no edit and instead writes the tag's
        // 42 into the cell.
        Assert.Equal(0, Sync(db, []));
        Assert.Equal("42", Acad.Cell(table, 2, 1));
    }

    [Fact]
    public void Sync_skips_edits_when_rows_were_added_in_the_table()
    {
        var (db, tag, table) = Acad.Scheduled(Acad.NewDrawing());
        // Inserting a row at 3 changes the row count, so sync refuses to apply cell edits and
        // leaves WIDTH empty.
        table.InsertRows(3, 1, 1);
        table.Cells[2, 1].TextString = "36";
        var log = new List<string>();
        Sync(db, log);
        Assert.Contains(log, m => m.StartsWith("Rows were added or removed directly in the Door schedule"));
        Assert.Equal("", Acad.Attr(db, tag, "WIDTH"));
    }

    [Fact]
    public void Sync_finds_a_schedule_whose_handle_is_lost_by_its_title_and_refills_it()
    {
        var (db, _, table) = Acad.Scheduled(Acad.NewDrawing());
        // The stored handle is overwritten and the table's xdata cleared, so neither leads back to
        // the table; only its title can.
        using (var tr = db.TransactionManager.StartTransaction()) Settings.Set(tr, db, "TABLE-Door", "FFFFFF");
        table.XData = null;
        table.Cells[2, 0].TextString = "99";
        var log = new List<string>();
        Sync(db, log);
        Assert.Equal(["Reconnected to the Door schedule (filled from the tags)."], log);
        // Refilling from the tags replaces the edited 99 with the tag's number 1, and the table
        // gets its Door mark back.
        Assert.Equal(("Door", "1"), (Schedules.MarkOf(table), Acad.Cell(table, 2, 0)));
    }

    [Fact]
    public void Sync_keeps_an_edit_to_a_missing_field_in_the_table_until_TAGUPGRADE()
    {
        var db = Acad.NewDrawing().Database;
        BlockReference tag;
        Table table;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            Acad.OldDoorBlock(tr, db);
            tag = Acad.Tag(tr, db, TagType.Door);
            table = Acad.DoorSchedule(tr, db);
        }
        table.Cells[2, 1].TextString = "36";
        var log = new List<string>();
        Sync(db, log);
        Assert.Contains(log, m => m.Contains("have no WIDTH field") && m.Contains("run TAGUPGRADE"));
        // The old block lacks WIDTH, so the edit stays in the cell and is not counted.
        Assert.Equal("36", Acad.Cell(table, 2, 1));

        using (var tr = db.TransactionManager.StartTransaction()) Tags.Upgrade(tr, db, TagType.Door);
        // Once TAGUPGRADE has added WIDTH, the edit still waiting in the cell is applied.
        Assert.Equal(1, Sync(db, []));
        Assert.Equal("36", Acad.Attr(db, tag, "WIDTH"));
    }

    [Fact]
    public void Duplicates_lists_a_number_used_twice()
    {
        var db = Acad.NewDrawing().Database;
        using var tr = db.TransactionManager.StartTransaction();
        Acad.Tag(tr, db, TagType.Door);
        Tags.SetAttr(tr, Acad.Tag(tr, db, TagType.Door), "NUMBER", "1");
        Acad.Tag(tr, db, TagType.Door);
        // The second tag takes the first tag's number 1, so 1 is the only number reported as
        // duplicated.
        Assert.Equal(["1"], Tags.Duplicates(tr, db, TagType.Door));
    }
}
