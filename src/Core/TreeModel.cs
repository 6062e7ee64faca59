/*
 * Declares the labels for tree work: how to deal with a tree blocking the path, tree species and
 * parts, whether to proceed near other characters, why a tree or a standing spot is refused, and
 * what happens while a felled tree settles.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum TreeBlockerAction
    {
        None,
        JumpOver,
        ChopLog,
        FellTree,
        GoAround,
        Refuse,
    }

    public enum TreeBlockerKind
    {
        Log,
        Stump,
        StandingTree,
    }

    public enum TreeCharacterDecision
    {
        Proceed,
        Wait,
        Reposition,
        GiveUp,
    }

    /// <summary>
    /// Only TreeKind and TreePart are byte-backed, and None is the zero of both.
    /// </summary>
    public enum TreeKind : byte
    {
        None,
        Beech,
        Birch,
        Oak,
        Fir,
        Pine,
        NorthFir,
        NorthPine,
        Swamp,
        Yggdrasil,
        Ashlands,
        Deadwood,
    }

    public enum TreePart : byte
    {
        None,
        Standing,
        Small,
        Log,
        HalfLog,
        Stump,
        Sapling,
        OldLog,
    }

    public enum TreeRefusalKind
    {
        None,
        Species,
        NearBase,
        Person,
        NoStand,
    }

    public enum TreeSelectionOutcome
    {
        Chosen,
        WaitTemporary,
        StopPermanent,
        NoCandidates,
    }

    public enum TreeSettleDecision
    {
        Release,
        HoldFalling,
        HoldRolling,
        HoldCalm,
        ReleaseTimeout,
    }

    public enum TreeStandRefusal
    {
        None,
        NearBase,
        BaseInEveryCone,
        NoSafeStand,
        Degenerate,
        CharacterInEveryCone,
    }

    /// <summary>
    /// Safe is 0, so a default stand verdict reads as safe; TreeStandRefusal, by contrast, starts
    /// at None.
    /// </summary>
    public enum TreeStandVerdict
    {
        Safe,
        InFallCone,
        InRollPath,
        BaseInFallCone,
        Degenerate,
    }
}
