/*
 * Shows a player's unplaced minions as scene nodes laid out in a grid, with one row per minion
 * size and one column per minion of that size. A list of game-side minion models runs alongside
 * the child nodes, and the two are matched by owner id and ordinal. Adding a minion instantiates a
 * node and places it after those of the same size already held. When a minion node leaves the
 * tree, its model is dropped and the remaining minions of that size are packed left again in
 * ordinal order.
 */
using System.Collections.Generic;
using System.Linq;
using Gnostica.Client.Components;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

public partial class Stash : MarginContainer {
    /// <summary>
    /// Every minion node is created from this scene.
    /// </summary>
    private PackedScene _minionScene = ResourceLoader.Load<PackedScene>("res://scenes/components/minion/minion.tscn");
    private List<Minion> _minions { get; } = new();
    public Player OwningPlayer { get; set; }
    
    public void Clear() {
        foreach (var child in GetChildren(false)) {
            RemoveChild(child);
            child.QueueFree();
        }
       _minions.Clear();
    }
    
    public void AddMinion(Minion m) {
        // Requires OwningPlayer to be set, because faction and color are copied from it.
        var minionNode = _minionScene.Instantiate<global::Gnostica.Client.Components.Minion.Minion>();
        
        minionNode.Size = m.Size;
        minionNode.Faction = OwningPlayer.Faction;
        minionNode.Color = OwningPlayer.Color;
        minionNode.Ordinal = m.Id.Ordinal;
        minionNode.OwnerId = m.Id.OwnerId;
        minionNode.Orientation = m.Orientation;
        // The column is the number of same-size minions held before this one is added, and the row
        // comes from the size's numeric value. For the second minion of a size with value 2, x =
        // 1*90+45 = 135 and y = 1*90+50 = 140.
        minionNode.Position = new Vector2(_minions.Count(mn => mn.Size == m.Size) * 90 + 45, ((int)m.Size - 1) * 90 + 50);
        
        _minions.Add(m);
        AddChild(minionNode);
    }

    public void RemoveMinion(Minion m) {
        _minions.Remove(m);
        
        var node = GetChildren(false)
            .OfType<global::Gnostica.Client.Components.Minion.Minion>()
            .FirstOrDefault(node => node.OwnerId.Equals(m.Id.OwnerId) && node.Ordinal == m.Id.Ordinal);
        
        if (node is null) return;

        // The node is detached from the stash but not freed here.
        RemoveChild(node);
    }

    public void SetPermittedInteractions(InteractionFlags permittedInteractions) {
        // Cast throws if any child is not a minion node.
        foreach (var node in GetChildren(false).Cast<global::Gnostica.Client.Components.Minion.Minion>()) {
            node.PermittedInteractions = permittedInteractions;
        }
    }
    
    public void SetPermittedInteractions(MinionSize size, InteractionFlags permittedInteractions) {
        foreach (var node in GetChildren(false).Cast<global::Gnostica.Client.Components.Minion.Minion>()) {
            if (node.Size == size) {
                node.PermittedInteractions = permittedInteractions;
            }
        }
    }
    
    private void OnChildExitingTree(Node child) {
        if (child is not global::Gnostica.Client.Components.Minion.Minion n) return;

        var m = _minions.FirstOrDefault(m => m.Id.Ordinal == n.Ordinal && m.Id.OwnerId.Equals(n.OwnerId));

        if (m is not null) {
            _minions.Remove(m);
        }
        
        // The exiting node may still be listed as a child, so it is excluded by reference before
        // the others are repositioned.
        var nodes = GetChildren(false)
            .OfType<global::Gnostica.Client.Components.Minion.Minion>()
            .Where(node => node.Size == n.Size && node != n)
            .OrderBy(node => node.Ordinal)
            .ToList();

        for (var i = 0; i < nodes.Count; i++) {
            // Uses the same row and column spacing as AddMinion, but columns follow ordinal order,
            // not the order in which minions were added.
            nodes[i].Position = new Vector2(i * 90 + 45, ((int)n.Size - 1) * 90 + 50);
        }
    }
}
