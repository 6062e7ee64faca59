namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Picks one response to a tree or log in the way, cheapest first: walk round, jump, then break it
/// only if every guard allows.
/// </summary>
public static class TreeBlockerRules
{
    // Above this, jumping is not the answer: a log or a tree standing that
    // tall wants felling or chopping, not a leap.
    public const float JumpHeightMeters = 0.9f;

    public static TreeBlockerAction Decide(
        TreeBlockerKind kind, float heightMeters,
        bool detourPossible, bool jumpPossible, bool axeOwned,
        bool speciesDenied, bool buildingNear, bool buildingInEveryCone,
        bool personInZone, bool breakNaturalAllowed)
    {
        // A non-finite or negative height never allows a jump.
        var heightOk = !float.IsNaN(heightMeters) && !float.IsInfinity(heightMeters)
            && heightMeters >= 0f;
        if (detourPossible) return TreeBlockerAction.GoAround;
        if (jumpPossible && heightOk && heightMeters <= JumpHeightMeters
            && kind != TreeBlockerKind.StandingTree)
            return TreeBlockerAction.JumpOver;
        // Nothing else is available; natural breaking is the fallback and the
        // axe decides whether it can be used, in every branch below.
        if (!breakNaturalAllowed || !axeOwned)
            return TreeBlockerAction.Refuse;
        if (kind == TreeBlockerKind.StandingTree)
        {
            // A standing tree needs every felling guard clear; a lying log only needs the zone
            // free of people.
            if (speciesDenied || buildingNear || buildingInEveryCone || personInZone)
                return TreeBlockerAction.Refuse;
            return TreeBlockerAction.FellTree;
        }
        return personInZone ? TreeBlockerAction.Refuse : TreeBlockerAction.ChopLog;
    }
}
