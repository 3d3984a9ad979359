/*
 * Runs the client's screen flow and background music from one root node. The welcome, create-game,
 * join-game, lobby and tabletop screens are created on demand and added hidden. A fade-out/in
 * transition shows the new screen at its midpoint, and the screens it replaces are then
 * unsubscribed and freed. Screen events come back here to choose the next screen, and closing any
 * screen returns to a fresh welcome screen. The _inTabletop and _isGameOver flags decide which
 * music plays, and a full-screen overlay shows the chosen shader effect.
 */
using Godot;
using System;
using System.Linq;
using Gnostica.Client.Screens.Welcome;
using Gnostica.Client.Screens.JoinGame;
using Gnostica.Client.Screens.CreateGame;
using Gnostica.Client.Screens.Lobby;
using Gnostica.Client.Screens.Tabletop;
using Welcome = Gnostica.Client.Screens.Welcome.Welcome;

namespace Gnostica.Client;

public partial class Main : Node2D
{
    /// <summary>
    /// Parent for every fader and for each screen created after startup. The first welcome screen
    /// is added to this node instead.
    /// </summary>
    private Node2D _sceneAnchor;

    private CanvasLayer _fullScreenOverlay;
    private ColorRect _fullScreenShader;

    // Scenes
    private PackedScene _sceneTransition;
    private PackedScene _sceneWelcome;

    private CreateGame _createGame;
    private JoinGame _joinGame;
    private Welcome _welcome;
    private Lobby _lobby;
    private Tabletop _tabletop;

    // Audio
    private AudioStreamPlayer _pregameMusic;
    private AudioStreamPlayer _ingameMusic;
    private AudioStreamPlayer _gameOverMusic;
    private MusicOptions _musicOptions;
    private bool _inTabletop;
    private bool _isGameOver;

    /// <summary>
    /// Kept in a field so the lambda can refer to itself and detach after firing once. One field
    /// serves every transition, so each new transition overwrites it.
    /// </summary>
    private EventHandler _fadeOutEventHandler;
    private EventHandler _fadeInEventHandler;
    private static readonly Color FogColor = new(0x11111180);

    public override void _Ready()
    {
        _sceneAnchor = GetNode<Node2D>("%SceneAnchor");
        _fullScreenOverlay = GetNode<CanvasLayer>("%FullScreenOverlay");
        _fullScreenShader = GetNode<ColorRect>("%FullScreenShader");

        _sceneTransition = ResourceLoader.Load<PackedScene>("res://scenes/fade_out_in.tscn");
        _sceneWelcome = ResourceLoader.Load<PackedScene>("res://scenes/screens/welcome/welcome.tscn");

        _pregameMusic = GetNode<AudioStreamPlayer>("%PregameMusic");
        _ingameMusic = GetNode<AudioStreamPlayer>("%IngameMusic");
        _gameOverMusic = GetNode<AudioStreamPlayer>("%GameOverMusic");

        EventBus.ScreenEffectChanged += OnScreenEffectChanged;
        EventBus.MusicOptionsChanged += OnMusicOptionsChanged;

        var audioOptions = new AudioOptions();
        var videoOptions = new VideoOptions();
        _musicOptions = new MusicOptions();
        // Both flags are still false here, so this starts the pregame playlist if it has any
        // enabled tracks.
        RebuildMusicStreams();

        CreateWelcomeScene();
        // Only this first welcome screen is a direct child of Main. Later ones go under the scene
        // anchor, and RemoveWelcomeScene frees either.
        AddChild(_welcome);
    }

    public override void _ExitTree()
    {
        EventBus.ScreenEffectChanged -= OnScreenEffectChanged;
        EventBus.MusicOptionsChanged -= OnMusicOptionsChanged;
    }

    // ----------------------------------------------------------
    // Private Methods
    // ----------------------------------------------------------

    #region Private Methods

    private void OnMusicOptionsChanged(object sender, EventArgs _)
    {
        RebuildMusicStreams();
    }

