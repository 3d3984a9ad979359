/*
 * Shows a scrolling list of game actions, one row per action with an icon, a name and a summary.
 * Each time the panel becomes visible it fetches the full history over gRPC on a worker task. The
 * response is serialized to bytes and deferred to the main thread, where the list is rebuilt in
 * sequence order and scrolled to the end. Single live entries arrive through AppendEntry on the
 * same bytes-and-deferred path. They pull the view down only if it was already at the bottom. The
 * parent screen must set GameReference and may set the two resolvers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using Godot;
using Gnostica.Client.ScreenSupport;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Grpc.Core;

namespace Gnostica.Client.Screens.Tabletop;
using Game = Gnostica.Game.Game;

public partial class ActionHistoryPanel : PanelContainer
{
	private static readonly Color SeparatorColor = new(1, 1, 1, 0.8f);
	private const string SystemActorIconPath = "res://assets/ui_icons/system_actor.svg";
	private const string SystemActorName = "Game";
	private const string ActionUnavailable = "(action unavailable)";
	private const float IconSize = 28f;
	private const float NameColumnWidth = 120f;
	/// <summary>
	/// Tolerance in pixels for the bottom check, so a view a pixel or two short of the end still
	/// counts as at the bottom.
	/// </summary>
	private const float ScrollBottomEpsilon = 2f;

	private ScrollContainer _scrollContainer = null!;
	private VBoxContainer _grid = null!;
	/// <summary>
	/// Guards against a second request while one is in flight; the finally block clears it on
	/// success and on failure.
	/// </summary>
	private bool _isFetching;
	private bool _isScrolledToBottom;

	/// <summary>
	/// The game server address and game id needed for the lazy fetch.
	/// </summary>
	public GameReference? GameReference { get; set; }

	/// <summary>
	/// Delegate for resolving a player's faction. Set by the parent screen.
	/// </summary>
	public Func<string, PlayerFaction>? FactionResolver { get; set; }

	/// <summary>
	/// Delegate for resolving a player's name. Set by the parent screen.
	/// </summary>
	public Func<string, string>? NameResolver { get; set; }

	public override void _Ready()
	{
		_scrollContainer = GetNode<ScrollContainer>("%ScrollContainer");
		_grid = GetNode<VBoxContainer>("%GridContainer");

		// Subscribing alone misses the case where the node starts visible, because no change event
		// fires for that.
		VisibilityChanged += OnVisibilityChanged;

		// Fire on open if the panel was already visible when this node came alive.
		if (Visible)
		{
			OnVisibilityChanged();
		}
	}

	private void OnVisibilityChanged()
	{
		// Hiding the panel or reopening it during a fetch starts no new request.
		if (!Visible || _isFetching)
		{
			return;
		}

		FetchActionHistory();
	}

	private async void FetchActionHistory()
	{
		_isFetching = true;
		// GameReference must be set before the panel is shown; the value is captured here before
		// the work moves off the main thread.
		var gameRef = GameReference!;

		try
		{
			// The RPC runs on the thread pool, and the code after the await may also run there.
			// The handler is therefore queued with CallDeferred so all node changes happen on the
			// main thread.
			var responseBytes = await Task.Run(() => RequestActionHistoryAsync(gameRef));
			Callable.From<byte[]>(HandleActionHistoryResponse).CallDeferred(responseBytes.ToByteArray());
		}
		catch (RpcException ex)
		{
			Game.LogError($"GetActionHistory RPC failed: {ex}");
		}
		catch (Exception ex)
		{
			Game.LogError($"Unexpected error fetching action history: {ex}");
		}
		finally
		{
			// This is cleared once the handler is queued, not after the rows are built.
			_isFetching = false;
		}
	}

	private static async Task<GetActionHistoryResponse> RequestActionHistoryAsync(GameReference gameRef)
	{
		// Every request carries the user's bearer token and the game id as call metadata.
		var headers = new Metadata
		{
			{ "authorization", $"Bearer {Game.Instance.User.AccessToken}" },
			{ "x-game-id", gameRef.GameId },
		};
		var channel = Game.Instance.GetGameGrpcChannel(gameRef.GameServer);
		var client = new GameService.GameServiceClient(channel);
		return await client.GetActionHistoryAsync(new GetActionHistoryRequest(), headers);
	}

	private void HandleActionHistoryResponse(byte[] responseBytes)
	{
		GetActionHistoryResponse response;

		try
		{
			response = GetActionHistoryResponse.Parser.ParseFrom(responseBytes);
		}
		catch (Exception ex)
		{
			Game.LogError($"Failed to parse GetActionHistoryResponse: {ex}");
			return;
		}

		// An empty response keeps whatever rows are already shown instead of clearing them.
		if (response.Entries.Count == 0)
		{
			return;
		}

		PopulateGrid(response);
	}

	private void PopulateGrid(GetActionHistoryResponse response)
	{
		ClearGrid();

		// Ascending Sequence puts the oldest action at the top; filtered actions get no row and no
		// separator.
		foreach (var entry in response.Entries.OrderBy(e => e.Sequence))
		{
			if (!ActionHistoryHelpers.ShouldDisplayAction(entry.Action))
			{
				continue;
			}

			AddRow(entry);
		}

		ScrollToBottomDeferred();
	}

	private void ClearGrid()
	{
		foreach (var child in _grid.GetChildren())
		{
			// Children are detached right away, not only queued for freeing, so GetChildCount
			// drops to zero and the next AddRow adds no leading separator.
			_grid.RemoveChild(child);
			child.QueueFree();
		}
	}

	private void AddRow(ActionHistoryEntry entry)
	{
		var action = entry.Action;

		// Separators go only between rows, so the grid alternates row, separator, row.
		if (_grid.GetChildCount() > 0)
		{
			var separator = new HSeparator
			{
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				Modulate = SeparatorColor,
			};
			_grid.AddChild(separator);
		}

		var row = new HBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		row.AddThemeConstantOverride("separation", 12);

		row.AddChild(BuildIconColumn(action));
		row.AddChild(BuildNameColumn(action));
		row.AddChild(BuildSummaryColumn(action));

		_grid.AddChild(row);
	}

	/// <summary>
	/// Adds a live-appended row for an incoming ActionMessage. Safe to call from any thread;
	/// work is marshalled to the main thread via CallDeferred with ToByteArray (the pattern
	/// this codebase uses for thread-safe protobuf marshalling).
	/// </summary>
	public void AppendEntry(ActionHistoryEntry entry)
	{
		if (entry == null)
		{
			return;
		}

		Callable.From<byte[]>(AppendEntryOnMainThread).CallDeferred(entry.ToByteArray());
	}

	private void AppendEntryOnMainThread(byte[] entryBytes)
	{
		// The deferred call can run after the node was freed or before _Ready assigned the fields.
		if (!GodotObject.IsInstanceValid(this) || _grid == null || _scrollContainer == null)
		{
			return;
		}

		ActionHistoryEntry entry;

		try
		{
			entry = ActionHistoryEntry.Parser.ParseFrom(entryBytes);
		}
		catch (Exception ex)
		{
			Game.LogError($"Failed to parse ActionHistoryEntry for append: {ex}");
			return;
		}

		if (!ActionHistoryHelpers.ShouldDisplayAction(entry.Action))
		{
			return;
		}

		// Decide on scroll-follow based on where the panel sat BEFORE the new row lands.
		_isScrolledToBottom = IsScrolledToBottom();

		AddRow(entry);

		if (ActionHistoryHelpers.ShouldScrollToBottom(_isScrolledToBottom))
		{
			ScrollToBottomDeferred();
		}
	}

	/// <summary>
	/// True when the scroll position is at (or within a small epsilon of) the bottom. Used to
	/// decide whether an appended row should pull the list to the end.
	/// </summary>
	private bool IsScrolledToBottom()
	{
		var vScroll = _scrollContainer.GetVScrollBar();
		// This is the furthest scroll offset. For example, content of 800 with a page of 300 gives
		// 500, so with the epsilon any position from 498 up counts.
		var max = vScroll.MaxValue - vScroll.Page;

		if (max <= 0)
		{
			// Content doesn't overflow, so it's trivially at the bottom.
			return true;
		}

		return _scrollContainer.ScrollVertical >= max - ScrollBottomEpsilon;
	}

	private TextureRect BuildIconColumn(PlayerAction action)
	{
		var icon = new TextureRect
		{
			CustomMinimumSize = new Vector2(IconSize, IconSize),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};

		switch (action.ActorCase)
		{
			case PlayerAction.ActorOneofCase.Player:
				var faction = action.Player.Faction;

				// A faction on the action wins; the resolver is only a fallback. If the faction is
				// still unspecified, the icon keeps its size but shows no texture.
				if (faction == PlayerFaction.Unspecified)
				{
					faction = FactionResolver?.Invoke(action.Player.Id) ?? PlayerFaction.Unspecified;
				}

				if (faction != PlayerFaction.Unspecified)
				{
					var iconPath = ActionHistoryHelpers.GetFactionIconPath(faction);
					icon.Texture = GD.Load<Texture2D>(iconPath);
				}
				break;

			case PlayerAction.ActorOneofCase.System:
				icon.Texture = GD.Load<Texture2D>(SystemActorIconPath);
				break;
		}

		return icon;
	}

	private Label BuildNameColumn(PlayerAction action)
	{
		string name;

		switch (action.ActorCase)
		{
			case PlayerAction.ActorOneofCase.Player:
				var playerName = action.Player.Name;

				if (string.IsNullOrEmpty(playerName))
				{
					// The resolver may be unset, in which case a null name goes to TruncateName.
					playerName = NameResolver?.Invoke(action.Player.Id);
				}

				name = ActionHistoryHelpers.TruncateName(playerName);
				break;

			case PlayerAction.ActorOneofCase.System:
				name = SystemActorName;
				break;

			default:
				// An actor that is neither a player nor the system gets an empty label, which
				// still holds the column width.
				name = string.Empty;
				break;
		}

		return new Label
		{
			Text = name,
			CustomMinimumSize = new Vector2(NameColumnWidth, 0),
			ClipText = true,
			SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};
	}

	private Label BuildSummaryColumn(PlayerAction action)
	{
		string summary;

		try
		{
			// Any exception while summarizing becomes a placeholder, so one bad action doesn't
			// stop the remaining rows from being built.
			summary = ActionSummary.SummarizeAction(action, Game.Instance.User?.Id, NameResolver);
		}
		catch (Exception)
		{
			summary = ActionUnavailable;
		}

		return new Label
		{
			Text = summary,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
		};
	}

	private async void ScrollToBottomDeferred()
	{
		// Waiting one frame lets the layout take in the new rows, so the scroll bar's MaxValue
		// reflects them.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

		// The node may have been freed during that frame.
		if (!GodotObject.IsInstanceValid(this) || _scrollContainer == null)
		{
			return;
		}

		var vScroll = _scrollContainer.GetVScrollBar();
		_scrollContainer.ScrollVertical = (int)vScroll.MaxValue;
	}
}
