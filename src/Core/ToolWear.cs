namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>Tool durability policy: NaN from a future game version means unknown, which never disables a tool.</summary>
    public static class ToolWear
    {
        /// <summary>
        /// Whether the tool clears the near-broken gate: it does not wear at all, or its durability is not
        /// below what one swing drains, taken as at least 0.01.
        /// </summary>
        public static bool Usable(bool usesDurability, float durability, float drainPerSwing)
        {
            // The negated comparison makes NaN durability usable. Drain is raised to at least
            // 0.01, so durability 0.005 with zero drain fails.
            return !usesDurability || !(durability < Math.Max(0.01f, drainPerSwing));
        }
    }
}
