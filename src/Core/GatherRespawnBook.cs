using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One picked-up renewable source, remembered while the order runs on.</summary>
    public sealed class GatherRespawnEntry
    {
        public string Key { get; }
        public string Prefab { get; }
        public string Item { get; }
        public double X { get; }
        public double Z { get; }
        /// <summary>The pick time in ticks.</summary>
        public long PickedAtTicks { get; }
        /// <summary>Respawn wait in minutes. NaN or infinity is treated as never renewable.</summary>
        public float RespawnMinutes { get; }
        public int Units { get; }

        internal GatherRespawnEntry(string key, string prefab, string item,
            double x, double z, long pickedAt, float minutes, int units)
        {
            Key = key; Prefab = prefab; Item = item; X = x; Z = z;
            PickedAtTicks = pickedAt; RespawnMinutes = minutes; Units = units;
        }

        /// <summary>
        /// A zero, negative, NaN or infinite wait makes an entry that is never ready, though it is
        /// still stored.
        /// </summary>
        public bool Renewable => RespawnMinutes > 0 && !float.IsNaN(RespawnMinutes)
            && !float.IsInfinity(RespawnMinutes);
        /// <summary>The tick from which the source counts as ready: the pick time plus the wait,
        /// rounded up, plus one. Long.MaxValue when not renewable or on overflow.</summary>
        public long ReadyAfterTicks
        {
            get
            {
                if (!Renewable) return long.MaxValue;
                // One minute is 600,000,000 ticks of 100 ns. For example, 0.5 minutes gives
                // 300,000,000 ticks.
                double waitTicks = Math.Ceiling(RespawnMinutes * (60.0 * 10000000.0));
                // The check also catches a wait too large for a long, since that makes the right
                // side negative, and it avoids casting such a double. The -2 leaves room for the
                // +1 below.
                if (PickedAtTicks > long.MaxValue - waitTicks - 2) return long.MaxValue;
                // The +1 makes readiness strictly later than pick time plus wait: at exactly that
                // tick the source is not ready yet.
                return PickedAtTicks + (long)waitTicks + 1;
            }
        }
        public bool IsReady(long nowTicks) => Renewable && nowTicks >= ReadyAfterTicks;
    }

    /// <summary>The remembered set: session-only, no persistence of its own.</summary>
    public sealed class GatherRespawnBook
    {
        /// <summary>Hard memory bound; when it is reached the oldest entry is forgotten first.</summary>
        public const int MaximumEntries = 128;

        /// <summary>
        /// Keys are compared ordinally, so KeyOf output must be reproduced exactly to find an entry
        /// again.
        /// </summary>
        private readonly Dictionary<string, GatherRespawnEntry> entries =
            new Dictionary<string, GatherRespawnEntry>(StringComparer.Ordinal);

        public int Count => entries.Count;

        public void Clear() => entries.Clear();

        /// <summary>Remembers a pickable the companion just picked up; a known key is replaced.
        /// Invalid keys, positions, times or unit counts are refused instead of stored.</summary>
        public bool NotePicked(string key, string prefab, string item, double x, double z,
            long pickedAtTicks, float respawnMinutes, int units)
        {
            // Prefab and item are not checked: null is stored as "". A negative or odd respawn
            // time is kept and only makes the entry non-renewable.
            if (string.IsNullOrEmpty(key) || key.Length > 64
                || double.IsNaN(x) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(z)
                || pickedAtTicks < 0 || units < 0) return false;
            // Eviction happens only when a new key would exceed the bound; replacing a known key
            // never evicts. Ties on pick time are broken by ordinal key, so the same entry is
            // always the one dropped.
            if (!entries.ContainsKey(key) && entries.Count >= MaximumEntries)
            {
                string oldest = entries.OrderBy(p => p.Value.PickedAtTicks)
                    .ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;
                entries.Remove(oldest);
            }
            entries[key] = new GatherRespawnEntry(key, prefab ?? "", item ?? "", x, z,
                pickedAtTicks, respawnMinutes, units);
            return true;
        }

        /// <summary>Drops the entry.</summary>
        public bool Forget(string key) => entries.Remove(key);

        /// <summary>The remembered sources whose clock has run out, as a stable snapshot
        /// ordered by ready time, then by key.</summary>
        public IReadOnlyList<GatherRespawnEntry> Ripe(long nowTicks, string item = null)
        {
            // ToArray takes a snapshot, so callers may Forget entries while walking the result.
            return entries.Values
                .Where(e => e.IsReady(nowTicks) && (item == null || e.Item == item))
                .OrderBy(e => e.ReadyAfterTicks).ThenBy(e => e.Key, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The ready time in ticks of the soonest named (or any) renewable source.
        /// Long.MaxValue when nothing renewable is remembered.</summary>
        public long NextReadyTicks(long nowTicks, string item = null)
        {
            // nowTicks is not used. Already-ripe entries count too, so the result may lie in the
            // past. An entry whose ready time saturated to long.MaxValue looks the same as no
            // entry.
            long soonest = long.MaxValue;
            foreach (GatherRespawnEntry e in entries.Values)
            {
                if (item != null && e.Item != item) continue;
                if (!e.Renewable) continue;
                long ready = e.ReadyAfterTicks;
                if (ready < soonest) soonest = ready;
            }
            return soonest;
        }

        /// <summary>Seconds left on the soonest named source; 0 if ripe now, infinity if none.</summary>
        public double WaitSeconds(long nowTicks, string item = null)
        {
            long ticks = NextReadyTicks(nowTicks, item);
            if (ticks == long.MaxValue) return double.PositiveInfinity;
            // Ticks become seconds at 1e7 per second. For example, 300,000,000 ticks left is 30 s.
            return ticks > nowTicks ? (ticks - nowTicks) / 1e7 : 0;
        }

        /// <summary>The ripe sources as planner candidates: pickables that need no tool.
        /// Sources outside `maxRadius` of the companion or farther than `leash` from home are skipped.</summary>
        public IReadOnlyList<SourceYieldCandidate> RevisitCandidates(long nowTicks,
            double npcX, double npcZ, string item, double anchorX, double anchorZ,
            double leash, double maxRadius)
        {
            var candidates = new List<SourceYieldCandidate>();
            foreach (GatherRespawnEntry e in Ripe(nowTicks, item))
            {
                // Planar distance in X and Z from the home anchor, checked against the leash.
                // reach is the distance from the companion, checked against maxRadius.
                double battle = Math.Sqrt((e.X - anchorX) * (e.X - anchorX) + (e.Z - anchorZ) * (e.Z - anchorZ));
                double reach = Math.Sqrt((e.X - npcX) * (e.X - npcX) + (e.Z - npcZ) * (e.Z - npcZ));
                if (battle > leash || reach > maxRadius) continue;
                // A source remembered with 0 units still offers at least 1. Distinct keys may hash
                // to the same id.
                candidates.Add(new SourceYieldCandidate(StableId(e.Key), e.Prefab,
                    SourceYieldClass.Pickable, Math.Max(1, e.Units), 0, 0, NativeToolSkill.None, reach, e.X, e.Z));
            }
            return candidates;
        }

        /// <summary>The respawn plan's stops that may be suggested for a return, as planner
        /// candidates. A missing plan or one for another world yields none.</summary>
        public static IReadOnlyList<SourceYieldCandidate> FromPlan(Respawn.RespawnRoutePlan plan,
            double npcX, double npcZ)
        {
            var candidates = new List<SourceYieldCandidate>();
            // The result is always a list, never null, even when there is no plan.
            if (plan == null || !plan.WorldMatches) return candidates;
            foreach (Respawn.RespawnForecast forecast in plan.Stops)
            {
                if (forecast == null || !forecast.CanSuggestReturn || forecast.Source == null) continue;
                // The expected yield is the mean of the declared range, at least 1. For example, 2
                // to 5 gives 3.5.
                double units = Math.Max(1, (forecast.Source.DeclaredMinimum + forecast.Source.DeclaredMaximum) / 2.0);
                double reach = Math.Sqrt((forecast.X - npcX) * (forecast.X - npcX)
                    + (forecast.Z - npcZ) * (forecast.Z - npcZ));
                candidates.Add(new SourceYieldCandidate(forecast.PlaceId, forecast.Source.Prefab,
                    SourceYieldClass.Pickable, units, 0, 0, NativeToolSkill.None, reach, forecast.X, forecast.Z));
            }
            return candidates;
        }

        /// <summary>A stable yield id from a remembered key: FNV-1a folded to a non-negative int.</summary>
        public static int StableId(string key)
        {
            unchecked
            {
                // These are the 32-bit FNV offset basis and prime, applied per UTF-16 char. Unlike
                // string.GetHashCode, the result is the same in every run.
                uint h = 2166136261;
                foreach (char c in key) { h ^= c; h *= 16777619; }
                // Clearing the top bit keeps the id within 0 to int.MaxValue.
                return (int)(h & 0x7fffffff);
            }
        }

        /// <summary>Stable per-spot key: the prefab name plus the position rounded to half a
        /// metre.</summary>
        public static string KeyOf(string prefab, double x, double z)
        {
            // Doubling before rounding gives a half-metre grid. Math.Round rounds halves to even,
            // so x 1.25 gives 2 and x 1.75 gives 4. For example, (10.3, -4.8) gives
            // "prefab@21:-10". InvariantCulture keeps the digits and the minus sign the same under
            // any locale.
            return prefab + "@" + Math.Round(x * 2).ToString(CultureInfo.InvariantCulture) + ":"
                + Math.Round(z * 2).ToString(CultureInfo.InvariantCulture);
        }
    }
}
