// A stand-in for the sign-in service, not the real one: a name is all it takes to sign in.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Gnostica.Game.Hub;
using Grpc.Core;

namespace Gnostica.Server;

/// <summary>Issues and checks tokens, in memory. Tokens never expire.</summary>
public sealed class Accounts
{
    private readonly ConcurrentDictionary<string, UserReference> _accessTokens = new();
    private readonly ConcurrentDictionary<string, UserReference> _refreshTokens = new();

    /// <summary>
    /// A player name signs in interactively (new tokens); otherwise a known refresh token signs in
    /// silently (a new access token, the same refresh token); else Unauthenticated.
    /// </summary>
    public LoginResponse Login(LoginRequest request)
    {
        string refreshToken = request.RefreshToken;
        if (!string.IsNullOrWhiteSpace(request.PlayerName))
        {
            refreshToken = "refresh-" + Guid.NewGuid().ToString("N");
            _refreshTokens[refreshToken] = new UserReference { Id = UserIdOf(request.PlayerName), DisplayName = request.PlayerName };
        }
        if (!_refreshTokens.TryGetValue(refreshToken, out UserReference? user))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unknown refresh token and no player name."));
        string accessToken = "access-" + Guid.NewGuid().ToString("N");
        _accessTokens[accessToken] = user;
        return new LoginResponse { User = user.Clone(), AccessToken = accessToken, RefreshToken = refreshToken, ServerVersion = StandInServer.Version };
    }

    /// <summary>The caller named by "authorization: Bearer &lt;access token&gt;", else Unauthenticated.</summary>
    public UserReference Authenticate(ServerCallContext context)
    {
        string header = context.RequestHeaders.GetValue("authorization") ?? "";
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && _accessTokens.TryGetValue(header[7..].Trim(), out UserReference? user)
            ? user
            : throw new RpcException(new Status(StatusCode.Unauthenticated, "Missing or unknown access token."));
    }

    /// <summary>The same name always gives the same id: "user-" and 16 hex digits of its SHA-256.</summary>
    public static string UserIdOf(string playerName) =>
        "user-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(playerName)))[..16];
}
