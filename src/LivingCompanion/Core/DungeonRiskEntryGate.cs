/*
 * Turns entry facts into a report. Evaluate copies the equipment flags into options for
 * DungeonRiskRules.Assess. Only when entry is enabled does it then collect a code for each unmet
 * precondition, plus the assessment's missing equipment. The report drops repeated codes, and it
 * allows entry when the gate is not enforced or nothing is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LivingCompanion.Core
{
    public sealed class DungeonRiskEntryFacts
    {
        public bool Enabled { get; set; }
        public DungeonRiskOptions Equipment { get; set; } = new DungeonRiskOptions();
        public bool ExecutorReady { get; set; }
        public bool DungeonPermission { get; set; }
        public bool TemplateVerified { get; set; }
        public bool CommanderAtPairedInterior { get; set; }
    }

    public sealed class DungeonRiskEntryReport
    {
        internal DungeonRiskEntryReport(bool enforced, IEnumerable<string> missing, DungeonRiskAssessment assessment)
        {
            Enforced = enforced;
            // Distinct keeps the first occurrence of each code, in insertion order.
            Missing = Array.AsReadOnly(missing.Distinct(StringComparer.Ordinal).ToArray());
            Assessment = assessment;
        }
        public bool Enforced { get; }
        public bool Allowed { get { return !Enforced || Missing.Count == 0; } }
        public System.Collections.Generic.IReadOnlyList<string> Missing { get; }
        public DungeonRiskAssessment Assessment { get; }
        /// <summary>
        /// Constant false, so even an allowed report is never presented as certified.
        /// </summary>
        public bool SafeEntryCertified { get { return false; } }
    }

    public static class DungeonRiskEntryGate
    {
        public static DungeonRiskEntryReport Evaluate(DungeonRiskProfile profile, DungeonRiskEntryFacts facts)
        {
            if (facts == null) throw new ArgumentNullException(nameof(facts));
            // A null Equipment falls back to default options instead of throwing.
            DungeonRiskOptions equipment = facts.Equipment ?? new DungeonRiskOptions();
            // When enabled, a fresh options object is built with Enabled forced to true regardless
            // of the supplied equipment's own flag; when disabled, Assess receives null options.
            DungeonRiskAssessment assessment = DungeonRiskRules.Assess(profile,
                facts.Enabled ? new DungeonRiskOptions
                {
                    Enabled = true,
                    HasUsableWeapon = equipment.HasUsableWeapon,
                    HasFood = equipment.HasFood,
                    HasLight = equipment.HasLight,
                    HasExitPlan = equipment.HasExitPlan,
                    InventoryItems = equipment.InventoryItems,
                    ConfirmedProtection = equipment.ConfirmedProtection
                } : null);
            var missing = new List<string>();
            if (facts.Enabled)
            {
                if (!facts.ExecutorReady) missing.Add("ExecutorNotReady");
                if (!facts.DungeonPermission) missing.Add("DungeonPermission");
                if (!facts.TemplateVerified) missing.Add("TemplateNotVerified");
                if (!facts.CommanderAtPairedInterior) missing.Add("CommanderAtEntrance");
                if (!assessment.Available) missing.Add("DungeonFactsUnavailable");
                // Checked only for a non-null profile; any enemy whose Resolved is false blocks
                // entry.
                if (profile != null && profile.Enemies.Any(x => !x.Resolved)) missing.Add("CreatureFactsUnavailable");
                missing.AddRange(assessment.MissingEquipment);
            }
            return new DungeonRiskEntryReport(facts.Enabled, missing, assessment);
        }
    }
}
