using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
    // === Survival readiness: biome safety, following included. ===
        // Gear facts and the biome underfoot, read at most once a second unless forced.
        private void BiomeSafetyRead(bool force = false)
        {
            // A forced read skips the one-second throttle, so a prep step that just equipped or
            // drank is seen by the next gate rather than up to a second later.
            if (!force && UnityEngine.Time.time - biomeReadAt < 1f) { return; }
            biomeReadAt = UnityEngine.Time.time;
            biomeFacts = body.ReadBiomeGear(0d);
            biomeHere = BiomeAt(transform.position);
            // The avoid mask comes from the gear facts alone, so it changes only when the kit
            // does.
            biomeAvoid = (int)BiomeReadinessRules.AvoidMask(biomeFacts);
        }

        // The biome mask to avoid on task movement. 0 when the policy is off, on following, or
        // when we already stand in a biome the mask would avoid.
        private int BiomeSafetyAvoidMask(bool taskMovement)
        {
            if (!BiomeSafetyPolicy.Enabled || !taskMovement || body == null) { return 0; }
            BiomeSafetyRead();
            // If the biome underfoot is in the mask, 0 is returned: avoiding the ground we already
            // stand on would leave no allowed step nearby.
            return (biomeAvoid & (int)biomeHere) == 0 ? biomeAvoid : 0;
        }

        // Said once per theme, at most once per two minutes; spam would punish keeping us around.
        private bool BiomeTellOnce(string key, string text, float seconds = 120f)
        {
            if (string.IsNullOrEmpty(text)) { return false; }
            // Within the window the text is dropped and false returned, so callers can tell
            // whether anything was said.
            if (biomeTold.TryGetValue(key, out float at) && Time.time - at < seconds) { return false; }
            // Past 32 themes the whole memory is dropped, so an older theme may be said again
            // before its window ends.
            if (biomeTold.Count > 32) { biomeTold.Clear(); }
            biomeTold[key] = Time.time;
            body.TellCommander(text);
            CompanionDiagnostics.Record(body, "biome-safety", key + ": " + text);
            return true;
        }

        // The walk/run step: a refusal holds the companion short of the line with a reason that
        // names what we do not have. Combat walking is never gated (the fight entered knowing).
        private bool BiomeGateHolds(
            UnityEngine.Vector3 target,
            bool taskMovement,
            bool combatWalk,
            CompanionMode? taskOwner)
        {
            if (!BiomeSafetyPolicy.Enabled || combatWalk || body == null) { return false; }
            try
            {
            Vector3 me = transform.position;
            // Inside a ship or cellar the world reads under the hull: not our biome to judge.
            if (PortalFollowRules.InInterior(me.y) || PortalFollowRules.InInterior(target.y))
            {
                return false;
            }
            // The target's biome is sampled again only when the target moves 6 m or more on either
            // axis; a target drifting 5 m in x and 5 m in z keeps the cached biome.
            if (Math.Abs(target.x - biomeTargetAt.x) >= 6f || Math.Abs(target.z - biomeTargetAt.z) >= 6f)
            {
                biomeTargetAt = target;
                biomeTarget = BiomeAt(target);
            }
            float tx = target.x - me.x, tz = target.z - me.z;
            // Horizontal distance only; height differences never make a trip long.
            float move = (float)Math.Sqrt(tx * tx + tz * tz);
            // Judge the destination biome only on a real trip (short following is not a border
            // crossing); take a fresh read when heading, inside a judged biome or after five seconds.
            bool heading = BiomeReadinessRules.IsJudged(biomeTarget) && move > 24f;
            bool fresh = heading || BiomeReadinessRules.IsJudged(biomeHere) ||
                         UnityEngine.Time.time - biomeReadAt >= 5f;
            if (!fresh) { return false; }
            BiomeSafetyRead();
            bool inside = BiomeReadinessRules.IsJudged(biomeHere);
            if (!heading && !inside) { return false; }
            // Prepare for the destination when heading into a different biome, otherwise for the
            // one underfoot.
            BiomeSafetyPrep(heading && biomeTarget != biomeHere ? biomeTarget : biomeHere, heading, inside);

            string name = BiomeReadinessTexts.Name(biomeTarget, BiomeText);
            // About to step from a known biome into a named one of a different threat.
            if (BiomeReadinessRules.Enters(biomeHere, biomeTarget, move))
            {
                BiomeReadiness r = BiomeReadinessRules.Evaluate(biomeTarget, biomeFacts);
                if (r.MayEnter)
                {
                    if (r.ShortTrip && taskMovement)
                    {
                        // A short trip only: name it once rather than letting the refusal
                        // arrive only when the roaming stops.
                        BiomeTellOnce("short:" + biomeTarget, BiomeReadinessTexts.Explain(r, BiomeText), 600f);
                    }
                    // Clearing the flag lets the next refusal be reported to the mode again.
                    biomeReported = false;
                    return false;
                }
                if (!taskMovement)
                {
                    // A following step does not stop and wait: say its cost once and walk.
                    if (r.Verdict == BiomeVerdict.Refuse)
                    {
                        BiomeTellOnce(
                            "follow:" + biomeTarget,
                            BiomeReadinessTexts.Say("biome.warn.follow", BiomeText, new object[] { name, BiomeReadinessTexts.LackText(r.Lack, BiomeText) }),
                            300f);
                    }
                    return false;
                }
                // The key carries the verdict, so a change of verdict for the same biome is told
                // anew.
                BiomeHold(target, BiomeReadinessTexts.Explain(r, BiomeText), r, taskOwner, "enter:" + biomeTarget + ":" + r.Verdict);
                return true;
            }
            // First read of a heading while already inside a refusal.
            if (taskMovement && inside && biomeTarget == biomeHere && move > 24f)
            {
                BiomeReadiness inHere = BiomeReadinessRules.Evaluate(biomeHere, biomeFacts);
                if (inHere.Verdict == BiomeVerdict.Refuse)
                {
                    BiomeHold(
                        target,
                        BiomeReadinessTexts.Say("biome.inside", BiomeText, new object[] { BiomeReadinessTexts.Name(biomeHere, BiomeText) }),
                        inHere,
                        taskOwner,
                        "inside:" + biomeHere);
                    return true;
                }
            }
            biomeReported = false;
            return false;
            // A failed read never takes the body out of its step: it counts as no evidence.
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "movement-fault", "biome-safety: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private void BiomeHold(
            UnityEngine.Vector3 target,
            string text,
            in BiomeReadiness r,
            CompanionMode? taskOwner,
            string key)
        {
            StopMoving();
            moving = false;
            body.Status = text;
            // The refusal is told with its preparation spelled out.
            if (!biomeTold.TryGetValue(key, out float at) || Time.time - at >= BiomeTellSeconds)
            {
                BiomeTellOnce(key, text + BiomePrepNote(r), BiomeTellSeconds);
            }

            // Report a refusal to the mode driving it once per hold spot.
            bool fresh = !biomeReported || (biomeHoldTarget - target).sqrMagnitude >= 64f;
            if (!fresh || r.Verdict != BiomeVerdict.Refuse) { return; }
            biomeReported = true;
            biomeHoldTarget = target;
            // An explicit task owner wins over the body's current mode; other modes get no
            // callback.
            switch (taskOwner ?? body.Mode)
            {
                case CompanionMode.Economy:
                    GetComponent<CompanionEconomy>()?.Interrupt(text);
                    break;
                case CompanionMode.Build:
                    GetComponent<CompanionBuilding>()?.MarkBlocked(text);
                    break;
                case CompanionMode.Scout:
                    GetComponent<CompanionScout>()?.MarkBlocked(text);
                    break;
            }
            dialogue?.RecordVerifiedGameEvent(
                "nav:" + navigationCommand,
                MemoryGameEvent.RouteBlocked,
                body.Commander,
                text);
        }

        // Only a refusal gets a note: the summary of the first goal planned for what is lacking.
        private string BiomePrepNote(in BiomeReadiness r)
        {
            if (r.Verdict != BiomeVerdict.Refuse) { return ""; }
            try
            {
                GoalResolver resolver = GoalResolverRuntime.Resolver;
                CompanionCampaign campaign = body.GetComponent<CompanionCampaign>();
                if (resolver == null || campaign == null) { return ""; }
                List<GoalRequest> plan = BiomeReadinessPrepGoals.ToRequests(in r, in biomeFacts);
                if (plan.Count == 0) { return ""; }
                string blurb = GoalTexts.Summary(
                    resolver.Resolve(
                        plan[0],
                        GoalResolverRuntime.World(body, campaign.GoalFacts)),
                    CompanionCampaign.Name,
                    CompanionLocalization.CurrentLanguage == "en");
                // The leading space lets the note be appended straight after the refusal text.
                return blurb.Length == 0 ? "" : " " + blurb;
            }
            catch (Exception) { return ""; }
        }

        // At most one action a second: equip what the kit lacks, else drink a resistance mead.
        // Each success is told.
        private void BiomeSafetyPrep(SurvivalBiome biome, bool heading, bool inside)
        {
            // The one-second clock is stamped only when an action was chosen, so a None result
            // does not delay the next check.
            if (UnityEngine.Time.time - biomeActAt < 1f) { return; }
            // "Inside" counts only when the biome prepared for is the one underfoot.
            BiomePrepAction act = BiomeReadinessRules.NextAction(biome, biomeFacts, heading, inside && biome == biomeHere);
            if (act == BiomePrepAction.None) { return; }
            biomeActAt = UnityEngine.Time.time;
            string name = BiomeReadinessTexts.Name(biome, BiomeText);
            switch (act)
            {
                case BiomePrepAction.EquipFrostGear:
                case BiomePrepAction.EquipWispLight:
                case BiomePrepAction.EquipFireGear:
                    if (body.TryEquipForBiome(act, out string gearName))
                    {
                        BiomeTellOnce("equip:" + biome + ":" + act, BiomeReadinessTexts.Say("biome.prep.equip", BiomeText, new object[] { gearName, name }), 300f);
                        BiomeSafetyRead(true);
                    }
                    break;
                case BiomePrepAction.DrinkFrostMead:
                case BiomePrepAction.DrinkFireMead:
                    SupplyKind kind = act == BiomePrepAction.DrinkFrostMead ? SupplyKind.FrostResist : SupplyKind.FireResist;
                    if (body.TryDrinkPotion(kind, false, out _))
                    {
                        bool cold = act == BiomePrepAction.DrinkFrostMead;
                        body.Status = BiomeReadinessTexts.Say(cold ? "biome.prep.drink.frost" : "biome.prep.drink.fire", BiomeText, new object[] { name });
                        BiomeTellOnce("drink:" + biome, body.Status, 60f);
                        BiomeSafetyRead(true);
                    }
                    break;
            }
        }

        // Facts for an overland leg: the biome mask to route around, whether we freeze, why the
        // target's biome is refused, and the threats to steer around (refreshed once a second).
        private void BiomeSafetyTravelFacts(LongTravelSession session, Vector3 target, out int avoid, out bool freezing, out string refusal)
        {
            avoid = 0;
            freezing = false;
            refusal = "";
            // With the policy off the avoid zones are cleared so stale ones are not routed around.
            if (!BiomeSafetyPolicy.Enabled || body == null)
            {
                session.Avoid.Clear();
                return;
            }
            try
            {
                avoid = BiomeSafetyAvoidMask(true);
                freezing = body.Survival != null && body.Survival.Environment.Freezing;
                // The refusal is judged for the biome of the leg's target.
                SurvivalBiome targetBiome = BiomeAt(target);
                if (BiomeReadinessRules.IsJudged(targetBiome))
                {
                    BiomeReadiness r = BiomeReadinessRules.Evaluate(targetBiome, biomeFacts);
                    if (!r.MayEnter)
                    {
                        refusal = BiomeReadinessTexts.Explain(r, BiomeText);
                    }
                }
                // The out values are refreshed on every call; the threat zones only once a second,
                // and between refreshes the previous zones stay.
                if (UnityEngine.Time.time - biomeZonesAt < 1f) { return; }
                biomeZonesAt = UnityEngine.Time.time;
                session.Avoid.Clear();
                Vector3 from = transform.position;
                // Living, untamed non-players within 80 m that the threat rules name for our gear.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == body || c.IsDead() || c.IsTamed() || c.IsPlayer()) { continue; }
                    Vector3 spot = c.transform.position;
                    // 6400 is 80 m squared.
                    if ((spot - from).sqrMagnitude > 6400f) { continue; }
                    if (!BiomeThreatRules.Avoid(Utils.GetPrefabName(c.gameObject), biomeFacts, out float radius))
                    {
                        continue;
                    }
                    if (!session.Avoid.Add(spot.x, spot.z, radius))
                    {
                        // A false from Add ends the scan; later characters are not considered.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The out values keep whatever was assigned before the fault.
                session.Avoid.Clear();
                CompanionDiagnostics.Record(body, "movement-fault", "biome-safety travel: " + ex.GetType().Name);
            }
        }

        // Returns why `point` is refused (the named biome), or "" when it is met.
        internal string BiomeRefusalAt(Vector3 point)
        {
            if (!BiomeSafetyPolicy.Enabled || body == null || PortalFollowRules.InInterior(point.y)) { return ""; }
            try
            {
                BiomeSafetyRead();
                SurvivalBiome biome = BiomeAt(point);
                // The biome underfoot is never refused here: the companion is already in it.
                if (!BiomeReadinessRules.IsJudged(biome) || biome == biomeHere) { return ""; }
                BiomeReadiness r = BiomeReadinessRules.Evaluate(biome, biomeFacts);
                // Only a Refuse verdict yields text; every other verdict reads as met.
                return r.Verdict == BiomeVerdict.Refuse ? BiomeReadinessTexts.Explain(r, BiomeText) : "";
            }
            catch (Exception) { return ""; }
        }
        	// Runtime-only diagnostics.
    	internal bool BossFightForDiagnostics { get { return BossFightNow(null) || UnityEngine.Time.time < dangerFightUntil; } }
    }
}
