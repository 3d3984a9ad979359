/*
 * Drives the welcome screen: on ready it resolves its scene nodes by unique name, subscribes to
 * the hub client's events and starts a login attempt with the flag true, then lays out the corner
 * widgets and does so again on every root window resize. Each hub callback defers its UI changes
 * through Callable.CallDeferred. These switch the screen between a logged-out state (login button,
 * "Login..." menu item) and a logged-in state (new and join buttons, server version, logout item).
 * After a successful login, a saved game reference is looked up with the hub, and its lifecycle
 * decides whether a rejoin button is offered. Button presses play a sound and raise the screen's
 * public events for a caller to handle.
 */
using System;
using Godot;
using Gnostica.Client.Networking;
using Gnostica.Client.Screens.Options;
using Gnostica.Game;
using Gnostica.Game.Hub;

namespace Gnostica.Client.Screens.Welcome
{
    public partial class Welcome : Node2D
    {
        /// <summary>
        /// Item ids placed on the avatar popup; OnAvatarMenuItemPressed switches on them, so they
        /// must stay distinct and match the ids passed to AddItem.
        /// </summary>
        private const int AVATAR_MENU_LOGIN = 100;
        private const int AVATAR_MENU_LOGOUT = 101;

        private Button _loginButton;
        private Button _newGameButton;
        private Button _joinGameButton;
        private Button _rejoinGameButton;

        private Button _optionsButton;

        private MarginContainer _contentContainer;

        private Label _welcomeLabel;
        private Label _clientVersionLabel;
        private Label _serverVersionLabel;

        private MenuButton _avatarButton;

        /// <summary>
        /// Its handlers are attached in _Ready and detached in _ExitTree.
        /// </summary>
        private readonly GameHubClient _gameHubClient = new GameHubClient();

        private AudioStreamPlayer _uiAcceptSfx;
        private AudioStreamPlayer _uiBackSfx;
        private AudioStreamPlayer _uiPrimarySfx;

        private PackedScene _optionsScene;

        /// <summary>
        /// Set only when the hub returns a game whose lifecycle allows rejoining;
        /// OnRejoinGamePressed passes it on unchanged.
        /// </summary>
        private Gnostica.Game.Hub.GameReference _gameToRejoin;

        /// <summary>
        /// Holds the most recently opened panel; OnOptionsClosed works from the sender rather than
        /// this field.
        /// </summary>
        private OptionsPanel _optionsPanel;

        /// <summary>
        /// Invoked when the user request to join a new game.
        /// </summary>
        public event EventHandler JoinGameClicked;

        /// <summary>
        /// Invoked when the user requests to create a new game.
        /// </summary>
        public event EventHandler NewGameClicked;

        /// <summary>
        /// Event fired when a game is rejoined.
        /// </summary>
        public event EventHandler<GameReferenceEventArgs> GameRejoined;

        /// <summary>
        /// Nodes are fetched with "%" unique names, so each must be marked unique in the scene. Hub
        /// handlers are attached before LoginToHub so that a result raised during that call is not
        /// missed.
        /// </summary>
        public override void _Ready()
        {
            Input.SetCustomMouseCursor(ResourceLoader.Load<Texture>("res://assets/cursors/player_default.png"));

            _clientVersionLabel = GetNode<Label>("%ClientVersion");
            _serverVersionLabel = GetNode<Label>("%ServerVersion");

            _optionsScene = ResourceLoader.Load<PackedScene>("res://scenes/screens/options/options_panel.tscn");

            _optionsButton = GetNode<Button>("%Options");

            _contentContainer = GetNode<MarginContainer>("%Content");
            _loginButton = GetNode<Button>("%Login");
            _newGameButton = GetNode<Button>("%NewGame");
            _joinGameButton = GetNode<Button>("%JoinGame");
            _rejoinGameButton = GetNode<Button>("%RejoinGame");
            _welcomeLabel = GetNode<Label>("%WelcomeText");

            _avatarButton = GetNode<MenuButton>("%Avatar");

            _avatarButton.GetPopup().IdPressed += OnAvatarMenuItemPressed;

            _uiAcceptSfx = GetNode<AudioStreamPlayer>("%UIAcceptSfx");
            _uiBackSfx = GetNode<AudioStreamPlayer>("%UIBackSfx");
            _uiPrimarySfx = GetNode<AudioStreamPlayer>("%UIPrimarySfx");

            _gameHubClient.HubLoginFailed += OnHubLoginFailed;
            _gameHubClient.HubLoginSucceeded += OnHubLoginSucceeded;
            _gameHubClient.GameReferenceReceived += OnHubGetGameCompleted;
            _gameHubClient.GameReferenceRetrievalFailed += OnHubGetGameFailed;

            // Reads the version from the project setting application/config/version.
            _clientVersionLabel.Text = $"Client v{ProjectSettings.GetSetting("application/config/version")}";

            // Login to the GAme Hub
            _gameHubClient.LoginToHub(true);

            // Called once directly because SizeChanged only fires when the size later changes.
            OnWindowResized();

            GetTree().Root.SizeChanged += OnWindowResized;
        }

