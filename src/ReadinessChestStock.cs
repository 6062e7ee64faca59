/*
 * Takes boss-fight supplies out of storage chests before the prepare machine runs. TryBegin plans
 * a restock from the chests the companion has observed and hands it to the body's
 * CompanionLogistics component. It also records how many of each planned item the inventory
 * already holds. Poll then reports running until logistics finish or the stage time runs out, and
 * compares inventory counts with that record to say what was gained. Cancel stops the logistics
 * run only when one was started here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
    internal sealed class ReadinessChestStock {
        /// <summary>
        /// Longest time in seconds a restock may run before Poll cancels it; 420 is seven minutes.
        /// </summary>
        internal const double StageSeconds = 420.0;

        private readonly CompanionHumanoid body;
        /// <summary>
        /// Inventory count of each planned prefab taken just after the restock was accepted, keyed
        /// by exact prefab name.
        /// </summary>
        private readonly Dictionary<string, int> before = new Dictionary<string, int>(System.StringComparer.Ordinal);
        private List<string> planned = new List<string>();
        /// <summary>
        /// Wants the plan could not satisfy; they are named in the start and closing messages.
        /// </summary>
        private List<ChestPrepWant> missing = new List<ChestPrepWant>();
        private double startedAt;
        private bool running;

        internal ReadinessChestStock(CompanionHumanoid body) {
            this.body = body;
        }

        internal bool Running { get { return this.running; } }

        /// <summary>
        /// Returns true only when a restock was handed to logistics, and said then carries the
        /// start message. On false, said is either empty or explains why: no chests, nothing
        /// available, or a refusal. Any exception returns false with running cleared.
        /// </summary>
        internal bool TryBegin(string boss, double now, out string said) {
            said = "";
            this.running = false;
            try {
                if (!GatherLimitSettings.LogisticsEnabled || this.body.IsDead() || body.InventoryMutationLocked) { return false; }
                CompanionLogistics logistics = this.body.GetComponent<CompanionLogistics>();
                ReadinessItemCatalogLive live = ReadinessItemCatalogLive.Current();
                // A logistics run that is already active also blocks a new restock.
                if (logistics == null || live == null || logistics.Active) { return false; }
                double now2;
                // The plan is made at the time returned by Observe, while the stage timer uses the
                // caller's now.
                StorageBook book = BaseLogisticsAdapter.Observe(this.body, out now2);
                if (book.Count == 0) {
                    said = ReadinessTexts.Get("ready.stock.nochest");
                    return false;
                }
                // The bow found here decides HasBow and the ammo type used when planning arrows.
                ItemDrop.ItemData bow = FindBow();
                ChestPrepInput input = new ChestPrepInput {
                    Profile = ReadinessProfiles.For(ReadinessActivity.BossFight),
                    Items = live.Items,
                    ResistMeads = ResistMeadsOf(boss),
                    IsHealthMead = id => BossMeadRules.KindOf(id) == BossMeadKind.Health,
                    HasBow = bow != null,
                    BowAmmoType = (bow != null ? bow.m_shared.m_ammoType : null) ?? "",
                    PackUnits = Held,
                    UnitWeight = WeightOf,
                    PackWeight = this.body.GetInventory().GetTotalWeight(),
                    CarryLimit = this.body.MaxCarryWeight(),
                    FromX = this.body.transform.position.x,
                    FromZ = this.body.transform.position.z
                };
                // The plan gets current inventory counts and item weights through the Held and
                // WeightOf callbacks, along with the carry limit and the companion's ground-plane
                // position.
                ChestPrepResult result = ChestPrepStock.Plan(book, now2, input, GatherLimitSettings.LogisticsPolicy, null);
                this.missing = result.Unavailable.ToList();
                if (!result.Any) {
                    said = this.missing.Count > 0 ? ReadinessTexts.Get("ready.stock.nothing", Labels(this.missing)) : "";
                    return false;
                }
                string refused;
                if (!logistics.BeginRestock(result.Restock, out refused)) {
                    said = ReadinessTexts.Get("ready.stock.refused", refused);
                    return false;
                }
                // Snapshot taken only after BeginRestock accepted the plan, once per distinct
                // planned prefab, so gains are measured from this point.
                this.planned = result.Restock.Moves.Select(m => m.Prefab).Distinct(System.StringComparer.Ordinal).ToList();
                before.Clear();
                foreach (string item in this.planned) { before[item] = Held(item); }
                this.startedAt = now;
                this.running = true;
                said = ReadinessTexts.Get("ready.stock.taking",
                    ChestPrepStock.Summarize(ChestPrepStock.UnitsOf(result.Restock), BaseLogisticsNames.DisplayName, 5));
                return true;
            } catch (Exception) {
                this.running = false;
                return false;
            }
        }

        /// <summary>
        /// Returns true while logistics are still active within StageSeconds of the start. For
        /// example, a restock started at 100 and still active at 520 keeps running, but at 521 it
        /// is cancelled. After that, or when logistics are no longer active, it clears running,
        /// computes the gain per planned prefab and returns false with the closing message.
        /// </summary>
        internal bool Poll(double now, out string said) {
            said = "";
            if (!this.running) { return false; }
            CompanionLogistics logistics = this.body.GetComponent<CompanionLogistics>();
            if (logistics != null && logistics.Active) {
                if (now - this.startedAt <= StageSeconds) { return true; }
                logistics.Cancel("prepare: taking from the chest took too long");
            }
            this.running = false;
            Dictionary<string, int> gained = ChestPrepStock.Gained(before, Held, planned);
            string summary = ChestPrepStock.Summarize(gained, BaseLogisticsNames.DisplayName, 5);
            // Nothing gained gives the none message. A gain with unmet wants gives the short
            // message, and otherwise the took message.
            if (summary.Length == 0) { said = ReadinessTexts.Get("ready.stock.none"); }
            else if (this.missing.Count > 0) { said = ReadinessTexts.Get("ready.stock.short", summary, Labels(missing)); }
            else { said = ReadinessTexts.Get("ready.stock.took", summary); }
            return false;
        }

        internal void Cancel(string reason) {
            if (!this.running) { return; }
            this.running = false;
            // Exceptions from cancelling logistics are swallowed; running is already cleared.
            try { this.body.GetComponent<CompanionLogistics>()?.Cancel(reason); } catch (Exception) { }
        }

        /// <summary>
        /// With a boss chain step, keeps only its poison, frost or fire resist meads. It then
        /// appends, without duplicates, the required playbook consumables for that step's prefab.
        /// Without a step, it falls back to the playbook for the given name.
        /// </summary>
        internal static IReadOnlyList<string> ResistMeadsOf(string boss) {
            BossChainStep step = BossChainData.Find(boss);
            if (step == null) { return PlaybookMeadsOf(boss); }
            List<string> meads = new List<string>();
            foreach (string id in step.Prep.ResistMeads) {
                BossMeadKind kind = BossMeadRules.KindOf(id);
                if (kind == BossMeadKind.PoisonResist || kind == BossMeadKind.FrostResist
                    || CombatSupplyRules.KindOf(id) == SupplyKind.FireResist) {
                    meads.Add(id);
                }
            }
            foreach (string id in PlaybookMeadsOf(step.Prefab)) {
                if (!meads.Contains(id)) { meads.Add(id); }
            }
            return meads;
        }

        private static IReadOnlyList<string> PlaybookMeadsOf(string boss) {
            List<string> meads = new List<string>();
            PlaybookEntry entry = CombatPlaybook.Find(boss);
            if (entry == null) { return meads; }
            foreach (PlaybookConsumable need in entry.Consumables) {
                // Only consumables at Required level or above count.
                if (need.Need >= PlaybookNeed.Required) { meads.Add(need.Item); }
            }
            return meads;
        }

        private static string Labels(IEnumerable<ChestPrepWant> wants) {
            // Names each want by the display name of its first prefab, or by its group when it has
            // none. The names are made distinct and capped at 5.
            return string.Join(", ", wants.Select(w => w.Prefabs.Count > 0 ? BaseLogisticsNames.DisplayName(w.Prefabs[0]) : GroupName(w.Group)).Distinct(System.StringComparer.Ordinal).Take(5));
        }

        private static string GroupName(ChestPrepGroup group) {
            // The English label is used only when the language is "en"; any other language gets
            // the other label.
            bool en = CompanionLocalization.CurrentLanguage == "en";
            switch (group) {
                case ChestPrepGroup.Food: return en ? "food" : "еда";
                case ChestPrepGroup.HealthMead: return en ? "healing meads" : "медовуха здоровья";
                case ChestPrepGroup.Arrows: return en ? "arrows" : "стрелы";
                default: return en ? "resistance mead" : "медовуха сопротивления";
            }
        }

        /// <summary>
        /// Considers only bows that declare an ammo type. An equipped bow is chosen at once;
        /// otherwise the first one in inventory order is used.
        /// </summary>
        private ItemDrop.ItemData FindBow() {
            ItemDrop.ItemData standby = null;
            foreach (ItemDrop.ItemData item in this.body.GetInventory().GetAllItems()) {
                if (item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow || string.IsNullOrEmpty(item.m_shared.m_ammoType)) {
                    continue;
                }
                if (item.m_equipped) { return item; }
                if (standby == null) { standby = item; }
            }
            return standby;
        }

        /// <summary>
        /// Sums the stacks whose prefab matches, skipping quest items and empty stacks.
        /// </summary>
        private int Held(string prefab) {
            int total = 0;
            foreach (ItemDrop.ItemData item in this.body.GetInventory().GetAllItems()) {
                if (item == null || item.m_shared == null || item.m_shared.m_questItem || item.m_stack <= 0) { continue; }
                if (EconomyInventory.Prefab(item) == prefab) { total += item.m_stack; }
            }
            return total;
        }

        /// <summary>
        /// Returns the item prefab's weight, floored at 0. It falls back to 0.5 when the database,
        /// prefab or item data is missing, or when the lookup throws.
        /// </summary>
        private static float WeightOf(string prefab) {
            try {
                ObjectDB db = ObjectDB.instance;
                ItemDrop drop = db != null ? db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) {
                    return UnityEngine.Mathf.Max(0f, drop.m_itemData.m_shared.m_weight);
                }
            } catch (Exception) { }
            return 0.5f;
        }
    }
}
