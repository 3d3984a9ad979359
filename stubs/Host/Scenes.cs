// Stands in for the client's scene files, which are not written: the signal connections and the
// settings each scene would give the node the scene loader instantiates.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Gnostica.Client;

internal static class Scenes
{
    /// <summary>The script methods a scene connects to its root's own signals, by script class name.</summary>
    private static readonly Dictionary<string, (StringName Signal, string Method)[]> Connections = new()
    {
        ["Card"] = [(Area2D.SignalName.MouseEntered, "OnMouseEntered"), (Area2D.SignalName.MouseExited, "OnMouseExited"),
            (Area2D.SignalName.InputEvent, "OnInputEvent"), (Node.SignalName.ChildExitingTree, "OnChildExitingTree")],
        ["Minion"] = [(Area2D.SignalName.MouseEntered, "OnMouseEntered"), (Area2D.SignalName.MouseExited, "OnMouseExited"),
            (Area2D.SignalName.InputEvent, "OnInputEvent")],
        ["Wasteland"] = [(Node.SignalName.ChildExitingTree, "OnChildExitingTree")],
        ["Stash"] = [(Node.SignalName.ChildExitingTree, "OnChildExitingTree")],
        ["CardPlayZone"] = [(Node.SignalName.ChildEnteredTree, "ChildChanged"), (Node.SignalName.ChildExitingTree, "ChildChanged")],
        ["Discard"] = [(Area2D.SignalName.InputEvent, "OnInputEvent")],
        ["AuctionPile"] = [(Area2D.SignalName.InputEvent, "OnInputEvent")],
    };

    /// <summary>The script methods a scene connects to its children's signals (path from the root), made once the root is ready.</summary>
    private static readonly Dictionary<string, (string Path, StringName Signal, string Method)[]> ChildConnections = new()
    {
        ["Lobby"] = [("%Auction", BaseButton.SignalName.Toggled, "OnAuctionChanged"),
            ("%IsLobbyOpen", BaseButton.SignalName.Toggled, "OnLobbyStateChanged")],
    };

    [ModuleInitializer]
    internal static void Register() => PackedScene.Instantiated += Load;

    private static void Load(Node node)
    {
        // Minions sit on physics layer 2, apart from the cards on layer 1.
        if (node is Components.Minion.Minion minion) minion.CollisionLayer = 2;
        // A card's image is a canvas texture whose diffuse image the card sets.
        if (node is Components.Card.Card card) card.AddChild(new Sprite2D { Name = "CardImage", Texture = new CanvasTexture() });
        // The tabletop's action history panel starts hidden, as its toggle button starts up.
        if (node is Screens.Tabletop.Tabletop table) table.AddChild(new Screens.Tabletop.ActionHistoryPanel { Name = "ActionHistoryPanel", Visible = false });
        // Its auction panel holds the auction's card play zone, which the panel and the tabletop both name.
        if (node is Screens.Tabletop.Tabletop auctionTable)
        {
            var auction = new Screens.Tabletop.Auction { Name = "Auction" };
            auction.AddChild(new Screens.Tabletop.CardPlayZone { Name = "AuctionCardPlayZone" });
            auctionTable.AddChild(auction);
        }
        // The create game screen's seat choices, none selected: each item's id is its seat count, two to six.
        if (node is Screens.CreateGame.CreateGame create)
        {
            var seats = create.GetNode<OptionButton>("%Seats");
            for (var count = 2; count <= 6; count++) seats.AddItem($"{count} players", count);
        }
        // The welcome screen offers no game until the hub knows the player, nor a rejoin until it confirms the game.
        if (node is Screens.Welcome.Welcome welcome)
        {
            welcome.GetNode<Label>("%ServerVersion").Visible = false;
            foreach (var button in new[] { "%NewGame", "%JoinGame", "%RejoinGame" }) welcome.GetNode<Button>(button).Visible = false;
        }
        // The lobby's game lengths: each item's id is its GameLength.
        if (node is Screens.Lobby.Lobby lobby)
        {
            var lengths = lobby.GetNode<OptionButton>("%GameLength");
            foreach (var length in new[] { Game.GameLength.Short, Game.GameLength.Standard, Game.GameLength.Long }) lengths.AddItem(length.ToString(), (int)length);
        }
        foreach (var (signal, method) in Connections.GetValueOrDefault(node.GetType().Name, []))
        {
            node.Connect(signal, new Callable(node, method));
        }
        // Here the root's _Ready makes the children its scene would hold (GetNode), so they are connected on the next frame.
        foreach (var (path, signal, method) in ChildConnections.GetValueOrDefault(node.GetType().Name, []))
        {
            Callable.From(() => node.GetNodeOrNull<Node>(path)?.Connect(signal, new Callable(node, method))).CallDeferred();
        }
    }
}
