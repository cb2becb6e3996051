using Autodesk.AutoCAD.DatabaseServices;

namespace TagSync.Tests;

/// <summary>One test a job, through TagSync's own code; gated jobs begin behind the licence gate.</summary>
public class JobTests
{
    [Fact]
    public void Start_reports_the_commands_auto_sync_and_the_licence_state()
    {
        // The version is three dot-separated numbers, and the command list starts with DTAG, WTAG
        // and TAGPLACE in that order.
        Assert.Matches(@"TagSync \d+\.\d+\.\d+ loaded: DTAG, WTAG, TAGPLACE, ", Acad.LoadMessage);
        // Auto sync started, and no licence is stored for this process, so both states show in the
        // one message.
        Assert.Contains("Schedules sync automatically. Not activated.", Acad.LoadMessage);
    }

    [Fact]
    public void Gated_command_without_a_licence_refuses_and_places_nothing()
    {
        var doc = Acad.NewDrawing();
        Assert.Contains("TagSync: Not activated.", Acad.Type(doc, "DTAG"));
        using var tr = doc.Database.TransactionManager.StartTransaction();
        // The Database constructor leaves model space empty, so an empty current space shows that
        // DTAG placed nothing.
        Assert.Empty((BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead));
    }

    [Fact]
    public void Auto_sync_takes_a_TABLEDIT_to_its_tag_quietly_and_reports_it_after_TAGSYNCLOG()
    {
        // in the drawing open at the start, then in one opened later
        var (start, later) = (Acad.StartDrawing, Acad.NewDrawing());
        var (startDb, startTag, startTable) = Acad.Scheduled(start);
        var (laterDb, laterTag, laterTable) = Acad.Scheduled(later);
        AutoSync.Verbose = false;
        // The arguments are the table's handle, row 2 (the first data row, below the title and
        // header), column 1 (WIDTH) and the new value. TABLEDIT isn't one of TagSync's own
        // commands, so the CommandEnded hook syncs after it, and with Verbose off nothing reports
        // "applied".
        Assert.DoesNotContain("applied", Acad.Type(start, "TABLEDIT", startTable.Handle.ToString(), "2", "1", "36"));
        Assert.Equal("36", Acad.Attr(startDb, startTag, "WIDTH"));
        // This drawing was added after loading, so it is hooked through DocumentCreated;
        // TAGSYNCLOG turns Verbose on.
        Assert.Contains("TagSync messages on.", Acad.Type(later, "TAGSYNCLOG"));
        // Column 2 is HEIGHT. The finally block turns Verbose off again even if the assertion
        // fails, so later tests stay quiet.
        try
        {
            Assert.Contains("1 edit(s) from the Door schedule applied to tags.",
                Acad.Type(later, "TABLEDIT", laterTable.Handle.ToString(), "2", "2", "80"));
        }
        finally { AutoSync.Verbose = false; }
        Assert.Equal("80", Acad.Attr(laterDb, laterTag, "HEIGHT"));
    }

    [Fact]
    public void Place_numbers_door_tags_on_their_layer_with_hidden_fields_and_letters_window_tags()
    {
        var db = Acad.NewDrawing().Database;
        using var tr = db.TransactionManager.StartTransaction();
        var first = Acad.Tag(tr, db, TagType.Door);
        var second = Acad.Tag(tr, db, TagType.Door, 5);
        Settings.SetPrefix(tr, db, TagType.Door, "D");
        var third = Acad.Tag(tr, db, TagType.Door, 10);
        // The prefix only affects tags placed after it is set, and numbering continues past the
        // prefix: 1, 2, then D3.
        Assert.Equal(["1", "2", "D3"], new[] { first, second, third }.Select(br => Tags.Attr(tr, br, "NUMBER")));
        Assert.Equal("A-DOOR-IDEN", first.Layer);
        var fields = first.AttributeCollection.Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).ToList();
        // NUMBER comes first, followed by the door type's data fields in their declared order;
        // every data field is hidden.
        Assert.Equal(["NUMBER", .. TagType.Door.Fields.Select(f => f.Tag)], fields.Select(a => a.Tag));
        Assert.All(fields.Skip(1), a => Assert.True(a.Invisible));

