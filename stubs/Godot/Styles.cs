// Stand-in for the Godot engine (not the engine): style boxes, size flags and colours from text, written from the calls in src/.
using System.Collections.Generic;

namespace Godot;

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; }
}

/// <summary>A box drawn with a flat colour and borders.</summary>
public partial class StyleBoxFlat : StyleBox
{
    public Color BorderColor { get; set; }
    public int BorderWidthBottom { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthTop { get; set; }
    public bool DrawCenter { get; set; } = true;
}

public partial class Control
{
    private readonly Dictionary<StringName, StyleBox> _styleboxOverrides = new();

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxOverrides[name] = stylebox;
}

public readonly partial record struct Color
{
    /// <summary>A colour from "#rrggbb" or "#rrggbbaa".</summary>
    public Color(string code) : this(0, 0, 0) => this = FromHtml(code);

    /// <summary>A colour packed as 0xRRGGBBAA.</summary>
    public Color(uint rgba) : this((rgba >> 24) / 255f, (rgba >> 16 & 0xff) / 255f, (rgba >> 8 & 0xff) / 255f, (rgba & 0xff) / 255f) { }
}
