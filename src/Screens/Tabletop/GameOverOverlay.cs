/*
 * Fills and shows the end-of-game standings overlay. ShowVictory clears the grid, orders the
 * players with RankPlayers and adds one row per player. It then shows the overlay and focuses the
 * exit button. The button is subscribed in _Ready and unsubscribed in _ExitTree, and its press is
 * relayed as ExitGameRequested.
 */
using Gnostica.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gnostica.Client.Screens.Tabletop;

public partial class GameOverOverlay : ColorRect
{
    /// <summary>
    /// Each row adds four cells in this order: marker, minion, points and name. The grid needs
    /// exactly four columns for the rows to line up.
    /// </summary>
    private const float MarkerColumnWidth = 64f;
    private const float MinionColumnWidth = 96f;
    private const float PointsColumnWidth = 96f;
    private const float NameColumnWidth = 640f;
    private const int GridFontSize = 48;

    private readonly Texture2D _crownTexture = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/crown.svg");

    private readonly ShaderMaterial _announceFinalTurnMaterial =
        ResourceLoader.Load<ShaderMaterial>("res://scenes/components/announce_final_turn_shader_material.tres");

    private GridContainer _standingsGrid;
    private Button _exitGameButton;

    public event EventHandler ExitGameRequested;

    public override void _Ready()
    {
        _standingsGrid = GetNode<GridContainer>("%StandingsGrid");
        _exitGameButton = GetNode<Button>("%ExitGameButton");

        _exitGameButton.Pressed += OnExitGamePressed;
    }

    public override void _ExitTree()
    {
        _exitGameButton.Pressed -= OnExitGamePressed;
    }

    public void ShowVictory(VictoryGameState victory)
    {
        foreach (var child in _standingsGrid.GetChildren())
        {
            // The deletion is deferred, so a repeated ShowVictory still drops earlier rows before
            // it adds new ones.
            child.QueueFree();
        }

        foreach (var player in RankPlayers(victory.State.Players, victory.VictoriousPlayer.Id))
        {
            AddPlayerRow(player, player.Id == victory.VictoriousPlayer.Id);
        }

        Show();
        // Focusing the button lets a keyboard or gamepad confirm the exit straight away.
        _exitGameButton.GrabFocus();
    }

    /// <summary>
    /// The winner comes first whatever their points. The others follow by PointTotal from high to
    /// low, and ties keep the input order. For example, A=5, B=7, C=7 and D=3 with D as winner
    /// gives D, B, C, A. First throws if no player has the winner's Id.
    /// </summary>
    internal static IReadOnlyList<Player> RankPlayers(IEnumerable<Player> players, string victoriousPlayerId)
    {
        var playersList = players.ToList();
        var victoriousPlayer = playersList.First(player => player.Id == victoriousPlayerId);
        // The index is taken before Where, so it is each player's position in the full list.
        var others = playersList
            .Select((player, turnOrder) => new { Player = player, TurnOrder = turnOrder })
            .Where(entry => entry.Player.Id != victoriousPlayerId)
            .OrderByDescending(entry => entry.Player.PointTotal)
            .ThenBy(entry => entry.TurnOrder)
            .Select(entry => entry.Player);

        return new[] { victoriousPlayer }.Concat(others).ToList();
    }

    private void AddPlayerRow(Player player, bool isWinner)
    {
        // A non-winner still gets an empty marker cell so that the columns stay aligned.
        var markerTexture = new TextureRect
        {
            Texture = isWinner ? _crownTexture : null,
            Material = isWinner ? _announceFinalTurnMaterial : null,
            CustomMinimumSize = new Vector2(MarkerColumnWidth, MarkerColumnWidth),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _standingsGrid.AddChild(markerTexture);

        var minionTexture = new TextureRect
        {
            Texture = player.Faction.GetMinionUpTexture(MinionSize.Large),
            SelfModulate = player.Color.GetGodotColor(),
            CustomMinimumSize = new Vector2(MinionColumnWidth, MinionColumnWidth),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _standingsGrid.AddChild(minionTexture);

        var pointsLabel = new Label
        {
            Text = player.PointTotal.ToString(),
            CustomMinimumSize = new Vector2(PointsColumnWidth, 0f),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        pointsLabel.AddThemeFontSizeOverride("font_size", GridFontSize);
        _standingsGrid.AddChild(pointsLabel);

        var nameLabel = new Label
        {
            Text = player.Name,
            CustomMinimumSize = new Vector2(NameColumnWidth, 0f),
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Ignore
        };
        nameLabel.AddThemeFontSizeOverride("font_size", GridFontSize);
        _standingsGrid.AddChild(nameLabel);
    }

    private void OnExitGamePressed()
    {
        ExitGameRequested?.Invoke(this, EventArgs.Empty);
    }
}