        /// <summary>
        /// Popup ids arrive as long; an id matching neither constant does nothing.
        /// </summary>
        private void OnAvatarMenuItemPressed(long id)
        {
            switch (id)
            {
                case AVATAR_MENU_LOGIN:
                    OnLoginPressed();
                    return;

                case AVATAR_MENU_LOGOUT:
                    Game.Game.Instance.LogoutUser();
                    // After logging out, reuses the login-failed handler to put the UI in the
                    // logged-out state without waiting for a hub event.
                    OnHubLoginFailed(this, EventArgs.Empty);
                    return;
            }
        }

        private void OnHubLoginFailed(object sender, EventArgs e)
        {
            // The UI work is deferred so it runs during the main loop's idle time instead of
            // inside the event raise.
            Callable.From(() =>
            {
                _welcomeLabel.Text = "Welcome, Player! Please Log in.";

                _serverVersionLabel.Visible = false;
                _newGameButton.Visible = false;
                _joinGameButton.Visible = false;
                _rejoinGameButton.Visible = false;
                // Re-enables the button that OnLoginPressed disabled, so a failed attempt can be
                // retried.
                _loginButton.Visible = true;
                _loginButton.Disabled = false;

                var popup = _avatarButton.GetPopup();
                // Cleared before adding so repeated results leave a single item in the menu.
                popup.Clear();
                popup.AddItem("Login...", AVATAR_MENU_LOGIN);

            }).CallDeferred();
        }

        private void OnHubLoginSucceeded(object sender, EventArgs e)
        {
            Callable.From(() =>
            {
                _welcomeLabel.Text = "Welcome, " + Gnostica.Game.Game.Instance.User.DisplayName + "!";
                _serverVersionLabel.Text = "Server v" + _gameHubClient.ServerVersion;

                _serverVersionLabel.Visible = true;
                _loginButton.Visible = false;
                _newGameButton.Visible = true;
                _joinGameButton.Visible = true;

                var popup = _avatarButton.GetPopup();
                popup.Clear();
                popup.AddItem("Logout (" + Game.Game.Instance.User.DisplayName + ")", AVATAR_MENU_LOGOUT);

                // A null result skips the hub request, so the rejoin button keeps whatever
                // visibility it already had.
                var gameReference = CurrentGame.Load();
                if (gameReference != null)
                {
                     _gameHubClient.GetGame(gameReference.Id, gameReference.GameId);
                }

            }).CallDeferred();
        }

        /// <summary>
        /// Detaches the handlers attached in _Ready.
        /// </summary>
        public override void _ExitTree()
        {
            _avatarButton.GetPopup().IdPressed -= OnAvatarMenuItemPressed;

            _gameHubClient.HubLoginFailed -= OnHubLoginFailed;
            _gameHubClient.HubLoginSucceeded -= OnHubLoginSucceeded;
            _gameHubClient.GameReferenceReceived -= OnHubGetGameCompleted;
            _gameHubClient.GameReferenceRetrievalFailed -= OnHubGetGameFailed;
        }

