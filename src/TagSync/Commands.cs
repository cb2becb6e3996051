/*
 * Provides the AutoCAD commands for placing, renumbering, editing, scheduling and exporting door
 * and window tags, plus the license commands. Each command works through the active document's
 * editor and database in short transactions, handing block, attribute, setting and schedule work
 * to Tags, Settings and Schedules. Commands that edit tags commit their own transaction first and
 * then call SyncAll, which reconciles every tag type's schedule in a fresh transaction. Place
 * reads its settings once and then loops on point prompts. Keywords in that loop change the size,
 * next mark, mark style or prefix, and each change is saved at once in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

[assembly: CommandClass(typeof(TagSync.Commands))]

namespace TagSync;

public class Commands
{
    /// <summary>
    /// Doc, Ed and Db re-read the active document on every access, so they follow whichever drawing
    /// is current when a command runs.
    /// </summary>
    private static Document Doc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
    private static Editor Ed => Doc.Editor;
    private static Database Db => Doc.Database;

    /// <summary>
    /// DXF code 0 limits selection to block references (INSERT), and code 2 limits it to blocks
    /// whose name matches either entry in the comma-separated list.
    /// </summary>
    private static readonly SelectionFilter TagFilter = new(
        [new TypedValue(0, "INSERT"), new TypedValue(2, "DOOR_TAG,WINDOW_TAG")]);

    /// <summary>
    /// Say starts a new line; Note also indents two spaces, for detail lines under a command's
    /// result.
    /// </summary>
    private static void Say(string msg) => Ed.WriteMessage("\n" + msg);
    private static void Note(string msg) => Ed.WriteMessage("\n  " + msg);

    // null when ESC was pressed
    private static TagType? AskType(string msg)
    {
        // AllowNone lets Enter return status None, which falls through to Door below, matching the
        // default keyword.
        var o = new PromptKeywordOptions("\n" + msg) { AllowNone = true };
        o.Keywords.Add("Door");
        o.Keywords.Add("Window");
        o.Keywords.Default = "Door";
        PromptResult r = Ed.GetKeywords(o);
        if (r.Status == PromptStatus.Cancel) return null;
        // Only an OK result of "Window" gives Window; Enter or any other non-cancel status gives
        // Door.
        return r.Status == PromptStatus.OK && r.StringResult == "Window" ? TagType.Window : TagType.Door;
    }

    /// <summary>
    /// Runs Schedules.Sync for every tag type inside one transaction committed at the end; quiet
    /// hides both the per-message output and the edit count.
    /// </summary>
    internal static void SyncAll(Document doc, bool quiet = false)
    {
        using Transaction tr = doc.Database.TransactionManager.StartTransaction();
        foreach (TagType t in TagType.All)
        {
            int? n = Schedules.Sync(tr, doc.Database, t, m => { if (!quiet) doc.Editor.WriteMessage("\n  " + m); });
            // A null count fails the comparison just as 0 does, so neither prints anything.
            if (n > 0 && !quiet) doc.Editor.WriteMessage($"\n  {n} edit(s) from the {t.Name} schedule applied to tags.");
        }
        tr.Commit();
    }

    private static void WarnDuplicates(Transaction tr, TagType type)
    {
        // All duplicate numbers of the type are reported together in one space-separated Note.
        var dup = Tags.Duplicates(tr, Db, type);
        if (dup.Count > 0) Note("Warning: duplicate " + type.Name + " numbers: " + string.Join(" ", dup));
    }

    private static List<BlockReference> Select(Transaction tr, string msg)
    {
        // Cancel or an empty selection returns an empty list; the references are opened in the
        // caller's transaction, so they are only usable while it is open.
        PromptSelectionResult r = Ed.GetSelection(new PromptSelectionOptions { MessageForAdding = msg }, TagFilter);
        if (r.Status != PromptStatus.OK) return [];
        // The cast holds because TagFilter admits only INSERT entities.
        return r.Value.GetObjectIds().Select(id => (BlockReference)tr.GetObject(id, OpenMode.ForRead)).ToList();
    }

    [CommandMethod("DTAG")]
    public void DoorTag() => Place(TagType.Door);

    [CommandMethod("WTAG")]
    public void WindowTag() => Place(TagType.Window);

    // same loop, either kind, asking which first
    [CommandMethod("TAGPLACE")]
    public void PlaceAny()
    {
        TagType? t = AskType("Tag type");
        if (t != null) Place(t);
    }

    // a number prompt or a letter prompt, per the current letter setting
    private static int? AskMark(string what, bool letters, int current)
    {
        if (!letters)
        {
            // LowerLimit 1 makes the prompt itself reject 0 and negative values; Enter (status
            // None) returns current.
            var n = new PromptIntegerOptions($"\n{what} number <{current}>: ")
            { AllowNone = true, LowerLimit = 1, UpperLimit = int.MaxValue };
            PromptIntegerResult r = Ed.GetInteger(n);
            return r.Status == PromptStatus.Cancel ? null : (r.Status == PromptStatus.OK ? r.Value : current);
        }
        // The letter branch re-prompts until it gets valid letters or blank input, or until the
        // status is not OK, which returns null.
        while (true)
        {
            PromptResult r = Ed.GetString(new PromptStringOptions($"\n{what} letter <{Tags.Letters(current)}>: "));
            if (r.Status != PromptStatus.OK) return null;
            // Blank or all-space input keeps the offered value.
            if (r.StringResult.Trim() == "") return current;
            int v = Tags.FromLetters(r.StringResult.Trim());
            // A result of 0 or less from FromLetters counts as invalid input and leads to the hint
            // and another prompt.
            if (v > 0) return v;
            Ed.WriteMessage("\nType letters only, like C or AA.");
        }
    }

    private static void Place(TagType type)
    {
        if (!License.Require(Ed)) return;
        string prefix; int n; double size; bool letters;
        using (Transaction tr = Db.TransactionManager.StartTransaction())
        {
            // The layer and block are made to exist before the fields, settings and next number
            // are read; missing fields only produce a warning.
            Tags.EnsureLayer(tr, Db, type.Layer, type.Color);
            Tags.EnsureBlock(tr, Db, type);
            List<string> missing = Tags.MissingFields(tr, Db, type);
            if (missing.Count > 0)
                Note($"Block {type.Block} has no {string.Join(", ", missing)} fields. Run TAGUPGRADE to add them.");
            prefix = Settings.Prefix(tr, Db, type);
            n = Tags.NextNumber(tr, Db, type);
            size = Settings.Size(tr, Db);
            letters = Settings.Letters(tr, Db, type);
            // Committing here means no transaction stays open during the interactive loop; each
            // later change opens its own.
            tr.Commit();
        }

        while (true)
        {
            // The prompt shows the mark the next pick will receive, built from the prefix and the
            // counter n.
            var opt = new PromptPointOptions($"\n{type.Name} tag {prefix}{Tags.Mark(n, letters)} - pick location, Enter when done")
            { AllowNone = true };
            opt.Keywords.Add("Size");
            // Only one of Letter and Number is offered at a time, and both are handled by the same
            // case below.
            opt.Keywords.Add(letters ? "Letter" : "Number");
            opt.Keywords.Add("Prefix");
            opt.Keywords.Add("Marks", "Marks", "Marks");

            PromptPointResult pr = Ed.GetPoint(opt);
            if (pr.Status == PromptStatus.Keyword)
            {
                switch (pr.StringResult)
                {
                    case "Size":
                        // Both AllowZero and AllowNegative are false, so the size stays positive;
                        // Enter or ESC leaves the size unchanged.
                        PromptDoubleResult sr = Ed.GetDistance(new PromptDistanceOptions($"\nTag size (width across) <{size:0.###}>: ")
                        { AllowNone = true, AllowZero = false, AllowNegative = false });
                        if (sr.Status == PromptStatus.OK)
                        {
                            size = sr.Value;
                            using Transaction tr = Db.TransactionManager.StartTransaction();
                            Settings.SetSize(tr, Db, size);
                            tr.Commit();
                        }
                        break;
                    case "Number" or "Letter":
                        int? a = AskMark("Next", letters, n);
                        // A cancelled mark prompt returns null, which keeps the current counter.
                        n = a ?? n;
                        break;
                    case "Marks":
                        var mo = new PromptKeywordOptions($"\n{type.Name} tags use")
                        { AllowNone = true };
                        mo.Keywords.Add("Numbers");
                        mo.Keywords.Add("Letters");
                        mo.Keywords.Default = letters ? "Letters" : "Numbers";
                        PromptResult mr = Ed.GetKeywords(mo);
                        if (mr.Status == PromptStatus.OK)
                        {
                            // Switching styles keeps the counter n, so the next tag continues from
                            // the same position in the new style.
                            letters = mr.StringResult == "Letters";
                            using Transaction tr = Db.TransactionManager.StartTransaction();
                            Settings.SetLetters(tr, Db, type, letters);
                            tr.Commit();
                            Note($"New {type.Name} tags get {(letters ? "letters (A, B, C)" : "numbers (1, 2, 3)")}. TAGRENUM converts tags already placed.");
                        }
                        break;
                    case "Prefix":
                        PromptResult r2 = Ed.GetString(new PromptStringOptions(
                            $"\n{type.Name} prefix, e.g. D or W (. for none) <{(prefix == "" ? "none" : prefix)}>: "));
                        // Empty input keeps the prefix, "." clears it, and anything else is stored
                        // upper-cased, so "w" becomes "W".
                        if (r2.Status == PromptStatus.OK && r2.StringResult != "")
                        {
                            prefix = r2.StringResult == "." ? "" : r2.StringResult.ToUpperInvariant();
                            using Transaction tr = Db.TransactionManager.StartTransaction();
                            Settings.SetPrefix(tr, Db, type, prefix);
                            tr.Commit();
                        }
                        break;
                }
                // After any keyword, the loop re-prompts with the updated values.
                continue;
            }
            // Enter or ESC ends placement.
            if (pr.Status != PromptStatus.OK) break;

            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                string num = prefix + Tags.Mark(n, letters);
                // A mark that is already in use only triggers a note; the tag is still inserted.
                if (Tags.All(tr, Db, type).Any(br => Tags.Attr(tr, br, "NUMBER") == num))
                    Note("Note: " + num + " is already used in this drawing.");
                // The picked point is in UCS and is converted to WCS before insertion.
                Tags.Insert(tr, Db, Db.CurrentSpaceId, type, type.Layer, pr.Value.TransformBy(Ed.CurrentUserCoordinateSystem), size, num);
                tr.Commit();
            }
            // The counter advances only after a tag is actually inserted and committed.
            n++;
        }
        // Schedules are synced when the loop ends, even if no tag was placed.
        SyncAll(Doc);
    }

    [CommandMethod("TAGRENUM")]
    public void Renumber()
    {
        if (!License.Require(Ed)) return;
        var opt = new PromptKeywordOptions("\nRenumber by") { AllowNone = true };
        opt.Keywords.Add("Pick");
        opt.Keywords.Add("Sort");
        opt.Keywords.Add("Gaps");
        opt.Keywords.Default = "Pick";
        PromptResult kr = Ed.GetKeywords(opt);
        if (kr.Status == PromptStatus.Cancel) return;
        // Enter falls back to Pick, the default keyword.
        string method = kr.Status == PromptStatus.OK ? kr.StringResult : "Pick";

        using Transaction tr = Db.TransactionManager.StartTransaction();
        var tags = method == "Pick" ? PickTags(tr)
            : Select(tr, method == "Gaps" ? "\nSelect tags to renumber in their current order (Enter for all): "
                                          : "\nSelect tags to renumber by position: ");
        // Gaps with an empty selection asks for a type and renumbers every tag of that type.
        if (tags.Count == 0 && method == "Gaps")
        {
            TagType? t = AskType("Close gaps in which tags?");
            if (t != null) tags = Tags.All(tr, Db, t);
        }
        // This clears the highlight that PickTags adds; it runs before the empty check, so no tag
        // is left highlighted.
        foreach (BlockReference br in tags) br.Unhighlight();
        if (tags.Count == 0) { Say("Nothing selected."); return; }

        // only tags of the first one's type are kept
        TagType? type = Tags.TypeOf(tr, tags[0]);
        int before = tags.Count;
        // Tags are compared with the first tag's type, so a mixed selection keeps only one kind.
        tags = tags.Where(br => Tags.TypeOf(tr, br) == type).ToList();
        if (before > tags.Count) Note($"Skipped {before - tags.Count} tag(s) of the other type.");

        if (method == "Sort") tags = Tags.SortByPosition(tags);
        if (method == "Gaps") tags = Tags.SortByNumber(tr, tags);   // keep the existing order
        string prefix = Settings.Prefix(tr, Db, type);
        bool letters = Settings.Letters(tr, Db, type);
        // The offered start is the lowest current mark, held at 1 or more so it stays within the
        // prompt's lower limit.
        int have = Math.Max(1, tags.Min(br => Tags.NumOf(Tags.Attr(tr, br, "NUMBER"), prefix)));
        int? start = AskMark("Start", letters, have);
        // Returning before Commit discards the transaction, so no tag is changed.
        if (start == null) return;
        int n = start.Value;
        // Marks come from consecutive counters: a start of 3 over three tags assigns 3, 4 and 5,
        // and n ends at 6.
        foreach (BlockReference br in tags) Tags.SetAttr(tr, br, "NUMBER", prefix + Tags.Mark(n++, letters));
        // n - 1 is the last counter used, because n was post-incremented after each tag.
        Note($"Renumbered {tags.Count} {type.Name} tag(s): {prefix}{Tags.Mark(start.Value, letters)} to {prefix}{Tags.Mark(n - 1, letters)}.");
        WarnDuplicates(tr, type);
        tr.Commit();
        SyncAll(Doc);
    }

    // Prompts for tags one at a time until Enter or ESC.
    private static List<BlockReference> PickTags(Transaction tr)
    {
        var tags = new List<BlockReference>();
        TagType? type = null;   // set by the first tag picked, so a run never mixes doors and windows
        while (true)
        {
            var opt = new PromptEntityOptions(tags.Count == 0 ? "\nFirst tag: " : "\nNext tag (Enter when done): ")
            { AllowNone = true };
            opt.SetRejectMessage("\nNot a door or window tag.");
            // Entities other than block references are rejected by the prompt; TypeOf below then
            // filters out blocks that are not tags.
            opt.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult er = Ed.GetEntity(opt);
            if (er.Status != PromptStatus.OK) break;
            var br = (BlockReference)tr.GetObject(er.ObjectId, OpenMode.ForRead);
            TagType? t = Tags.TypeOf(tr, br);
            if (t == null) { Ed.WriteMessage(" not a door or window tag."); continue; }
            if (type != null && t != type) { Ed.WriteMessage(" not a " + type.Name + " tag."); continue; }
            // Duplicates are detected by ObjectId, so picking the same tag twice adds it only
            // once.
            if (tags.Any(p => p.ObjectId == br.ObjectId)) { Ed.WriteMessage(" already picked."); continue; }
            type = t;
            tags.Add(br);
            // Each picked tag stays highlighted as feedback until the caller unhighlights it.
            br.Highlight();
            Ed.WriteMessage($" {tags.Count} picked.");
        }
        return tags;
    }

    [CommandMethod("TAGDATA")]
    public void TagData()
    {
        if (!License.Require(Ed)) return;
        using Transaction tr = Db.TransactionManager.StartTransaction();
        var tags = Select(tr, "\nSelect door or window tags to edit: ");
        if (tags.Count == 0) { Say("Nothing selected."); return; }
        // The fields prompted for come from the first tag's type.
        TagType? type = Tags.TypeOf(tr, tags[0]);

        Say($"{tags.Count} tag(s). Enter keeps the current value, . clears it.");
        foreach ((string tag, string label) in type.Fields)
        {
            var values = tags.Select(br => Tags.Attr(tr, br, tag)).Distinct().ToList();
            // Several distinct values show as "varies" and a single empty value as "blank";
            // tags.Count > 0 guarantees values[0] exists.
            string cur = values.Count > 1 ? "varies" : (values[0] == "" ? "blank" : values[0]);
            PromptResult r = Ed.GetString(new PromptStringOptions($"\n{label} <{cur}>: ") { AllowSpaces = true });
            // ESC skips the remaining fields, but values already applied are still committed
            // below.
            if (r.Status == PromptStatus.Cancel) break;
            if (r.StringResult == "") continue;
            string val = r.StringResult == "." ? "" : r.StringResult;
            // The new value is written to every selected tag.
            foreach (BlockReference br in tags) Tags.SetAttr(tr, br, tag, val);
        }
        tr.Commit();
        SyncAll(Doc);
    }

    [CommandMethod("TAGSCHED")]
    public void Schedule()
    {
        TagType? type = AskType("Schedule for");
        if (type == null) return;

        int? edits;
        // A non-null result from Schedules.Sync means an existing schedule was updated; null leads
        // to placing a new one.
        using (Transaction tr = Db.TransactionManager.StartTransaction())
        {
            Tags.EnsureBlock(tr, Db, type);
            edits = Schedules.Sync(tr, Db, type, Note);
            WarnDuplicates(tr, type);
            tr.Commit();
        }
        if (edits != null)
        {
            Say($"{type.Name} schedule updated" + (edits > 0 ? $"; {edits} edit(s) applied to tags." : "."));
            return;
        }

        // The license check applies only to placing a new schedule, not to updating one.
        if (!License.Require(Ed)) return;

        PromptPointResult pr = Ed.GetPoint("\nTop-left corner of " + type.Name + " schedule: ");
        if (pr.Status != PromptStatus.OK) return;
        using (Transaction tr = Db.TransactionManager.StartTransaction())
        {
            // The corner is converted from UCS to WCS like tag insertion points.
            Schedules.Create(tr, Db, Db.CurrentSpaceId, type, pr.Value.TransformBy(Ed.CurrentUserCoordinateSystem));
            tr.Commit();
        }
        Say($"{type.Name} schedule placed. Edits in its cells go to the tags automatically.");
    }

    [CommandMethod("TAGSYNC")]
    public void Sync()
    {
        // Syncing happens first in its own committed transaction; the transaction below only
        // reports.
        SyncAll(Doc);
        using Transaction tr = Db.TransactionManager.StartTransaction();
        // Any stops at the first type with a schedule, and Note receives any messages from
        // Schedules.Get.
        Say(TagType.All.Any(t => Schedules.Get(tr, Db, t, Note) != null)
            ? "Schedules synced." : "No schedules in this drawing yet. Use TAGSCHED to place one.");
        foreach (TagType t in TagType.All) WarnDuplicates(tr, t);
        tr.Commit();
    }

    [CommandMethod("TAGLICENSE")]
    public void LicenseStatus()
    {
        // The license is validated before its current state is read, so the message reflects that
        // check.
        License.Validate();
        var s = License.Current();
        Say("TagSync: " + s.Message);
        // A key is requested only when the product is not activated, using the skippable prompt
        // wording.
        if (s.Kind == License.Kind.NotActivated) ActivateKey(prompt: true);
    }

    [CommandMethod("TAGACTIVATE")]
    public void Activate() => ActivateKey(prompt: false);

    private static void ActivateKey(bool prompt)
    {
        PromptResult kr = Ed.GetString(new PromptStringOptions(prompt
            ? "\nPaste your license key to activate (Enter to skip): "
            : "\nPaste your TagSync license key: ") { AllowSpaces = false });
        // Cancel or a blank entry skips activation without a message.
        if (kr.Status != PromptStatus.OK || kr.StringResult.Trim() == "") return;
        Say("Activating...");
        Say("TagSync: " + License.Activate(kr.StringResult).message);
    }

    [CommandMethod("TAGDEACTIVATE")]
    public void Deactivate()
    {
        // Enter returns status None and ESC returns Cancel, so only an explicit Yes deactivates.
        var kr = Ed.GetKeywords(new PromptKeywordOptions(
            "\nRelease TagSync's activation on this computer so you can use the key elsewhere? [Yes/No] <No>: ", "Yes No")
        { AllowNone = true });
        if (kr.Status == PromptStatus.OK && kr.StringResult == "Yes")
            Say("TagSync: " + License.Deactivate().message);
    }

    [CommandMethod("TAGSYNCLOG")]
    public void SyncLog()
    {
        // The flag is static and toggles with each run of the command.
        AutoSync.Verbose = !AutoSync.Verbose;
        Say("TagSync messages " + (AutoSync.Verbose ? "on." : "off."));
    }

    [CommandMethod("TAGUPGRADE")]
    public void Upgrade()
    {
        if (!License.Require(Ed)) return;
        int done = 0;
        using (Transaction tr = Db.TransactionManager.StartTransaction())
        {
            foreach (TagType t in TagType.All)
            {
                // Each type's upgrade count is reported separately and added to the total.
                int n = Tags.Upgrade(tr, Db, t);
                if (n > 0) Note($"Upgraded {n} {t.Name} tag(s).");
                done += n;
            }
            tr.Commit();
        }
        // If nothing was upgraded, SyncAll is skipped.
        if (done == 0) { Say("All tags are already up to date."); return; }
        SyncAll(Doc);
    }

    [CommandMethod("TAGEXPORT")]
    public void Export()
    {
        if (!License.Require(Ed)) return;
        TagType? type = AskType("Export schedule for");
        if (type == null) return;
        // DWGPREFIX gives the drawing's folder; a drawing named Plan.dwg exporting doors writes
        // Plan-door-schedule.csv there.
        string dir = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGPREFIX");
        string path = Path.Combine(dir, Path.GetFileNameWithoutExtension(
            (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME")) + "-" + type.Name.ToLowerInvariant() + "-schedule.csv");

        var sb = new StringBuilder();
        // The header row uses the column labels, each quoted through Q.
        sb.AppendLine(string.Join(",", type.Columns.Select(c => Q(c.Label))));
        using (Transaction tr = Db.TransactionManager.StartTransaction())
        {
            // Rows are ordered by SortByNumber, with one CSV field per schedule column read from
            // the tag's attribute.
            foreach (BlockReference br in Tags.SortByNumber(tr, Tags.All(tr, Db, type)))
                sb.AppendLine(string.Join(",", type.Columns.Select(c => Q(Tags.Attr(tr, br, c.Tag)))));
            tr.Commit();
        }
        try
        {
            // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs detect UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            Say("Saved " + path);
        }
        catch (IOException)
        {
            // Only IOException is caught and reported; other exceptions are not handled here.
            Say("Could not write " + path + " (is it open in Excel?)");
        }
    }
    // double-quote a CSV field, doubling any embedded double quotes per RFC 4180
    internal static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}
