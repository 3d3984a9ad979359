/*
 * Screen for browsing and joining open games through a GameHubClient. _Ready looks up the scene
 * nodes, subscribes to the hub client's list and join results and to the list's selection changes,
 * then requests the open games straight away. Each hub result handler defers its UI work with
 * CallDeferred, and _ExitTree removes every subscription added in _Ready. A successful join is
 * re-raised as this screen's GameJoined event, and closing raises ScreenClosed, leaving navigation
 * to whoever listens.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using Gnostica.Client.Networking;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Godot;

namespace Gnostica.Client.Screens.JoinGame
{
	public partial class JoinGame : Node2D
	{
		/// <summary>
		/// This screen owns this instance, and every request and result event on the page goes
		/// through it.
		/// </summary>
		private readonly GameHubClient _gameHubClient = new GameHubClient();
		private Button _joinButton;
		private AvailableGames _gamesList;
		private LineEdit _passwordTextBox;
		private Button _refreshButton;
		private MarginContainer _contentContainer;
		private AudioStreamPlayer _uiAcceptSfx;
		private AudioStreamPlayer _uiPrimarySfx;
		private AudioStreamPlayer _uiBackSfx;

		public event EventHandler<GameReferenceEventArgs> GameJoined;
		public event EventHandler ScreenClosed;


		public override void _Ready()
		{
			Input.SetCustomMouseCursor(ResourceLoader.Load<Texture>("res://assets/cursors/player_default.png"));

			_contentContainer = GetNode<MarginContainer>("%Content");
			_joinButton = GetNode<Button>("%Join");
			_gamesList = GetNode<AvailableGames>("%AvailableGames");
			_passwordTextBox = GetNode<LineEdit>("%Password");
			_refreshButton = GetNode<Button>("%Refresh");
			_uiAcceptSfx = GetNode<AudioStreamPlayer>("%UIAcceptSfx");
			_uiPrimarySfx = GetNode<AudioStreamPlayer>("%UIPrimarySfx");
			_uiBackSfx = GetNode<AudioStreamPlayer>("%UIBackSfx");

			_gameHubClient.OpenGamesListReceived += OnGetOpenGamesCompleted;
			_gameHubClient.OpenGamesRetrievalFailed += OnGetOpenGamesFailed;
			_gameHubClient.GameJoined += OnGameJoined;
			_gameHubClient.GameJoinFailed += OnGameJoinFailed;
			_gamesList.SelectedGameChanged += OnSelectedGameChanged;

			// Sizes the content once now, because SizeChanged only reports later resizes.
			OnWindowResized();
			GetTree().Root.SizeChanged += OnWindowResized;

			// Loads the list on entry, which also disables Join until a game is selected.
			OnRefreshClicked();
		}

		public override void _ExitTree()
		{
			_gameHubClient.OpenGamesListReceived-= OnGetOpenGamesCompleted;
			_gameHubClient.OpenGamesRetrievalFailed-= OnGetOpenGamesFailed;

			_gameHubClient.GameJoined -= OnGameJoined;
			_gameHubClient.GameJoinFailed -= OnGameJoinFailed;

			_gamesList.SelectedGameChanged -= OnSelectedGameChanged;
			GetTree().Root.SizeChanged -= OnWindowResized;
		}

		private void OnJoinClicked()
		{
			GameReference selectedGame = _gamesList.GetSelectedGame();

			if (selectedGame == null)
			{
				return;
			}

			// Join stays disabled while the request is pending, so a second join cannot be sent
			// meanwhile; OnGameJoinFailed turns it back on after a failure.
			_joinButton.Disabled = true;

			_uiPrimarySfx.Play();

			_gameHubClient.JoinGame(selectedGame.Id, _passwordTextBox.Text);
		}

		private void OnGameSelected(int index)
		{
			// A negative index means nothing is selected, so -1 disables Join and 0 enables it.
			_joinButton.Disabled = index < 0;
		}

		private void OnRefreshClicked()
		{
			_uiAcceptSfx.Play();
			// Refresh stays disabled until the completed or failed handler turns it back on.
			_refreshButton.Disabled = true;
			_gamesList.ShowError("Loading...");
			_joinButton.Disabled = true;

			_gameHubClient.GetOpenGames();
		}

		private void OnGetOpenGamesCompleted(object sender, GameReferenceListEventArgs e)
		{
			// The hub result is applied through CallDeferred, so the buttons and list are changed
			// at idle time rather than inside the hub callback.
			Callable.From(() =>
			{
				_refreshButton.Disabled = false;

				// no games?  update the UI...
				if (!e.GameReferenceList.Any())
				{
					_gamesList.ShowError("No open games found.");
					return;
				}

				// An empty result returns before this line, so it keeps the "No open games found."
				// message and leaves the previous GameReferences as they were.
				_gamesList.GameReferences = e.GameReferenceList.ToArray();
			}).CallDeferred();
		}

		private void OnGetOpenGamesFailed(object sender, EventArgs e)
		{
			Callable.From(() =>
			{
				_gamesList.ShowError("Failed to load open games.");
				_refreshButton.Disabled = false;
			}).CallDeferred();
		}

		private void OnGameJoined(object? sender, GameReferenceEventArgs e)
		{
			Callable.From(() =>
			{
				GameJoined.Invoke(this, e);
			}).CallDeferred();
		}

		private void OnGameJoinFailed(object sender, EventArgs e)
		{
			Callable.From(() =>
			{
				_gamesList.ShowError("Failed to join game.");
				_joinButton.Disabled = false;
			}).CallDeferred();
		}

		private void OnSelectedGameChanged(object? sender, EventArgs e)
		{
			var selectedGame = _gamesList.GetSelectedGame();
			_joinButton.Disabled = selectedGame == null;
		}

		private void OnCloseClicked()
		{
			_uiBackSfx.Play();
			ScreenClosed?.Invoke(this, EventArgs.Empty);
		}

		private void OnWindowResized()
		{
			_contentContainer.Size = GetTree().Root.Size;
		}
	}
}
