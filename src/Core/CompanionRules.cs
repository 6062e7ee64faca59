/*
 * Pure predicates that gate companion commands, carrying, stamina spending, prefab placeholders,
 * unload persistence, network parking and station roof checks. Every method is static and depends
 * only on its arguments. The exception is the one-argument roof overloads, which read the mutable
 * CompanionStationPolicy.NoRoof flag on each call.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CompanionRules
    {
        public const int MaximumCommandMode = 10;

        /// <summary>
        /// Accepts modes 0 through MaximumCommandMode, except RoleMissionRules.Equip and
        /// RoleMissionRules.Drop.
        /// </summary>
        public static bool IsPersistentMode(int mode)
        {
            // Gather and PinTree are transient: valid on the wire, but not persisted.
            return mode >= 0 && mode <= MaximumCommandMode
                && mode != RoleMissionRules.Equip
                && mode != RoleMissionRules.Drop;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static bool CanCommand(
            long commander,
            long observedPlayer,
            long observedPeerOwner,
            long sender,
            float distance,
            int mode,
            long nonce,
            long previousNonce)
        {
            // Every condition must hold. Commander and sender must be non-zero and match the
            // observed player and peer owner, distance must be finite and at most 3, and the nonce
            // must be positive and strictly rising. With previousNonce 7, nonce 7 is rejected and
            // 8 passes.
            return commander != 0
                && commander == observedPlayer
                && observedPeerOwner == sender
                && sender != 0
                && Finite(distance)
                && distance >= 0f
                && distance <= 3f
                && mode >= 0
                && mode <= MaximumCommandMode
                && nonce > 0
                && nonce > previousNonce;
        }

        public static bool CanCarry(float current, float additional, float distance, bool questItem)
        {
            // Quest items are never carried. The combined weight may reach exactly 300, so 290
            // plus 10 passes and 290 plus 10.5 fails. The item must be within 2 units and every
            // input finite and non-negative.
            return !questItem
                && Finite(current)
                && Finite(additional)
                && Finite(distance)
                && current >= 0f
                && additional >= 0f
                && current + additional <= 300f
                && distance >= 0f
                && distance <= 2f;
        }

        public static float ClampStamina(float value, float maximum = 100f)
        {
            // Non-finite input yields 0, and a negative maximum is treated as 0. For example, 120
            // with a maximum of 100 gives 100.
            if (!Finite(value) || !Finite(maximum)) return 0f;
            return Math.Max(0f, Math.Min(Math.Max(0f, maximum), value));
        }

        public static float Spend(float current, float cost, float maximum = 100f)
        {
            // Current is clamped before subtracting. A negative or non-finite cost counts as 0, so
            // Spend never raises stamina. Spend(30, 50) gives -20, which clamps to 0.
            return ClampStamina(ClampStamina(current, maximum) - (Finite(cost) ? Math.Max(0f, cost) : 0f), maximum);
        }
    }

    public static class PrefabGuardRules
    {
        public const string HarmonyId = "altarex.valheim.livingcompanion.unloadguard";

        public static bool NeedsPlaceholder(System.Collections.Generic.IEnumerable<string> registeredNames, string prefabName)
        {
            // An empty name never needs a placeholder, while a null registry means every other
            // name does.
            if (string.IsNullOrEmpty(prefabName)) return false;
            if (registeredNames == null) return true;
            // Matching is exact and case-sensitive.
            foreach (var name in registeredNames) if (string.Equals(name, prefabName, StringComparison.Ordinal)) return false;
            return true;
        }
    }

    public static class UnloadPersistRules
    {
        public static bool ShouldPersist(bool isCompanion, bool viewValid, bool owner, bool dead, bool dedicatedServer)
            => isCompanion && viewValid && owner && !dead && !dedicatedServer;
    }

    public static class NetworkParkRules
    {
        public static bool Parked(bool networkReady, int peerConnections) => networkReady && peerConnections > 0;

        /// <summary>
        /// Damage is blocked only for a companion target while parked.
        /// </summary>
        public static bool AllowDamage(bool targetIsCompanion, bool parked) => !(targetIsCompanion && parked);
        public static bool ForceNotEnemies(bool eitherIsCompanion, bool parked) => eitherIsCompanion && parked;
        public static bool RuntimeAllowed(bool dedicatedServer) => !dedicatedServer;
    }

    // When set, a station's roof requirement is waived for the companion.
    public static class CompanionStationPolicy
    {
        /// <summary>
        /// Defaults to true, so roofs are waived unless changed. Being a writable static field, a
        /// change affects every later one-argument call.
        /// </summary>
        public static bool NoRoof = true;
    }

    public static class CompanionStationRules
    {
        public static bool RoofRequired(bool stationRequiresRoof) => RoofRequired(stationRequiresRoof, CompanionStationPolicy.NoRoof);
        /// <summary>
        /// For a station that needs a roof, RoofRequired and RoofWaived are always opposite. For a
        /// station that doesn't, both return false.
        /// </summary>
        public static bool RoofRequired(bool stationRequiresRoof, bool noRoof) => stationRequiresRoof && !noRoof;
        public static bool RoofWaived(bool stationRequiresRoof) => RoofWaived(stationRequiresRoof, CompanionStationPolicy.NoRoof);
        public static bool RoofWaived(bool stationRequiresRoof, bool noRoof) => stationRequiresRoof && noRoof;
    }
}
