// Stand-in for the Godot engine (not the engine): how pushed input reaches nodes and areas under the pointer, written from the calls in src/.
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Godot;

public partial class Viewport
{
    private readonly HashSet<Area2D> _hovered = new();

    /// <summary>
    /// Delivers an event as the engine does: _Input on every node (last in tree order first), the
    /// controls (under the pointer), _UnhandledInput, then to the pickable areas under the pointer
    /// (mouse_entered, mouse_exited, input_event), each step only while no one has handled it.
    /// </summary>
    public void PushInput(InputEvent @event)
    {
        if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
        InputEvent.Current = @event;
        try
        {
            var nodes = InTreeOrder().Reverse().ToList();
            foreach (var node in nodes.Where(n => n.IsProcessingInput() && n.CanProcess()))
            {
                if (@event.IsAccepted) return;
                node._Input(@event);
            }
            if (@event.IsAccepted || DeliverGui(this, @event)) return;
            foreach (var node in nodes.Where(n => n.IsProcessingUnhandledInput() && n.CanProcess()))
            {
                if (@event.IsAccepted) return;
                node._UnhandledInput(@event);
            }
            if (@event is InputEventMouse) Pick(@event);
        }
        finally
        {
            InputEvent.Current = null;
        }
    }

    private void Pick(InputEvent @event)
    {
        var under = World2D.AreasIn(this)
            .Where(a => a.InputPickable && a.IsVisibleInTree() && a.CanProcess() && a.ContainsGlobalPoint(MousePosition))
            .ToList();
        foreach (var left in _hovered.Except(under).ToList())
        {
            _hovered.Remove(left);
            left.EmitSignal(Area2D.SignalName.MouseExited);
        }
        foreach (var entered in under.Where(a => _hovered.Add(a)))
        {
            entered.EmitSignal(Area2D.SignalName.MouseEntered);
        }
        foreach (var area in under)
        {
            if (@event.IsAccepted) return;
            area.EmitSignal(Area2D.SignalName.InputEvent, new Variant(this), new Variant(@event), 0);
        }
    }

    /// <summary>
    /// Hands the event to the visible controls, the last drawn first; a pointer event only to those
    /// under the pointer, in their own space.
    /// </summary>
    private static bool DeliverGui(Node node, InputEvent @event)
    {
        for (var i = node.GetChildCount() - 1; i >= 0; i--)
        {
            var child = node.GetChild(i);
            if (child is CanvasItem { Visible: false }) continue;
            if (DeliverGui(child, @event)) return true;
        }
        if (node is not Control control) return false;
        var given = @event;
        if (@event is InputEventMouse mouse)
        {
            if (!control.GetGlobalRect().HasPoint(mouse.Position)) return false;
            var local = (InputEventMouse)mouse.Duplicate();
            local.Position = control.GetGlobalTransform().AffineInverse() * mouse.Position;
            given = local;
        }
        // As in the engine, the gui_input signal first; the control's own _GuiInput unless the signal took the event.
        control.EmitSignal(Control.SignalName.GuiInput, new Variant(given));
        if (!@event.IsAccepted) control._GuiInput(given);
        return @event.IsAccepted;
    }
}

public partial class CanvasItem
{
    /// <summary>Visible, and so are all the canvas items above it, and the canvas layer it is drawn on.</summary>
    public bool IsVisibleInTree() => Visible && GetParent() switch
    {
        CanvasItem parent => parent.IsVisibleInTree(),
        CanvasLayer layer => layer.Visible,
        _ => true,
    };
}

public partial class Area2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName MouseExited = "mouse_exited";
        public static readonly StringName InputEvent = "input_event";
    }
}

public partial class Node
{
    public new partial class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ChildEnteredTree = "child_entered_tree";
        public static readonly StringName ChildExitingTree = "child_exiting_tree";
    }
}

public readonly partial record struct Callable
{
    /// <summary>A method of an object, by name: how a scene connects a signal to a script.</summary>
    public Callable(GodotObject target, StringName method)
    {
        var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new System.MissingMethodException(target.GetType().Name, method);
        var types = info.GetParameters().Select(p => p.ParameterType).Append(info.ReturnType).ToArray();
        _delegate = info.IsStatic ? info.CreateDelegate(Expression.GetDelegateType(types)) : info.CreateDelegate(Expression.GetDelegateType(types), target);
    }
}