    /// <summary>
    /// Swaps in fresh pregame and in-game playlists, then plays the one that fits the current
    /// state. Outside the tabletop, pregame music plays, or stays silent when its playlist is null.
    /// In the tabletop, a game that is over keeps its game-over track without restarting it.
    /// Otherwise the new in-game playlist starts. The game-over player keeps its own stream and is
    /// never rebuilt.
    /// </summary>
    private void RebuildMusicStreams()
    {
        _pregameMusic.Stream = BuildPlaylist(MusicPlaylistGroup.Pregame);
        _ingameMusic.Stream = BuildPlaylist(MusicPlaylistGroup.Ingame);

        if (!_inTabletop)
        {
            _gameOverMusic.Stop();
            _ingameMusic.Stop();
            // A null stream means every pregame track is disabled, so the player is stopped rather
            // than played.
            if (_pregameMusic.Stream != null)
            {
                _pregameMusic.Play();
            }
            else
            {
                _pregameMusic.Stop();
            }
            return;
        }

        _pregameMusic.Stop();
        if (_isGameOver)
        {
            _ingameMusic.Stop();
            // A change of options while the game-over track plays leaves it running instead of
            // restarting it.
            if (!_gameOverMusic.Playing)
            {
                _gameOverMusic.Play();
            }
            return;
        }

        if (_ingameMusic.Stream != null)
        {
            _gameOverMusic.Stop();
            _ingameMusic.Play();
        }
        else
        {
            _gameOverMusic.Stop();
            _ingameMusic.Stop();
        }
    }

    /// <summary>
    /// Keeps the library tracks of the given group that the music options enable. With three
    /// enabled tracks, StreamCount is 3 and slots 0 to 2 are filled in library order.
    /// </summary>
    private AudioStreamPlaylist BuildPlaylist(MusicPlaylistGroup group)
    {
        var tracks = MusicLibrary.Tracks
            .Where(track => track.Playlist == group && _musicOptions.IsTrackEnabled(track.Id))
            .ToList();

        // Callers treat a null playlist as silence for that group.
        if (tracks.Count == 0)
            return null;

        var playlist = new AudioStreamPlaylist
        {
            Loop = true,
            StreamCount = tracks.Count
        };

        for (int i = 0; i < tracks.Count; i++)
            playlist.SetListStream(i, ResourceLoader.Load<AudioStream>(tracks[i].ResourcePath));

        return playlist;
    }

    /// <summary>
    /// Only creates the screen and subscribes to it. The caller must add it to the tree.
    /// </summary>
    private void CreateWelcomeScene()
    {
        _welcome = _sceneWelcome.Instantiate<Welcome>();
        _welcome.JoinGameClicked += OnJoinGameClicked;
        _welcome.GameRejoined += OnGameRejoined;
        _welcome.NewGameClicked += OnNewGameClicked;
    }

    /// <summary>
    /// Unsubscribes before freeing and clears the field, so a second call does nothing. Transitions
    /// can therefore call every Remove method whether or not that screen exists.
    /// </summary>
    private void RemoveWelcomeScene()
    {
        if (_welcome != null)
        {
            _welcome.JoinGameClicked -= OnJoinGameClicked;
            _welcome.GameRejoined -= OnGameRejoined;
            _welcome.NewGameClicked -= OnNewGameClicked;
            _welcome.QueueFree();
            _welcome = null;
        }
    }

    /// <summary>
    /// The join screen goes into the tree hidden at once. It is shown, and the welcome screen
    /// freed, only when the fader reports that it has faded out.
    /// </summary>
    private void OnJoinGameClicked(object sender, EventArgs _)
    {
        var fader = _sceneTransition.Instantiate<FadeOutIn>();
        var sceneJoinGame = ResourceLoader.Load<PackedScene>("res://scenes/screens/join_game/join_game.tscn");
        _joinGame = sceneJoinGame.Instantiate<JoinGame>();
        _joinGame.GameJoined += OnGameJoined;
        _joinGame.ScreenClosed += OnScreenClosed;
        _fadeOutEventHandler = (_, _) =>
        {
            fader.FadedOut -= _fadeOutEventHandler;
            _joinGame.Visible = true;
            RemoveWelcomeScene();
        };
        fader.FadedOut += _fadeOutEventHandler;

        _sceneAnchor.AddChild(fader);
        _joinGame.Visible = false;
        _sceneAnchor.AddChild(_joinGame);
    }

