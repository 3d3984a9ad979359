// The tests reach the tabletop's internal members (Hand, Stash, Deck, Discard, PlayArea, GameState, Self ...).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Gnostica.Tests")]
