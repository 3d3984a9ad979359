using System;
using System.IO;
using Gnostica.Client;
using Gnostica.Client.Screens.Tabletop;
using Gnostica.Game;
using Gnostica.Game.Hub;
using Godot;

namespace Gnostica.Tests;
using Game = Gnostica.Game.Game;

/// <summary>What the tests of a table fed crafted states share: the Game autoload with "me" signed in, and the tabletop scene.</summary>
public abstract class CraftedTableTests : IDisposable
{
    protected readonly SceneTree _tree = new();
    protected readonly Tabletop _table;

    protected CraftedTableTests()
    {
        ProjectSettings.UserDirectory = Directory.CreateTempSubdirectory().FullName;
        _tree.Root.AddChild(new Game());
        Game.Instance.LoginUser(new User { Id = "me", DisplayName = "Me" });
        _table = ResourceLoader.Load<PackedScene>("res://scenes/screens/tabletop/tabletop.tscn").Instantiate<Tabletop>();
        _table.GameReference = new GameReference { Id = "ref", GameId = "g1", Name = "Table" };
        _tree.Root.AddChild(_table);
    }

    /// <summary>Frees the table, as Main does, so its handlers leave the event bus.</summary>
    public void Dispose()
    {
        _table.Free();
        _tree.Quit();
        Directory.Delete(ProjectSettings.UserDirectory, true);
    }

    /// <summary>A minion model; its size follows from its ordinal.</summary>
    protected static Gnostica.Game.Minion Piece(string owner, uint ordinal, MinionOrientation orientation = MinionOrientation.Up)
    {
        var minion = new Gnostica.Game.Minion { Id = new MinionIdentifier { OwnerId = owner, Ordinal = ordinal }, Orientation = orientation };
        minion.SetToNaturalSize();
        return minion;
    }
}
