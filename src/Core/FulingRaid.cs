/*
 * Models a raid on a fuling village as plain data and pure decisions, using snapshot structs for
 * foes, chests and the companion, plus a policy class of tunable numbers. FulingRaidLive.Read
 * tallies the valid harmful foes by role, star level and engagement, and finds the heaviest hit
 * after armor. Fit uses that hit to judge whether the companion may go. Choose picks the first
 * target: any engaged foe, otherwise an idle or sleeping one whose pull stays under a share of the
 * companion's pool. EdgePoint places an approach point outside the village radius.
 * FulingRaidOrders recognises the order text and turns it into a single BlackMetalScrap item
 * target.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Snapshot of one foe. Role is looked up from the prefab on every access, not stored.
    /// </summary>
    public struct RaidFoe
    {
        public int Id;
        public string Prefab;
        public int Level;
        public float X, Y, Z;
        public float Distance;          // метры от спутника
        public float HealthRatio;       // 0..1
        public FoeState State;
        public bool Melee;
        public bool Harmful;
        public bool Visible;
        public bool Raised;

        public float ViewRange;         // метры
        public float HearRange;         // метры
        public float RunSpeed;          // м/с

        public FulingRole Role => PlainsCreatureTable.RoleOf(Prefab);
        public CampaignPoint Point => new CampaignPoint(X, Y, Z);

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Requires a nonzero Id, a prefab name, a level from 1 to 100, finite coordinates and a
        /// non-negative distance. HealthRatio and the sensing ranges are not checked.
        /// </summary>
        public bool Valid => Id != 0 && !string.IsNullOrEmpty(Prefab)
            && Level >= 1 && Level <= 100
            && Finite(X) && Finite(Y) && Finite(Z) && Finite(Distance) && Distance >= 0f;

        /// <summary>
        /// Projects the foe onto the ground plane (X, Z) for the group pull and wake rules. The
        /// height Y is dropped.
        /// </summary>
        public GroupFoe AsGroup() => new GroupFoe(X, Z, State, Melee, Harmful, ViewRange, HearRange, RunSpeed);
    }

    /// <summary>
    /// Snapshot of one chest. Unlike the foe and self snapshots, it has no Valid check.
    /// </summary>
    public struct RaidChest
    {
        public int Id;
        public string Prefab;
        public float X, Y, Z;
        public float Distance;
        public bool Empty;
        public bool Takeable;
        public CampaignPoint Point => new CampaignPoint(X, Y, Z);
    }

    public struct RaidSelf
    {
        public float X, Y, Z;
        public float HealthRatio;
        public float StaminaRatio;
        public float MaxHealth;
        public float Armor;
        public float WeightRatio;       // 0..1
        public bool Dead;
        public bool Defending;
        public bool HasBow;
        public int Ammo;
        public int FreeSlots;
        public CampaignPoint Point => new CampaignPoint(X, Y, Z);

        static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// HealthRatio may slightly exceed 1, up to 1.05. Stamina, weight and ammo are not checked.
        /// </summary>
        public bool Valid => Finite(X) && Finite(Y) && Finite(Z)
            && Finite(HealthRatio) && HealthRatio >= 0f && HealthRatio <= 1.05f
            && Finite(MaxHealth) && MaxHealth > 0f && Finite(Armor) && Armor >= 0f;
    }

    /// <summary>Параметры похода на деревню.</summary>
    public sealed class FulingRaidRunPolicy
    {
        /// <summary>
        /// Plain mutable fields with defaults. Nothing in this class checks their ranges or keeps
        /// MinRadius below MaxRadius.
        /// </summary>
        public float EdgeMeters = 18f;
        public float DefaultRadius = 45f;
        public float MinRadius = 15f;
        public float MaxRadius = 90f;

        public float ArriveMeters = 6f;
        public float WalkSpeed = 1.8f;
        public float ApproachGraceSeconds = 120f;
        public float MinWalkSeconds = 60f;
        public float MaxWalkSeconds = 2400f;
        public float StuckSeconds = 30f;
        public float StuckMeters = 4f;
        public float RunMeters = 40f;

        public float ScoutSeconds = 2f;
        public float ObserveInterval = 0.5f;
        public float MeleeEngageMeters = 11f;
        public float BowEngageMeters = 18f;
        public float PermitLeaseSeconds = 8f;
        public float PermitRenewSeconds = 2f;
        public float MaxFightSeconds = 90f;
        public float LostSeconds = 6f;
        public float RetreatMeters = 35f;
        public float RetreatLeaseSeconds = 6f;
        public float RetreatSeconds = 120f;
        public float ResumeHealth = 0.7f;
        public float FullHealth = 0.95f;
        public float ResumeStamina = 0.5f;
        public float RestMaxSeconds = 240f;
        public int MaxRetreats = 3;
        public int MaxRepositions = 6;
        public float RepositionDegrees = 60f;

        public float DropRadius = 8f;
        public float DropSettleSeconds = 6f;
        public float PickupReach = 2f;
        public float ChestReach = 2.6f;
        public float ChestSeconds = 30f;
        public float LootSeconds = 600f;
        public int DropAttempts = 3;
        public float HomeArriveMeters = 14f;
    }

    /// <summary>Снимок видимого войска деревни.</summary>
    public sealed class RaidLiveView
    {
        /// <summary>
        /// Counted by Read only from valid harmful foes. Others holds those whose role is none of
        /// the four named ones.
        /// </summary>
        public int Fighters, Archers, Berserkers, Shamans, Others;
        public int Engaged;             // FoeState.Busy
        public int Starred;             // level > 1
        public int StarredBerserkers;
        public int RaisedArchers;
        /// <summary>
        /// Sum over the four roles of each role's count above the template's count. A role with
        /// fewer foes than the template does not offset a role with more.
        /// </summary>
        public int OverTemplate;        // сверх шаблона деревни по ролям
        /// <summary>
        /// These stay at 0, "" and 1 when no counted foe has known stats.
        /// </summary>
        public float HeaviestHit;
        public string Heaviest = "";
        public int HeaviestLevel = 1;

        /// <summary>
        /// Defenders excludes Others, while Harmful includes them.
        /// </summary>
        public int Defenders => Fighters + Archers + Berserkers + Shamans;
        public int Harmful => Defenders + Others;
        /// <summary>
        /// Roles other than the four named ones give 0.
        /// </summary>
        public int Count(FulingRole role)
        {
            switch (role)
            {
                case FulingRole.Fighter: return Fighters;
                case FulingRole.Archer: return Archers;
                case FulingRole.Berserker: return Berserkers;
                case FulingRole.Shaman: return Shamans;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Разбор видимой деревни и выбор первой цели. Он чистый: всё приходит
    /// условиями, а результат — выбранный id.
    /// </summary>
    public static class FulingRaidLive
    {
        /// <summary>
        /// Разбор видимой деревни: роли, звёзды, занятые боем и самый тяжёлый
        /// удар с учётом брони.
        /// </summary>
        public static RaidLiveView Read(FulingVillageModel template, IReadOnlyList<RaidFoe> foes, float armor, KnowledgeBase kb = null)
        {
            // A null foe list gives an empty view with all counts at zero.
            var v = new RaidLiveView();
            if (foes == null) return v;
            for (int i = 0; i < foes.Count; i++)
            {
                var f = foes[i];
                // Invalid or harmless foes are skipped entirely, so they count toward no total,
                // including Engaged.
                if (!f.Valid || !f.Harmful) continue;
                if (f.State == FoeState.Busy) v.Engaged++;

                var role = f.Role;
                switch (role)
                {
                    case FulingRole.Fighter: v.Fighters++; break;
                    case FulingRole.Archer:
                        v.Archers++;
                        if (f.Raised) v.RaisedArchers++;
                        break;
                    case FulingRole.Berserker:
                        v.Berserkers++;
                        // Only starred berserkers that are awake count here, which is the figure
                        // LiveFacts passes on.
                        if (f.Level > 1 && f.State != FoeState.Sleeping) v.StarredBerserkers++;
                        break;
                    case FulingRole.Shaman: v.Shamans++; break;
                    default: v.Others++; break;
                }
                // Foes with role None are counted in Others but never in Starred.
                if (role != FulingRole.None && f.Level > 1) v.Starred++;

                if (PlainsCreatureTable.TryGet(f.Prefab, kb, out var stats))
                {
                    // Base hit is scaled by level, then reduced by the companion's armor. The
                    // strict comparison keeps the first foe when hits are equal.
                    float hit = PlainsCombatMath.ApplyArmor(stats.Hit * PlainsCombatMath.LevelDamage(f.Level), armor);
                    if (hit > v.HeaviestHit)
                    {
                        v.HeaviestHit = hit;
                        v.Heaviest = f.Prefab;
                        v.HeaviestLevel = f.Level;
                    }
                }
            }
            // Example: a template of 3 fighters and 2 archers against 5 fighters and 1 archer seen
            // gives OverTemplate 2.
            if (template != null)
            {
                foreach (var role in new[] { FulingRole.Fighter, FulingRole.Archer, FulingRole.Berserker, FulingRole.Shaman })
                    v.OverTemplate += Math.Max(0, v.Count(role) - template.Count(role));
            }
            return v;
        }

        /// <summary>
        /// Годится ли спутник для набега: есть ли у него оружие и не отнимает ли
        /// самый тяжёлый удар слишком большую долю его пула.
        /// </summary>
        public static FulingRaidReason Fit(RaidLiveView live, FulingRaidSelf self)
        {
            // Null inputs give None, meaning no objection is raised.
            if (live == null || self == null) return FulingRaidReason.None;
            // NoWeapon applies only when there is neither a positive weapon tier nor a ranged
            // weapon.
            if (self.WeaponTier <= 0 && !self.HasRanged) return FulingRaidReason.NoWeapon;

            // Refuses when one hit takes more than 40% of FullPool. For example, with a pool of
            // 200 the limit is 80, so a hit of 85 gives HeavyHit.
            if (live.HeaviestHit > self.FullPool * 0.4f)
                return FulingRaidReason.HeavyHit;
            return FulingRaidReason.None;
        }

        /// <summary>Меньше цифра — первым.</summary>
        public static int Priority(FulingRole role, bool ownRanged)
        {
            // Shamans come first and berserkers last. Archers come second when the companion can
            // shoot back, otherwise after fighters. Fighters and any other role share 2. Choose
            // breaks ties by distance, then by Id.
            switch (role)
            {
                case FulingRole.Shaman: return 0;
                case FulingRole.Archer: return ownRanged ? 1 : 3;
                case FulingRole.Berserker: return 4;
                default: return 2;
            }
        }

        /// <summary>Состояние похода для решения об отходе.</summary>
        public static FulingRaidRules.Live LiveFacts(RaidLiveView live, RaidSelf self, bool night, int newDeaths)
        {
            // InCombat is true when the companion is defending or any counted foe is busy.
            // Negative death counts are clamped to 0.
            return new FulingRaidRules.Live
            {
                HealthRatio = self.HealthRatio,
                Engaged = live.Engaged,
                StarredBerserkers = live.StarredBerserkers,
                Night = night,
                InCombat = self.Defending || live.Engaged > 0,
                NewDeaths = Math.Max(0, newDeaths),
            };
        }

        /// <summary>
        /// Returns Index -1 and the default Kind when nothing is chosen. Raised, Crowded and
        /// TooHeavy count why candidates were passed over, and Asleep is set only for the chosen
        /// pull.
        /// </summary>
        public static RaidPick Choose(IReadOnlyList<RaidFoe> foes, float selfX, float selfZ, bool ownRanged, FulingRaidSelf fit,
            bool ordered, KnowledgeBase kb = null)
        {
            RaidPick pick = new RaidPick { Index = -1 };
            if (foes == null || foes.Count == 0 || fit == null) return pick;
            int count = foes.Count;
            // Built in parallel with foes so indices line up for the group rules. An invalid foe
            // gets a harmless busy entry at a NaN position.
            var all = new GroupFoe[count];
            for (int i = 0; i < count; i++)
                all[i] = foes[i].Valid ? foes[i].AsGroup() : new GroupFoe(float.NaN, float.NaN, FoeState.Busy, false, false, 0, 0, 0);

            var candidates = new List<int>(count);
            for (int i = 0; i < count; i++)
                if (foes[i].Valid && foes[i].Harmful) candidates.Add(i);
            // Orders candidates by Priority, then nearest first, then lowest Id, so the choice is
            // repeatable for the same input.
            candidates.Sort((a, b) =>
            {
                int pa = Priority(foes[a].Role, ownRanged), pb = Priority(foes[b].Role, ownRanged);
                if (pa != pb) return pa.CompareTo(pb);
                int c = foes[a].Distance.CompareTo(foes[b].Distance);
                return c != 0 ? c : foes[a].Id.CompareTo(foes[b].Id);
            });

            // A foe already busy is taken first, in sort order, with no damage check.
            foreach (var idx in candidates)
            {
                if (foes[idx].State != FoeState.Busy) continue;
                pick.Kind = RaidPickKind.Engaged;
                pick.Index = idx;
                pick.Id = foes[idx].Id;
                return pick;
            }

            // The damage budget is 85% of Pool for an ordered raid and 60% otherwise. For example,
            // a pool of 150 allows 127.5 or 90.
            float allowed = fit.Pool * (ordered ? 0.85f : 0.6f);
            var pulled = new List<PlainsCreatureStats>(4);

            foreach (var idx in candidates)
            {
                var f = foes[idx];
                // Only idle or sleeping foes are pulled. Foes in other states are skipped without
                // being counted.
                if (f.State != FoeState.Idle && f.State != FoeState.Sleeping) continue;
                // A raised archer cannot be answered without a ranged weapon, so it is skipped and
                // counted.
                if (f.Raised && f.Role == FulingRole.Archer && !ownRanged)
                {
                    pick.Raised += 1;
                    continue;
                }

                // A candidate that GroupPullRules refuses counts as Crowded. A berserker is also
                // refused if anything would join it.
                int alone = GroupPullRules.Joiners(all, count, idx, selfX, selfZ, ownRanged, false);
                if (GroupPullRules.Refuse(0, alone, targetHarmful: true)) { pick.Crowded++; continue; }
                if (f.Role == FulingRole.Berserker && alone > 0) { pick.Crowded++; continue; }

                pulled.Clear();
                int level = f.Level;
                bool raging = false;
                pulled.Add(StatsOf(f.Prefab, kb));
                // Gathers every other valid harmful foe that would wake at the companion's
                // position, and, without a ranged weapon, also at the target's position. The
                // highest level among them sets the level used for damage.
                for (int k = 0; k < count; k++)
                {
                    if (k == idx) continue;
                    var o = foes[k];
                    if (!o.Valid || !foes[k].Harmful) continue;
                    if (GroupWakeRules.Joins(all[k], selfX, selfZ, false)
                        || (!ownRanged && GroupWakeRules.Joins(all[k], f.X, f.Z, false)))
                    {
                        pulled.Add(StatsOf(foes[k].Prefab, kb));
                        level = Math.Max(level, foes[k].Level);
                        if (o.Role == FulingRole.Berserker) raging = true;
                    }
                }
                // Any berserker among the joiners rejects the pull.
                if (raging) { pick.Crowded++; continue; }

                // The combined damage of the target and its joiners must fit the budget, or the
                // candidate counts as TooHeavy.
                float damage = FulingRaidRules.PullDamage(pulled, fit, level);
                if (damage > allowed) { pick.TooHeavy++; continue; }

                if (f.State == FoeState.Sleeping) pick.Asleep++;
                pick.Kind = RaidPickKind.Pull;
                pick.Index = idx;
                pick.Id = f.Id;
                pick.Joiners = alone;
                pick.Damage = damage;
                return pick;
            }
            // Reached when every candidate was rejected, leaving Index at -1.
            return pick;
        }

        /// <summary>Существо без описания считается обычным фулингом.</summary>
        static PlainsCreatureStats StatsOf(string prefab, KnowledgeBase kb)
        {
            // An unknown prefab uses the "Goblin" stats. If that lookup also fails, stats is
            // whatever TryGet left in it.
            if (PlainsCreatureTable.TryGet(prefab, kb, out var stats)) return stats;
            PlainsCreatureTable.TryGet("Goblin", kb, out stats);
            return stats;
        }

        /// <summary>
        /// Points from center toward from, optionally rotated by turnDegrees counter-clockwise in
        /// the X-Z plane, at radius plus edgeMeters from the center and at the center's height.
        /// Example: center (0,0,0), from (30,y,40), radius 45 and edge 18 give direction (0.6,
        /// 0.8), distance 63, and the point (37.8, 0, 50.4).
        /// </summary>
        public static CampaignPoint EdgePoint(CampaignPoint center, CampaignPoint from, float radius, float edgeMeters, float turnDegrees = 0f)
        {
            if (!center.Known) return CampaignPoint.Unknown;
            float dx = from.Known ? from.X - center.X : 1f;
            float dz = from.Known ? from.Z - center.Z : 0f;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // An unknown from, or one within 0.01 m of the center, uses the +X direction.
            if (!(len > 0.01f)) { dx = 1f; dz = 0f; len = 1f; }
            dx /= len; dz /= len;

            if (turnDegrees != 0f)
            {
                double a = turnDegrees * Math.PI / 180.0;
                float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                float nx = dx * c - dz * s, nz = dx * s + dz * c;
                dx = nx; dz = nz;
            }
            // Negative radius or edge values are treated as 0.
            float r = Math.Max(0f, radius) + Math.Max(0f, edgeMeters);
            return new CampaignPoint(center.X + dx * r, center.Y, center.Z + dz * r);
        }
    }

    /// <summary>
    /// Распознавание самого приказа. Чистое: оно не знает ни игры, ни спутника,
    /// а отдаёт готовый черновик.
    /// </summary>
    public static class FulingRaidOrders
    {
        public const string Text = "деревня фулингов";
        public const string TextEn = "fuling village";
        public const int DefaultUnits = 1;

        /// <summary>
        /// The text is trimmed, then must match one of the two constants exactly and
        /// case-sensitively, so "Fuling Village" does not match.
        /// </summary>
        public static bool IsRaidText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            var t = text.Trim();
            return string.Equals(t, Text, StringComparison.Ordinal)
                || string.Equals(t, TextEn, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns result unchanged when any input is null or the knowledge has no BlackMetalScrap
        /// item. Otherwise it marks the result unique and adds one item target to whatever Targets
        /// already holds, with the amount clamped to 1..100000, so 0 becomes 1.
        /// </summary>
        public static CampaignResolution Resolve(CampaignResolution result, CampaignOrderPacket packet, ICampaignKnowledge kb)
        {
            if (result == null || packet == null || kb == null) return result;
            if (kb.Item("BlackMetalScrap") == null) return result;
            bool english = string.Equals(packet.Text.Trim(), TextEn, StringComparison.Ordinal);
            result.Status = CampaignResolveStatus.Unique;
            result.Kind = CampaignKind.SingleItem;
            result.Display = english ? "fuling village raid" : "набег на деревню фулингов";
            result.Targets.Add(new CampaignTarget
            {
                Item = "BlackMetalScrap",
                Amount = Math.Max(1, Math.Min(100000, packet.Amount)),
                Kind = CampaignTargetKind.Item,
                Mode = 1,
            });
            return result;
        }
    }
}
