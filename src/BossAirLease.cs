using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Per-body, time-limited air profile for a flying boss: the weapon it wants and the cone its
    /// rolls must respect.
    /// </summary>
    internal static class BossAirLease
    {
        /// <summary>
        /// One lease per body; it is live only while Time.time is below Until, so an expired lease
        /// answers like no lease without being removed.
        /// </summary>
        private sealed class Lease
        {
            public BossAirWeapon Weapon;
            public ModerCone Cone;
            public float Until;
        }
        private static readonly Dictionary<int, Lease> leases = new Dictionary<int, Lease>();

        internal static void Set(Character body, BossAirWeapon weapon, ModerCone cone, float seconds)
        {
            if (body == null) return;
            int key = body.GetInstanceID();
            if (!leases.TryGetValue(key, out Lease current)) leases[key] = current = new Lease();
            // Compares effective wants, not stored fields: an expired lease counts as Any, so
            // renewing a lapsed profile with the same weapon still logs.
            BossAirWeapon before = Time.time < current.Until ? current.Weapon : BossAirWeapon.Any;
            current.Weapon = weapon;
            current.Cone = cone;
            // Seconds of zero or less end the lease at once; otherwise the span is held to 0.1–30
            // s, so asking for 45 s gives 30 s.
            current.Until = seconds > 0f ? Time.time + Mathf.Clamp(seconds, 0.1f, 30f) : 0f;
            BossAirWeapon after = seconds > 0f ? weapon : BossAirWeapon.Any;
            // Logs only when the wanted weapon changes, so renewing the same profile every tick
            // stays quiet.
            if (after != before)
            {
                CompanionDiagnostics.Record(body as CompanionHumanoid, "boss-air",
                    "the flying-boss profile wants " + after + " (was " + before + ")");
            }
        }

        internal static BossAirWeapon Weapon(Character body)
        {
            if (body != null && leases.TryGetValue(body.GetInstanceID(), out Lease lease)
                && Time.time < lease.Until) return lease.Weapon;
            return BossAirWeapon.Any;
        }
        /// <summary>True unless the body holds a flying-boss lease whose own cone forbids this roll. Rolls it
        /// does not hold — every other companion — answer true without allocating.</summary>
        internal static bool RollAllowed(Character body, Vector3 from, Vector3 direction, float length)
        {
            if (body == null || !leases.TryGetValue(body.GetInstanceID(), out Lease lease)
                || !(Time.time < lease.Until) || !lease.Cone.Active) return true;
            // A fresh policy supplies only the default roll length, used when length is not
            // positive, and the dodge margin.
            ModerPolicy policy = new ModerPolicy();
            return ModerConeRules.RollSafe(in lease.Cone, new CampaignPoint(from.x, from.y, from.z),
                direction.x, direction.z, length > 0f ? length : policy.RollLength, policy.DodgeMargin);
        }
    }
}
