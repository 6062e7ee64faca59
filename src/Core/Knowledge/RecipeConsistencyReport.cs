using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>
/// The verdict of reconciling the base's recipes against the game's own:
/// how many were checked, how many matched, how many are missing in the game
/// and how many differ, with a few examples.
/// </summary>
public sealed class RecipeConsistencyReport
{
    /// <summary>
    /// Fewer checked recipes than this is noise rather than a verdict — a
    /// handful of lookups proves nothing either way.
    /// </summary>
    public const int MinimumRecipes = 20;

    /// <summary>
    /// A base agreeing with the game at least this often by count (4/5) is
    /// trusted; below it the base is ignored in favour of the game.
    /// </summary>
    public const int DisagreementDivisor = 5;

    public int Checked { get; }
    public int Matched { get; }
    public int MissingInGame { get; }
    public int Different { get; }
    public IReadOnlyList<string> Examples { get; }

    public RecipeConsistencyReport(int checkedRecipes, int matched, int missing, int different,
                                   IEnumerable<string> examples)
    {
        Checked = checkedRecipes;
        Matched = matched;
        MissingInGame = missing;
        Different = different;
        // The examples are copied, so later changes to the caller's sequence do not show here. A
        // null sequence throws.
        Examples = new List<string>(examples).AsReadOnly();
    }

    /// <summary>
    /// Missing and differing recipes weigh the same. With 40 checked, 8 disagreeing gives 8 × 5 =
    /// 40 ≤ 40 and is trusted, while 9 gives 45 and is not. Under 20 checked is always trusted.
    /// </summary>
    public int Disagreeing => MissingInGame + Different;

    /// <summary>
    /// Whether the base's recipes may stand on their own: too few were checked
    /// to judge, or no more than a fifth of them disagree with the game.
    /// </summary>
    public bool Trusted => Checked < MinimumRecipes || Disagreeing * DisagreementDivisor <= Checked;
}
