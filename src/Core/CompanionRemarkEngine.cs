/*
 * Turns per-frame companion facts into spoken remarks in two stages. Poll compares each fact with
 * remembered flags and baselines (hurt, ammo, night, defeated bosses, seen entrances), creates a
 * remark only when a state changes, and feeds it to a pending queue of at most four. TryNext later
 * delivers at most one pending remark per call, after expiring stale ones and checking the global
 * gap, the per-kind cooldown and a rolling per-window cap. The two calls share the pending list,
 * while lastSaid, window and lastShown are kept by TryNext alone.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class CompanionRemarkEngine
    {
        public CompanionRemarkPolicy Policy { get; } = new CompanionRemarkPolicy();
        /// <summary>
        /// Counts remarks handed out by TryNext.
        /// </summary>
        public int Said { get; private set; }
        /// <summary>
        /// Counts remarks lost to a full queue or to staleness; a same-kind replacement in Queue is
        /// not counted.
        /// </summary>
        public int Dropped { get; private set; }
        public int Pending => pending.Count;

        readonly List<CompanionRemark> pending = new List<CompanionRemark>();
        readonly Dictionary<CompanionRemarkKind, double> lastSaid = new Dictionary<CompanionRemarkKind, double>();
        readonly List<double> window = new List<double>();
        /// <summary>
        /// Starting at negative infinity makes the first TryNext pass the minimum-gap check, since
        /// now minus negative infinity is infinite.
        /// </summary>
        double lastShown = double.NegativeInfinity;
        /// <summary>
        /// Edge flags: each is set once when a condition starts and cleared only when it ends, so a
        /// condition yields one remark per episode.
        /// </summary>
        bool hurt, ammoLow, ammoOut, hadAmmo, nightKnown, night;
        /// <summary>
        /// Null until the first non-null list arrives; that first list becomes a silent baseline.
        /// </summary>
        HashSet<string> bosses, entrances;

        // Observe one frame and hand back what happened.
        // Nothing here is spoken yet — that is TryNext, with its own clock checks, so
        // a remark that lost out this frame can still come next second.
        public List<CompanionRemark> Poll(in CompanionRemarkFacts f, double now)
        {
            var born = new List<CompanionRemark>();

            // Anything destroyed stops being true. Forget every edge — arriving on the
            // next tick is correct, not a fresh event.
            if (!f.Alive)
            {
                // Only these three flags and the queue are reset here; hadAmmo, the night reading
                // and the boss and entrance baselines survive.
                hurt = ammoLow = ammoOut = false;
                pending.Clear();
                return born;
            }

            // --- Vitals. Enter <= 35%, recover >= 60%.
            float hp = float.IsNaN(f.HealthFraction) || float.IsInfinity(f.HealthFraction) ? 1f : Math.Max(0f, Math.Min(1f, f.HealthFraction));
            // The flag is set even when AlertsCoverHealth suppresses the remark. For example, at
            // 0.30 a remark with value 30 is created, 0.50 changes nothing, and only 0.61 re-arms
            // it.
            if (!hurt && hp <= 0.35f) { hurt = true; if (!f.AlertsCoverHealth) born.Add(new CompanionRemark(CompanionRemarkKind.LowHealth, "", (int)Math.Round(hp * 100f), now, MapMarkerSubkind.None, "")); }
            else if (hurt && hp >= 0.60f) hurt = false;

            string ammoKind = f.RangedIsCrossbow ? "bolts" : "arrows";
            if (!f.HasRanged)
            {
                // Losing the ranged weapon also clears hadAmmo, so a new bow must show ammo before
                // AmmoOut can fire.
                ammoLow = ammoOut = hadAmmo = false;
            }
            else
            {
                int ammo = Math.Max(0, f.Ammo);
                if (ammo > 0) hadAmmo = true; // "out" means it had ammo and has none now; a bow it never had is not news
                // Low means 1 to 5 and re-arms only at 15 or more. Going from 5 to 10 and back to
                // 4 yields a single AmmoLow.
                if (!ammoLow && ammo > 0 && ammo <= 5) { ammoLow = true; born.Add(new CompanionRemark(CompanionRemarkKind.AmmoLow, ammoKind, ammo, now, MapMarkerSubkind.None, "")); }
                else if (ammoLow && ammo >= 15) ammoLow = false;
                if (!ammoOut && ammo == 0 && hadAmmo) { ammoOut = true; born.Add(new CompanionRemark(CompanionRemarkKind.AmmoOut, ammoKind, 0, now, MapMarkerSubkind.None, "")); }
                else if (ammoOut && ammo > 0) ammoOut = false;
            }

            // Without a reading, the remembered night state is left untouched.
            if (f.NightKnown)
            {
                // A first reading is a reading, not a transition.
                if (nightKnown && !night && f.Night) born.Add(new CompanionRemark(CompanionRemarkKind.NightFalling, "", 0, now, MapMarkerSubkind.None, ""));
                nightKnown = true;
                night = f.Night;
            }

            if (f.DefeatedKeys != null)
            {
                // A list missing any remembered key rebuilds the baseline without remarks, as does
                // the first list. Only a list that keeps every old key can announce new ones.
                if (bosses == null || Shrunk(bosses, f.DefeatedKeys)) bosses = Copy(f.DefeatedKeys);
                else
                    foreach (var key in f.DefeatedKeys)
                        if (!string.IsNullOrEmpty(key) && !bosses.Contains(key))
                        {
                            // At 512 entries the set stops growing, but the remark is still
                            // created.
                            if (bosses.Count < 512) bosses.Add(key);
                            born.Add(new CompanionRemark(CompanionRemarkKind.BossDefeated, key, 0, now, MapMarkerSubkind.None, ""));
                        }
            }

            if (f.Entrances != null)
            {
                if (entrances == null)
                {
                    entrances = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var place in f.Entrances) if (entrances.Count < 512) entrances.Add(place.Id);
                }
                else
                {
                    // Several new entrances in one frame are all remembered, but only the closest
                    // one is announced.
                    RemarkPlace? nearest = null;
                    foreach (var place in f.Entrances)
                    {
                        if (string.IsNullOrEmpty(place.Id) || entrances.Contains(place.Id)) continue;
                        if (entrances.Count < 512) entrances.Add(place.Id);
                        if (nearest == null || place.Meters < nearest.Value.Meters) nearest = place;
                    }
                    if (nearest != null)
                    {
                        var p = nearest.Value;
                        // Distance is rounded and never negative. A NaN or infinite value becomes
                        // 0, and 12.6 becomes 13.
                        int meters = float.IsNaN(p.Meters) || float.IsInfinity(p.Meters) ? 0 : (int)Math.Round(Math.Max(0f, p.Meters));
                        born.Add(new CompanionRemark(CompanionRemarkKind.DungeonFound, p.Id, meters, now, p.Subkind, p.Compass));
                    }
                }
            }

            // Remembered edges stay current while muted; only delivery is silenced.
            // Raising the volume later must not announce what happened while hushed.
            if (f.Muted) { pending.Clear(); return born; }
            // Remarks reach the queue only when unmuted. The returned list holds everything
            // detected either way.
            foreach (var r in born) Queue(r);
            return born;
        }

        /// <summary>
        /// Bounds the queue to four entries. A newer remark replaces a pending one of the same
        /// kind, and for event kinds only when the Detail also matches. When the queue is full, the
        /// entry with the largest Priority number is evicted, but only if that number is greater
        /// than the newcomer's. Otherwise the newcomer itself is dropped. A larger Priority number
        /// therefore means a less important remark.
        /// </summary>
        void Queue(CompanionRemark remark)
        {
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].Kind == remark.Kind && (!CompanionRemarkRules.IsEvent(remark.Kind) || pending[i].Detail == remark.Detail))
                { pending[i] = remark; return; }
            if (pending.Count >= 4)
            {
                int worst = 0;
                for (int i = 1; i < pending.Count; i++)
                    if (CompanionRemarkRules.Priority(pending[i].Kind) > CompanionRemarkRules.Priority(pending[worst].Kind)) worst = i;
                if (CompanionRemarkRules.Priority(pending[worst].Kind) <= CompanionRemarkRules.Priority(remark.Kind)) { Dropped++; return; }
                pending.RemoveAt(worst);
                Dropped++;
            }
            pending.Add(remark);
        }

        /// <summary>
        /// Returns false with a default remark when nothing may be said now. On success it removes
        /// the remark from the queue and records it for the gap, the cooldown and the window.
        /// </summary>
        public bool TryNext(in CompanionRemarkFacts f, double now, out CompanionRemark remark)
        {
            remark = default;
            Policy.Normalized();
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Event kinds wait up to 300 seconds, others 20. A non-event queued at 100 is
                // discarded at 121. A remark dated more than 1 second after now is also discarded.
                double stale = CompanionRemarkRules.IsEvent(pending[i].Kind) ? 300 : 20;
                if (now - pending[i].At > stale || now < pending[i].At - 1) { pending.RemoveAt(i); Dropped++; }
            }
            if (f.Muted) { pending.Clear(); return false; }
            if (!f.Alive || !f.Deliverable || pending.Count == 0) return false;
            // When the clock has gone backwards (now before lastShown), the gap is not enforced,
            // so delivery cannot stall.
            if (now - lastShown < Policy.MinGapSeconds && now >= lastShown) return false;
            for (int i = window.Count - 1; i >= 0; i--)
                if (now - window[i] > Policy.WindowSeconds || now < window[i]) window.RemoveAt(i);
            int chosen = -1;
            for (int i = 0; i < pending.Count; i++)
            {
                var k = pending[i].Kind;
                if (lastSaid.TryGetValue(k, out double was) && now - was < CompanionRemarkRules.CooldownSeconds(k) && now >= was) continue;
                // Major kinds ignore the window cap and are never added to the window.
                if (!CompanionRemarkRules.Major(k) && window.Count >= Policy.MaxPerWindow) continue;
                // Keeps the lowest Priority number. On a tie, the earlier At wins, so
                // equal-priority remarks come out oldest first.
                if (chosen >= 0 && CompanionRemarkRules.Priority(k) >= CompanionRemarkRules.Priority(pending[chosen].Kind))
                {
                    if (CompanionRemarkRules.Priority(k) != CompanionRemarkRules.Priority(pending[chosen].Kind)) continue;
                    if (!(pending[i].At < pending[chosen].At)) continue;
                }
                chosen = i;
            }
            if (chosen < 0) return false;
            remark = pending[chosen];
            pending.RemoveAt(chosen);
            lastShown = now;
            lastSaid[remark.Kind] = now;
            Said++;
            if (!CompanionRemarkRules.Major(remark.Kind)) window.Add(now);
            return true;
        }

        /// <summary>
        /// Resets delivery history and the queue only. Edge flags and baselines remain, so known
        /// bosses and entrances are not announced again.
        /// </summary>
        public void Clear() { pending.Clear(); window.Clear(); lastSaid.Clear(); lastShown = double.NegativeInfinity; }

        static bool Shrunk(HashSet<string> baseline, IReadOnlyCollection<string> now)
        {
            // Compares every baseline key against every incoming key with ordinal equality.
            foreach (var key in baseline) { bool still = false; foreach (var k in now) if (k == key) { still = true; break; } if (!still) return true; }
            return false;
        }
        static HashSet<string> Copy(IReadOnlyCollection<string> keys)
        {
            // The rebuilt boss baseline ignores case and skips null or empty keys.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in keys) if (!string.IsNullOrEmpty(k) && set.Count < 512) set.Add(k);
            return set;
        }
    }
}
