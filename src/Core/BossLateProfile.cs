using System;
using System.Collections.ObjectModel;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A late boss as its rules know it: kind, prefab, id and Russian name, health, whether it
    /// flies, its attacks, its damage factors (blunt, slash, pierce, fire, frost, lightning,
    /// poison, spirit), the creatures that come with it and on what basis, whether they are
    /// cleared first, the mead that resists it, and whether it has intense variants.
    /// </summary>
    public sealed class BossLateProfile
    {
        public BossLateKind Kind;
        public string Prefab = "";
        public string Id = "";
        public string NameRu = "";
        public float Health;
        public bool Flying;
        public ReadOnlyCollection<BossLateAttack> Attacks = Array.AsReadOnly(Array.Empty<BossLateAttack>());
        public float[] Resist = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
        public ReadOnlyCollection<string> Adds = Array.AsReadOnly(Array.Empty<string>());
        public string AddsBasis = "";
        public bool AddsFirst;
        public string ResistMead = "";
        public bool IntenseVariants;

        /// <summary>The prefab is one of the creatures that come with this boss (case ignored).</summary>
        public bool IsAdd(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            foreach (string add in Adds)
            {
                if (string.Equals(add, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
