/*
 * Displays one opponent's public state at the tabletop: name, state indicator, faction minion
 * images tinted in the player's colour, hand size, stash counts per minion size, and score against
 * the target. _Ready resolves the unique-named child nodes and then renders. The Player setter
 * re-renders only once the node is ready, so a player assigned earlier is rendered by _Ready
 * instead. UpdateInGame refreshes only the values that change during play. The class also reports
 * global positions of its card and minion icons, and it controls which minion-size rects accept
 * interactions.
 */
using System;
using System.Linq;
using Godot;
using Gnostica.Client.Components;
using Gnostica.Game;

namespace Gnostica.Client.Screens.Tabletop;

public partial class OtherPlayer : VBoxContainer
{
    private Label _name;
    private PlayerStateIndicator _playerStateIndicator;
    private Sprite2D _factionImageSmall;
    private Sprite2D _factionImageMedium;
    private Sprite2D _factionImageLarge;
    private Label _handSize;
    private Label _smallMinionCount;
    private Label _mediumMinionCount;
    private Label _largeMinionCount;
    private ScoreIndicator _scoreIndicator;
    private ShaderMaterial _activePlayerMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_player_shader_material.tres", cacheMode: ResourceLoader.CacheMode.Reuse);
    private readonly Texture2D _connectedIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/connected.svg", cacheMode: ResourceLoader.CacheMode.Reuse);
    private readonly Texture2D _disconnectedIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/disconnected.svg", cacheMode: ResourceLoader.CacheMode.Reuse);
    private OtherPlayerMinionRect _smallMinionRect;
    private OtherPlayerMinionRect _mediumMinionRect;
    private OtherPlayerMinionRect _largeMinionRect;

    public static readonly Vector2 CardScale = new Vector2(0.2966f, 0.2966f);
    /// <summary>
    /// Read only in _Ready, so it must be set before the node enters the tree; later changes are
    /// not passed on to the score indicator.
    /// </summary>
    public GameLength TargetScore { get; set; }
    private Player _player;

    public Player Player
    {
        get => _player;
        set
        {
            // The child fields stay null until _Ready, so rendering here before the node is ready
            // would fail; _Ready calls SetPlayer itself.
            _player = value;
            if (IsNodeReady())
            {
                SetPlayer();
            }
        }
    }

    public override void _Ready()
    {
        _name = GetNode<Label>("%Name");
        _playerStateIndicator = GetNode<PlayerStateIndicator>("%PlayerStateIndicator");
        _factionImageSmall = GetNode<Sprite2D>("%FactionImageSmall");
        _factionImageMedium = GetNode<Sprite2D>("%FactionImageMedium");
        _factionImageLarge = GetNode<Sprite2D>("%FactionImageLarge");
        _handSize = GetNode<Label>("%HandSize");
        _smallMinionCount = GetNode<Label>("%SmallMinionCount");
        _mediumMinionCount = GetNode<Label>("%MediumMinionCount");
        _largeMinionCount = GetNode<Label>("%LargeMinionCount");
        _scoreIndicator = GetNode<ScoreIndicator>("%ScoreIndicator");
        _smallMinionRect = GetNode<OtherPlayerMinionRect>("%SmallMinionRect");
        _mediumMinionRect = GetNode<OtherPlayerMinionRect>("%MediumMinionRect");
        _largeMinionRect = GetNode<OtherPlayerMinionRect>("%LargeMinionRect");
        _scoreIndicator.TargetScore = TargetScore;
        // SetPlayer dereferences Player, so a player must already be assigned when the node
        // becomes ready, or this throws.
        SetPlayer();
    }

    private void SetPlayer()
    {
        _name.Text = Player.Name;
        SetPlayerFaction();
        SetPlayerStateIndicator();
        SetPlayerHandSize();
        SetPlayerMinionCounts();
        SetPlayerScore();
        _smallMinionRect.Player = _player;
        _mediumMinionRect.Player = _player;
        _largeMinionRect.Player = _player;
    }

