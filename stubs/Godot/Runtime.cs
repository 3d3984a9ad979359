// Stand-in for the Godot engine (not the engine): the main loop's part of nodes.
namespace Godot;

public partial class Node
{
    public void QueueFree() => GetParent()?.RemoveChild(this);
}
// TEMP until the runtime lands
public partial class Node
{
    public SceneTree GetTree() => Tree!;
}