        private void OnLoginPressed()
        {
            _uiPrimarySfx.Play();

            // Stays disabled until a failure re-enables it, so repeated presses can't start
            // several requests; success hides the button instead.
            _loginButton.Disabled = true;

            // Login to the GAme Hub
            _gameHubClient.LoginToHub(false);
        }

        private void OnNewGamePressed()
        {
            _uiPrimarySfx.Play();
            this.NewGameClicked?.Invoke(this, EventArgs.Empty);
        }

        private void OnJoinGamePressed()
        {
            _uiPrimarySfx.Play();
            this.JoinGameClicked?.Invoke(this, EventArgs.Empty);
        }

        private void OnRejoinGamePressed()
        {
            _uiPrimarySfx.Play();
            // The button is only made visible after _gameToRejoin is set, so the event normally
            // carries a game.
            GameRejoined?.Invoke(this, new GameReferenceEventArgs
            {
                GameReference = _gameToRejoin
            });
        }

        private void OnOptionsPressed()
        {
            _uiAcceptSfx.Play();
            // Each press instantiates a new panel, so several can be open at once while the field
            // keeps only the latest.
            _optionsPanel = _optionsScene.Instantiate<OptionsPanel>();
            _optionsPanel.OnClosed += OnOptionsClosed;
            // Centres the panel in the window: a 1920x1080 window and a 600x400 panel give
            // position (660, 340).
            _optionsPanel.Position = (Vector2)GetTree().Root.Size / 2 - _optionsPanel.Size / 2;
            AddChild(_optionsPanel);
        }

        private void OnOptionsClosed(object sender, EventArgs _)
        {
            // The panel that closed is the sender, not always the last one opened. It is
            // unsubscribed before freeing so the queued-for-deletion panel keeps no reference back
            // to this screen.
            var panel = (OptionsPanel)sender;
            panel.OnClosed -= OnOptionsClosed;
            _uiBackSfx.Play();
            panel.QueueFree();
        }

        private void OnHubGetGameCompleted(object sender, GameReferenceEventArgs e)
        {
            Callable.From(() =>
            {
                var gameReference = e.GameReference;

                // Only lobby-open, lobby-closed and in-progress games are offered for rejoining;
                // any other lifecycle hides the button.
                if (gameReference.Lifecycle == GameLifecycle.LobbyOpen ||
                    gameReference.Lifecycle == GameLifecycle.LobbyClosed ||
                    gameReference.Lifecycle == GameLifecycle.InProgress)
                {
                    _gameToRejoin = e.GameReference;

                    _rejoinGameButton.Text = "Rejoin (" + gameReference.Name + ")";
                    _rejoinGameButton.Visible = true;
                }
                else
                {
                    _rejoinGameButton.Visible = false;
                }

            }).CallDeferred();
        }

        private void OnHubGetGameFailed(object sender, EventArgs e)
        {
            Callable.From(() =>
            {
                _rejoinGameButton.Visible = false;
            }).CallDeferred();
        }

        /// <summary>
        /// Anchors widgets with fixed pixel margins from the window edges. With a 1920-wide window
        /// and a 48-wide avatar, the avatar goes to x = 1920 - 48 - 64 = 1808. A 40-wide options
        /// button then sits 32 pixels to its left at 1808 - 32 - 40 = 1736.
        /// </summary>
        private void OnWindowResized()
        {
            var mainWindowSize = GetTree().Root.Size;

            _contentContainer.Size = mainWindowSize;

            _avatarButton.Position = new Vector2(mainWindowSize.X - _avatarButton.Size.X - 64, 64);
            _optionsButton.Position = new Vector2(_avatarButton.Position.X - 32 - _optionsButton.Size.X, 64);

            // The client label's bottom edge sits 128 pixels above the window bottom and the
            // server label's 64 pixels above it, so the server version appears below the client
            // version.
            _clientVersionLabel.Position = new Vector2(mainWindowSize.X - _clientVersionLabel.Size.X - 64, mainWindowSize.Y - _clientVersionLabel.Size.Y - 128);
            _serverVersionLabel.Position = new Vector2(mainWindowSize.X - _serverVersionLabel.Size.X - 64, mainWindowSize.Y - _serverVersionLabel.Size.Y - 64);
        }
    }
}
