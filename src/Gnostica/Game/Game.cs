using System.Collections.Generic;
using Godot;
using Grpc.Net.Client;

namespace Gnostica.Game;

/// <summary>
/// The autoloaded singleton (project.godot's "Game"): the signed-in user and their saved session,
/// the files kept in the user folder, one gRPC channel per server address, and logging from any
/// thread.
/// </summary>
public partial class Game : Node
{
    private const string RefreshTokenPath = "refresh_token.txt";

    private readonly Dictionary<string, GrpcChannel> _channels = new();

    /// <summary>The autoload; it enters the tree before any screen is built.</summary>
    public static Game Instance { get; private set; } = null!;

    /// <summary>The signed-in user, or null while logged out.</summary>
    public User? User { get; private set; }

    /// <summary>The refresh token saved by the last login and not forgotten by a logout, or null.</summary>
    public string? SavedRefreshToken
    {
        get
        {
            using var file = FileAccess.Open(GetUserFilePath(RefreshTokenPath), FileAccess.ModeFlags.Read);
            return file?.GetAsText();
        }
    }

    public override void _EnterTree()
    {
        Instance = this;
    }

    /// <summary>
    /// The path of a file in the user folder (user://, which always exists);
    /// <c>GetUserFilePath("")</c> is the folder itself.
    /// </summary>
    public string GetUserFilePath(string relative) => "user://" + relative;

    /// <summary>The channel to the server at the address (e.g. "http://127.0.0.1:5080"), made once and reused.</summary>
    public GrpcChannel GetGameGrpcChannel(string address)
    {
        lock (_channels)
        {
            if (!_channels.TryGetValue(address, out var channel))
            {
                _channels[address] = channel = GrpcChannel.ForAddress(address);
            }
            return channel;
        }
    }

    /// <summary>Signs the user in and saves their refresh token for the next silent login.</summary>
    public void LoginUser(User user)
    {
        using (var file = FileAccess.Open(GetUserFilePath(RefreshTokenPath), FileAccess.ModeFlags.Write))
        {
            file?.StoreString(user.RefreshToken);
        }
        User = user;
    }

    /// <summary>Signs the user out and forgets the saved session.</summary>
    public void LogoutUser()
    {
        User = null;
        using var folder = DirAccess.Open(GetUserFilePath(string.Empty));
        folder?.Remove(RefreshTokenPath);
    }

    /// <summary>Prints a line; callable from any thread.</summary>
    public static void Log(string message) => GD.Print(message);

    /// <summary>Prints an error line; callable from any thread.</summary>
    public static void LogError(string message) => GD.PrintErr(message);
}
