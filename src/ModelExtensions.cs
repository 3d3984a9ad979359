using System.Linq;
using Gnostica.Game;
using Godot;
using Google.Protobuf.Collections;

namespace Gnostica.Client;

/// <summary>Extensions on the game model that the tabletop and the screens share.</summary>
public static class ModelExtensions
{
    /// <summary>The name of the node that occupies the board space, e.g. "bs_3_-1".</summary>
    public static string GetNodeName(this BoardSpace boardSpace) => $"bs_{boardSpace.X}_{boardSpace.Y}";

    /// <summary>
    /// The space the activated minion points at: one step from its own space toward the edge it
    /// faces; an upright minion points at its own space.
    /// </summary>
    public static BoardSpace GetBoardSpacePointedToByActivatedMinion(this MinionActivation activation)
    {
        var (x, y) = (activation.MinionBoardSpace.X, activation.MinionBoardSpace.Y);
        return activation.Minion.Orientation switch
        {
            MinionOrientation.North => new BoardSpace { X = x, Y = y - 1 },
            MinionOrientation.East => new BoardSpace { X = x + 1, Y = y },
            MinionOrientation.South => new BoardSpace { X = x, Y = y + 1 },
            MinionOrientation.West => new BoardSpace { X = x - 1, Y = y },
            _ => new BoardSpace { X = x, Y = y },
        };
    }

    /// <summary>
    /// True once a card's activations fill its slots, neither the last nor that of a card nested in
    /// them waits for a continuation (on a resumed turn the slots played before stand as continuation
    /// markers) and no drawn card waits to be played.
    /// </summary>
    public static bool AllFullyResolved(this RepeatedField<MinionActivation> activations, int expectedActivationCount)
        => activations.Count >= expectedActivationCount
           && !activations.WaitsForContinuation()
           && !activations.Any(a => a.Type == MinionActionType.UseDrawnCard && a.InnerAction?.InnerCard?.MinionActivations.Count is null or 0);

    /// <summary>True when the last activation, or the last of a nested card's at any depth, is a continuation.</summary>
    private static bool WaitsForContinuation(this RepeatedField<MinionActivation> activations)
        => activations.LastOrDefault()?.Type == MinionActionType.Continuation
           || activations.Any(a => a.InnerAction?.InnerCard?.MinionActivations.WaitsForContinuation() == true);

    /// <summary>
    /// The activations of the card nested in this activation (Fool, World), made empty where the
    /// activation carries none yet.
    /// </summary>
    public static RepeatedField<MinionActivation> EnsureInnerActivations(this MinionActivation activation)
    {
        activation.InnerAction ??= new Action();
        if (activation.InnerAction.ActionCase != Action.ActionOneofCase.InnerCard)
        {
            activation.InnerAction.InnerCard = new InnerCardAction();
        }
        return activation.InnerAction.InnerCard.MinionActivations;
    }

    /// <summary>
    /// Sets a minion's size from its ordinal: each player has 15 minions, ordinals 1-5 are small,
    /// 6-10 medium and 11-15 large.
    /// </summary>
    public static void SetToNaturalSize(this Gnostica.Game.Minion minion)
        => minion.Size = (MinionSize)(((int)minion.Id.Ordinal - 1) / 5 + 1);

    /// <summary>The upright minion image of a faction and size; null for an unspecified faction.</summary>
    public static Texture2D GetMinionUpTexture(this PlayerFaction faction, MinionSize size)
        => faction == PlayerFaction.Unspecified ? null : LoadMinionTexture(faction, size, MinionOrientation.Up);

    /// <summary>The board image of a minion piece, for its faction, size and orientation.</summary>
    public static Texture2D GetMinionCanvasTexture(this Components.Minion.Minion minion)
        => new CanvasTexture { DiffuseTexture = LoadMinionTexture(minion.Faction, minion.Size, minion.Orientation) };

    private static Texture2D LoadMinionTexture(PlayerFaction faction, MinionSize size, MinionOrientation orientation)
        => ResourceLoader.Load<Texture2D>(
            $"res://assets/minions/{faction.ToString().ToLowerInvariant()}_{size.ToString().ToLowerInvariant()}_{orientation.ToString().ToLowerInvariant()}.png");
}
