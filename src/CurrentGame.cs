/*
 * Persists a single `GameReference` as protobuf JSON in one file under the user data folder.
 * `Save` overwrites the file, `Load` reads it back or returns null when it cannot be opened, and
 * `Delete` removes it if present. All three resolve the location through
 * `Game.Instance.GetUserFilePath`.
 */
using Google.Protobuf;
using Godot;
using Gnostica.Game.Hub;

namespace Gnostica.Client;
using Game = Gnostica.Game.Game;

/// <summary>
/// Static methods for saving, loading and deleting the reference to the current game
/// in the user's data folder.
/// </summary>
public static class CurrentGame
{
    private const string CurrentGamePath = "current_game.json";

    public static void Save(GameReference reference)
    {
        // A null reference writes nothing, leaving any earlier file in place.
        if (reference != null)
        {
            using var file = FileAccess.Open(Game.Instance.GetUserFilePath(CurrentGamePath), FileAccess.ModeFlags.Write);
            file.StoreString(JsonFormatter.Default.Format(reference));
        }
    }

    public static GameReference? Load()
    {
        using var file = FileAccess.Open(Game.Instance.GetUserFilePath(CurrentGamePath), FileAccess.ModeFlags.Read);
        if (file == null)
        {
            return null;
        }

        // Malformed file contents make `Parse` throw rather than return null.
        return JsonParser.Default.Parse<GameReference>(file.GetAsText());
    }

    public static void Delete()
    {
        using var folder = DirAccess.Open(Game.Instance.GetUserFilePath(string.Empty));
        // A folder that fails to open or a missing file both skip removal; the `Remove` result is
        // discarded.
        if (folder?.FileExists(CurrentGamePath) ?? false)
        {
            _ = folder.Remove(CurrentGamePath);
        }
    }
}
