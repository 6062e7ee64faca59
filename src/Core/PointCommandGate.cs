using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the gate decided: either the command may proceed, or nothing
/// is said at all, or one specific sentence is said.</summary>
public readonly struct PointGateResult
{
    public bool Silent { get; }
    public string RefusalKey { get; }
    public string RefusalArg { get; }

    /// <summary>
    /// Both a silent result and a non-empty refusal key deny the command.
    /// </summary>
    public bool Allowed => ! Silent && RefusalKey.Length == 0;

    public PointGateResult( bool silent, string key, string arg )
    {
        Silent = silent;
        RefusalKey = key ?? "";
        RefusalArg = arg ?? "";
    }

    public static PointGateResult Ok => new PointGateResult( false, "", "" );
    public static PointGateResult Quiet => new PointGateResult( true, "", "" );
}

/// <summary>
/// The pure part of the gate (F6-PCM-Intent).  <see cref="CheckAim"/> mirrors
/// <see cref="DialogueAccess"/>: allowance is identity with the observed
/// player AND ownership AND solo AND readiness.
/// </summary>
public static class PointCommandGate
{
    /// <summary>
    /// The order is: common checks, then the access rule, then the aim ray. Only the first failure
    /// is reported.
    /// </summary>
    public static PointGateResult CheckAim( in PointGateFacts f )
    {
        PointGateResult common = CheckCommon( in f );
        if ( ! common.Allowed )
            return common;

        // Network solo and memory readiness are folded into one flag here; both must hold.
        var access = new DialogueAccess( f.Commander,
                                         f.ObservedPlayer,
                                         f.Owner,
                                         f.NetworkSolo && f.MemoryReady,
                                         f.DistanceToNpc,
                                         f.ClearSight,
                                         f.Alive,
                                         f.ValidState );
        if ( ! access.Allowed )
        {
            // Once access is denied, the reasons are tried in this order and the first match is
            // spoken. Sight is the fallback when none of them applies.
            if ( ! f.Alive )
                return new PointGateResult( false, "pointcmd.refuse.dead",
                                            "" );
            // A zero commander, a commander other than the observed player, or missing ownership
            // all give the same denial.
            if ( f.Commander == 0 || f.Commander != f.ObservedPlayer || ! f.Owner )
                return new PointGateResult( false, "cmd.denied.none",
                                            "" );
            if ( ! f.NetworkSolo )
                return new PointGateResult( false, "pointcmd.refuse.network",
                                            "" );
            if ( ! f.ValidState || ! f.MemoryReady )
                return new PointGateResult( false, "pointcmd.refuse.notready",
                                            "" );
            // The limit here is 3 m. The distance is rounded half-to-even, so 4.5 gives "4", and a
            // non-finite distance is shown as "?".
            if ( float.IsNaN( f.DistanceToNpc ) || float.IsInfinity( f.DistanceToNpc )
                 || f.DistanceToNpc > 3f )
                return new PointGateResult( false, "pointcmd.refuse.far",
                                            float.IsNaN( f.DistanceToNpc ) || float.IsInfinity( f.DistanceToNpc )
                                                ? "?" : Math.Round( f.DistanceToNpc ).ToString( CultureInfo.InvariantCulture ) );
            return new PointGateResult( false, "pointcmd.refuse.sight",
                                        "" );
        }

        // A NaN aim distance counts as no aim. The argument is the rounded maximum distance, for
        // example "60".
        if ( ! f.HasAim || float.IsNaN( f.AimDistance )
             || f.AimDistance > f.MaxDistance )
            return new PointGateResult( false, "pointcmd.refuse.nothing",
                                        Math.Round( f.MaxDistance ).ToString( CultureInfo.InvariantCulture ) );

        return PointGateResult.Ok;
    }

    /// <summary>The one-word path: there is NO aim ray to ask about, so the
    /// HasAim / AimDistance terms do not exist here - "Come here" is not a world
    /// probe.  Allowance is still identity with the observed player AND
    /// ownership AND solo AND readiness, within the recall distance.</summary>
    public static PointGateResult CheckRecall( in PointGateFacts f )
    {
        // Recall has no aim, sight or memory-readiness term, and the distance limit is 70 m
        // instead of 3 m.
        PointGateResult common = CheckCommon( in f );
        if ( ! common.Allowed )
            return common;

        if ( ! f.Alive )
            return new PointGateResult( false, "pointcmd.refuse.dead", "" );
        if ( f.Commander == 0 || f.Commander != f.ObservedPlayer || ! f.Owner )
            return new PointGateResult( false, "cmd.denied.none", "" );
        if ( ! f.NetworkSolo )
            return new PointGateResult( false, "pointcmd.refuse.network", "" );
        if ( ! f.ValidState )
            return new PointGateResult( false, "pointcmd.refuse.notready", "" );
        // A recall farther than this is refused.
        if ( float.IsNaN( f.DistanceToNpc ) || float.IsInfinity( f.DistanceToNpc )
             || f.DistanceToNpc > PointCommandRules.RecallMaxMeters )
            return new PointGateResult( false, "pointcmd.refuse.recall_far",
                                        Math.Round( PointCommandRules.RecallMaxMeters ).ToString( CultureInfo.InvariantCulture ) );
        return PointGateResult.Ok;
    }

    /// <summary>
    /// Shared by aim and recall: disabled input or an open UI is silent and outranks the
    /// missing-companion refusal.
    /// </summary>
    private static PointGateResult CheckCommon( in PointGateFacts f )
    {
        // A dialogue, or any other dialog layer on top of the world, owns
        // the input: the command is inert, silently.
        if ( ! f.Enabled || f.DialogueOpen || f.OtherUiOpen )
            return PointGateResult.Quiet;
        if ( ! f.NpcFound )
            return new PointGateResult( false, "pointcmd.refuse.no_npc", "" );

        return PointGateResult.Ok;
    }
}
