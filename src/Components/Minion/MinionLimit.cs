namespace Gnostica.Client.Components.Minion;

/// <summary>How many minions a board space may already hold for a minion drop to be offered there.</summary>
public enum MinionLimit
{
    /// <summary>Only while the space holds fewer than three minions.</summary>
    Three,
    /// <summary>The same as <see cref="Three"/>.</summary>
    NotMoreThanThree = Three,
    /// <summary>No limit.</summary>
    MoreThanThree,
}
