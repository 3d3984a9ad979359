/*
 * Checks the card extension rules with xUnit theories. Each case builds a Card with only its Id
 * set and compares one result: point value, expected activation count, image resource path or
 * activation category.
 */
using Gnostica.Client;
using Gnostica.Game;
using Xunit;

namespace Gnostica.Tests;

/// <summary>The card rules in CardExtensions.</summary>
public class CardRulesTests
{
    /// <summary>
    /// The cases pair ids with their expected points, including Unspecified at 0.
    /// </summary>
    [Theory]
    [InlineData(CardIdentifier.C01, 1)]
    [InlineData(CardIdentifier.G11, 2)]
    [InlineData(CardIdentifier.A00Fool, 3)]
    [InlineData(CardIdentifier.Unspecified, 0)]
    public void PointValueFollowsPipsCourtsAndMajors(CardIdentifier id, int points)
        => Assert.Equal(points, new Card { Id = id }.GetPointValue());

    /// <summary>
    /// The expected slot counts range from 1 to 3 across pip and major cards.
    /// </summary>
    [Theory]
    [InlineData(CardIdentifier.G07, 1)]
    [InlineData(CardIdentifier.A01Magician, 1)]
    [InlineData(CardIdentifier.A00Fool, 2)]
    [InlineData(CardIdentifier.A19Sun, 2)]
    [InlineData(CardIdentifier.A15Devil, 3)]
    public void ExpectedActivationCountIsTheSlotCount(CardIdentifier id, int slots)
        => Assert.Equal(slots, new Card { Id = id }.ExpectedActivationCount());

    /// <summary>
    /// The expected paths lower-case the whole id and join a major arcana's prefix to the rest of
    /// its name with an underscore, e.g. A10WheelOfFortune becomes a10_wheeloffortune.png.
    /// </summary>
    [Theory]
    [InlineData(CardIdentifier.A10WheelOfFortune, "res://assets/cards/a10_wheeloffortune.png")]
    [InlineData(CardIdentifier.S14, "res://assets/cards/s14.png")]
    public void ImagePathSplitsTheMajorArcanaPrefix(CardIdentifier id, string path)
        => Assert.Equal(path, new Card { Id = id }.GetCardImageResourcePath());

    /// <summary>
    /// One card per category: Fool is expected to be nested, Magician disambiguated, and a plain
    /// pip card simple.
    /// </summary>
    [Theory]
    [InlineData(CardIdentifier.A00Fool, CardActivationCategory.NestedCardActivation)]
    [InlineData(CardIdentifier.A01Magician, CardActivationCategory.DisambiguatedCard)]
    [InlineData(CardIdentifier.C05, CardActivationCategory.SimpleCard)]
    public void ActivationCategorySetsApartNestingAndMagician(CardIdentifier id, CardActivationCategory category)
        => Assert.Equal(category, new Card { Id = id }.GetActivationCategory());
}
