/*
 * Describes readiness shortfalls as gaps and collects them into a verdict whose state is computed
 * on every read from the Gaps list. Ready, MandatoryCount, PrimaryBlock, Retryable and Summary
 * each rescan the list, so gaps added later change them without any refresh. Only mandatory gaps
 * decide readiness, blocking and retry; optional gaps appear only in Summary, and only when no
 * mandatory gap gives a reason. ToCampaignReadiness converts the verdict for persistence by
 * passing mandatory gaps through ToCampaignNeed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One shortfall, comparing Have against Want. Severity decides whether it blocks the verdict,
    /// and a Remedy of Ask makes the verdict non-retryable.
    /// </summary>
    public sealed class ReadinessGap
    {
        public ReadinessNeed Need;
        public ReadinessSeverity Severity;
        public ReadinessRemedy Remedy;
        public string Item = "";
        public float Have;
        public float Want;
        public float Seconds;
        public int Priority;
        public string Reason = "";

        public bool Mandatory => Severity == ReadinessSeverity.Mandatory;

        public CampaignNeed ToCampaignNeed()
        {
            // Turns Want into a whole quantity. NaN and infinity become 0, the value is rounded
            // up, then clamped to 0..100000. For example, Want 2.3 gives 3 and Want -1 gives 0.
            int qty = Math.Max(0, Math.Min(100000,
                (int)Math.Ceiling(float.IsNaN(Want) || float.IsInfinity(Want)
                                      ? 0d : Want)));
            switch (Need)
            {
                // Health and Stamina read Want as a fraction and become a percentage capped at
                // 100, so 0.75 gives 75 and 1.2 gives 100.
                case ReadinessNeed.Health:
                    return new CampaignNeed(CampaignNeedKind.PctHealth, "",
                                            Math.Min(100, (int)Math.Ceiling(
                                                Want * 100f)));
                case ReadinessNeed.Stamina:
                    return new CampaignNeed(CampaignNeedKind.PctStamina, "",
                                            Math.Min(100, (int)Math.Ceiling(
                                                Want * 100f)));
                case ReadinessNeed.MaxHealth:
                case ReadinessNeed.MaxStamina:
                case ReadinessNeed.FoodActive:
                case ReadinessNeed.FoodStock:
                case ReadinessNeed.FoodBurn:
                    return new CampaignNeed(CampaignNeedKind.Food, Item, qty);
                case ReadinessNeed.HealingPotion:
                    return new CampaignNeed(CampaignNeedKind.Potion, Item, qty);
                case ReadinessNeed.Armor:
                case ReadinessNeed.ArmorPieces:
                    return new CampaignNeed(CampaignNeedKind.Armor, Item, qty);
                case ReadinessNeed.Weapon:
                    return new CampaignNeed(CampaignNeedKind.Weapon, Item, qty);
                case ReadinessNeed.Shield:
                case ReadinessNeed.Bow:
                    // Shield and Bow ask for at least one item, so a Want of 0 still yields a
                    // quantity of 1.
                    return new CampaignNeed(CampaignNeedKind.Weapon, Item,
                                            Math.Max(1, qty));
                case ReadinessNeed.Ammo:
                    return new CampaignNeed(CampaignNeedKind.Ammo, Item, qty);
                case ReadinessNeed.Repair:
                    // Repair is carried as a Potion-kind need. It is named "repair" when Item is
                    // empty and always has a quantity of at least 1.
                    return new CampaignNeed(CampaignNeedKind.Potion,
                        Item.Length > 0 ? Item : "repair", Math.Max(1, qty));
                case ReadinessNeed.Tool:
                case ReadinessNeed.ToolDurability:
                    return new CampaignNeed(CampaignNeedKind.Tool, Item, qty);
                case ReadinessNeed.FreeSlots:
                case ReadinessNeed.Weight:
                    return new CampaignNeed(CampaignNeedKind.Space, Item, qty);
                case ReadinessNeed.Home:
                case ReadinessNeed.HomeChest:
                    // Home needs ignore Item and Want and always request one fixed workstation
                    // name.
                    return new CampaignNeed(CampaignNeedKind.Workstation,
                        Need == ReadinessNeed.Home ? "base" : "base.chest", 1);
                case ReadinessNeed.Daylight:
                case ReadinessNeed.Weather:
                case ReadinessNeed.Cold:
                    return new CampaignNeed(CampaignNeedKind.Weather, Item,
                                            qty);
                case ReadinessNeed.Danger:
                case ReadinessNeed.Knowledge:
                    return new CampaignNeed(CampaignNeedKind.Unknown, Item,
                                            qty);
                case ReadinessNeed.RepeatedDeath:
                    return new CampaignNeed(CampaignNeedKind.Unknown, "deaths",
                                            qty);
                default:
                    // Needs without a case, such as Alive or Permission, use their enum name in
                    // lower case as the item, e.g. "alive".
                    return new CampaignNeed(CampaignNeedKind.Unknown,
                        Need.ToString().ToLowerInvariant(), qty);
            }
        }

        /// <summary>
        /// Numbers use invariant culture with up to two decimals, so 1.5 prints as "1.5" and 2
        /// prints as "2".
        /// </summary>
        public override string ToString()
            => Need + "/" + Severity + ":" + Item + " have " +
               Have.ToString("0.##", CultureInfo.InvariantCulture) + " want " +
               Want.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public sealed class ReadinessVerdict
    {
        public readonly List<ReadinessGap> Gaps = new List<ReadinessGap>();
        public readonly List<ReadinessThreat> Threats = new List<ReadinessThreat>();
        public ReadinessActivity Activity;
        /// <summary>
        /// Readable everywhere but settable only inside this assembly.
        /// </summary>
        public bool NeedsPlayer { get; internal set; }

        public string Subject = "";

        public bool Ready
        {
            get
            {
                // An empty list, or one holding only non-mandatory gaps, counts as ready.
                foreach (var g in Gaps) if (g.Mandatory) return false;
                return true;
            }
        }

        public int MandatoryCount
        {
            get { int n = 0; foreach (var g in Gaps) if (g.Mandatory) n++; return n; }
        }

        public IEnumerable<ReadinessGap> Mandatory => Gaps.Where(g => g.Mandatory);
        public bool Has(ReadinessNeed need) => Gaps.Any(g => g.Need == need);
        public ReadinessGap First(ReadinessNeed need)
            => Gaps.FirstOrDefault(g => g.Need == need);

        public bool HasMandatory(ReadinessNeed need)
            => Gaps.Any(g => g.Need == need && g.Mandatory);

        public CampaignBlock PrimaryBlock
        {
            get
            {
                // Check order sets precedence when several mandatory gaps exist. For example,
                // mandatory Daylight and Tool gaps together report Night. Mandatory gaps of any
                // other need, such as food, fall through to NotReady.
                if (Ready) return CampaignBlock.None;
                if (HasMandatory(ReadinessNeed.Alive))
                    return CampaignBlock.Dead;
                if (HasMandatory(ReadinessNeed.RepeatedDeath))
                    return CampaignBlock.RepeatedDeath;
                if (HasMandatory(ReadinessNeed.Permission))
                    return CampaignBlock.PermissionOff;
                if (HasMandatory(ReadinessNeed.Danger))
                    return CampaignBlock.Unsafe;
                if (HasMandatory(ReadinessNeed.Daylight))
                    return CampaignBlock.Night;
                if (HasMandatory(ReadinessNeed.Weather) ||
                    HasMandatory(ReadinessNeed.Cold))
                    return CampaignBlock.Weather;
                if (HasMandatory(ReadinessNeed.Knowledge))
                    return CampaignBlock.NoKnowledge;
                if (Mandatory.Any(g => g.Need == ReadinessNeed.Tool ||
                                       g.Need == ReadinessNeed.ToolDurability))
                    return CampaignBlock.MissingTool;
                return CampaignBlock.NotReady;
            }
        }

        // Whether a bounded retry cycle may try again: false when the missing
        // thing needs a player decision or is a permission/identity refusal.
        public bool Retryable
        {
            get
            {
                if (Ready) return true;
                foreach (var g in Gaps)
                {
                    if (!g.Mandatory) continue;
                    // A single such mandatory gap makes the verdict non-retryable, even if other
                    // mandatory gaps could be retried. Optional gaps never affect this.
                    if (g.Remedy == ReadinessRemedy.Ask ||
                        g.Need == ReadinessNeed.RepeatedDeath ||
                        g.Need == ReadinessNeed.Alive ||
                        g.Need == ReadinessNeed.Permission)
                        return false;
                }
                return true;
            }
        }

        // Mandatory gaps explain the verdict. When none gives a reason, use the
        // first few gaps so warnings such as "food burns soon" are not hidden.
        public string Summary
        {
            get
            {
                // Takes five mandatory gaps before dropping empty reasons, so fewer than five
                // reasons may remain even when more mandatory gaps exist.
                var reasons = Gaps.Where(g => g.Mandatory).Take(5)
                    .Select(g => g.Reason).Where(r => r.Length > 0).ToList();
                if (reasons.Count == 0)
                    reasons = Gaps.Take(3).Select(g => g.Reason)
                        .Where(r => r.Length > 0).ToList();
                // With no reason text at all, falls back to a plain word based on Ready.
                string s = reasons.Count == 0
                    ? (Ready ? "ready" : "not ready")
                    : string.Join("; ", reasons);
                // Longer text is cut to 159 characters plus an ellipsis, keeping the result at 160
                // characters.
                return s.Length <= 160 ? s : s.Substring(0, 159) + "…";
            }
        }

        // Bounded copy for campaign persistence.
        public CampaignReadiness ToCampaignReadiness()
        {
            var r = new CampaignReadiness { Ready = Ready, Summary = Summary };
            foreach (var g in Gaps)
            {
                // The cap of eight counts only needs actually added. An invalid need takes no
                // slot, and iteration continues rather than stopping at the first skipped gap.
                if (!g.Mandatory || r.Missing.Count >= 8)
                    continue;
                var need = g.ToCampaignNeed();
                if (need.Valid) r.Missing.Add(need);
            }
            return r;
        }
    }
}