        var windows = new[] { Acad.Tag(tr, db, TagType.Window), Acad.Tag(tr, db, TagType.Window, 5) };
        // Window marks are letters, so the first two window tags read A and B.
        Assert.Equal(["A", "B"], windows.Select(br => Tags.Attr(tr, br, "NUMBER")));
    }

    [Fact]
    public void Renumber_sorts_rows_top_down_then_left_to_right_and_numbers_after_the_prefix()
    {
        var db = Acad.NewDrawing().Database;
        using var tr = db.TransactionManager.StartTransaction();
        var lowRight = Acad.Tag(tr, db, TagType.Door, 5, 0);
        var topLeft = Acad.Tag(tr, db, TagType.Door, 0, 10);
        var lowLeft = Acad.Tag(tr, db, TagType.Door, 0, 0);
        var topRight = Acad.Tag(tr, db, TagType.Door, 5, 10.1);
        // topRight sits 0.1 higher than topLeft yet sorts after it, so tags this close in Y count
        // as one row and are then ordered left to right.
        Assert.Equal([topLeft, topRight, lowLeft, lowRight], Tags.SortByPosition([lowRight, topLeft, lowLeft, topRight]));

        Tags.SetAttr(tr, lowRight, "NUMBER", "D10");
        Tags.SetAttr(tr, topLeft, "NUMBER", "D9");
        // Numbers compare by value after the prefix: D9 (9) comes before D10 (10), although string
        // order would put D10 first.
        Assert.Equal([topLeft, lowRight], Tags.SortByNumber(tr, [lowRight, topLeft]));

        Settings.SetPrefix(tr, db, TagType.Window, "W-");
        var (a, b, c) = (Acad.Tag(tr, db, TagType.Window), Acad.Tag(tr, db, TagType.Window), Acad.Tag(tr, db, TagType.Window));
        Tags.SetAttr(tr, a, "NUMBER", "W-AA");
        // The three new window tags are W-A, W-B and W-C. Setting a to W-AA makes it 27, which
        // sorts after B (2) and C (3).
        Assert.Equal([b, c, a], Tags.SortByNumber(tr, [a, b, c]));
    }

    [Fact]
    public void Tag_data_sets_a_field_and_answers_false_for_one_the_tag_lacks()
    {
        var db = Acad.NewDrawing().Database;
        using var tr = db.TransactionManager.StartTransaction();
        var tag = Acad.Tag(tr, db, TagType.Door);
        Assert.True(Tags.SetAttr(tr, tag, "HARDWARE", "Set 4"));
        Assert.Equal("Set 4", Tags.Attr(tr, tag, "HARDWARE"));
        // SILL is not a door field, so nothing is written and the call answers false.
        Assert.False(Tags.SetAttr(tr, tag, "SILL", "900"));
    }

    [Fact]
    public void Schedule_lists_tags_in_number_order_and_TAGSCHED_updates_it_before_the_gate()
    {
        var doc = Acad.NewDrawing();
        var db = doc.Database;
        Table table;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var first = Acad.Tag(tr, db, TagType.Door);
            Acad.Tag(tr, db, TagType.Door);
            Tags.SetAttr(tr, first, "NUMBER", "3");
            table = Acad.DoorSchedule(tr, db);
            tr.Commit();
        }
        // The first tag was renumbered 3, leaving the second as 2. Rows are title, header, then 2
        // and 3 in number order.
        Assert.Equal(["DOOR SCHEDULE", "SYMBOL", "2", "3"], Enumerable.Range(0, 4).Select(r => Acad.Cell(table, r, 0)));
        // Row 1 is the header, and its column 5 holds the FIRE RATING field's title.
        Assert.Equal("FIRE RATING", Acad.Cell(table, 1, 5));

        using (var tr = db.TransactionManager.StartTransaction())
        {
            Acad.Tag(tr, db, TagType.Door);
            tr.Commit();
        }
        // The typed "Door" answers TAGSCHED's prompt for the tag type.
        string said = Acad.Type(doc, "TAGSCHED", "Door");
        Assert.Contains("Door schedule updated.", said);
        Assert.DoesNotContain("Not activated", said);
        // The tag added after the schedule was made takes number 4 (the highest was 3) and lands
        // in row 4, after the two earlier rows.
        Assert.Equal("4", Acad.Cell(table, 4, 0));
    }

    [Fact]
    public void Tagsync_takes_a_cell_edit_to_its_tag()
    {
        var doc = Acad.NewDrawing();
        var (db, tag, table) = Acad.Scheduled(doc);
        // Column 3 of a door schedule is TYPE.
        table.Cells[2, 3].TextString = "Flush";
        Assert.Contains("Schedules synced.", Acad.Type(doc, "TAGSYNC"));
        Assert.Equal("Flush", Acad.Attr(db, tag, "TYPE"));
    }

    [Fact]
    public void Upgrade_gives_tags_of_an_old_block_the_missing_data_fields()
    {
        var db = Acad.NewDrawing().Database;
        using var tr = db.TransactionManager.StartTransaction();
        Acad.OldDoorBlock(tr, db);
        var tag = Acad.Tag(tr, db, TagType.Door);
        // The old block has only NUMBER, so every door data field is missing.
        Assert.Equal(TagType.Door.Fields.Length, Tags.MissingFields(tr, db, TagType.Door).Count);
        Assert.Equal(1, Tags.Upgrade(tr, db, TagType.Door));
        Assert.Empty(Tags.MissingFields(tr, db, TagType.Door));
        // After the upgrade, the tag placed from the old block accepts a field it lacked before.
        Assert.True(Tags.SetAttr(tr, tag, "REMARKS", "Pair"));
    }

    [Fact]
    public void Export_quotes_a_field_and_doubles_its_quotes() =>
        Assert.Equal("\"36\"\" x 80\"\"\"", Commands.Q("36\" x 80\""));

    [Fact]
    public void Licence_refuses_a_blank_key_and_a_deactivation_with_nothing_activated()
    {
        // A key made only of spaces counts as blank.
        Assert.Equal((false, "No key entered."), License.Activate("  "));
        Assert.Equal((false, "TagSync isn't activated on this computer."), License.Deactivate());
    }
}