    /// <summary>
    /// Unlike the Player setter, this skips the name and the faction images, so they keep the
    /// values from the last SetPlayer call. It also expects the node to be ready.
    /// </summary>
    public void UpdateInGame(Player p)
    {
        _player = p;
        SetPlayerStateIndicator();
        SetPlayerHandSize();
        SetPlayerMinionCounts();
        SetPlayerScore();
        _smallMinionRect.Player = _player;
        _mediumMinionRect.Player = _player;
        _largeMinionRect.Player = _player;
    }

    private void SetPlayerStateIndicator()
    {
        _playerStateIndicator.Player = _player;
    }

    private void SetPlayerHandSize()
    {
        // For example, a hand of 5 cards shows "x 5".
        _handSize.Text = $"x {_player.Hand.Count}";
    }

    private void SetPlayerMinionCounts()
    {
        // Counts only the stash, scanning it once per size; a size with no minions shows "x 0".
        _smallMinionCount.Text = $"x {_player.Stash.Count(m => m.Size == MinionSize.Small)}";
        _mediumMinionCount.Text = $"x {_player.Stash.Count(m => m.Size == MinionSize.Medium)}";
        _largeMinionCount.Text = $"x {_player.Stash.Count(m => m.Size == MinionSize.Large)}";
    }

    private void SetPlayerFaction()
    {
        _factionImageSmall.Texture = _player.Faction.GetMinionUpTexture(MinionSize.Small);
        _factionImageMedium.Texture = _player.Faction.GetMinionUpTexture(MinionSize.Medium);
        _factionImageLarge.Texture = _player.Faction.GetMinionUpTexture(MinionSize.Large);
        Color color = _player.Color.GetGodotColor();
        // One colour is applied to all three sprites through SelfModulate, which tints each sprite
        // but not its children.
        _factionImageSmall.SelfModulate = _factionImageMedium.SelfModulate = _factionImageLarge.SelfModulate = color;
    }

    private void SetPlayerScore()
    {
        _scoreIndicator.CurrentScore = _player.PointTotal;
    }

    public Vector2 GetCardIconGlobalPosition()
    {
        // The icon sits 43 pixels in from the control's top-left corner on both axes.
        const int inset = 43;
        return new Vector2(GlobalPosition.X + inset, GlobalPosition.Y + inset);
    }

    public Vector2 GetMinionIconGlobalPosition(MinionSize minionSize)
    {
        const int inset = 43;
        // Each size step moves 90 pixels right, based on the enum's numeric value. For a size
        // whose value is 1, X = GlobalPosition.X + 90 + 43.
        int sizeOffset = (int)minionSize * 90;
        return new Vector2(GlobalPosition.X + sizeOffset + inset, GlobalPosition.Y + inset);
    }

    public void SetPermittedInteractions(MinionSize minionSize, InteractionFlags flags)
    {
        // Flags are applied only when the stash holds at least one minion of that size. Otherwise
        // the rect keeps its earlier permissions, so call ClearPermittedInteractions first to
        // start from a clean state. Sizes outside these three cases change nothing.
        switch (minionSize)
        {
            case MinionSize.Small:
                if (Player.Stash.Any(m => m.Size == MinionSize.Small))
                {
                    _smallMinionRect.PermittedInteractions = flags;
                }
                break;
            case MinionSize.Medium:
                if (Player.Stash.Any(m => m.Size == MinionSize.Medium))
                {
                    _mediumMinionRect.PermittedInteractions = flags;
                }
                break;
            case MinionSize.Large:
                if (Player.Stash.Any(m => m.Size == MinionSize.Large))
                {
                    _largeMinionRect.PermittedInteractions = flags;
                }
                break;
        }
    }

    public void ClearPermittedInteractions()
    {
        _smallMinionRect.PermittedInteractions = InteractionFlags.None;
        _mediumMinionRect.PermittedInteractions = InteractionFlags.None;
        _largeMinionRect.PermittedInteractions = InteractionFlags.None;
    }

    /// <summary>
    /// True as soon as any one of the three rects has a non-None flag set.
    /// </summary>
    public bool HasPermittedMinionInteractions()
    {
        return _smallMinionRect.PermittedInteractions != InteractionFlags.None || _mediumMinionRect.PermittedInteractions != InteractionFlags.None || _largeMinionRect.PermittedInteractions != InteractionFlags.None;
    }
}
