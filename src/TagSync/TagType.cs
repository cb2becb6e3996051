namespace TagSync;

public sealed class TagType
{
    public static readonly TagType Door = new(
        "Door", "DOOR_TAG",
        hexagon: false,
        layer: "A-DOOR-IDEN", color: 3,
        fields:
        [
            ("WIDTH", "Width"), ("HEIGHT", "Height"), ("TYPE", "Type"),
            ("MATERIAL", "Material"), ("FIRE_RATING", "Fire rating"),
            ("HARDWARE", "Hardware"), ("REMARKS", "Remarks")
        ]);

    public static readonly TagType Window = new(
        "Window", "WINDOW_TAG",
        hexagon: true,
        layer: "A-GLAZ-IDEN", color: 5,
        fields:
        [
            ("WIDTH", "Width"), ("HEIGHT", "Height"), ("TYPE", "Type"),
            ("SILL", "Sill height"), ("GLAZING", "Glazing"), ("REMARKS", "Remarks")
        ]);

    public static readonly TagType[] All = [Door, Window];

    public string Name { get; }
    public string Block { get; }
    public bool Hexagon { get; }
    public string Layer { get; }
    public short Color { get; }

    // Raw sheet columns (excluding NUMBER) in sheet order.
    public (string Col, string Attr)[] Fields { get; }

    // Full sheet header — NUMBER + fields.
    public (string Col, string Attr)[] Columns =>
        [("NUMBER", "Symbol"), .. Fields];

    private TagType(string name, string block, bool hexagon, string layer, short color,
        (string Col, string Attr)[] fields)
    {
        Name = name; Block = block; Hexagon = hexagon;
        Layer = layer; Color = color; Fields = fields;
    }

    public static TagType? FromBlockName(string name) =>
        All.FirstOrDefault(t => t.Block.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static TagType FromName(string name) =>
        name == Window.Name ? Window : Door;
}
