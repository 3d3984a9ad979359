// Stands in for Godot's source generators: the members they would write for the client's scripts, which the host compiles without them.
using Godot;

namespace Gnostica.Client.Components.Card;

public partial class Card
{
    /// <summary>The names of the card's own signals.</summary>
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName FaceChangeAnimationCompleted = "FaceChangeAnimationCompleted";
    }
}
