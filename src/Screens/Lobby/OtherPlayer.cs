/*
 * Panel for one lobby seat that shows the player's name, the faction minion in the player's colour
 * and a connection icon, or an empty seat when Player is null. Both the Player setter and _Ready
 * route through SetPlayer, so a Player assigned before the node is ready is shown once _Ready has
 * found the child nodes.
 */
using Godot;
using Gnostica.Game;
using System;

namespace Gnostica.Client.Screens.Lobby
{
	public partial class OtherPlayer : PanelContainer
	{
		/// <summary>
		/// Each panel loads both icons once, when it is constructed.
		/// </summary>
		private readonly Texture2D _connectedIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/connected.svg");
		private readonly Texture2D _disconnectedIcon = ResourceLoader.Load<Texture2D>("res://assets/ui_icons/disconnected.svg");

		private Player _player;
		public Player Player
		{
			get => _player;
			set
			{
				_player = value;
				// Before _Ready the label and texture fields are still null, so the display is
				// updated by _Ready's own SetPlayer call.
				if (IsNodeReady())
				{
					SetPlayer();
				}
			}
		}

		private TextureRect _minionTexture;
		private TextureRect _connectionState;
		private Label _playerName;

		private void SetPlayer()
		{
			if (Player == null)
			{
				_playerName.Text = "[ Empty Seat ]";
				// Frees the minion texture's first child if it has one; the ?. makes this do
				// nothing when there are no children.
				_minionTexture.GetChildOrNull<Node>(0)?.QueueFree();
				SetConnectionStateIcon(false);
			}
            else
            {
				_playerName.Text = Player.Name;
				_minionTexture.Texture = Player.Faction.GetMinionUpTexture(MinionSize.Large);
				_minionTexture.SelfModulate = Player.Color.GetGodotColor();
				SetConnectionStateIcon(Player.IsConnected);
			}
		}

		private void SetConnectionStateIcon(Boolean isConnected)
		{
			if (isConnected)
			{
				// if the player is marked as connected, use the connected icon
				this._connectionState.Texture = _connectedIcon;
				this._connectionState.SelfModulate = Colors.Yellow;
			}
			else
			{
				// otherwise, they're disconnected, so use the disconnected icon
				this._connectionState.Texture = _disconnectedIcon;
				this._connectionState.SelfModulate = Colors.LightGray;
			}
		}


		public override void _Ready()
		{
			_playerName = GetNode<Label>("%Name");
			_minionTexture = GetNode<TextureRect>("%MinionTexture");
			_connectionState = GetNode<TextureRect>("%ConnectionStateIcon");
			SetPlayer();
		}
	}
}
