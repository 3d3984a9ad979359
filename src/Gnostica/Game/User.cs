namespace Gnostica.Game;

/// <summary>The signed-in user as the hub returned them at login.</summary>
public sealed class User
{
    /// <summary>The hub's id of the user, the same as their player id in games.</summary>
    public string Id { get; init; } = "";

    public string DisplayName { get; init; } = "";

    /// <summary>Sent as "authorization: Bearer &lt;token&gt;" to the hub and the game servers.</summary>
    public string AccessToken { get; init; } = "";

    /// <summary>Saved in the user folder; the next start signs in silently with it.</summary>
    public string RefreshToken { get; init; } = "";
}
