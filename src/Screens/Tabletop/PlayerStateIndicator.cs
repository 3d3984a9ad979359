using System.Linq;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>
/// A player's live state: a connected or disconnected icon and a line naming the states that
/// hold (eliminated, current turn, final turn announced, first player). The whole indicator glows
/// while it is that player's turn.
/// </summary>
public partial class PlayerStateIndicator : HBoxContainer
{
    private readonly ShaderMaterial _activePlayerMaterial = ResourceLoader.Load<ShaderMaterial>("res://scenes/components/active_player_shader_material.tres", cacheMode: ResourceLoader.CacheMode.Reuse);
    private readonly Texture2D _connectedIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/connected.svg", cacheMode: ResourceLoader.CacheMode.Reuse);
    private readonly Texture2D _disconnectedIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/disconnected.svg", cacheMode: ResourceLoader.CacheMode.Reuse);

    private TextureRect _connectionIcon = null!;
    private Label _state = null!;
    private Player? _player;

    /// <summary>Before the node is ready the value is only stored; _Ready shows it.</summary>
    public Player Player
    {
        set
        {
            _player = value;
            if (IsNodeReady())
                ShowState();
        }
    }

    public override void _Ready()
    {
        _connectionIcon = GetNode<TextureRect>("%ConnectionIcon");
        _state = GetNode<Label>("%State");
        if (_player != null)
            ShowState();
    }

    private void ShowState()
    {
        var player = _player!;
        _connectionIcon.Texture = player.IsConnected ? _connectedIcon : _disconnectedIcon;
        _state.Text = string.Join(", ", new[]
            {
                (player.IsEliminated, "Eliminated"),
                (player.IsCurrentTurn, "Current turn"),
                (player.HasAnnouncedFinalTurn, "Final turn"),
                (player.IsFirstPlayer, "First player"),
            }
            .Where(state => state.Item1)
            .Select(state => state.Item2));
        Material = player.IsCurrentTurn ? _activePlayerMaterial : null;
    }
}
