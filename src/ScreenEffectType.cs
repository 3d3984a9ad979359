namespace Gnostica.Client;

/// <summary>The full-screen effect drawn over the game.</summary>
public enum ScreenEffectType
{
    None,
    Crt,
    Fog,
}