    /// <summary>
    /// Follows the same fade pattern as OnJoinGameClicked, with the create-game screen.
    /// </summary>
    private void OnNewGameClicked(object sender, EventArgs _)
    {
        var fader = _sceneTransition.Instantiate<FadeOutIn>();
        var sceneCreateGame = ResourceLoader.Load<PackedScene>("res://scenes/screens/create_game/create_game.tscn");
        _createGame = sceneCreateGame.Instantiate<CreateGame>();
        _createGame.GameCreated += OnGameCreated;
        _createGame.ScreenClosed += OnScreenClosed;
        _fadeOutEventHandler = (_, _) =>
        {
            fader.FadedOut -= _fadeOutEventHandler;
            _createGame.Visible = true;
            RemoveWelcomeScene();
        };
        fader.FadedOut += _fadeOutEventHandler;

        _sceneAnchor.AddChild(fader);
        _createGame.Visible = false;
        _sceneAnchor.AddChild(_createGame);
    }

    /// <summary>
    /// Lobby states go to the lobby and in-progress games go to the tabletop. Any other lifecycle
    /// does nothing, so the welcome screen stays.
    /// </summary>
    private void OnGameRejoined(object sender, GameReferenceEventArgs e)
    {
        var gameReference = e.GameReference;
        if (gameReference.Lifecycle == Gnostica.Game.GameLifecycle.LobbyOpen ||
            gameReference.Lifecycle == Gnostica.Game.GameLifecycle.LobbyClosed)
        {
            JoinGameLobby(gameReference);
        }
        else if (gameReference.Lifecycle == Gnostica.Game.GameLifecycle.InProgress)
        {
            JoinGameInProgress(gameReference);
        }
    }

    private void OnGameStarted(object sender, GameReferenceEventArgs e)
    {
        JoinGameInProgress(e.GameReference);
    }

    private void OnGameCreated(object sender, GameReferenceEventArgs e)
    {
        JoinGameLobby(e.GameReference);
    }

    private void OnGameJoined(object sender, GameReferenceEventArgs e)
    {
        JoinGameLobby(e.GameReference);
    }

    /// <summary>
    /// Saves the game reference before the transition starts. At the fade-out midpoint it frees
    /// whichever of the create, join or welcome screens exist, since the lobby can be reached from
    /// any of them.
    /// </summary>
    private void JoinGameLobby(Gnostica.Game.Hub.GameReference gameReference)
    {
        var fader = _sceneTransition.Instantiate<FadeOutIn>();
        CurrentGame.Save(gameReference);

        var scene = ResourceLoader.Load<PackedScene>("res://scenes/screens/lobby/lobby.tscn");
        _lobby = scene.Instantiate<Lobby>();
        _lobby.GameReference = gameReference;
        _lobby.ScreenClosed += OnScreenClosed;
        _lobby.GameStarted += OnGameStarted;
        _fadeOutEventHandler = (_, _) =>
        {
            fader.FadedOut -= _fadeOutEventHandler;
            _lobby.Visible = true;
            RemoveCreateGameScene();
            RemoveJoinGameScene();
            RemoveWelcomeScene();
        };
        fader.FadedOut += _fadeOutEventHandler;

        _sceneAnchor.AddChild(fader);
        _lobby.Visible = false;
        _sceneAnchor.AddChild(_lobby);
    }

    private void RemoveCreateGameScene()
    {
        if (_createGame != null)
        {
            _createGame.GameCreated -= OnGameCreated;
            _createGame.ScreenClosed -= OnScreenClosed;
            _createGame.QueueFree();
            _createGame = null;
        }
    }

    private void RemoveJoinGameScene()
    {
        if (_joinGame != null)
        {
            _joinGame.GameJoined -= OnGameJoined;
            _joinGame.ScreenClosed -= OnScreenClosed;
            _joinGame.QueueFree();
            _joinGame = null;
        }
    }

