/*
 * Prices the companion's swim stamina drain from a donor Player's min and max swim drains, which
 * ConfigureNativeTemplate must copy into static fields shared by all instances before any pricing
 * succeeds. TryGetRawDebit then combines those drains with the companion's Swim skill factor, its
 * equipment modifier, status-effect adjustment and the world stamina rates into a raw debit, with
 * the range checks delegated to SwimStaminaRules. A refused or throwing price sets priceFailed,
 * which a later successful price can clear, and ReportPhysiologyFailure sets consequenceFailed for
 * good; either one keeps ReadyForAutonomousResources false.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Runtime owner of the original Valheim swim stamina cost formula.
    /// </summary>
    internal sealed class CompanionSwimPhysiology
    {
        private readonly CompanionHumanoid body;
        private bool priceFailed;
        private bool consequenceFailed;
        private string consequenceReason = "";

        internal static bool TemplateReady { get; private set; }
        internal static string TemplateReason { get; private set; } = "Actual donor swim profile not configured";
        /// <summary>
        /// NaN until a donor is accepted, so pricing that reads these before configuration fails
        /// the finiteness checks.
        /// </summary>
        private static float nativeUntrained = float.NaN;
        private static float nativeTrained = float.NaN;
        internal static float NativeUntrainedDrain
        {
            get { return nativeUntrained; }
        }
        internal static float NativeTrainedDrain
        {
            get { return nativeTrained; }
        }
        internal bool LastUsedConservativeFallback { get; private set; }

        internal string LastReason { get; private set; } = "No native swimming price observed";

        internal CompanionSwimPhysiology(CompanionHumanoid body)
        {
            this.body = body;
        }

        internal static bool ConfigureNativeTemplate(Player donor)
        {
            // Cleared before validating, so a refused donor leaves TemplateReady false and no
            // stale drains from an earlier accepted donor.
            TemplateReady = false;
            nativeUntrained = nativeTrained = float.NaN;
            if (donor == null || !SwimStaminaRules.NativeProfile(donor.m_swimStaminaDrainMinSkill,
                    donor.m_swimStaminaDrainMaxSkill))
            {
                TemplateReason = "Actual donor swim min/max drains unavailable, nonfinite or outside supported positive range; prefab registration refused";
                return false;
            }
            nativeUntrained = donor.m_swimStaminaDrainMinSkill;
            nativeTrained = donor.m_swimStaminaDrainMaxSkill;
            TemplateReady = true;
            TemplateReason = "Actual donor native swim min/max cloned: " + NativeUntrainedDrain + "/" + NativeTrainedDrain;
            return true;
        }

        internal bool ReadyForAutonomousResources
        {
            get
            {
                return SwimStaminaRules.AutonomousReady(TemplateReady, body.SkillStateReady,
                           priceFailed || consequenceFailed, body.GetEquipmentSwimStaminaModifier(),
                           Game.m_moveStaminaRate, Game.m_staminaRate);
            }
        }

        internal string AdmissionReason
        {
            get
            {
                // Checked in a fixed order, so the first blocker found is the one reported; an
                // empty string means ready.
                if (!TemplateReady) return TemplateReason;
                if (!body.SkillStateReady) return "Own skills unavailable: " + (body.SkillProgress?.LastReason ?? "missing");
                if (consequenceFailed) return consequenceReason;
                if (priceFailed) return LastReason;
                return ReadyForAutonomousResources ? "" : "Actual equipment/world swimming rate invalid";
            }
        }

        internal bool TryGetRawDebit(float dt, out RawStaminaCost debit, out string reason)
        {
            debit = new RawStaminaCost();
            reason = "";
            try
            {
                float maxStamina = body.GetMaxStamina();
                // Rejects current stamina that is nonfinite, negative or above a nonpositive or
                // nonfinite maximum before any pricing is attempted.
                if (!TemplateReady || !SwimStaminaRules.Finite(body.Stamina) || body.Stamina < 0f
                    || !SwimStaminaRules.Finite(maxStamina) || maxStamina <= 0f
                    || body.Stamina > maxStamina)
                    return Refuse("Native swim profile or current raw SP/capacity is invalid; original error/value retained", out reason);

                bool skillReady = body.SkillStateReady;
                // With skills unavailable the factor is NaN, and TryBase reports whether it fell
                // back instead of using the skill.
                float skill = skillReady
                    ? body.GetSkillFactor(Skills.SkillType.Swim)
                    : float.NaN;
                bool envelopeSkillReady = skillReady && body.SkillStateReady;
                if (!SwimStaminaRules.TryBase(NativeUntrainedDrain, NativeTrainedDrain, envelopeSkillReady,
                        skill, out float drain, out bool fallback))
                    return Refuse("Actual donor/skill/equipment swim pricing input is invalid", out reason);

                if (!SwimStaminaRules.TryEquipment(drain, body.GetEquipmentSwimStaminaModifier(),
                        out drain)) return Refuse("Actual donor/skill/equipment swim pricing input is invalid", out reason);
                // The same variable is passed as the base and the ref result, so status effects
                // adjust the already equipment-adjusted drain in place.
                body.GetSEMan().ModifySwimStaminaUsage(drain, ref drain, true);
                if (!SwimStaminaRules.Rate(Game.m_staminaRate)
                    || !SwimStaminaRules.TryRawDebit(dt, drain, Game.m_moveStaminaRate, out debit))
                    return Refuse("Actual dt/SE/world swimming debit is nonfinite or outside supported range; no normalized debit/refill", out reason);

                // Only a fallback taken while skills were ready marks the price as failed; a
                // fallback from unavailable skills does not, and a clean price clears an earlier
                // refusal.
                priceFailed = fallback && envelopeSkillReady;
                LastUsedConservativeFallback = fallback;
                LastReason = reason = !fallback
                    ? "Native own-skill swim price observed"
                    : !envelopeSkillReady
                        ? "Conservative actual donor swim drain; skills refused: " + (body.SkillProgress?.LastReason ?? "own skills unavailable")
                        : "Actual Swim factor invalid; conservative donor drain, autonomous resources refused";
                return true;
            }
            catch (Exception ex) { return Refuse("Native swim pricing refused: " + ex.GetBaseException().Message, out reason); }
        }

        private bool Refuse(string reason, out string reported)
        {
            // Returns false so callers can return it directly; the reason goes to both LastReason
            // and the caller's out parameter.
            priceFailed = true; LastReason = reported = reason; return false;
        }

        internal void ReportPhysiologyFailure(string reason)
        {
            // Nothing in this class resets this flag, and the reason also replaces LastReason.
            consequenceFailed = true;
            consequenceReason = LastReason = reason;
        }
    }
}
