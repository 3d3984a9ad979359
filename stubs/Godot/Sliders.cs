// Stand-in for the Godot engine (not the engine): ranges and sliders, written from the calls in src/.
namespace Godot;

/// <summary>A control holding a number; setting Value here emits nothing (scenes connect value_changed).</summary>
public partial class Range : Control
{
    public double Value { get; set; }
}

public partial class Slider : Range { }
