using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>The item-handover dialogue adapter. Give/fetch move items
    /// directly between the player's inventory and the companion's. Every
    /// movement takes a fresh quote and revalidates it before touching a
    /// stack. What is valid is moved, so one protected item does not refuse
    /// the whole phrase. The companion refuses against his own rules; the
    /// player's side only keeps worn items and quest items.</summary>
    internal static class ItemHandoverAdapter
    {
        /// <summary>One stack of a matching item. Movable excludes the copy
        /// the player wears; Kept counts food held back as his reserve.</summary>
        private sealed class Pile
        {
            internal ItemDrop.ItemData Item;
            internal int Movable;
            internal bool Equipped;
            internal bool Exact;
            internal int Kept;
            internal string Name = "";
        }

        /// <summary>
        /// Carries out a give or fetch order. A bring-me phrase goes to the
        /// bring-me adapter. Otherwise the phrase names the item and the mode
        /// says how many: a number, all, or a share the rules decide. Food
        /// keeps his reserve, and his own refusals (busy, fighting, on a
        /// protected task) stand.
        /// </summary>
        internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent)
        {
            // A bring-me phrase is its own order: the companion fetches and
            // delivers in one sequence.
            if (BringMePhraseParser.TryUnpack(intent.Resource, out string bringPhrase, out string bringResource))
            {
                return BringMeAdapter.Order(body, intent.Amount, bringPhrase, bringResource);
            }
            if (!GivePhraseParser.TryUnpack(intent.Resource, out string carried, out string quantity, out string phrase))
            {
                return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.handover.unclear"));
            }
            bool giveToPlayer = carried == "give";
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null || body == null || !body.CanInteractLocally())
                {
                    return DialogueExecutionResult.Rejected(ItemHandoverText.Busy());
                }
                HashSet<string> prefabs = ResolvePrefabs(phrase);
                if (prefabs.Count == 0)
                {
                    return DialogueExecutionResult.Rejected(ItemHandoverText.UnknownItem(phrase));
                }
                List<Pile> stacks = new List<Pile>();
                HandoverRefusal refusal = HandoverRefusal.None;
                string refusalName = "";
                bool wornOnly = false;
                if (giveToPlayer)
                {
                    CollectCompanion(body, prefabs, phrase, quantity, stacks, ref refusal, ref refusalName);
                }
                else
                {
                    CollectPlayer(player, prefabs, phrase, stacks, ref wornOnly);
                }
                if (stacks.Count == 0)
                {
                    if (giveToPlayer && refusal != HandoverRefusal.None)
                    {
                        return DialogueExecutionResult.Rejected(ItemHandoverText.Refusal(refusal, refusalName));
                    }
                    if (!giveToPlayer && wornOnly)
                    {
                        return DialogueExecutionResult.Rejected(InventoryGiveTranslationDefaults.Text(GiveReason.EquippedWholeStack)
                            + " " + DialogueLiveText.Get("dlg.handover.nothing"));
                    }
                    return DialogueExecutionResult.Rejected(giveToPlayer
                        ? ItemHandoverText.CompanionHasNone(phrase)
                        : ItemHandoverText.PlayerHasNone(phrase));
                }
                SortStacks(stacks);
                List<bool> exactStacks = new List<bool>(stacks.Count);
                foreach (Pile pile in stacks)
                {
                    exactStacks.Add(pile.Exact);
                }
                bool otherKinds = false;
                // SortStacks must run first. SelectKinds gets the exactness flags in sorted order,
                // and its result is indexed against that same sorted list.
                bool[] pickedStacks = ItemHandoverRules.SelectKinds(quantity, exactStacks, out otherKinds);
                List<Pile> kept = new List<Pile>(stacks.Count);
                int withheldRedundant = 0;
                // Starts at 1, so Wanted always gets a positive stack size. It ends up as the
                // largest max stack among the picked stacks only.
                int maxStack = 1;
                for (int i = 0; i < stacks.Count; i++)
                {
                    if (!pickedStacks[i])
                    {
                        // Stacks of other matching kinds that were not picked are not moved. Their
                        // units are only counted here so the reply can mention them.
                        withheldRedundant += stacks[i].Movable;
                        continue;
                    }
                    kept.Add(stacks[i]);
                    maxStack = Math.Max(maxStack, stacks[i].Item.m_shared.m_maxStackSize);
                }
                stacks = kept;
                int availableBefore = 0;
                foreach (Pile pile in stacks)
                {
                    availableBefore += pile.Movable;
                }
                // Counts only the picked stacks, so a phrase that also matched other kinds never
                // asks for more than the chosen kinds hold.
                int wanted = ItemHandoverRules.Wanted(quantity, intent.Amount, availableBefore, maxStack);
                List<int> movableByStack = new List<int>(stacks.Count);
                foreach (Pile pile in stacks)
                {
                    movableByStack.Add(pile.Movable);
                }
                int[] plan = ItemHandoverRules.Split(wanted, movableByStack);
                // The same limit is passed to the StacksCapped text below, so the two must change
                // together.
                ItemHandoverRules.CapStacks(plan, 6, out int capShortfall, out int planned);
                List<KeyValuePair<string, int>> moved = new List<KeyValuePair<string, int>>();
                string failure = MoveStacks(body, player, giveToPlayer, stacks, plan, moved);
                if (moved.Count == 0)
                {
                    // No failure text with nothing moved means every planned amount was below 1,
                    // so nothing was attempted.
                    return DialogueExecutionResult.Rejected(failure.Length > 0 ? failure + " " + DialogueLiveText.Get("dlg.handover.nothing") : ItemHandoverText.Busy());
                }
                // Only a numbered order passes the requested amount; any other mode passes 0.
                string dialogue = ItemHandoverText.Moved(giveToPlayer, moved, quantity == "n" ? intent.Amount : 0, availableBefore);
                int exemptedTotal = 0;
                foreach (Pile pile in stacks)
                {
                    exemptedTotal += pile.Kept;
                }
                // The food-reserve note is only added when the order asked for at least everything
                // movable. A smaller request never reached the reserve.
                if (giveToPlayer && exemptedTotal > 0 && wanted >= availableBefore)
                {
                    dialogue += ItemHandoverText.FoodKept(exemptedTotal, FoodReserve());
                }
                // An all order picks every kind, so an extra note about other kinds would be
                // redundant there.
                if (otherKinds && withheldRedundant > 0 && quantity != "all")
                {
                    dialogue += ItemHandoverText.OtherKinds(withheldRedundant);
                }
                if (capShortfall > 0)
                {
                    dialogue += ItemHandoverText.StacksCapped(planned, 6);
                }
                return DialogueExecutionResult.Accepted(failure.Length > 0
                    ? ItemHandoverText.Partial(dialogue, failure)
                    : dialogue);
            }
            catch (Exception exception)
            {
                // Only the exception type is logged and spoken. Units moved before the throw stay
                // moved.
                CompanionDiagnostics.Record(body, "item-handover-refused", "reason=" + exception.GetType().Name);
                return DialogueExecutionResult.Rejected(DialogueLiveText.Format("dlg.handover.failed",exception.GetType().Name));
            }
        }

        /// <summary>Moves each planned amount pile by pile under that pile's
        /// own fresh quote; the first refusal ends the move and what already
        /// moved stands.</summary>
        private static string MoveStacks(CompanionHumanoid body, Player player, bool toPlayer, List<Pile> stacks, int[] plan, List<KeyValuePair<string, int>> moved)
        {
            string failure = "";
            // The loop condition stops at the first refusal. Later piles are not attempted, and
            // earlier moves are not undone.
            for (int i = 0; i < stacks.Count && failure.Length == 0; i++)
            {
                if (plan[i] < 1)
                {
                    continue;
                }
                ItemDrop.ItemData item = stacks[i].Item;
                int amount = 0;
                bool accepted;
                string reason;
                if (toPlayer)
                {
                    // A take quote is captured right before each pile's move, so an earlier pile's
                    // change cannot leave a later pile on an old quote.
                    accepted = body.TryCaptureInventoryTakeQuote(player, item, out CompanionInventoryTakeQuote takeQuote, out reason)
                        && body.TryTakeInventoryItem(player, takeQuote, plan[i], out amount, out reason);
                    if (!accepted)
                    {
                        // A refused call contributes no units, whatever it wrote to amount.
                        amount = 0;
                    }
                }
                else
                {
                    // Same rule in the other direction: a fresh give quote per pile.
                    accepted = body.TryCaptureInventoryGiveQuote(player, item, out CompanionInventoryGiveQuote quote, out reason)
                        && body.TryGiveInventoryItem(player, quote, plan[i], out amount, out reason);
                    if (!accepted)
                    {
                        amount = 0;
                    }
                }
                if (amount > 0)
                {
                    moved.Add(new KeyValuePair<string, int>(stacks[i].Name, amount));
                }
                if (!accepted)
                {
                    // The refusal's own words when it named one; the generic
                    // line otherwise. Either way, carried forward to the caller.
                    failure = string.IsNullOrEmpty(reason) ? DialogueLiveText.Get("dlg.handover.refused_short") : reason;
                }
            }
            return failure;
        }

        /// <summary>Hands the player up to the given number of one prefab
        /// out of the companion's inventory for a bring-me order. Reports how
        /// many units moved and the text to speak; true when any moved.</summary>
        internal static bool Deliver(CompanionHumanoid body, string prefab, int units, out int moved, out string text, out string failure)
        {
            moved = 0;
            text = "";
            failure = "";
            try
            {
                Player player = Player.m_localPlayer;
                // A request for zero or fewer units is answered like a busy companion.
                if (player == null || body == null || units < 1 || !body.CanInteractLocally())
                {
                    failure = ItemHandoverText.Busy();
                    return false;
                }
                string name = BaseLogisticsNames.DisplayName(prefab);
                List<Pile> stacks = new List<Pile>();
                HandoverRefusal refusal = HandoverRefusal.None;
                string refusalName = "";
                // Mode "n" keeps this from being treated as an all order. The display name stands
                // in as the phrase, so exactness is judged against it. Up to the requested number
                // of reserved food units may be released, in total across all stacks.
                CollectCompanion(body, new HashSet<string>(StringComparer.Ordinal) { prefab }, name, "n", stacks, ref refusal, ref refusalName, exemptFood: units);
                if (stacks.Count == 0)
                {
                    failure = refusal != HandoverRefusal.None ? ItemHandoverText.Refusal(refusal, refusalName) : ItemHandoverText.CompanionHasNone(name);
                    return false;
                }
                SortStacks(stacks);
                int available = 0;
                foreach (Pile pile in stacks)
                {
                    available += pile.Movable;
                }
                List<int> movableByStack = new List<int>(stacks.Count);
                foreach (Pile pile in stacks)
                {
                    movableByStack.Add(pile.Movable);
                }
                // Asks for no more than is movable, so a short supply gives a smaller plan rather
                // than a failure.
                int[] plan = ItemHandoverRules.Split(Math.Min(units, available), movableByStack);
                // The same stack cap a give uses.
                ItemHandoverRules.CapStacks(plan, 6, out int capShortfall, out int planned);
                List<KeyValuePair<string, int>> done = new List<KeyValuePair<string, int>>();
                failure = MoveStacks(body, player, true, stacks, plan, done);
                foreach (KeyValuePair<string, int> d in done)
                {
                    moved += d.Value;
                }
                if (moved > 0)
                {
                    // Passes 0 as the requested count, the same way a non-numbered give does.
                    text = ItemHandoverText.Moved(true, done, 0, available);
                }
                // A partial delivery without a refusal leaves failure empty. Only a delivery where
                // nothing moved gets the nothing-handed-over text.
                if (failure.Length == 0 && moved < units)
                {
                    failure = moved == 0 ? ItemHandoverText.NothingHandedOver() : "";
                }
                return moved > 0;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "item-handover-refused", "reason=" + exception.GetType().Name + "; step=bring-me");
                failure = DialogueLiveText.Format("dlg.handover.failed",exception.GetType().Name);
                // Units moved before the exception are still reported as a delivery.
                return moved > 0;
            }
        }

        /// <summary>Every movable stack of an accepted prefab in his
        /// inventory. Each stack passes his refusal rules; the first refusal
        /// and its item name are recorded. Food keeps his reserve, of which
        /// exemptFood units may be released.</summary>
        private static void CollectCompanion(CompanionHumanoid body, HashSet<string> prefabs, string phrase, string mode, List<Pile> into, ref HandoverRefusal firstRefusal, ref string firstRefusalName, int exemptFood = 0)
        {
            bool fighting = InFight(body);
            bool taskMode = CommanderPolicy.IsProtectedTaskMode((int)body.Mode);
            bool giveAll = mode == "all";
            int reserve = FoodReserve();
            // The axe and pickaxe counts cover his whole inventory, not just the matching prefabs.
            // This lets the refusal rules see how many usable tools of that kind he has left.
            List<ItemDrop.ItemData> items = body.GetInventory().GetAllItems();
            int axes = 0;
            int pickaxes = 0;
            foreach (ItemDrop.ItemData item in items)
            {
                // Entries without shared data or a drop prefab are neither counted nor handed
                // over.
                if (item?.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }
                if (item.m_shared.m_skillType == Skills.SkillType.Axes && ToolUsable(item, axe: true))
                {
                    axes++;
                }
                else if (item.m_shared.m_skillType == Skills.SkillType.Pickaxes && ToolUsable(item, axe: false))
                {
                    pickaxes++;
                }
            }
            foreach (ItemDrop.ItemData item in items)
            {
                if (item?.m_shared == null || item.m_dropPrefab == null || !prefabs.Contains(item.m_dropPrefab.name) || item.m_stack < 1)
                {
                    continue;
                }
                bool axe = item.m_shared.m_skillType == Skills.SkillType.Axes;
                bool pick = item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
                // Always false for items that are neither axes nor pickaxes.
                bool usable = axe ? ToolUsable(item, axe: true) : pick && ToolUsable(item, axe: false);
                string prefabName = item.m_dropPrefab.name;
                string displayName = BaseLogisticsNames.DisplayName(prefabName);
                bool exact = ItemHandoverRules.IsExactName(phrase, prefabName, displayName);
                // Gear always counts as named. Tools count as named only under an all order.
                bool named = IsEquippableGear(item) || ((axe || pick) && giveAll);
                // Under an all order nothing is refinable. Otherwise an exact name, or any axe or
                // pickaxe, is.
                bool refinable = !giveAll && (exact || axe || pick);
                HandoverRefusal reason = ItemHandoverRules.CompanionRefusal(item.m_shared.m_questItem, item.m_equipped, fighting, taskMode, axe || pick, usable, axe ? axes : pickaxes, named, refinable);
                int movable = item.m_stack;
                int exempted = 0;
                if (reason == HandoverRefusal.None && IsFood(item))
                {
                    // Whatever the reserve holds back is recorded as Kept for the reply. Example:
                    // stack 10 with FoodMovable returning 7 leaves 3 kept; a delivery of 2 moves 9
                    // and keeps 1.
                    movable = ItemHandoverRules.FoodMovable(item.m_stack, reserve);
                    exempted = item.m_stack - movable;
                    // Part of the reserve may be released for a delivery.
                    if (exemptFood > 0 && exempted > 0)
                    {
                        int carve = Math.Min(exempted, exemptFood);
                        movable += carve;
                        exempted -= carve;
                        // exemptFood is a local copy. Lowering it stops later stacks from
                        // releasing more than the delivery asked for in total.
                        exemptFood -= carve;
                    }
                    // A stack held entirely by the reserve is refused as food reserve rather than
                    // silently skipped.
                    if (movable < 1)
                    {
                        reason = HandoverRefusal.FoodReserve;
                    }
                }
                if (reason != HandoverRefusal.None)
                {
                    // Only the first refusal and its name are kept. Later ones are dropped.
                    if (firstRefusal == HandoverRefusal.None)
                    {
                        firstRefusal = reason;
                        firstRefusalName = displayName;
                    }
                    continue;
                }
                into.Add(new Pile { Item = item, Movable = movable, Equipped = item.m_equipped, Name = displayName, Exact = exact, Kept = exempted });
            }
        }

        /// <summary>The food he keeps back to eat, read from the logistics
        /// settings.</summary>
        private static int FoodReserve()
        {
            // Read on every call, so a settings change applies to the next order.
            return GatherLimitSettings.LogisticsPolicy.FoodReserve;
        }

        private static bool IsFood(ItemDrop.ItemData item)
        {
            // A consumable counts as food only when it restores health or stamina.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f);
        }

        /// <summary>Gear a named give may carry off: weapons, bows, shields
        /// and worn armor.</summary>
        private static bool IsEquippableGear(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The player's side: every movable stack of the named
        /// prefab. A giving phrase services the user, so user protection flags
        /// do not apply; worn items keep the one the player is wearing.</summary>
        private static void CollectPlayer(Player player, HashSet<string> prefabs, string phrase, List<Pile> into, ref bool wornOnly)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Quest items are skipped outright. They do not set wornOnly, so they only ever
                // produce the player-has-none reply.
                if (item?.m_shared == null || item.m_dropPrefab == null || !prefabs.Contains(item.m_dropPrefab.name) || item.m_stack < 1 || item.m_shared.m_questItem)
                {
                    continue;
                }
                // A stack counts as worn if either the item flag or the player reports it
                // equipped.
                bool equipped = item.m_equipped || player.IsItemEquiped(item);
                // One unit of a worn stack stays with the player. A worn single item therefore has
                // nothing movable.
                int movable = equipped ? item.m_stack - 1 : item.m_stack;
                if (movable < 1)
                {
                    // Only reported when no other stack qualified. Any movable stack overrides it.
                    wornOnly = true;
                    continue;
                }
                string name = BaseLogisticsNames.DisplayName(item.m_dropPrefab.name);
                into.Add(new Pile { Item = item, Movable = movable, Equipped = equipped, Name = name, Exact = ItemHandoverRules.IsExactName(phrase, item.m_dropPrefab.name, name) });
            }
        }

        /// <summary>Exactness first, then unworn, lower tool tier before
        /// higher, then a stable key, larger stacks first.</summary>
        private static void SortStacks(List<Pile> stacks)
        {
            // List.Sort is not stable, so the full key including the ordinal name keeps the order
            // fixed for ties. This order is the order MoveStacks walks and the plan lines up with.
            stacks.Sort((a, b) =>
            {
                int order = b.Exact.CompareTo(a.Exact);
                if (order != 0) return order;
                // false sorts before true, so unworn stacks come first.
                order = a.Equipped.CompareTo(b.Equipped);
                if (order != 0) return order;
                order = a.Item.m_shared.m_toolTier.CompareTo(b.Item.m_shared.m_toolTier);
                if (order != 0) return order;
                order = string.CompareOrdinal(a.Item.m_dropPrefab.name, b.Item.m_dropPrefab.name);
                if (order != 0) return order;
                // For equal names, the pile with more movable units comes first.
                return b.Movable.CompareTo(a.Movable);
            });
        }

        /// <summary>An axe counts when it fits his wood work; any other tool
        /// while it has durability left.</summary>
        private static bool ToolUsable(ItemDrop.ItemData item, bool axe)
        {
            if (!axe)
            {
                // A tool that takes no durability is always usable.
                return !item.m_shared.m_useDurability || item.m_durability > 0f;
            }
            return ResourceWoodRuntime.FitsAxe(item, 0);
        }

        /// <summary>Mid-swing, or stalking something: both mean the companion
        /// still has the tool in hand or is about to swing it.</summary>
        private static bool InFight(CompanionHumanoid body)
        {
            if (body.InAttack())
            {
                return true;
            }
            CompanionAI ai = body.GetComponent<CompanionAI>();
            // A missing AI component counts as not fighting.
            return ai != null && ai.GetTargetCreature() != null;
        }

        /// <summary>Whether a phrase names an item prefab this game defines.
        /// Read-only.</summary>
        internal static bool IsKnownItemPhrase(string phrase)
        {
            return ResolvePrefabs(phrase).Count > 0;
        }

        /// <summary>The prefab set a phrase names: the phrase itself first,
        /// then its folded plural, then the knowledge layer's translation,
        /// then the English id forms, stopping at the first that resolves
        /// anything.</summary>
        internal static System.Collections.Generic.HashSet<string> ResolvePrefabs(string phrase)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            // Each later stage runs only while nothing has resolved. The first non-empty stage
            // decides the set on its own.
            AddAll(BaseLogisticsNames.Resolve(phrase, out string resolvedFromToken), set);
            if (set.Count == 0)
            {
                string plural = PluralForm(phrase);
                if (plural != null)
                {
                    AddAll(BaseLogisticsNames.Resolve(plural, out resolvedFromToken), set);
                }
            }
            if (set.Count == 0)
            {
                // An empty translation skips this stage.
                string translated = KnowledgeVocabulary.Translate(phrase);
                if (translated.Length > 0)
                {
                    AddAll(BaseLogisticsNames.Resolve(translated, out resolvedFromToken), set);
                }
            }
            if (set.Count == 0)
            {
                foreach (string word in ItemHandoverRules.EnglishIdForms(phrase))
                {
                    AddAll(BaseLogisticsNames.Resolve(word, out resolvedFromToken), set);
                    if (set.Count > 0)
                    {
                        // Later id forms are not tried once one resolves.
                        break;
                    }
                }
            }
            return set;
        }

        /// <summary>Folds a plural or inflected item word to the form the
        /// resolver reads; null when the word has no such fold.</summary>
        private static string PluralForm(string phrase)
        {
            // Matches the whole phrase exactly and case-sensitively. Any word not listed returns
            // null, and this stage is skipped. The result goes back through the resolver, so it
            // must be a form the resolver knows.
            switch (phrase)
            {
                case "стрел":
                    return "стрелы";
                case "дрова":
                case "дров":
                    return "дерево";
                case "топоров":
                case "топора":
                    return "топор";
                case "кирок":
                case "кирки":
                    return "кирку";
                case "камней":
                    return "камни";
                case "бронзы":
                    return "бронзу";
                case "смолы":
                    return "смолу";
                case "меда":
                    return "мед";
                case "кожи":
                    return "кожу";
                case "axes":
                    return "axe";
                case "pickaxes":
                    return "pickaxe";
                // English bulk words fold the same way.
                case "rocks":
                case "rock":
                case "stones":
                    return "stone";
                case "ores":
                    return "ore";
                case "firewood":
                    return "wood";
                case "logs":
                case "log":
                    return "roundlog";
                case "flints":
                    return "flint";
                case "coals":
                case "charcoal":
                    return "coal";
                case "bronze bars":
                case "bronze bar":
                    return "bronze";
                // Bar phrases fold to the metal itself.
                case "copper bars":
                case "copper bar":
                    return "copper";
                case "iron bar":
                case "iron bars":
                    return "iron";
                case "tin bar":
                case "tin bars":
                    return "tin";
                default:
                    return null;
            }
        }

        private static void AddAll(System.Collections.Generic.IReadOnlyList<string> found, HashSet<string> set)
        {
            foreach (string name in found)
            {
                set.Add(name);
            }
        }
    }
}