    /// <summary>
    /// Uses two fader events. Fade-out sets the music state and frees the lobby and welcome
    /// screens. Fade-in calls Go only once the tabletop is fully revealed.
    /// </summary>
    private void JoinGameInProgress(Gnostica.Game.Hub.GameReference gameReference)
    {
        var fader = _sceneTransition.Instantiate<FadeOutIn>();
        CurrentGame.Save(gameReference);

        var scene = ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/tabletop.tscn");
        _tabletop = scene.Instantiate<Tabletop>();
        _tabletop.GameReference = gameReference;
        _tabletop.ScreenClosed += OnScreenClosed;
        _tabletop.GameOverShown += OnGameOverShown;
        _fadeOutEventHandler = (_, _) =>
        {
            fader.FadedOut -= _fadeOutEventHandler;
            // Clears any game-over state left from an earlier game, so a later options change
            // plays in-game music.
            _inTabletop = true;
            _isGameOver = false;
            // These steps repeat the in-tabletop branch of RebuildMusicStreams, without rebuilding
            // the playlists.
            _gameOverMusic.Stop();
            _pregameMusic.Stop();
            if (_ingameMusic.Stream != null)
                _ingameMusic.Play();
            _tabletop.Visible = true;
            RemoveLobbyScene();
            RemoveWelcomeScene();
        };
        _fadeInEventHandler = (_, _) =>
        {
            fader.FadedIn -= _fadeInEventHandler;
            _tabletop.Go();
        };
        fader.FadedOut += _fadeOutEventHandler;
        fader.FadedIn += _fadeInEventHandler;

        _sceneAnchor.AddChild(fader);
        _tabletop.Visible = false;
        _sceneAnchor.AddChild(_tabletop);
    }

    private void RemoveLobbyScene()
    {
        if (_lobby != null)
        {
            _lobby.ScreenClosed -= OnScreenClosed;
            _lobby.GameStarted -= OnGameStarted;
            _lobby.QueueFree();
            _lobby = null;
        }
    }

    /// <summary>
    /// Setting the flag makes a later RebuildMusicStreams keep the game-over track instead of
    /// switching back to in-game music.
    /// </summary>
    private void OnGameOverShown(object sender, EventArgs _)
    {
        _isGameOver = true;
        _ingameMusic.Stop();
        _gameOverMusic.Play();
    }

    /// <summary>
    /// Handles ScreenClosed from the create, join, lobby and tabletop screens alike. It builds a
    /// new welcome screen, and at the midpoint removes all four screens. Only the tabletop removal
    /// touches the music.
    /// </summary>
    private void OnScreenClosed(object sender, EventArgs _)
    {
        var fader = _sceneTransition.Instantiate<FadeOutIn>();
        CreateWelcomeScene();
        _fadeOutEventHandler = (_, _) =>
        {
            fader.FadedOut -= _fadeOutEventHandler;
            _welcome.Visible = true;
            RemoveCreateGameScene();
            RemoveJoinGameScene(); 
            RemoveLobbyScene();
            RemoveTabletopScene();
        };
        fader.FadedOut += _fadeOutEventHandler;

        _sceneAnchor.AddChild(fader);
        _welcome.Visible = false;
        _sceneAnchor.AddChild(_welcome);
    }

    /// <summary>
    /// Clears both flags and restarts pregame music before freeing the tabletop. This repeats the
    /// non-tabletop branch of RebuildMusicStreams.
    /// </summary>
    private void RemoveTabletopScene()
    {
        if (_tabletop != null)
        {
            _inTabletop = false;
            _isGameOver = false;
            _gameOverMusic.Stop();
            _ingameMusic.Stop();
            if (_pregameMusic.Stream != null)
                _pregameMusic.Play();
            _tabletop.ScreenClosed -= OnScreenClosed;
            _tabletop.GameOverShown -= OnGameOverShown;
            _tabletop.QueueFree();
            _tabletop = null;
        }
    }

    /// <summary>
    /// Crt and Fog each load a shader material and show the overlay. Fog also tints the rect with
    /// FogColor. Any other effect clears the material and hides the overlay.
    /// </summary>
    private void OnScreenEffectChanged(object sender, ScreenEffectEventArgs e)
    {
        switch (e.ScreenEffect)
        {
            case ScreenEffectType.Crt:
                _fullScreenShader.Color = Colors.White;
                _fullScreenShader.Material 
                    = ResourceLoader.Load<ShaderMaterial>("res://assets/shaders/crt_effect_material.tres");
                _fullScreenOverlay.Visible = true;
                break;
            case ScreenEffectType.Fog:
                _fullScreenShader.Color = FogColor;
                _fullScreenShader.Material
                    = ResourceLoader.Load<ShaderMaterial>("res://assets/shaders/fog_effect_material.tres");
                _fullScreenOverlay.Visible = true;
                break;
            default:
                _fullScreenShader.Color = Colors.White;
                _fullScreenShader.Material = null;
                _fullScreenOverlay.Visible = false;
                break;
        }
    }
    #endregion
}
