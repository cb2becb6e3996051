/*
 * Manages tag blocks in an AutoCAD drawing. It creates the layer and the block definition on
 * demand: a hexagon or circle carrying a visible NUMBER attribute plus hidden field attributes. It
 * inserts references with their attributes filled, and it adds newly required fields to an
 * existing definition and to every layout-owned reference. Marks convert between integers and
 * spreadsheet-style letters, which drives the next free number, the duplicate check and the sort
 * orders. Methods that touch the database run inside the caller's transaction, open objects for
 * read, and upgrade only when they write, so nothing persists until the caller commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TagSync;

public static class Tags
{
    /// <summary>
    /// An existing layer is returned untouched, so the colour applies only when the layer is
    /// created. The table is upgraded to write only on that path, and the record must be added to
    /// the table before AddNewlyCreatedDBObject registers it with the transaction.
    /// </summary>
    public static ObjectId EnsureLayer(Transaction tr, Database db, string name, short color)
    {
        LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(name))
        {
            return layerTable[name];
        }
        LayerTableRecord layer = new LayerTableRecord
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color)
        };
        layerTable.UpgradeOpen();
        ObjectId result = layerTable.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, add: true);
        return result;
    }

    /// <summary>
    /// Falls back to the database's current text style when no style named Standard exists.
    /// </summary>
    private static ObjectId StandardStyle(Transaction tr, Database db)
    {
        TextStyleTable textStyleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (!textStyleTable.Has("Standard"))
        {
            return db.Textstyle;
        }
        return textStyleTable["Standard"];
    }

    /// <summary>
    /// Builds an invisible attribute definition at the block origin with an empty default. The
    /// caller must append it to a block record and register it. Layer 0 and colour index 0
    /// (ByBlock) let it follow the reference it is inserted with.
    /// </summary>
    private static AttributeDefinition HiddenDef(Transaction tr, Database db, (string tag, string prompt) field)
    {
        return new AttributeDefinition
        {
            Position = Point3d.Origin,
            Tag = field.tag,
            Prompt = field.prompt,
            TextString = "",
            Height = 0.1,
            Invisible = true,
            Layer = "0",
            ColorIndex = 0,
            TextStyleId = StandardStyle(tr, db)
        };
    }

    /// <summary>
    /// An existing block of this name is returned as is, even if its attributes differ from
    /// type.Fields; Upgrade handles that case. The outline has a radius of 0.5, so the Insert size
    /// scale sets the final diameter directly.
    /// </summary>
    public static ObjectId EnsureBlock(Transaction tr, Database db, TagType type)
    {
        BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (blockTable.Has(type.Block))
        {
            return blockTable[type.Block];
        }
        BlockTableRecord btr = new BlockTableRecord
        {
            Name = type.Block,
            Origin = Point3d.Origin
        };
        blockTable.UpgradeOpen();
        ObjectId result = blockTable.Add(btr);
        tr.AddNewlyCreatedDBObject(btr, add: true);
        Entity entity;
        if (type.Hexagon)
        {
            Polyline polyline = new Polyline();
            for (int i = 0; i < 6; i++)
            {
                // Vertices sit at 0°, 60° … 300° on radius 0.5; for example, i = 1 gives (0.25,
                // 0.433). Closed supplies the sixth side.
                double angle = i * Math.PI / 3.0;
                polyline.AddVertexAt(i, new Point2d(0.5 * Math.Cos(angle), 0.5 * Math.Sin(angle)), 0.0, 0.0, 0.0);
            }
            polyline.Closed = true;
            entity = polyline;
        }
        else
        {
            entity = new Circle(Point3d.Origin, Vector3d.ZAxis, 0.5);
        }
        entity.Layer = "0";
        entity.ColorIndex = 0;
        btr.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, add: true);
        // The number text is centred on the origin. With non-left justification AutoCAD places
        // text by AlignmentPoint, so both points are set to the origin.
        AttributeDefinition attributeDefinition = new AttributeDefinition
        {
            Position = Point3d.Origin,
            Tag = "NUMBER",
            Prompt = "Tag number",
            TextString = "",
            Height = 0.3,
            Layer = "0",
            ColorIndex = 0
        };
        attributeDefinition.TextStyleId = StandardStyle(tr, db);
        attributeDefinition.Justify = AttachmentPoint.MiddleCenter;
        attributeDefinition.AlignmentPoint = Point3d.Origin;
        btr.AppendEntity(attributeDefinition);
        tr.AddNewlyCreatedDBObject(attributeDefinition, add: true);
        // Each field becomes a hidden definition, appended after NUMBER in field order.
        foreach (var field in type.Fields)
        {
            AttributeDefinition hidden = HiddenDef(tr, db, field);
            btr.AppendEntity(hidden);
            tr.AddNewlyCreatedDBObject(hidden, add: true);
        }
        return result;
    }

    /// <summary>
    /// Collects the record's non-constant attribute definitions in record order. Constant
    /// definitions are skipped because references carry no attribute for them.
    /// </summary>
    private static List<AttributeDefinition> AttDefs(Transaction tr, ObjectId btrId)
    {
        BlockTableRecord blockTableRecord = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
        List<AttributeDefinition> list = new List<AttributeDefinition>();
        foreach (ObjectId id in blockTableRecord)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition { Constant: false } attributeDefinition)
            {
                list.Add(attributeDefinition);
            }
        }
        return list;
    }

    /// <summary>
    /// Returns an empty list when the block is not defined yet, since EnsureBlock will create it
    /// with all fields. Definition tags are upper-cased before the lookup, while field tags are
    /// compared as they stand.
    /// </summary>
    public static List<string> MissingFields(Transaction tr, Database db, TagType type)
    {
        BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!blockTable.Has(type.Block))
        {
            return new List<string>();
        }
        HashSet<string> have = AttDefs(tr, blockTable[type.Block]).Select(d => d.Tag.ToUpperInvariant()).ToHashSet();
        return (from f in type.Fields.Select(f => f.Tag)
            where !have.Contains(f)
            select f).ToList();
    }

    /// <summary>
    /// Appends hidden definitions for the missing fields, then gives each layout-owned reference an
    /// empty matching attribute, because existing references do not gain attributes from new
    /// definitions by themselves. Returns how many references were touched, or 0 when nothing was
    /// missing.
    /// </summary>
    public static int Upgrade(Transaction tr, Database db, TagType type)
    {
        List<string> missing = MissingFields(tr, db, type);
        if (missing.Count == 0)
        {
            return 0;
        }
        BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        BlockTableRecord blockTableRecord = (BlockTableRecord)tr.GetObject(blockTable[type.Block], OpenMode.ForWrite);
        List<AttributeDefinition> added = new List<AttributeDefinition>();
        // Iterates type.Fields rather than the missing list so the new definitions keep the field
        // order.
        foreach (var field in type.Fields.Where(f => missing.Contains(f.Tag)))
        {
            AttributeDefinition attributeDefinition = HiddenDef(tr, db, field);
            blockTableRecord.AppendEntity(attributeDefinition);
            tr.AddNewlyCreatedDBObject(attributeDefinition, add: true);
            added.Add(attributeDefinition);
        }
        List<BlockReference> tags = All(tr, db, type);
        foreach (BlockReference br in tags)
        {
            // All opened the references for read, so each must be upgraded before its attribute
            // collection can grow.
            br.UpgradeOpen();
            foreach (AttributeDefinition def in added)
            {
                AttributeReference attributeReference = new AttributeReference();
                attributeReference.SetAttributeFromBlock(def, br.BlockTransform);
                attributeReference.TextString = "";
                br.AttributeCollection.AppendAttribute(attributeReference);
                tr.AddNewlyCreatedDBObject(attributeReference, add: true);
            }
        }
        return tags.Count;
    }

    /// <summary>
    /// Narrows long numbers so they fit inside the outline. Up to three characters keep a width of
    /// 1, and longer strings scale by 3/length; for example, "1234" gives 0.75 and "123456" gives
    /// 0.5.
    /// </summary>
    public static double Squeeze(string num)
    {
        if (num.Length <= 3)
        {
            return 1.0;
        }
        return 3.0 / num.Length;
    }

    /// <summary>
    /// Ensures the block exists, then appends a reference to the given space with a uniform scale
    /// of size. Next it creates one attribute per non-constant definition. NUMBER receives num,
    /// with the definition's width multiplied by Squeeze; the other attributes take their default
    /// text. The reference is in the database before its attributes are appended.
    /// </summary>
    public static BlockReference Insert(Transaction tr, Database db, ObjectId spaceId, TagType type, string layer, Point3d wcs, double size, string num)
    {
        ObjectId btrId = EnsureBlock(tr, db, type);
        BlockTableRecord blockTableRecord = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
        BlockReference blockReference = new BlockReference(wcs, btrId)
        {
            ScaleFactors = new Scale3d(size),
            Layer = layer
        };
        blockTableRecord.AppendEntity(blockReference);
        tr.AddNewlyCreatedDBObject(blockReference, add: true);
        foreach (AttributeDefinition def in AttDefs(tr, btrId))
        {
            AttributeReference attributeReference = new AttributeReference();
            attributeReference.SetAttributeFromBlock(def, blockReference.BlockTransform);
            if (def.Tag.Equals("NUMBER", StringComparison.OrdinalIgnoreCase))
            {
                attributeReference.TextString = num;
                attributeReference.WidthFactor = def.WidthFactor * Squeeze(num);
            }
            else
            {
                attributeReference.TextString = def.TextString;
            }
            blockReference.AttributeCollection.AppendAttribute(attributeReference);
            tr.AddNewlyCreatedDBObject(attributeReference, add: true);
            // Justified attribute text is repositioned with AdjustAlignment, which is called only
            // when db is the working database.
            if (!attributeReference.IsDefaultAlignment && db == HostApplicationServices.WorkingDatabase)
            {
                attributeReference.AdjustAlignment(db);
            }
        }
        return blockReference;
    }

    /// <summary>
    /// Lists direct references to the block that are not erased and whose owner is a layout, so
    /// references nested inside other block definitions are left out. The list is empty when the
    /// block is not defined.
    /// </summary>
    public static List<BlockReference> All(Transaction tr, Database db, TagType type)
    {
        BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!blockTable.Has(type.Block))
        {
            return new List<BlockReference>();
        }
        BlockTableRecord blockTableRecord = (BlockTableRecord)tr.GetObject(blockTable[type.Block], OpenMode.ForRead);
        List<BlockReference> list = new List<BlockReference>();
        foreach (ObjectId id in blockTableRecord.GetBlockReferenceIds(directOnly: true, forceValidity: false))
        {
            if (!id.IsErased)
            {
                BlockReference blockReference = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                if (((BlockTableRecord)tr.GetObject(blockReference.OwnerId, OpenMode.ForRead)).IsLayout)
                {
                    list.Add(blockReference);
                }
            }
        }
        return list;
    }

    public static TagType TypeOf(Transaction tr, BlockReference br)
    {
        // DynamicBlockTableRecord resolves an anonymous dynamic-block variant to its named
        // definition. FromBlockName's result may be null, as NumOf checks.
        return TagType.FromBlockName(((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead)).Name);
    }

    /// <summary>
    /// Returns the first attribute matching the tag case-insensitively, or an empty string when
    /// none does, so a missing attribute reads the same as an empty one.
    /// </summary>
    public static string Attr(Transaction tr, BlockReference br, string tag)
    {
        foreach (ObjectId id in br.AttributeCollection)
        {
            AttributeReference attributeReference = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            if (attributeReference.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                return attributeReference.TextString;
            }
        }
        return "";
    }

    /// <summary>
    /// Returns true when the tag is found, whether or not the value changed, and false when the
    /// reference has no such attribute. The attribute is opened for write only when its text
    /// actually differs. For NUMBER the width becomes Squeeze(value) alone, not a multiple of the
    /// definition's width.
    /// </summary>
    public static bool SetAttr(Transaction tr, BlockReference br, string tag, string value)
    {
        foreach (ObjectId id in br.AttributeCollection)
        {
            AttributeReference attributeReference = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            if (attributeReference.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase))
            {
                if (attributeReference.TextString == value)
                {
                    return true;
                }
                attributeReference.UpgradeOpen();
                attributeReference.TextString = value;
                if (tag.Equals("NUMBER", StringComparison.OrdinalIgnoreCase))
                {
                    attributeReference.WidthFactor = Squeeze(value);
                }
                if (!attributeReference.IsDefaultAlignment && br.Database == HostApplicationServices.WorkingDatabase)
                {
                    attributeReference.AdjustAlignment(br.Database);
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Converts to bijective base-26 letters, as in spreadsheet columns: 1 → A, 26 → Z, and 27 →
    /// AA, because (27-1)%26 = 0 gives A and then n = 1 gives A. Zero or a negative number gives an
    /// empty string.
    /// </summary>
    public static string Letters(int n)
    {
        string text = "";
        for (; n > 0; n = (n - 1) / 26)
        {
            char letter = (char)('A' + (n - 1) % 26);
            text = letter + text;
        }
        return text;
    }

    /// <summary>
    /// The inverse of Letters for one to five ASCII letters, ignoring case; anything else yields 0.
    /// For example, "ab" → 1·26 + 2 = 28. Five letters keep the result within int, since the
    /// largest, "ZZZZZ", is 12,356,630.
    /// </summary>
    public static int FromLetters(string s)
    {
        if (s.Length == 0 || s.Length > 5 || !s.All(char.IsAsciiLetter))
        {
            return 0;
        }
        int num = 0;
        string text = s.ToUpperInvariant();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            num = num * 26 + (c - 'A' + 1);
        }
        return num;
    }

    /// <summary>
    /// Formats a mark as decimal digits or as letters.
    /// </summary>
    public static string Mark(int n, bool letters)
    {
        if (!letters)
        {
            return n.ToString();
        }
        return Letters(n);
    }

    /// <summary>
    /// When the string holds any digit, the first run of consecutive digits is parsed, so "T-12a3"
    /// → 12; a run that overflows int gives 0. Otherwise a matching prefix is removed, ignoring
    /// case, and the rest is read as letters, so "P-AB" with prefix "P-" → 28. A string equal to
    /// the prefix is kept whole.
    /// </summary>
    public static int NumOf(string s, string prefix = "")
    {
        if (s.Any(char.IsDigit))
        {
            if (!int.TryParse(new string(s.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray()), out var result))
            {
                return 0;
            }
            return result;
        }
        if (prefix != "" && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && s.Length > prefix.Length)
        {
            s = s.Substring(prefix.Length);
        }
        return FromLetters(s.Trim());
    }

    /// <summary>
    /// Reads a reference's NUMBER and strips the prefix configured for its type, when the type is
    /// recognised.
    /// </summary>
    private static int NumOf(Transaction tr, BlockReference br)
    {
        TagType tagType = TypeOf(tr, br);
        return NumOf(Attr(tr, br, "NUMBER"), (tagType == null) ? "" : Settings.Prefix(tr, br.Database, tagType));
    }

    /// <summary>
    /// Returns the highest existing number plus one. With no tags, DefaultIfEmpty supplies 0, so
    /// the first number is 1. Unreadable marks count as 0.
    /// </summary>
    public static int NextNumber(Transaction tr, Database db, TagType type)
    {
        return All(tr, db, type).Select(br => NumOf(tr, br)).DefaultIfEmpty()
            .Max() + 1;
    }

    /// <summary>
    /// True when any tag's mark contains a digit, meaning at least one tag uses numeric marks.
    /// </summary>
    public static bool HasNumberMarks(Transaction tr, Database db, TagType type)
    {
        return All(tr, db, type).Any(br => Attr(tr, br, "NUMBER").Any(char.IsDigit));
    }

    /// <summary>
    /// Groups tags by their exact NUMBER text, case-sensitive and including empty text. Each value
    /// that occurs more than once is returned once.
    /// </summary>
    public static List<string> Duplicates(Transaction tr, Database db, TagType type)
    {
        return (from g in (from br in All(tr, db, type)
                select Attr(tr, br, "NUMBER")).GroupBy(v => v)
            where g.Count() > 1
            select g.Key).ToList();
    }

    /// <summary>
    /// orderby is stable, so tags with equal numbers, including unreadable ones mapped to 0, keep
    /// their input order.
    /// </summary>
    public static List<BlockReference> SortByNumber(Transaction tr, IEnumerable<BlockReference> tags)
    {
        return (from br in tags
            orderby NumOf(tr, br)
            select br).ToList();
    }

    /// <summary>
    /// Sorts in reading order: rows from top to bottom, then left to right within a row. Two tags
    /// share a row when their Y values differ by at most half of the first tag's X scale; at size
    /// 1, Y values of 10.0 and 10.4 fall in one row.
    /// </summary>
    public static List<BlockReference> SortByPosition(IEnumerable<BlockReference> tags)
    {
        List<BlockReference> sorted = tags.ToList();
        sorted.Sort((a, b) => (Math.Abs(a.Position.Y - b.Position.Y) > 0.5 * a.ScaleFactors.X) ? b.Position.Y.CompareTo(a.Position.Y) : a.Position.X.CompareTo(b.Position.X));
        return sorted;
    }
}
