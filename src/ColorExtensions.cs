/*
 * Holds one fixed Godot color per player color, each parsed once from a hex string, and maps a
 * `PlayerColor` to it for drawing.
 */
using Godot;

namespace Gnostica.Client;

/// <summary>
/// Maps each player color to the color used for drawing it.
/// </summary>
public static class ColorExtensions
{
    /// <summary>
    /// These are static readonly rather than const because `Color` is a struct produced at runtime
    /// by `Color.FromHtml`.
    /// </summary>
    public static readonly Color Orange = Color.FromHtml("#ee7733");
    public static readonly Color Blue = Color.FromHtml("#0077bb");
    public static readonly Color Purple = Color.FromHtml("#aa3377");
    public static readonly Color Yellow = Color.FromHtml("#ccbb44");
    public static readonly Color Teal = Color.FromHtml("#009988");
    public static readonly Color Cyan = Color.FromHtml("#33bbee");

    /// <summary>
    /// Any `PlayerColor` outside the six named values maps to `Colors.Transparent`, so it draws
    /// invisibly instead of throwing.
    /// </summary>
    public static Color GetGodotColor(this Gnostica.Game.PlayerColor color)
        => color switch
        {
            Gnostica.Game.PlayerColor.Orange => Orange,
            Gnostica.Game.PlayerColor.Blue => Blue,
            Gnostica.Game.PlayerColor.Purple => Purple,
            Gnostica.Game.PlayerColor.Yellow => Yellow,
            Gnostica.Game.PlayerColor.Teal => Teal,
            Gnostica.Game.PlayerColor.Cyan => Cyan,
            _ => Colors.Transparent,
        };
}
