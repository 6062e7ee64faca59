/*
 * Lets the companion drink a potion from its own bag, put its gear back on after a death, and move
 * items between itself and the local player. Gear handling records pieces whose durability ran
 * out, orders armour for wearing, and follows a restore plan built from what was worn at death.
 * Each give or take starts with a quote captured from the live objects. The quote is checked again
 * just before the transfer. Takes are first tried on scratch copies, then done live with change
 * callbacks held back, and rolled back to the captured images if a save is not acknowledged. Busy
 * flags, PersistenceError and the last failure records are shared across these paths, and a
 * persistence error blocks later quotes and potions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Dialogue;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>Drink one potion from the companion's own bag if it may.</summary>
        internal bool TryDrinkPotion(SupplyKind kind, bool strongFirst, out string detail)
        {
            // Cleared first so that each refusal below overwrites it with its own reason; success
            // replaces it with the drunk prefab's name.
            detail = "";
            // Only the owner of the network object may change the bag, and only with loaded,
            // unlocked state, no persistence error, no failed survival state and a living body.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || InventoryMutationLocked || PersistenceError || Survival.Failed || IsDead())
            { detail = "state not ready"; return false; }
            // Swimming counts as busy only when the body is not also on the ground.
            if (InAttack() || InDodge() || Evasion.Busy || IsBlocking() || ((IsSwimming() && !IsOnGround())))
            { detail = "busy"; return false; }
            // A potion needs at least 2 seconds since the last one: with lastPotionAt at 10.0 and
            // the clock at 11.5, the gap is 1.5 and the drink is refused.
            if ((Time.time - lastPotionAt) < 2f) { detail = "too soon after the last potion"; return false; }
            ItemDrop.ItemData pick;
            // Both the count and the chosen item are checked, so a positive count with no pick
            // still refuses.
            if (CountReadyPotions(kind, out pick, strongFirst) <= 0 || pick == null)
            { detail = "no ready " + kind.ToString() + " potion"; return false; }
            // The pick is checked again against the live bag and the stock consume rules before
            // anything is removed.
            if (!m_inventory.ContainsItem(pick) || !CanConsumeItem(pick, true))
            { detail = "the stock rules refuse it now"; return false; }
            // Name and effect are read before the removal, so the report and the status effect do
            // not rely on the item record afterwards.
            string prefab = pick.m_dropPrefab.name;
            StatusEffect effect = pick.m_shared.m_consumeStatusEffect;
            // If removal fails, the method stops before any effect, timer or counter changes, so
            // nothing is granted unless a unit left the bag.
            if (!m_inventory.RemoveOneItem(pick)) { detail = "the item could not be removed"; return false; }
            // A potion with no consume effect still uses up a unit and plays the animation and
            // effects.
            if (effect != null) { m_seman.AddStatusEffect(effect, true); }
            m_zanim.SetTrigger("eat");
            m_consumeItemEffects.Create(transform.position, Quaternion.identity);
            // The timer and the counter move only after a successful drink, and SaveState persists
            // the new count.
            lastPotionAt = Time.time;
            PotionsDrunk++;
            SaveState();
            detail = "drank " + prefab;
            CompanionDiagnostics.Record(this, "supply", detail + "; hp=" + GetHealth().ToString("0") + "/" + GetMaxHealth().ToString("0") + "; sp=" + Stamina.ToString("0"));
            return true;
        }

        /// <summary>Remember an equipped item whose own durability has run out, under its prefab and
        /// its quality.</summary>
        private void NoteWornBreak(ItemDrop.ItemData item)
        {
            // Only an equipped piece with shared data, a drop prefab, durability in use and
            // durability at or below zero is noted. A NaN durability fails the comparison and is
            // ignored.
            if ((item != null ? item.m_shared : null) == null || item.m_dropPrefab == null
                || !item.m_equipped || !item.m_shared.m_useDurability || !(item.m_durability <= 0f))
            {
                return;
            }
            // Only the prefab name and the quality are passed on, not the item instance itself.
            wornBreaks.Note(item.m_dropPrefab.name, item.m_quality);
        }

        /// <summary>
        /// True only when the item has a drop prefab and the break record holds that prefab at this
        /// quality.
        /// </summary>
        private bool WornBeforeItBroke(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null
                   && wornBreaks.Broke(item.m_dropPrefab.name, item.m_quality);
        }

        /// <summary>
        /// Maps the four armour types to places 0 to 3. Every other type gives -1, which WearOrder
        /// reads as "no armour place".
        /// </summary>
        private static int ArmorPlaceOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest: return 0;
                case ItemDrop.ItemData.ItemType.Legs: return 1;
                case ItemDrop.ItemData.ItemType.Helmet: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
            }
            return -1;
        }

        /// <summary>The order the gear is put on in. Weapons, tools and shields are left out; what has
        /// no armour place comes first, then the best armour for each place.</summary>
        private static List<ItemDrop.ItemData> WearOrder(ItemDrop.ItemData[] available)
        {
            // Items without an armour place go into order at once. Armour waits in pieces and
            // choices until the best set is chosen.
            var order = new List<ItemDrop.ItemData>(available.Length);
            var pieces = new List<ArmorChoicePiece>(4);
            var choices = new List<ItemDrop.ItemData>(4);
            foreach (ItemDrop.ItemData item in available)
            {
                // Weapons, tools and shields never enter the wear order.
                if (item.IsWeapon()
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    continue;
                }
                int place = ArmorPlaceOf(item);
                // An item without an armour place keeps its input order and is put on before any
                // armour.
                if (place < 0) { order.Add(item); continue; }
                // Id is the item's index in choices, so the ids returned by the rules map straight
                // back. For example, a chest and then a helmet get Ids 0 and 1 with Slots 0 and 2.
                pieces.Add(new ArmorChoicePiece { Id = choices.Count, Slot = place,
                                                  Armor = item.GetArmor(), Equipped = item.m_equipped });
                choices.Add(item);
            }
            // Armour goes after the non-armour items, in the order the rules return its ids.
            foreach (int chosen in ArmorChoiceRules.Best(pieces)) { order.Add(choices[chosen]); }
            return order;
        }

        /// <summary>
        /// Maps an item to the slot a death restore plan uses. twoHanded is false unless the item
        /// is a weapon of a two-handed or bow kind.
        /// </summary>
        private static WornSlot WornSlotOf(ItemDrop.ItemData item, out bool twoHanded)
        {
            twoHanded = false;
            GearKind kind = CompanionGear.KindOf(item);
            switch (kind)
            {
                case GearKind.Chest: return WornSlot.Chest;
                case GearKind.Legs: return WornSlot.Legs;
                case GearKind.Helmet: return WornSlot.Helmet;
                case GearKind.Shoulder: return WornSlot.Shoulder;
                case GearKind.Shield: return WornSlot.Shield;
                case GearKind.OneHanded:
                case GearKind.TwoHanded:
                case GearKind.Bow:
                    ItemDrop.ItemData.SharedData shared = item.m_shared;
                    HitData.DamageTypes damage = item.GetDamage();
                    // Bows skip the work-tool test. An item with no drop prefab is tested with an
                    // empty name.
                    if (kind != GearKind.Bow && WorkToolRules.IsWorkTool(
                            item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                            shared.m_skillType == Skills.SkillType.Pickaxes,
                            shared.m_skillType == Skills.SkillType.Axes,
                            damage.m_pickaxe, damage.m_chop))
                    {
                        // A pickaxe or an axe is a work tool, not a weapon.
                        return WornSlot.None;
                    }
                    // A two-handed weapon or a bow sets twoHanded to true; a one-handed weapon
                    // leaves it false.
                    twoHanded = kind != GearKind.OneHanded;
                    return WornSlot.Weapon;
                default: return WornSlot.None;
            }
        }

        /// <summary>Put the gear that was worn at death back on, and name the remembered pieces that
        /// broke. With reportOnly, only the report is made when equipping is not allowed.</summary>
        internal bool RestoreWornSet(DeathIncident incident, out string[] broken, bool reportOnly = false)
        {
            // Set before any return so that every path reports an array, empty unless the plan
            // finds broken pieces.
            broken = Array.Empty<string>();
            List<DeathItem> expected = DeathWornSetRules.WornAtDeath(incident);
            // Nothing remembered as worn counts as a finished restore.
            if (expected.Count == 0) { return true; }
            bool wear = GearMayChange(false);
            // If the stock equip is not allowed, the call fails unless reportOnly is set. In that
            // case the plan is still built, but no wear step is carried out.
            if (!wear && !reportOnly) { return false; }
            var pack = new List<ItemDrop.ItemData>();
            var facts = new List<WornPackFact>();
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                // An item without shared data or a drop prefab is left out of both lists, so the
                // plan can never pick it.
                if (item == null || item.m_shared == null || item.m_dropPrefab == null) { continue; }
                bool twoHanded;
                WornSlot slot = WornSlotOf(item, out twoHanded);
                // Id is the item's index in pack, so the PackId of a plan step points back to the
                // live item. Equipped needs both the item flag and the humanoid's own equipped
                // check.
                facts.Add(new WornPackFact
                {
                    Id = pack.Count, Prefab = item.m_dropPrefab.name, Quality = item.m_quality,
                    Slot = slot, TwoHanded = twoHanded, UsesDurability = item.m_shared.m_useDurability,
                    Durability = item.m_durability, Equipped = item.m_equipped && IsItemEquiped(item)
                });
                pack.Add(item);
            }
            // The plan matches the remembered pieces against the current bag and marks wear steps
            // and broken pieces.
            List<WornRestoreStep> plan = DeathWornSetRules.Plan(expected, facts);
            int worn = 0;
            foreach (WornRestoreStep step in plan)
            {
                // Steps that are not wear steps, and ids outside pack, are skipped. When wearing
                // is not allowed, every step is skipped.
                if (!wear || step.Kind != WornRestoreKind.Wear || step.PackId < 0 || step.PackId >= pack.Count) { continue; }
                ItemDrop.ItemData item = pack[step.PackId];
                // Every item is looked up again, so that nothing is worn from a list that has since run out.
                if (!m_inventory.ContainsItem(item)) { continue; }
                EquipItem(item, false);
                // A piece is counted only if EquipItem actually left it equipped.
                if (item.m_equipped) { worn++; }
            }
            // The state is marked for saving only when something was put on.
            if (worn > 0) { dirty = true; }
            var names = new List<string>();
            // Broken pieces are reported by display name, taken from the plan's prefabs.
            foreach (string prefab in DeathWornSetRules.BrokenPrefabs(plan)) { names.Add(BaseLogisticsNames.DisplayName(prefab)); }
            broken = names.ToArray();
            CompanionDiagnostics.Record(this, "death-recovery", "worn set: remembered " + expected.Count.ToString()
                                        + ", put on " + worn.ToString() + ", broken " + names.Count.ToString()
                                        + (wear ? "" : "; the stock equip was not allowed, report only"));
            // Pieces that could not be put on do not make the call fail; they show only in the
            // diagnostic counts.
            return true;
        }

        /// <summary>
        /// Empty when no give has failed; otherwise the status and the reason are joined by a
        /// colon.
        /// </summary>
        public string LastInventoryGiveFailure
        {
            get
            {
                return inventoryGiveFailure == null ? ""
                    : inventoryGiveFailure.Status + ":" + inventoryGiveFailure.Reason;
            }
        }

        public bool TryCaptureInventoryGiveQuote(Player player, ItemDrop.ItemData actualPlayerItem,
            out CompanionInventoryGiveQuote quote, out string reason)
        {
            quote = null;
            // reason is set before each gate, so a false return carries the text of the gate that
            // stopped it.
            reason = InventoryGiveTranslationDefaults.Text(GiveReason.OutOfReach);
            try
            {
                // Only the local player can ask, and only while the companion is viewable, its
                // state is loaded and no persistence error is held.
                if (player == null || player != Player.m_localPlayer || !CanViewRemotely() || !StateReady
                    || PersistenceError) { return false; }
                reason = InventoryGiveTranslationDefaults.Text(GiveReason.Busy);
                // No quote is made while a give or a take is still running.
                if (inventoryTakeInProgress || inventoryGiveInProgress) { return false; }
                reason = InventoryGiveTranslationDefaults.Text(GiveReason.InvalidItem);
                if (!NativePickupCapacity.ValidItem(actualPlayerItem)
                    || !player.GetInventory().ContainsItem(actualPlayerItem)) { return false; }
                // The policy is given the quest flag, the equipped state, an amount of 1 and the
                // stack size. Only a quest-item verdict refuses here.
                GiveReason itemGate = InventoryGiveRules.ItemPolicy(actualPlayerItem.m_shared.m_questItem,
                    actualPlayerItem.m_equipped || player.IsItemEquiped(actualPlayerItem), 1,
                    actualPlayerItem.m_stack);
                if (itemGate == GiveReason.QuestItem)
                {
                    reason = InventoryGiveTranslationDefaults.Text(itemGate);
                    return false;
                }
                reason = InventoryGiveTranslationDefaults.Text(GiveReason.EvidenceUnavailable);
                ZDO zdo = m_nview.GetZDO();
                // A world id, an owner and a non-empty lc_id on the network object are all needed
                // before a quote ties itself to them.
                if (ZNet.instance.GetWorldUID() == 0L || zdo.GetOwner() == 0L || string.IsNullOrEmpty(zdo.GetString("lc_id", ""))) { return false; }
                // The quote captures this body, the player, the item and the network object, so
                // later checks can tell whether any of them changed.
                quote = new CompanionInventoryGiveQuote(this, player, actualPlayerItem, zdo);
                reason = InventoryGiveTranslationDefaults.Text(GiveReason.OutOfReach);
                return true;
            }
            catch (Exception) { quote = null; reason = InventoryGiveTranslationDefaults.Text(GiveReason.EvidenceUnavailable); return false; }
        }

        /// <summary>
        /// A give quote stays current only while the same network object, with the same uid and
        /// owner, is in the same world, this body is its owner, the commander is unchanged and the
        /// last command stamp is the one seen at capture.
        /// </summary>
        private bool GiveScopeCurrent(CompanionInventoryGiveQuote quote)
        {
            return m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO() == quote.NpcZdo
                && m_nview.GetZDO().m_uid == quote.NpcId && ZNet.instance && ZNet.instance.GetWorldUID() == quote.World
                && m_nview.GetZDO().GetOwner() == quote.Owner && Commander == quote.Commander
                && m_nview.GetZDO().GetLong("lc_last_command", 0L) == quote.CommandNonce;
        }

        /// <summary>
        /// The order of the checks decides the reason given. For example, an out-of-reach player
        /// with an amount of 0 gets OutOfReach, not AmountInvalid.
        /// </summary>
        private GiveReason GiveScopeRefusal(Player player, CompanionInventoryGiveQuote quote, int amount)
        {
            if (inventoryGiveInProgress || inventoryTakeInProgress) { return GiveReason.Busy; }
            if (quote == null || quote.Used || quote.Body != this || player == null
                || player != Player.m_localPlayer || quote.Player != player
                || quote.PlayerId != player.GetPlayerID()) { return GiveReason.QuoteStale; }
            if (!CanInteractLocally()) { return GiveReason.OutOfReach; }
            if (Evasion == null || Evasion.Busy || InDodge() || InAttack()
                || (IsSwimming() && !IsOnGround()) || player.InAttack() || player.InDodge()
                || (player.IsSwimming() && !player.IsOnGround())) { return GiveReason.ActionBusy; }
            // The amount must lie between 1 and the quoted quantity. With a quantity of 5, both 0
            // and 6 are refused.
            if (amount < 1 || amount > quote.Quantity) { return GiveReason.AmountInvalid; }
            // Besides the scope, the player asking must be the companion's commander.
            if (!GiveScopeCurrent(quote) || quote.Commander != player.GetPlayerID()) { return GiveReason.QuoteStale; }
            return GiveReason.None;
        }

        public bool TryGiveInventoryItem(Player player, CompanionInventoryGiveQuote quote,
            int amount, out int transferred, out string reason)
        {
            transferred = 0;
            reason = InventoryGiveTranslationDefaults.Text(GiveReason.EvidenceUnavailable);
            GiveOutcome outcome;
            try
            {
                // A missing quote or player is reported as a stale quote, not as missing evidence.
                if (quote == null || player == null)
                {
                    reason = InventoryGiveTranslationDefaults.Text(GiveReason.QuoteStale); return false;
                }
                // The engine moves the quote's item from the player's inventory into the
                // companion's bag through a port bound to this body, this player and this quote.
                outcome = InventoryGiveEngine.Execute(new GivePort(this, player, quote),
                    player.GetInventory(), m_inventory, quote.Item, amount);
            }
            catch (Exception exception)
            {
                // An exception is logged by type name only, and the reason stays at missing
                // evidence.
                CompanionDiagnostics.Record(this, "inventory-give-refused", "units=0; reason=" + exception.GetType().Name);
                return false;
            }
            if (outcome.Status == GiveStatus.Done)
            {
                transferred = outcome.Transferred;
                reason = InventoryGiveTranslationDefaults.Gave(transferred);
                CompanionDiagnostics.Record(this, "inventory-give", "units=" + transferred + "; npc-save=ack; player-save=ordinary");
                // Follow-up work runs only after a completed give.
                FinishReceivedGift(quote, transferred);
                return true;
            }
            string detail = InventoryGiveTranslationDefaults.Text(outcome.Reason);
            // A plain refusal changes nothing else. Any other failed status is stored as the last
            // give failure.
            if (outcome.Status == GiveStatus.Refused)
            {
                reason = detail;
            }
            else
            {
                inventoryGiveFailure = outcome;
                if (outcome.Status == GiveStatus.Held)
                {
                    // A held outcome sets the persistence error, which stops later give and take
                    // quotes and potion drinking. The text also goes into Status.
                    PersistenceError = true;
                    reason = InventoryGiveTranslationDefaults.Format("give.held", detail);
                    Status = reason;
                }
                else { reason = InventoryGiveTranslationDefaults.Format("give.rolled_back", detail); }
            }
            CompanionDiagnostics.Record(this, "inventory-give-refused", "units=0; status=" + outcome.Status + "; reason=" + outcome.Reason);
            return false;
        }

        /// <summary>
        /// Records the received units in the dialogue memory under a new id, and re-runs equipping
        /// for equipable gifts. Any exception is logged and swallowed, so the finished give still
        /// reports success.
        /// </summary>
        private void FinishReceivedGift(CompanionInventoryGiveQuote quote, int units)
        {
            try
            {
                var dialogue = GetComponent<CompanionDialogue>();
                dialogue?.RecordVerifiedGameEvent(Guid.NewGuid().ToString("N"),
                    MemoryGameEvent.ItemReceived, Commander, PluginText.F("inventory.received_real_units_of_the_item", units, quote.SharedName));
                if (quote.Item.Item.IsEquipable()) { EquipAvailable(); SaveState(); }
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(this, "inventory-give-followup", "reason=" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Empty until a take has failed; then it holds the reason stored with that failure.
        /// </summary>
        public string LastInventoryTakeFailure
        {
            get { return inventoryTakeFailure?.Reason ?? ""; }
        }

        /// <summary>
        /// Serializes a single item with its own Save call. The bytes act as a fingerprint that
        /// later take checks compare exactly.
        /// </summary>
        private static byte[] TakeItemBytes(ItemDrop.ItemData item)
        {
            ZPackage package = new ZPackage();
            item.Save(package);
            return package.GetArray();
        }

        /// <summary>
        /// A missing byte array never matches.
        /// </summary>
        private static bool TakeSavedBytesMatch(byte[] actual, byte[] expected)
        {
            return actual != null && EconomyRules.Same(actual, expected);
        }

        /// <summary>
        /// Builds a scratch inventory with the live size and cloned items, so a trial take can run
        /// without touching live items. The width is written through reflection, and a missing
        /// field throws for the caller's catch to handle.
        /// </summary>
        private static Inventory TakeTemporaryCopy(Inventory inventory)
        {
            Inventory copy = new Inventory(true);
            (AccessTools.Field(typeof(Inventory), "m_width") ?? throw new InvalidOperationException("Native width unavailable"))
                .SetValue(copy, inventory.GetWidth());
            copy.SetHeight(inventory.GetHeight());
            // Clones are added in the same order, so an index in the live list finds the matching
            // clone.
            copy.GetAllItems().AddRange(inventory.GetAllItems().Select(i => i.Clone()));
            return copy;
        }

        public bool TryCaptureInventoryTakeQuote(Player player, ItemDrop.ItemData actualNpcItem,
            out CompanionInventoryTakeQuote quote, out string reason)
        {
            quote = null;
            reason = PluginText.T("inventory.the_item_is_unavailable_for_handover");
            try
            {
                if (player == null || player != Player.m_localPlayer || !CanViewRemotely() || !StateReady
                    || PersistenceError || inventoryTakeInProgress || !NativePickupCapacity.ValidItem(actualNpcItem)
                    || actualNpcItem.m_shared.m_questItem || !m_inventory.ContainsItem(actualNpcItem)) { return false; }
                byte[] itemBytes = TakeItemBytes(actualNpcItem);
                // An item whose snapshot is larger than 262144 bytes gets no quote.
                if (itemBytes.Length > 262144) { return false; }
                ZDO zdo = m_nview.GetZDO();
                if (ZNet.instance.GetWorldUID() == 0L || zdo.GetOwner() == 0L
                    || string.IsNullOrEmpty(zdo.GetString("lc_id", ""))) { return false; }
                // The quote keeps the item bytes so the take can later demand an exact match.
                quote = new CompanionInventoryTakeQuote(this, actualNpcItem, zdo, itemBytes);
                reason = PluginText.T("inventory.a_real_item_and_its_current_amount_are_selected");
                return true;
            }
            catch (Exception exception) { reason = PluginText.F("inventory.the_item_snapshot_failed", exception.GetType().Name); return false; }
        }

        /// <summary>
        /// reason advances with each stage, so a false return names the stage that failed.
        /// </summary>
        private bool TakeQuoteCurrent(Player player, CompanionInventoryTakeQuote quote, int amount, out string reason)
        {
            reason = PluginText.T("inventory.come_within_3_meters_of_the_npc_with_a_clear");
            if (quote == null || quote.Used || quote.Body != this || player == null
                || player != Player.m_localPlayer || !CanInteractLocally()) { return false; }
            reason = PluginText.T("inventory.the_handover_is_unavailable_during_an_attack_a");
            if (Evasion == null || Evasion.Busy || InDodge() || InAttack()
                || (IsSwimming() && !IsOnGround()) || player.InAttack() || player.InDodge()
                || (player.IsSwimming() && !player.IsOnGround())) { return false; }
            reason = PluginText.T("inventory.the_item_or_the_amount_changed_select_the_item");
            ZDO zdo = m_nview.GetZDO();
            ItemDrop.ItemData item = quote.Item;
            // Besides scope, the item must be unchanged: same stack as quoted, the same durability
            // bits and the same serialized bytes. For example, a quote for 5 is stale once the
            // stack is 4, even for an amount of 3.
            return amount >= 1 && amount <= quote.Quantity
                && quote.SourceZdo == zdo && quote.SourceId == zdo.m_uid
                && quote.World == ZNet.instance.GetWorldUID() && quote.Owner == zdo.GetOwner()
                && quote.Commander == Commander && quote.Commander == player.GetPlayerID()
                && quote.CommandNonce == zdo.GetLong("lc_last_command", 0L)
                && m_inventory.ContainsItem(item) && NativePickupCapacity.ValidItem(item)
                && !item.m_shared.m_questItem && item.m_stack == quote.Quantity
                && BitConverter.SingleToInt32Bits(item.m_durability) == quote.DurabilityBits
                && EconomyRules.Same(TakeItemBytes(item), quote.ItemBytes);
        }

        public bool TryTakeInventoryItem(Player player, CompanionInventoryTakeQuote quote,
            int amount, out int transferred, out string reason)
        {
            transferred = 0;
            reason = PluginText.T("inventory.a_handover_is_already_in_progress");
            // A second take cannot start while one is still running.
            if (inventoryTakeInProgress) { return false; }
            try
            {
                if (!TakeQuoteCurrent(player, quote, amount, out reason)) { return false; }
            } catch (Exception exception) { reason = PluginText.F("inventory.the_handover_is_unavailable", exception.GetType().Name); return false; }
            Inventory receiving = player.GetInventory();
            try
            {
                // Room in the player's inventory for the whole amount is checked before any
                // change.
                if (!PlayerHandoverRoom.Fits(receiving, quote.Item, amount)) {
                    reason = PluginText.T("inventory.the_player_s_inventory_has_no_room_for_the_whole");
                    return false;
                }
            } catch (Exception exception) { reason = PluginText.F("inventory.the_check_of_the_player_s_room_failed", exception.GetType().Name); return false; }

            TakeImage expectedNpc;
            TakeImage expectedPlayer;
            TakeImage finalNpc;
            TakeImage finalPlayer;
            byte[] expectedSavedNpc;
            try
            {
                // Images of both inventories before the transfer, later used to check the
                // rollback.
                expectedNpc = new TakeImage(m_inventory);
                expectedPlayer = new TakeImage(receiving);
                byte[] stored = m_nview.GetZDO().GetByteArray(InventoryKey, null);
                // The saved bytes are copied, and a missing value becomes an empty array. This is
                // the saved state a rollback writes back.
                expectedSavedNpc = stored == null ? Array.Empty<byte>() : stored.ToArray();
                // The take is refused unless the saved companion inventory matches the live one.
                if (!EconomyInventory.SavedMatchesSnapshot(m_inventory, expectedSavedNpc, CaptureInventoryBytes())) {
                    reason = PluginText.T("inventory.the_saved_npc_inventory_needs_reconciling");
                    return false;
                }
                Inventory targetNpc = TakeTemporaryCopy(m_inventory), targetPlayer = TakeTemporaryCopy(receiving);
                // The live index also finds the clone. An item missing from the list gives -1, the
                // lookup throws, and the catch turns that into a refusal.
                int npcId = m_inventory.GetAllItems().IndexOf(quote.Item);
                ItemDrop.ItemData trialNpcItem = targetNpc.GetAllItems()[npcId];
                ItemDrop.ItemData trialCopy = trialNpcItem.Clone();
                // The trial copy carries the requested amount and is unequipped, just as the live
                // transfer does.
                trialCopy.m_stack = amount;
                trialCopy.m_equipped = false;
                if (!targetNpc.RemoveItem(trialNpcItem, amount) || !PlayerHandoverRoom.Place(targetPlayer, trialCopy)) {
                    reason = PluginText.T("inventory.the_actual_trial_handover_failed_the_items_are"); return false;
                }
                // The trial results become the exact end state the live transfer must reach.
                finalNpc = new TakeImage(targetNpc);
                finalPlayer = new TakeImage(targetPlayer);
                // The quote and both live inventories are checked again, in case anything changed
                // while the trial ran.
                if (!TakeQuoteCurrent(player, quote, amount, out reason)
                    || !expectedNpc.Matches(m_inventory, false) || !expectedPlayer.Matches(receiving, false)) { return false; }
            } catch (Exception exception) {
                reason = PluginText.F("inventory.the_handover_check_failed", exception.GetType().Name); return false;
            }

            TakeMemory originalNpc, originalPlayer;
            TakeEquipment originalEquipment;
            // Item and equipment memories are taken before the live change, so a failure can
            // restore them.
            try { originalNpc = new TakeMemory(m_inventory); originalPlayer = new TakeMemory(receiving); originalEquipment = new TakeEquipment(this); }
            catch (Exception exception) {
                reason = PluginText.F("inventory.the_original_items_could_not_be_saved_for_a", exception.GetType().Name); return false;
            }
            // Both change callbacks are held back during the transfer and put back in finally, so
            // nothing reacts to a half-done state.
            Action npcChanged = m_inventory.m_onChanged, playerChanged = receiving.m_onChanged;
            bool sourceModified = false, wornModified = false;
            // The busy flag and the quote's used mark are set before any change. A quote is spent
            // even when the take fails.
            inventoryTakeInProgress = true;
            quote.Used = true;
            m_inventory.m_onChanged = null; receiving.m_onChanged = null;
            try
            {
                // Set first, so a throw at any later point restores both inventories.
                sourceModified = true;
                ItemDrop.ItemData requested = quote.Item.Clone();
                requested.m_stack = amount;
                requested.m_equipped = false;
                // The live transfer must land on exactly the staged images; any difference throws
                // into the rollback.
                if (!m_inventory.RemoveItem(quote.Item, amount) || !PlayerHandoverRoom.Place(receiving, requested)
                    || !finalNpc.Matches(m_inventory, false) || !finalPlayer.Matches(receiving, false)) { throw new InvalidOperationException("Native live endpoints differ from staged exact transfer"); }
                // Only a take of the whole stack unequips the item. A partial take leaves it worn.
                if (amount == quote.Quantity) { wornModified = true; UnequipItem(quote.Item, false); }
                if (npcChanged != null) { npcChanged(); }
                dirty = true;
                // The companion saves before the player's callback runs. The save counts only if
                // the stored bytes then equal the staged end state.
                SaveState();
                if (!TakeScopeCurrent(quote) || !finalNpc.Matches(m_inventory, false)
                    || !TakeSavedBytesMatch(m_nview.GetZDO().GetByteArray(InventoryKey, null), finalNpc.Bytes)) {
                    throw new InvalidOperationException("NPC inventory persistence was not acknowledged");
                }
                // The player's callback runs only after the companion save is acknowledged. The
                // player's inventory is then checked with the second argument true, unlike the
                // earlier checks.
                if (playerChanged != null) { playerChanged(); }
                if (!TakeScopeCurrent(quote) || !finalNpc.Matches(m_inventory, false)
                    || !TakeSavedBytesMatch(m_nview.GetZDO().GetByteArray(InventoryKey, null), finalNpc.Bytes)
                    || !finalPlayer.Matches(receiving, true)) {
                    throw new InvalidOperationException("Native callback changed transferred gameplay quantities/metadata");
                }
                transferred = amount;
                reason = PluginText.F("inventory.handed_to_the_player", amount);
                CompanionDiagnostics.Record(this, "inventory-take", "units=" + amount + "; npc-save=ack; player-save=ordinary");
                return true;
            }
            catch (Exception exception)
            {
                // Rollback: the live inventories and equipment are restored first, then the saved
                // bytes.
                reason = PluginText.T("inventory.the_handover_failed_checking_the_return_of_both");
                try
                {
                    if (sourceModified) { originalNpc.Restore(); originalPlayer.Restore(); }
                    if (wornModified) { originalEquipment.Restore(this); }
                    // After restore, both inventories must equal their pre-transfer images and the
                    // scope must still be current.
                    if (!expectedNpc.Matches(m_inventory, false) || !expectedPlayer.Matches(receiving, false)
                        || !TakeScopeCurrent(quote)) { throw new InvalidOperationException("Exact live rollback or original owner unavailable"); }
                    ZDO zdo = m_nview.GetZDO(); byte[] stored = zdo.GetByteArray(InventoryKey, null);
                    // The stored bytes must be either the pre-transfer save or the staged end
                    // state. Anything else is treated as outside this take.
                    if (!TakeSavedBytesMatch(stored, expectedSavedNpc) && !TakeSavedBytesMatch(stored, finalNpc.Bytes)) {
                        throw new InvalidOperationException("Saved endpoint is outside this transaction");
                    }
                    // The original saved bytes are written back and remembered as the inventory's
                    // provenance, and the state is marked for saving.
                    zdo.Set(InventoryKey, expectedSavedNpc); inventoryProvenance.Remember(expectedSavedNpc, NativeInventoryBytes(), InventoryDurability()); dirty = true;
                    if (!TakeSavedBytesMatch(zdo.GetByteArray(InventoryKey, null), expectedSavedNpc)) {
                        throw new InvalidOperationException("Original inventory rollback save not acknowledged");
                    }
                    reason = PluginText.T("inventory.the_handover_failed_both_inventories_and_the_npc");
                }
                catch (Exception recovery)
                {
                    // If the rollback itself fails, the persistence error is set, which stops
                    // later quotes and potions until it is cleared.
                    PersistenceError = true;
                    reason = PluginText.F("inventory.the_handover_is_held_for_checking_the_original", recovery.GetType().Name);
                    Status = reason;
                }
                // The failure keeps all four images along with the reason and the exception type.
                inventoryTakeFailure = new InventoryTakeFailure(reason + " (" + exception.GetType().Name + ")", expectedNpc, expectedPlayer, finalNpc, finalPlayer);
                // The logged rollback value is simply the opposite of the persistence error flag.
                CompanionDiagnostics.Record(this, "inventory-take-refused", "units=0; rollback=" + (!PersistenceError) + "; reason=" + exception.GetType().Name);
                return false;
            }
            finally
            {
                // Runs on every path once the flag is set, including the successful return,
                // putting the callbacks back and freeing the busy flag.
                m_inventory.m_onChanged = npcChanged; receiving.m_onChanged = playerChanged;
                inventoryTakeInProgress = false;
            }
        }

        /// <summary>
        /// The same scope test as for give quotes, applied to the fields of a take quote.
        /// </summary>
        private bool TakeScopeCurrent(CompanionInventoryTakeQuote quote)
        {
            return m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO() == quote.SourceZdo
                && m_nview.GetZDO().m_uid == quote.SourceId && ZNet.instance && ZNet.instance.GetWorldUID() == quote.World
                && m_nview.GetZDO().GetOwner() == quote.Owner && Commander == quote.Commander
                && m_nview.GetZDO().GetLong("lc_last_command", 0L) == quote.CommandNonce;
        }

    }
}
