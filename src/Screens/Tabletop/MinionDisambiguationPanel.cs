/*
 * Shows the minions standing on a minion action's destination board space over that space's card
 * image, and lets the player pick one of them. Board and player data come from Tabletop's
 * GameState, so Tabletop must be set before the layout runs. Setting either property before the
 * node is ready only stores it, and _Ready then applies both. Minions are matched to the
 * selectable list by owner id and ordinal. A click on a matching minion is raised again as
 * MinionSelected.
 */
using System;
using System.Linq;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

public partial class MinionDisambiguationPanel : Node2D
{
    /// <summary>
    /// Applied to each minion instance, so the panel's minions draw above nodes with a lower
    /// ZIndex.
    /// </summary>
    private const int Z_INDEX_FOR_DISAMBIGUATE = 100;

    /// <summary>
    /// Loaded once per panel, and every minion node is instantiated from this scene.
    /// </summary>
    private readonly PackedScene _minionScene = ResourceLoader.Load<PackedScene>(
        "res://scenes/components/minion/minion.tscn"
    );

    private Game.Minion[]? _selectableMinions;
    private Game.MinionActivation? _minionActivation;
    private Sprite2D? _background;
    private Label? _title;

    public event EventHandler<MinionEventArgs>? MinionSelected;

    /// <summary>
    /// After ready, each assignment subscribes to clicks and enables clicking on the nodes that
    /// match the new list.
    /// </summary>
    public Game.Minion[]? SelectableMinions
    {
        get { return _selectableMinions; }
        set
        {
            _selectableMinions = value;
            if (IsNodeReady())
                SetInteractionStates();
        }
    }

    /// <summary>
    /// Each assignment after ready replaces the minion nodes on the background with those of the
    /// new destination, clickable as the selectable list says.
    /// </summary>
    public Game.MinionActivation? MinionActivation
    {
        get { return _minionActivation; }
        set
        {
            _minionActivation = value;
            if (IsNodeReady())
            {
                SetTitleText();
                UpdateLayout();
                SetInteractionStates();
            }
        }
    }

    public Tabletop? Tabletop { get; set; }

    /// <summary>
    /// The nodes are fetched first because the three calls after them dereference _background and
    /// _title.
    /// </summary>
    public override void _Ready()
    {
        _background = GetNode<Sprite2D>("%Background");
        _title = GetNode<Label>("%Title");
        SetTitleText();
        UpdateLayout();
        SetInteractionStates();
    }

    public override void _ExitTree()
    {
        // Detaches the handler from the same nodes SetInteractionStates picks, using the list as
        // it stands at exit.
        foreach (var minionComponent in _background!.GetChildren(false).Cast<Components.Minion.Minion>())
        {
            if (_selectableMinions is not null
                && (
                    _selectableMinions.Any(m => m.Id.OwnerId.Equals(minionComponent.OwnerId) &&
                                       m.Id.Ordinal == minionComponent.Ordinal)
                )
            )
                minionComponent.Clicked -= OnMinionClicked;
        }
    }

    private void UpdateLayout()
    {
        if (_minionActivation is null)
            return;

        // The minions of an earlier layout make way for this one's.
        foreach (var oldMinion in _background!.GetChildren(false).OfType<Gnostica.Client.Components.Minion.Minion>())
        {
            // RemoveChild detaches the node now, while QueueFree only deletes it at the end of the
            // frame, so SnapMinionLayout sees only the new minions.
            _background.RemoveChild(oldMinion);
            oldMinion.QueueFree();
        }

        // First throws if no board space has the destination's X and Y.
        var destinationBoardSpace = Tabletop!.GameState!.Board.First(bs => bs.X == _minionActivation.DestinationBoardSpace.X && bs.Y == _minionActivation.DestinationBoardSpace.Y);

        // A space without a card shows the wasteland image.
        if (destinationBoardSpace.Card is null)
            _background!.Texture = ResourceLoader.Load<Texture2D>("res://assets/wasteland/wasteland.png");
        else
            _background!.Texture = ResourceLoader.Load<Texture2D>(destinationBoardSpace.Card.Id.GetCardImageResourcePath());

        foreach (Game.Minion minion in destinationBoardSpace.Minions)
        {
            var minionInstance = _minionScene.Instantiate<Gnostica.Client.Components.Minion.Minion>();
            minionInstance.OwnerId = minion.Id.OwnerId;
            minionInstance.Ordinal = minion.Id.Ordinal;
            minionInstance.Size = minion.Size;
            minionInstance.Orientation = minion.Orientation;
            minionInstance.ZIndex = Z_INDEX_FOR_DISAMBIGUATE;

            // Faction and colour come from the player whose id equals the minion's owner id.
            var controllingPlayer = Tabletop!.GameState!.Players.First(p => p.Id.Equals(minion.Id.OwnerId));
            minionInstance.Faction = controllingPlayer.Faction;
            minionInstance.Color = controllingPlayer.Color;

            _background.AddChild(minionInstance);
        }

        SnapMinionLayout();
    }

    private void SnapMinionLayout()
    {
        var minions = _background!
            .GetChildren(false)
            .OfType<Gnostica.Client.Components.Minion.Minion>()
            .ToList();

        if (minions.Count == 0)
            return;

        // The first minion's size is used as the cell size for every minion.
        var minionSize = minions[0].GetSize();

        // MinionLayout places the minions inside a 270 by 270 area and returns a position for each
        // one.
        foreach (var (minion, position) in MinionLayout.GetMinionPositions(minions, new Vector2(270, 270), minionSize.X, minionSize.Y)) {
            minion.Position = position;
        }
    }

    private void SetTitleText()
    {
        // A null activation, or any other action type, leaves the title empty.
        _title!.Text = _minionActivation?.Type switch {
            Game.MinionActionType.Grow => "Click a minion to grow it.",
            Game.MinionActionType.Shrink => "Click a minion to shrink it.",
            Game.MinionActionType.Convert => "Click a minion to convert it.",
            _ => "",
        };
    }

    private void SetInteractionStates()
    {
        // With no list, the nodes keep their current handlers and permitted interactions.
        if (_selectableMinions is null)
            return;

        foreach (var minionNode in _background!.GetChildren(false).OfType<Node>())
        {
            if (minionNode is Components.Minion.Minion minionComponent
                    && _selectableMinions.Any(m => m.Id.OwnerId.Equals(minionComponent.OwnerId) &&
                                       m.Id.Ordinal == minionComponent.Ordinal)
            )
            {
                // Unsubscribed first, so calling this again keeps one subscription a node.
                minionComponent.Clicked -= OnMinionClicked;
                minionComponent.Clicked += OnMinionClicked;
                // The bitwise OR adds Click and keeps any interactions already permitted.
                minionComponent.PermittedInteractions |= Client.Components.InteractionFlags.Click;
            }
        }
    }

    private void OnMinionClicked(object? sender, MinionEventArgs e)
    {
        // Forwards the minion's event args unchanged, with the panel as sender.
        MinionSelected?.Invoke(this, e);
    }
}
