/*
 * Keeps per-drawing string settings as lists of text values, each in an Xrecord under a dictionary
 * in the drawing's named objects dictionary. Reads create nothing and give an empty list or null
 * when the dictionary or key is missing. Writes create the dictionary and Xrecord as needed and
 * skip the write when the stored values already match. Typed accessors for size, prefix and mark
 * style sit on top, with fallbacks when nothing is stored. Every call needs an open transaction on
 * the given database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TagSync;

public static class Settings
{
    const string DictName = "NUMTAG";

    /// <summary>
    /// Returns the dictionary open for read, or null when it is missing and create is false;
    /// otherwise it creates one, upgrading the named objects dictionary to write only for that
    /// case.
    /// </summary>
    static DBDictionary Dict(Transaction tr, Database db, bool create)
    {
        var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if(nod.Contains(DictName)) return (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
        if(!create) return null;
        var dict = new DBDictionary();
        nod.UpgradeOpen();
        nod.SetAt(DictName, dict);
        tr.AddNewlyCreatedDBObject(dict, true);
        return dict;
    }

    public static List<string> GetList(Transaction tr, Database db, string key)
    {
        var dict = Dict(tr, db, false);
        if(dict == null || !dict.Contains(key)) return new List<string>();
        var rb = ((Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead)).Data;
        // Only text-typed values are kept, and an Xrecord with no data yields an empty list.
        return rb?.AsArray().Where(v => v.TypeCode == (int)DxfCode.Text).Select(v => (string)v.Value).ToList() ?? new List<string>();
    }

    public static string Get(Transaction tr, Database db, string key) => GetList(tr, db, key).FirstOrDefault();

    public static void SetList(Transaction tr, Database db, string key, IEnumerable<string> values)
    {
        var vals = values.ToList();
        var dict = Dict(tr, db, true);
        var rb = new ResultBuffer([.. vals.Select(v => new TypedValue((int)DxfCode.Text, v))]);
        if(dict.Contains(key))
        {
            var xr = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead);
            // Comparing first avoids opening the Xrecord for write when nothing changed.
            if(GetList(tr, db, key).SequenceEqual(vals)) return;
            xr.UpgradeOpen();
            xr.Data = rb;
        }
        else
        {
            var xr = new Xrecord { Data = rb };
            // A dictionary Dict just created is already write-enabled; a fetched one is open for
            // read.
            if(!dict.IsWriteEnabled) dict.UpgradeOpen();
            dict.SetAt(key, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }
    }
    public static void Set(Transaction tr, Database db, string key, string value) => SetList(tr, db, key, [value]);

    public static double Size(Transaction tr, Database db)
    {
        // A stored value is used only if it is positive; otherwise the default scales by Dimscale,
        // so Dimscale 2 gives 16 for metric and 1 otherwise.
        if(double.TryParse(Get(tr, db, "SIZE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0) return s;
        var f = db.Dimscale > 0 ? db.Dimscale : 1;
        return db.Measurement == MeasurementValue.Metric ? 8.0 * f : 0.5 * f;
    }
    /// <summary>
    /// Stores up to eight decimals without trailing zeros, so 2.5 is stored as "2.5".
    /// </summary>
    public static void SetSize(Transaction tr, Database db, double size) => Set(tr, db, "SIZE", size.ToString("0.########", CultureInfo.InvariantCulture));

    public static string Prefix(Transaction tr, Database db, TagType type) => Get(tr, db, "PREFIX-" + type.Name) ?? "";
    public static void SetPrefix(Transaction tr, Database db, TagType type, string prefix) => Set(tr, db, "PREFIX-" + type.Name, prefix);

    public static bool Letters(Transaction tr, Database db, TagType type)
    {
        var m = Get(tr, db, "MARKS-" + type.Name);
        if(m == "LETTERS") return true;
        if(m == "NUMBERS") return false;
        // With no stored choice, hexagon types default to letters unless Tags.HasNumberMarks
        // reports true.
        return type.Hexagon && !Tags.HasNumberMarks(tr, db, type);
    }
    public static void SetLetters(Transaction tr, Database db, TagType type, bool letters) => Set(tr, db, "MARKS-" + type.Name, letters ? "LETTERS" : "NUMBERS");
}
