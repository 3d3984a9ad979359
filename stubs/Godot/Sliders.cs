// Stand-in for the Godot engine (not the engine): ranges and sliders, written from the calls in src/.
namespace Godot;

/// <summary>A control holding a number; setting Value to a new number emits value_changed.</summary>
public partial class Range : Control
{
    private double _value;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }

    public double Value
    {
        get => _value;
        set => SetAndEmit(ref _value, value, SignalName.ValueChanged, value);
    }
}

public partial class Slider : Range { }
