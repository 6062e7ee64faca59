/*
 * Holds the fixed thresholds and pure helper functions that the source query and the scout planner
 * share. They map between resources, item names, observed place kinds and localisation keys, and
 * turn tick timestamps into ages. Age feeds a decay percentage, which together with state and
 * reach failures gives an effective confidence, and that confidence decides the trust level. Flat
 * x/z distance and an eight-way compass index complete the set. Fresh and stale windows and base
 * confidences come from ObservedPlaceRules.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    public static class ResourceSourceRules
    {
        public const int MaximumSources = 192;
        public const int PerResourceCap = 40;
        public const int MaximumProbes = 32;
        public const int MaximumQuantity = 65535;
        public const float CoordinateLimit = 25000f;
        /// <summary>
        /// .NET ticks are 100 ns, so 10,000,000 ticks make one second.
        /// </summary>
        public const long TicksPerSecond = 10000000L;
        public const float HarmAttributionRadius = 40f;
        public const int EmptyAttemptsToDeplete = 2;
        public const int EmptyAttemptsToExhaust = 4;
        public const int HarvestScanCoverage = 50;
        /// <summary>
        /// An unreachable source is excluded for this many seconds after its last reach attempt.
        /// </summary>
        public const int ReachRetrySeconds = 600;
        /// <summary>
        /// Effective confidence at or above 40 can be trusted; from 20 up to 39 the source must be
        /// verified first.
        /// </summary>
        public const int TrustedAtLeast = 40;
        public const int UntrustedBelow = 20;
        /// <summary>
        /// Fixed confidence given to a source the player shared, whatever the distance.
        /// </summary>
        public const int SharedConfidenceCap = 60;

        /// <summary>
        /// Any value other than None whose numeric value is at most 10 counts as a resource.
        /// </summary>
        public static bool ValidResource(SourceResource resource) => resource != SourceResource.None && (int)resource <= 10;
        public static bool ValidPosition(float x, float y, float z) => ObservedPlaceRules.ValidPosition(x, y, z);

        /// <summary>
        /// Item name for each concrete resource; any other value, including OtherOre, gets no name.
        /// </summary>
        public static string ItemOf(SourceResource resource)
        {
            switch (resource)
            {
                case SourceResource.Wood: return "Wood";
                case SourceResource.Stone: return "Stone";
                case SourceResource.Flint: return "Flint";
                case SourceResource.CopperOre: return "CopperOre";
                case SourceResource.TinOre: return "TinOre";
                case SourceResource.IronScrap: return "IronScrap";
                case SourceResource.SilverOre: return "SilverOre";
                case SourceResource.Coal: return "Coal";
                case SourceResource.Obsidian: return "Obsidian";
                default: return "";
            }
        }

        /// <summary>
        /// Inverse of ItemOf, applied after SanitizeDetail; the switch matches the exact text, and
        /// anything unrecognised becomes None.
        /// </summary>
        public static SourceResource FromItem(string item)
        {
            switch (ObservedPlaceRules.SanitizeDetail(item))
            {
                case "Wood": return SourceResource.Wood;
                case "Stone": return SourceResource.Stone;
                case "Flint": return SourceResource.Flint;
                case "CopperOre": return SourceResource.CopperOre;
                case "TinOre": return SourceResource.TinOre;
                case "IronScrap": return SourceResource.IronScrap;
                case "SilverOre": return SourceResource.SilverOre;
                case "Coal": return SourceResource.Coal;
                case "Obsidian": return SourceResource.Obsidian;
                default: return SourceResource.None;
            }
        }

        /// <summary>
        /// Converts an observed place kind into a resource. It returns false, with None, for kinds
        /// that are not resource places. An OtherOre place always succeeds: a detail naming a
        /// resource that has its own place kind, or naming nothing known, falls back to OtherOre.
        /// For example, "Coal" gives Coal, while "Wood" or "CopperOre" gives OtherOre.
        /// </summary>
        public static bool TryFromPlace(ObservedPlaceKind kind, string detail, out SourceResource resource)
        {
            resource = SourceResource.None;
            switch (kind)
            {
                case ObservedPlaceKind.TreeGrove:
                    resource = SourceResource.Wood;
                    return true;
                case ObservedPlaceKind.StoneDeposit:
                    resource = SourceResource.Stone;
                    return true;
                case ObservedPlaceKind.Flint:
                    resource = SourceResource.Flint;
                    return true;
                case ObservedPlaceKind.CopperOre:
                    resource = SourceResource.CopperOre;
                    return true;
                case ObservedPlaceKind.IronScrap:
                    resource = SourceResource.IronScrap;
                    return true;
                case ObservedPlaceKind.OtherOre:
                    var mapped = FromItem(detail);
                    resource = mapped == SourceResource.None || mapped == SourceResource.Wood || mapped == SourceResource.Stone
                        || mapped == SourceResource.Flint || mapped == SourceResource.CopperOre || mapped == SourceResource.IronScrap
                        ? SourceResource.OtherOre : mapped;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Flint is treated as renewable and every other resource as a deposit, which selects the
        /// fresh and stale windows used for decay.
        /// </summary>
        public static ObservedPlacePersistence PersistenceOf(SourceResource resource) => resource == SourceResource.Flint
            ? ObservedPlacePersistence.Renewable : ObservedPlacePersistence.Deposit;
        public static long FreshSeconds(SourceResource resource) => ObservedPlaceRules.FreshSeconds(PersistenceOf(resource));
        public static long StaleSeconds(SourceResource resource) => ObservedPlaceRules.StaleSeconds(PersistenceOf(resource));
        /// <summary>
        /// Grouping radius for sightings of a resource: 14 for Wood, 4 for Stone and 3 for
        /// everything else.
        /// </summary>
        public static float ClusterRadius(SourceResource resource)
        {
            switch (resource)
            {
                case SourceResource.Wood: return 14.0f;
                case SourceResource.Stone: return 4.0f;
                default: return 3.0f;
            }
        }

        /// <summary>
        /// Label key per resource; OtherOre and any unlisted value share the generic ore key.
        /// </summary>
        public static string LabelKey(SourceResource resource)
        {
            switch (resource)
            {
                case SourceResource.Wood: return "srcmem.res.wood";
                case SourceResource.Stone: return "srcmem.res.stone";
                case SourceResource.Flint: return "srcmem.res.flint";
                case SourceResource.CopperOre: return "srcmem.res.copper";
                case SourceResource.TinOre: return "srcmem.res.tin";
                case SourceResource.IronScrap: return "srcmem.res.iron";
                case SourceResource.SilverOre: return "srcmem.res.silver";
                case SourceResource.Coal: return "srcmem.res.coal";
                case SourceResource.Obsidian: return "srcmem.res.obsidian";
                default: return "srcmem.res.ore";
            }
        }

        /// <summary>
        /// Question key per resource, with the same generic ore fallback as LabelKey.
        /// </summary>
        public static string QuestionKey(SourceResource resource)
        {
            switch (resource)
            {
                case SourceResource.Wood: return "srcmem.q.wood";
                case SourceResource.Stone: return "srcmem.q.stone";
                case SourceResource.Flint: return "srcmem.q.flint";
                case SourceResource.CopperOre: return "srcmem.q.copper";
                case SourceResource.TinOre: return "srcmem.q.tin";
                case SourceResource.IronScrap: return "srcmem.q.iron";
                case SourceResource.SilverOre: return "srcmem.q.silver";
                case SourceResource.Coal: return "srcmem.q.coal";
                case SourceResource.Obsidian: return "srcmem.q.obsidian";
                default: return "srcmem.q.ore";
            }
        }

        /// <summary>
        /// Knowledge shared by the player gets the fixed shared cap; anything else is scored as an
        /// NPC observation at the given distance.
        /// </summary>
        public static byte ConfidenceFor(SourceKnowledge knowledge, float distance) => knowledge == SourceKnowledge.SharedByPlayer
            ? (byte)SharedConfidenceCap : ObservedPlaceRules.ConfidenceFor(ObservedPlaceSource.ObservedByNpc, distance);

        /// <summary>
        /// Whole seconds since LastSeenTicks, truncated; a timestamp in the future gives 0. For
        /// example, 25,000,000 ticks gives 2 seconds.
        /// </summary>
        public static long AgeSeconds(ResourceSource source, long nowTicks)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            long delta = nowTicks - source.LastSeenTicks;
            return delta < 0L ? 0L : delta / TicksPerSecond;
        }

        /// <summary>
        /// Same truncating conversion for raw timestamps such as probe or reach times.
        /// </summary>
        public static long AgeSeconds(long lastTicks, long nowTicks)
        {
            long delta = nowTicks - lastTicks;
            return delta < 0L ? 0L : delta / TicksPerSecond;
        }

        /// <summary>
        /// Keeps 100% through the fresh window, falls linearly to 50% at the stale limit, then
        /// falls to 20% over one more stale-length and stays there. With illustrative windows fresh
        /// 100 s and stale 300 s, age 200 gives 100 − 50×100/200 = 75. Age 450 gives overdue 150,
        /// so 50 − 30×150/300 = 35. The middle step assumes stale is greater than fresh.
        /// </summary>
        public static int DecayPercent(SourceResource resource, long ageSeconds)
        {
            long fresh = FreshSeconds(resource);
            long stale = StaleSeconds(resource);
            if (ageSeconds <= fresh)
                return 100;
            if (ageSeconds <= stale)
                return (int)(100L - 50L * (ageSeconds - fresh) / (stale - fresh));
            long overdue = Math.Min(ageSeconds - stale, stale);
            return (int)(50L - 30L * overdue / stale);
        }

        /// <summary>
        /// Worked example: stored confidence 80 at 75% decay gives 60, halved for Depleted to 30,
        /// less 20 for two reach failures gives 10. The failure penalty is capped at 30, integer
        /// division truncates, and the result is clamped to 0..100.
        /// </summary>
        public static int EffectiveConfidence(ResourceSource source, long nowTicks)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (source.State == SourceState.Exhausted)
                return 0;
            long age = AgeSeconds(source, nowTicks);
            int value = source.Confidence * DecayPercent(source.Resource, age) / 100;
            if (source.State == SourceState.Depleted)
                value /= 2;
            value -= Math.Min(30, 10 * source.ReachFailures);
            return value < 0 ? 0 : value > 100 ? 100 : value;
        }

        /// <summary>
        /// Stale means past the fresh window; old means past the stale window.
        /// </summary>
        public static bool IsStale(ResourceSource source, long nowTicks) => AgeSeconds(source, nowTicks) > FreshSeconds(source.Resource);
        public static bool IsOld(ResourceSource source, long nowTicks) => AgeSeconds(source, nowTicks) > StaleSeconds(source.Resource);

        /// <summary>
        /// Trust ladder: Exhausted or effective confidence below 20 is Untrusted. Depleted, stale,
        /// or confidence below 40 is VerifyFirst. Everything else is Trusted. For example, a fresh
        /// Normal source at effective 30 is VerifyFirst.
        /// </summary>
        public static SourceTrust TrustOf(ResourceSource source, long nowTicks)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (source.State == SourceState.Exhausted)
                return SourceTrust.Untrusted;
            int confidence = EffectiveConfidence(source, nowTicks);
            if (confidence < UntrustedBelow)
                return SourceTrust.Untrusted;
            if (source.State == SourceState.Depleted || IsStale(source, nowTicks) || confidence < TrustedAtLeast)
                return SourceTrust.VerifyFirst;
            return SourceTrust.Trusted;
        }

        /// <summary>
        /// Only an Unreachable mark blocks, and only until ReachRetrySeconds have passed since
        /// LastReachTicks; after that the source may be tried again.
        /// </summary>
        public static bool ReachBlocked(ResourceSource source, long nowTicks) => source.Reach == SourceReach.Unreachable
            && AgeSeconds(source.LastReachTicks, nowTicks) < ReachRetrySeconds;

        /// <summary>
        /// Horizontal distance on the x/z plane; height plays no part.
        /// </summary>
        public static float Distance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Atan2(dx, dz) measures clockwise from +z toward +x, so index 0 is +z and 2 is +x,
        /// matching DirectionKey. Adding 22.5 centres each 45° slice on its heading: dx=1, dz=1
        /// gives 45°, so 67.5/45 = 1 (ne), and 350° gives 372.5/45 = 8, which wraps to 0.
        /// Non-finite or zero offsets give 0, the same as north.
        /// </summary>
        public static int DirectionIndex(float dx, float dz)
        {
            if (float.IsNaN(dx) || float.IsNaN(dz) || float.IsInfinity(dx) || float.IsInfinity(dz)
                || dx == 0.0f && dz == 0.0f)
                return 0;
            double degrees = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            if (degrees < 0.0)
                degrees += 360.0;
            return ((int)((degrees + 22.5) / 45.0)) % 8;
        }

        public static string DirectionKey(int index)
        {
            // Wraps any integer into 0..7, so −1 maps to 7 (nw) and 9 maps to 1 (ne).
            switch (((index % 8) + 8) % 8)
            {
                case 0: return "srcmem.dir.n";
                case 1: return "srcmem.dir.ne";
                case 2: return "srcmem.dir.e";
                case 3: return "srcmem.dir.se";
                case 4: return "srcmem.dir.s";
                case 5: return "srcmem.dir.sw";
                case 6: return "srcmem.dir.w";
                default: return "srcmem.dir.nw";
            }
        }

        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
