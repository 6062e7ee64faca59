/*
 * Decides whether observed facts satisfy a phase, whether a phase may begin, and how much yield a
 * phase has confirmed. Satisfied switches on the phase kind: item-bearing kinds go through Holds,
 * hunts with a kill goal read the board's kill tally first, and any kind without its own case
 * passes unconditionally. On failure the out text carries a short shortfall such as "wood 7/10";
 * every passing path leaves it empty. PreconditionsHold checks a phase's Needs, while Holds checks
 * its Item and Wants.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The verification axiom in one place. A phase may advance only because this
    /// predicate holds over facts. The phase supplies which facts to check; the
    /// verdict lives here, so no executor can grant itself success.
    /// </summary>
    public static class CampaignVerifier
    {
        /// <summary>Whether the observed facts satisfy a verifiable phase.</summary>
        public static bool Satisfied(CampaignPhase phase, CampaignContext facts, out string why)
        {
            why = "";
            if (phase == null) throw new ArgumentNullException(nameof(phase));
            if (facts == null) throw new ArgumentNullException(nameof(facts));

            switch (phase.Kind)
            {
                case CampaignPhaseKind.ChainItem:
                case CampaignPhaseKind.Smelt:
                case CampaignPhaseKind.Craft:
                case CampaignPhaseKind.Brew:
                    return Holds(phase, facts, out why);

                // An expedition passes on its items, or, when its subjects mark a sweep, on a
                // Swept board entry for the primary subject; the shortfall text left by Holds is
                // cleared in that second case.
                case CampaignPhaseKind.DungeonExpedition:
                    if (Holds(phase, facts, out why))
                        return true;
                    if (CampaignBoardKeys.IsSweep(phase.Subjects)
                        && facts.Board.TryGet(CampaignBoardKeys.Swept(phase.Primary), out _))
                    {
                        why = "";
                        return true;
                    }
                    return false;

                case CampaignPhaseKind.HuntCreature:
                    return HoldsHunt(phase, facts, out why);

                // Passes with no check at all; this kind is also listed in ReceiptOnly.
                case CampaignPhaseKind.DefeatCreature:
                    return true;

                // A boss fight that names an item is judged on that item like a craft; otherwise
                // only a BossDefeated board entry for the primary subject passes it.
                case CampaignPhaseKind.FightBoss:
                    if (phase.Item.Length > 0)
                        return Holds(phase, facts, out why);
                    if (facts.Board.TryGet(CampaignBoardKeys.BossDefeated(phase.Primary), out _))
                        return true;
                    why = "the boss death is not confirmed";
                    return false;

                case CampaignPhaseKind.StarterKit:
                    // Each non-empty subject needs at least one copy; empty subjects are skipped,
                    // and the first missing one is reported.
                    foreach (string item in phase.Subjects)
                    {
                        if (item.Length > 0 && facts.CountAll(item) < 1)
                        { why = "missing " + item; return false; }
                    }
                    return true;

                case CampaignPhaseKind.BuildStation:
                    // The station is Where, falling back to Primary. Only a phase with Where set
                    // must reach Amount floored at 1 (Amount 0 or 1 needs level 1, Amount 3 needs
                    // level 3); a Primary-only phase passes at level 1.
                    string station = phase.Where.Length > 0 ? phase.Where : phase.Primary;
                    int level = Math.Max(1, phase.Amount);
                    if (facts.StationLevel(station) >= (phase.Where.Length > 0 ? level : 1))
                        return true;
                    why = station + " level " + level;
                    return false;

                case CampaignPhaseKind.FindLocation:
                    // A place counts as known through the context's own knowledge, the Location
                    // board key, or a bare "loc." board key.
                    if (facts.Knows(phase.Primary)
                        || facts.Board.TryGet(CampaignBoardKeys.Location(phase.Primary), out _)
                        || facts.Board.TryGet("loc." + phase.Primary, out _))
                        return true;
                    why = "place " + phase.Primary + " not known";
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// True for the eight kinds listed below and false for every other kind.
        /// </summary>
        public static bool ReceiptOnly(CampaignPhaseKind kind)
        {
            switch (kind)
            {
                case CampaignPhaseKind.Prepare:
                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.Deliver:
                case CampaignPhaseKind.Recover:
                case CampaignPhaseKind.Wait:
                case CampaignPhaseKind.BuildStructure:
                case CampaignPhaseKind.Explore:
                case CampaignPhaseKind.DefeatCreature:
                    return true;
            }
            return false;
        }

        private static bool Holds(CampaignPhase phase, CampaignContext facts, out string why)
        {
            why = "";
            // An Amount of zero or less never fails here, since any count meets it. Example: Item
            // "wood", Amount 10, seven held gives "wood 7/10".
            if (phase.Item.Length > 0 && facts.CountAll(phase.Item) < phase.Amount)
            {
                why = phase.Item + " " + facts.CountAll(phase.Item) + "/" + phase.Amount;
                return false;
            }
            // Only item wants are counted; wants of other kinds are ignored, and the first short
            // one ends the check.
            foreach (CampaignNeed gate in phase.Wants)
            {
                if (gate.Kind == CampaignNeedKind.Item && facts.CountAll(gate.Id) < gate.Amount)
                {
                    why = gate.Id + " " + facts.CountAll(gate.Id) + "/" + gate.Amount;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A hunt with a declared kill goal needs the companion's own kills first;
        /// without one, the items alone speak.
        /// </summary>
        private static bool HoldsHunt(CampaignPhase phase, CampaignContext facts, out string why)
        {
            why = "";
            // A goal of zero or less means no kill goal was declared, so the items alone decide.
            int goal = HuntKillTally.Goal(facts.Board, phase.Primary);
            if (goal <= 0)
                return Holds(phase, facts, out why);

            int own = HuntKillTally.Count(facts.Board, phase.Primary);
            // Example: goal 5 with 2 own kills fails with "own kills 2/5" before any item is
            // counted.
            if (own < goal)
            {
                why = "own kills " + own + "/" + goal;
                return false;
            }
            // Enough kills alone do not pass: the items must hold, or the phase's
            // amount must already be done.
            if (Holds(phase, facts, out why))
                return true;
            // Example: Amount 4 with AmountDone 4 passes even when the inventory no longer holds
            // the items.
            if (phase.Amount > 0 && phase.AmountDone >= phase.Amount)
            { why = ""; return true; }
            return false;
        }

        /// <summary>
        /// The yield a gated phase has confirmed: the phase's amount, capped by what
        /// the inventory holds.
        /// </summary>
        public static int Confirmed(CampaignPhase phase, CampaignContext facts)
        {
            if (phase.Item.Length == 0)
                return 0;

            // Example: Amount 5 with 8 held confirms 5; with 3 held it confirms 3.
            return Math.Min(phase.Amount, facts.CountAll(phase.Item));
        }

        /// <summary>
        /// The facts a phase needs before it may begin, verified against the observed
        /// world. The first missing item, station or known place is returned.
        /// </summary>
        public static bool PreconditionsHold(CampaignPhase phase, CampaignContext facts, out CampaignNeed missing)
        {
            missing = null;
            // Needs are checked in order and the first unmet one is handed back; need kinds other
            // than these three are ignored, and missing stays null when all hold.
            foreach (CampaignNeed gate in phase.Needs)
            {
                switch (gate.Kind)
                {
                    case CampaignNeedKind.Item:
                        if (facts.CountAll(gate.Id) < gate.Amount) { missing = gate; return false; }
                        break;
                    case CampaignNeedKind.Station:
                        // A station need with Amount 0 still demands level 1.
                        if (facts.StationLevel(gate.Id) < Math.Max(1, gate.Amount)) { missing = gate; return false; }
                        break;
                    case CampaignNeedKind.Location:
                        // Only the context's own knowledge counts here; the board location keys
                        // that FindLocation accepts are not consulted.
                        if (!facts.Knows(gate.Id)) { missing = gate; return false; }
                        break;
                }
            }
            return true;
        }
    }
}
