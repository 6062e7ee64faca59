using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>Binds the game-free splitter/answerers to live companions.</summary>
    internal static class CompanionTalkAdapter
    {
        /// <summary>
        /// Both texts are passed so the localization layer can fall back to them when the key has
        /// no entry.
        /// </summary>
        internal static string T(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        internal static bool Russian
        {
            // Every language other than "en" counts as Russian here, including an unset one.
            get { return CompanionLocalization.CurrentLanguage != "en"; }
        }
        /// <summary>One composed reply whose facts all come from <paramref name="body"/>.
        /// Empty when there is no body or the read throws; the failure is
        /// recorded as a diagnostic.</summary>
        internal static string Answer(CompanionHumanoid body, DialogueIntent intent)
        {
            try
            {
                // The null check sits inside the try, so a missing body gives the same empty
                // answer as a failed read.
                if (body == null) return "";
                string[] codes = CompanionQuestionParser.Codes(intent.Resource);
                // "next" and "nearest:" need the campaign, the world keys and the map, so they are
                // answered here. Every other code goes to the core with the facts snapshot.
                if (codes.Length == 1 && codes[0] == "next")
                    return NextAnswer(body);
                if (codes.Length == 1 && codes[0].StartsWith("nearest:", StringComparison.Ordinal))
                    return NearestAnswer(body, codes[0].Substring("nearest:".Length));
                return CompanionTalkAnswers.Answer(intent.Resource, Read(body), Translate);
            }
            catch (Exception ex)
            {
                /// Never throws: a builder bug becomes a diagnostic and an
                /// empty answer, not a dialogue that stops updating.
                CompanionDiagnostics.Record(body, "talk-error",
                    intent.Resource + ": " + ex.GetType().Name + ": " + ex.Message);
                return "";
            }
        }
        /// <summary>Headline of the companion's needs; empty when there is no
        /// body or the read fails.</summary>
        internal static string NeedsHeadline(CompanionHumanoid body)
        {
            try
            {
                return body == null ? "" :
                    CompanionTalkAnswers.NeedsHeadline(Read(body), Translate);
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "talk-error", "needs: " + ex.GetType().Name);
                return "";
            }
        }


        /// <summary>
        /// Every value is read from the body or the game singletons. Any exception reaches the
        /// callers, and their catch turns it into an empty answer.
        /// </summary>
        internal static CompanionTalkFacts Read(CompanionHumanoid body)
        {
            CompanionTalkFacts facts = new CompanionTalkFacts();
            facts.Health = body.GetHealth();
            facts.MaxHealth = body.GetMaxHealth();
            facts.Stamina = body.Stamina;
            facts.MaxStamina = body.GetMaxStamina();
            facts.Activity = Activity(body);

            /// Without survival there are no active foods to report.
            CompanionSurvival survival = body.Survival;
            if (survival != null)
            {
                List<TalkFood> taken = new List<TalkFood>();
                // The list is null rather than empty when survival cannot report its foods.
                facts.ActiveFoods = survival.TalkActiveFoods(taken) ? taken : null;
                facts.AutoEatAllowed = survival.AutoEatAllowed;
            }
            else facts.ActiveFoods = null;

            Inventory inventory = body.GetInventory();
            if (inventory != null)
            {
                facts.CarryWeight = inventory.GetTotalWeight();
                facts.MaxCarryWeight = body.MaxCarryWeight();
                Dictionary<string, int> all = new Dictionary<string, int>(StringComparer.Ordinal);
                Dictionary<string, int> food = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Empty or shapeless stacks are skipped, so they add nothing to totals or food
                    // units.
                    if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                    /// Stacks are merged by their shown name; a question about
                    /// honey must not come back "honey ×1, honey ×8".
                    string name = Name(item);
                    Add(all, name, item.m_stack);
                    /// Only consumables with food value count as food.
                    if (item.m_shared.m_food > 0f && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                    {
                        Add(food, name, item.m_stack);
                        // FoodUnits sums raw stack sizes of every food item, not distinct foods.
                        facts.FoodUnits += item.m_stack;
                    }
                }
                /// The merged rows go to the core, which composes the answer from them.
                foreach (KeyValuePair<string, int> kv in all)
                    facts.Pack.Add(new TalkStack(kv.Key, kv.Value));
                foreach (KeyValuePair<string, int> kv in food)
                    facts.FoodStacks.Add(new TalkStack(kv.Key, kv.Value));
                ReadRanged(inventory, out facts.RangedWeapon,
                    out facts.RangedIsCrossbow, out facts.AmmoForWeapon,
                    facts.AmmoStacks);
                facts.BrokenTool = WornOut(inventory);
            }
            EnvMan env = EnvMan.instance;
            // The day fields need both the environment and the network clock. Without either, they
            // keep their default zeros.
            if (env != null && ZNet.instance != null)
            {
                facts.DayFraction = env.GetDayFraction();
                facts.Day = env.GetDay();
                // A zero or negative day length falls back to 1800 seconds.
                facts.DayLengthSeconds = env.m_dayLengthSec > 0L ? env.m_dayLengthSec : 1800f;
            }
            return facts;
        }
        /// <summary>Adds units to a name's total, capped at int.MaxValue.</summary>
        private static void Add(Dictionary<string, int> map, string name, int units)
        {
            int before;
            map.TryGetValue(name, out before);
            // Summing as long keeps the total from wrapping. For example, int.MaxValue - 1 plus 5
            // stays int.MaxValue.
            map[name] = (int)Math.Min((long)int.MaxValue, (long)before + units);
        }
        private static string Activity(CompanionHumanoid body)
        {
            /// The status reporter's brief first, else the raw status.
            string brief = CompanionStatusReporter.BriefFor(body);
            // A null status becomes "", so the answer never carries null.
            return brief.Length > 0 ? brief : body.Status ?? "";
        }
        /// <summary>The item's localized name; the raw token when no
        /// localization is loaded.</summary>
        internal static string Name(ItemDrop.ItemData item)
        {
            return Localization.instance == null ? item.m_shared.m_name
                : Localization.instance.Localize(item.m_shared.m_name);
        }
        /// <summary>An equipped bow is preferred; ammo for it is counted by the
        /// weapon's ammo type.</summary>
        internal static void ReadRanged(Inventory inventory, out string weapon,
            out bool crossbow, out int ammo, List<TalkStack> stacks)
        {
            weapon = "";
            crossbow = false;
            ammo = 0;
            ItemDrop.ItemData chosen = null;
            Dictionary<string, int> both = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
                if (type == ItemDrop.ItemData.ItemType.Bow)
                {
                    // The first bow found is kept unless a later equipped bow replaces an
                    // unequipped pick.
                    if (chosen == null || (item.m_equipped && !chosen.m_equipped)) chosen = item;
                }
                // Ammo stacks are listed whether or not any bow is carried.
                if (type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                {
                    if (item.m_stack > 0) Add(both, Name(item), item.m_stack);
                }
            }
            /// Carried ammo: every ammo stack in the pack.
            foreach (KeyValuePair<string, int> kv in both)
                stacks.Add(new TalkStack(kv.Key, kv.Value));
            if (chosen == null) return;
            weapon = Name(chosen);
            crossbow = chosen.m_shared.m_skillType == Skills.SkillType.Crossbows;
            // A weapon with no ammo type reports zero matching ammo, but the carried ammo list
            // stays filled.
            if (string.IsNullOrEmpty(chosen.m_shared.m_ammoType)) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
                if (type != ItemDrop.ItemData.ItemType.Ammo && type != ItemDrop.ItemData.ItemType.AmmoNonEquipable) continue;
                // Matching is by ammo type, not by name, so differently named arrows of the same
                // type all count.
                if (item.m_shared.m_ammoType == chosen.m_shared.m_ammoType && item.m_stack > 0)
                    ammo = (int)Math.Min((long)int.MaxValue, (long)ammo + item.m_stack);
            }
        }
        /// <summary>Name of the first tool or weapon at or below 10% durability;
        /// empty when there is none.</summary>
        private static string WornOut(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) continue;
                // Durability is a 0..1 fraction. For example, 12 of 120 is 0.1 and counts as worn.
                if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.IsWeapon()) &&
                    item.GetDurabilityPercentage() <= 0.1f) return Name(item);
            }
            return "";
        }
        /// <summary>Answer about the nearest remembered place of a kind,
        /// measured from the player, or from the companion without one.</summary>
        private static string NearestAnswer(CompanionHumanoid body, string code)
        {
            CompanionMap map = body.GetComponent<CompanionMap>();
            Core.Places.ObservedPlaceBook book = map != null ? map.Places : null;
            if (book == null)
                return CompanionTalkTexts.Text(Translate, "talk.nearest.unavailable");
            Player player = Player.m_localPlayer;
            // Distances use the horizontal x and z only.
            UnityEngine.Vector3 origin = player != null
                ? player.transform.position : body.transform.position;
            long now = WorldTicks();
            // A missing or out-of-range clock yields the unavailable text instead of ages computed
            // from a bad time.
            if (now < 0L) return CompanionTalkTexts.Text(Translate, "talk.nearest.unavailable");
            return CompanionTalkAnswers.Nearest(code, CompanionTalkAnswers.PlacesFrom(book.Places),
                origin.x, origin.z, now, Translate, Russian);
        }
        /// <summary>World time in 100 ns ticks; -1 when there is no valid clock.</summary>
        internal static long WorldTicks()
        {
            if (ZNet.instance == null) return -1L;
            double seconds = ZNet.instance.GetTimeSeconds();
            // The 9e10 cap keeps the product in range: 9e10 s × 1e7 = 9e17 ticks, below
            // long.MaxValue (about 9.22e18).
            return double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d
                || seconds > 9e10 ? -1L : (long)(seconds * 1e7);
        }
        /// <summary>The world's next step, prefixed by the campaign summary
        /// when there is one.</summary>
        private static string NextAnswer(CompanionHumanoid body)
        {
            WorldFacts facts = new WorldFacts();

            DefeatedKeys(facts.DefeatedKeys);

            Inventory inventory = body.GetInventory();
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    // Totals are keyed by prefab name here, unlike Read, which merges by shown
                    // name.
                    if (item == null || item.m_dropPrefab == null || item.m_stack <= 0) continue;
                    /// Stacks of the same prefab are summed.
                    string resource = item.m_dropPrefab.name;
                    int before;
                    facts.Inventory.TryGetValue(resource, out before);
                    facts.Inventory[resource] =
                        (int)Math.Min((long)int.MaxValue, (long)before + item.m_stack);
                    if (item.m_equipped) facts.Equipped.Add(resource);
                }
            }

            string campaign = CampaignDialogueAdapter.Summary(body);
            string world = CompanionTalkAnswers.Next(facts, ItemName, Translate, Russian);
            // The campaign line is prefixed only when the summary is non-empty.
            return campaign.Length > 0 ? CompanionTalkTexts.Text(Translate, "talk.next.campaign", campaign) + " " + world : world;
        }
        /// <summary>Global keys of the bosses already defeated in this world.</summary>
        internal static void DefeatedKeys(ICollection<string> into)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;
            foreach (BossChainStep boss in BossChainData.Steps)
                if (!string.IsNullOrEmpty(boss.DefeatKey) && zones.GetGlobalKey(boss.DefeatKey))
                    into.Add(boss.DefeatKey);
        }
        /// <summary>Player-facing prefab name through the localization table;
        /// the prefab name itself when the item is unknown.</summary>
        internal static string ItemName(string prefab)
        {
            // A null prefab returns "" rather than null.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return prefab ?? "";
            UnityEngine.GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return prefab;
            return Localization.instance == null ? drop.m_itemData.m_shared.m_name
                : Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// The method group is converted once, so calls do not allocate a new delegate each time.
        /// </summary>
        private static readonly TalkTranslate Translate = T;
    }
}
