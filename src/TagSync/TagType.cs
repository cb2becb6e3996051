/*
 * Defines two tag kinds, door and window, each pairing a block name with its layer, color, a
 * hexagon flag and the attribute fields that make up its schedule columns. Static lookups map a
 * block name or a display name back to one of these shared instances.
 */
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

    /// <summary>
    /// FromBlockName searches only this array, so a new kind must be listed here to be found.
    /// </summary>
    public static readonly TagType[] All = [Door, Window];

    public string Name { get; }
    public string Block { get; }
    public bool Hexagon { get; }
    public string Layer { get; }
    public short Color { get; }

    // Data fields (excluding NUMBER) in schedule column order: attribute tag, column label.
    public (string Tag, string Label)[] Fields { get; }

    // Full schedule header — NUMBER + fields.
    public (string Tag, string Label)[] Columns =>
        [("NUMBER", "Symbol"), .. Fields];

    private TagType(string name, string block, bool hexagon, string layer, short color,
        (string Tag, string Label)[] fields)
    {
        Name = name; Block = block; Hexagon = hexagon;
        Layer = layer; Color = color; Fields = fields;
    }

    /// <summary>
    /// Returns null when no block matches, and case is ignored, so "door_tag" finds Door.
    /// </summary>
    public static TagType? FromBlockName(string name) =>
        All.FirstOrDefault(t => t.Block.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Exact, case-sensitive match on the window name; any other string, including "window", yields
    /// Door.
    /// </summary>
    public static TagType FromName(string name) =>
        name == Window.Name ? Window : Door;
}
