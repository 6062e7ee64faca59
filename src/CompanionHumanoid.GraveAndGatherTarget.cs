/*
 * Buries a dead companion's pack in a tombstone chest and manages the item-count gathering limit
 * kept on the companion's network object. Graves are kept in an afterlife book keyed by world and
 * commander: TryDeathTombstone resumes a grave already in the book or spawns a tombstone and
 * records it as Created before filling it, then moves the items, checks that nothing was gained or
 * lost, and writes the final state. SettleGrave closes out a grave left in Created when filling
 * stops part way. The gathering methods share a pending flag on the ZDO: they raise it, write the
 * filter, read it back, and lower the flag only after the write is confirmed. While the flag is
 * up, TryReadGatherTarget refuses to read. RestoreGatherTarget and FinishGatherTargetResume are
 * two steps of one resume, linked by the remembered task number and plan packet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        private readonly OwnCommandRing ownCommands = new OwnCommandRing();
        public string ShotNote { get; private set; } = "";
        internal readonly CompanionArmorWear ArmorWear = new CompanionArmorWear();
        private float staminaCombatAt = float.NegativeInfinity;
        internal readonly ExecutorLease ExecLease = new ExecutorLease();
        internal readonly CommanderTransfer OwnershipTransfer = new CommanderTransfer();
        internal string CommandRefusal = "";
        internal readonly CrossbowReloadMachine Crossbow = new CrossbowReloadMachine();
        private string crossbowAnimation = "";
        private float crossbowWantUntil = -1000f;
        private float crossbowNoteAt = -1000f;
        private string crossbowLastNote = "";
        private float crouchLeaseUntil = -1f;
        private float crouchSuspendUntil = -1f;
        internal float Stamina = CompanionSurvival.BaseStamina;
        internal string Status = PluginText.T("body.waiting");
        private readonly BlockLease blockLease = new BlockLease();
        private readonly LongBlockGrant longBlock = new LongBlockGrant();
        private readonly InventoryByteProvenance inventoryProvenance = new InventoryByteProvenance();
        private readonly List<ItemDrop.ItemData> scratchItems = new List<ItemDrop.ItemData>();
        private float blockRaiseAt = -1f;
        private float blockRaiseUntil = -1f;
        internal float LastAttackTriggerAt = float.NegativeInfinity;
        internal readonly CompanionGear Gear = new CompanionGear();
        private float gearDrawDroppedAt = -1000f;
        private int gearLastSituation = -1;
        private GearReason gearLastHold = GearReason.Keep;
        private string gearLastToolKey = "";
        internal float GearPressedDistance = float.PositiveInfinity;
        internal string LastHarvestSwing { get; private set; } = "";
        private string harvestAimLabel = "";
        private readonly Dictionary<int, bool> inPlaceRelief = new Dictionary<int, bool>();
        public string HarvestSwingDenyDetail { get; private set; } = "";
        internal string HarvestSwingBlockerLabel { get; private set; } = "";
        internal string HarvestSwingObstacle { get; private set; } = "";
        internal readonly RoleMissionLedger RoleLedger = new RoleMissionLedger();
        internal string RoleStatusSuffix = "";
        internal string RoleNote = "";
        private float lastPotionAt = -1000f;
        internal string LastShotAmmoType { get; private set; } = "";
        internal float LastShotAt { get; private set; } = -1000f;
        private readonly global::Altarex.Valheim.LivingCompanion.Core.Death.WornBreakNotes wornBreaks = new global::Altarex.Valheim.LivingCompanion.Core.Death.WornBreakNotes();
        private string graveSwimFor = "";
        private float graveSwimAt = -100f;
        private float graveSwimValue = float.NaN;
        private float deathReleaseOfferedAt = -1f;
        private global::Altarex.Valheim.LivingCompanion.Core.Death.DeathHold deathHoldNoted = (global::Altarex.Valheim.LivingCompanion.Core.Death.DeathHold)(-1);
        private double lastSoulCheckpoint = -1;
        internal string LastSoulNote = "";

        /// <summary>
        /// Returns true when the ground drop is not needed for what it handled: a filled grave the
        /// book keeps while the pack is empty, a missing grave marked Filled, or a fill that left
        /// at least one stack in the chest. Every false return sends the remaining pack to the
        /// ground drop, as the diagnostics say.
        /// </summary>
        internal bool TryDeathTombstone(global::Altarex.Valheim.LivingCompanion.Core.Death.DeathBeginResult record)
        {
            var incident = record?.Incident;
            GameObject created = null;
            ProfileBlobStore store = null;
            long world = 0;
            try
            {
                // Works only as owner of a valid view, and only while the game reports zero peer
                // connections. With any peer connected, no tombstone is made.
                if (incident == null || !SoulSettings.Tombstone || m_nview == null || !m_nview.IsValid()
                    || !m_nview.IsOwner() || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0
                    || ZNetScene.instance == null) return false;
                world = ZNet.instance.GetWorldUID();
                // The book is stored per world UID and commander. A world UID of 0 or an
                // unavailable store stops here.
                store = ProfileBlobStore.Afterlife(world, Commander);
                if (world == 0 || !store.Available) return false;
                // A failed load or a null book gives false before any object is created.
                if (!global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.TryLoad(store, world, Commander, out var book, out _)
                    || book == null) return false;
                // An entry for this incident id means the same death is being handled again, so it
                // resumes instead of spawning a second tombstone.
                var entry = book.FindGrave(incident.Id);
                GameObject grave = null;
                if (entry != null)
                {
                    // A grave already recorded: Emptied/Lost are settled; any other
                    // state resumes with the tombstone that was found.
                    if (entry.State == global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Lost
                        || entry.State == global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Emptied)
                        return false;
                    // Looks up the tombstone by the ZDO id recorded at creation. The result is
                    // null when the object is not instantiated in the scene.
                    grave = ZNetScene.instance.FindInstance(new ZDOID(entry.ZdoUser, entry.ZdoId));
                    if (grave == null)
                    {
                        // Whether the ZDO still exists without being loaded, and whether the pack
                        // is already empty, together decide the verdict for a grave that cannot be
                        // found.
                        bool known = TombstoneRegistered(entry);
                        bool packEmpty = m_inventory.NrOfItems() == 0;
                        var missing = global::Altarex.Valheim.LivingCompanion.Core.Death
                            .GraveRules.MissingObject(entry.State, known, packEmpty);
                        if (missing == global::Altarex.Valheim.LivingCompanion.Core.Death
                            .GraveRules.MissingGraveVerdict.KeepFilled)
                        {
                            CompanionDiagnostics.Record(this, "tombstone",
                                "the filled tombstone is not loaded right now; the book keeps it"
                                + (packEmpty ? "" : "; the rest of the pack goes to the ground drop"));
                            // Returns packEmpty. True means nothing is left to drop; false lets
                            // the leftover pack reach the ground drop while the book keeps the
                            // grave.
                            return packEmpty;
                        }
                        if (missing == global::Altarex.Valheim.LivingCompanion.Core.Death
                            .GraveRules.MissingGraveVerdict.MarkFilled)
                        {
                            // Both counts come from the incident record. Stacks is the item count
                            // capped at 255; units is the sum of Stack. For example, items with
                            // stacks 20, 50 and 1 give Stacks 3 and Units 71.
                            int knownStacks = Math.Min(255, incident.Items.Count);
                            int knownUnits = 0;
                            foreach (var known_item in incident.Items) knownUnits += known_item.Stack;
                            // The lambda changes only the entry found again by incident id and
                            // returns false when that entry is gone.
                            global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.Update(
                                store, world, Commander,
                                b =>
                                {
                                    var e = b.FindGrave(incident.Id);
                                    if (e == null) return false;
                                    e.State = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Filled;
                                    e.Stacks = knownStacks;
                                    e.Units = knownUnits;
                                    return true;
                                }, out _);
                            CompanionDiagnostics.Record(this, "tombstone",
                                "the tombstone is not loaded right now and the pack is empty: "
                                + "everything moved into it, the book keeps it as filled");
                            return true;
                        }
                        // Any other verdict marks the grave Lost. A later call for this incident
                        // then stops at the Lost/Emptied check and returns false.
                        global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.Update(
                            store, world, Commander,
                            b =>
                            {
                                var e = b.FindGrave(incident.Id);
                                if (e == null) return false;
                                e.State = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Lost;
                                return true;
                            }, out _);
                        CompanionDiagnostics.Record(this, "tombstone",
                            "recorded tombstone not found; falling back to the ground drop");
                        return false;
                    }
                }
                else
                {
                    // New graves are made only when the pack holds something; an empty pack needs
                    // no tombstone.
                    if (m_inventory.NrOfItems() == 0) return false;
                    // With no prefab, nothing is spawned and the ground drop takes the pack.
                    var tombstonePrefab = TombstonePrefab();
                    if (tombstonePrefab == null)
                    {
                        CompanionDiagnostics.Record(this, "tombstone",
                            "no tombstone prefab; falling back to the ground drop");
                        return false;
                    }
                    // Spawns at the body's center point with the companion's rotation. `created`
                    // holds it so the catch block can destroy it if anything throws before it is
                    // recorded.
                    created = UnityEngine.Object.Instantiate(tombstonePrefab, GetCenterPoint(), transform.rotation);
                    var createdStone = created.GetComponent<TombStone>();
                    var createdContainer = created.GetComponent<Container>();
                    var view = created.GetComponent<ZNetView>();
                    // The clone must have TombStone, Container and a valid ZNetView. Anything less
                    // is destroyed rather than left in the world.
                    if (createdStone == null || createdContainer == null || view == null || !view.IsValid())
                    {
                        // The stock prefab is not a usable tombstone; discard the partial
                        // clone and let possessions reach the ground drop.
                        DiscardTombstone(created);
                        created = null;
                        CompanionDiagnostics.Record(this, "tombstone",
                            "the stock prefab is not a usable tombstone; falling back to the ground drop");
                        return false;
                    }
                    // Stores the ZDO uid parts and the spawned position so that later lookups,
                    // here and in SettleGrave, can find this object again.
                    var zdo = view.GetZDO().m_uid;
                    var p = created.transform.position;
                    var entryNow = new global::Altarex.Valheim.LivingCompanion.Core.Death.GraveEntry
                    {
                        IncidentId = incident.Id, ZdoUser = zdo.UserID, ZdoId = zdo.ID,
                        X = p.x, Y = p.y, Z = p.z,
                        State = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Created,
                        CreatedTicks = DateTime.UtcNow.Ticks,
                    };
                    // The grave is recorded before anything moves into it.
                    if (!global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.Update(
                        store, world, Commander,
                        b => { b.AddGrave(entryNow, out _); return true; }, out var why))
                    {
                        // When the book write fails, the new tombstone is destroyed at once, so no
                        // grave exists that the book does not know about.
                        DiscardTombstone(created);
                        created = null;
                        CompanionDiagnostics.Record(this, "tombstone",
                            "the grave could not be recorded (" + why + "); falling back to the ground drop");
                        return false;
                    }
                    // The object now belongs to the book entry. Clearing `created` stops the catch
                    // block from destroying a recorded grave.
                    grave = created; created = null;
                }
                // ---- A grave exists; both the live and the resumed path land here.
                var tombStone = grave.GetComponent<TombStone>();
                // A resumed grave comes from FindInstance and must pass the same component checks.
                // If it fails them, SettleGrave records whatever it can read.
                var container = grave.GetComponent<Container>();
                var graveView = grave.GetComponent<ZNetView>();
                if (tombStone == null || container == null || graveView == null || !graveView.IsValid()
                    || container.GetInventory() == null)
                {
                    SettleGrave(store, world, incident.Id);
                    return false;
                }
                // FillGate decides from four facts: no peers, this peer owns the grave view, the
                // ZDO has an owner, and the container is in use. Any result other than Open stops
                // before items move.
                var fillGate = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveRules.FillGate(
                    ZNet.instance.GetPeerConnections() == 0, graveView.IsOwner(),
                    graveView.GetZDO().HasOwner(), container.IsInUse());
                if (fillGate != global::Altarex.Valheim.LivingCompanion.Core.Death.GraveRules.GraveGate.Open)
                {
                    CompanionDiagnostics.Record(this, "tombstone", "the tombstone is not filled now ("
                        + fillGate + "); falling back to the ground drop for what is still in the pack");
                    SettleGrave(store, world, incident.Id);
                    return false;
                }
                // Takes ownership of the grave's network object before its container is changed.
                if (!graveView.IsOwner()) graveView.ClaimOwnership();
                // Only a fresh grave is set up.
                bool freshGrave = entry == null || entry.State == global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Created;
                var inv = container.GetInventory();
                // Tallies both inventories before the move, so conservation compares pack plus
                // grave before against pack plus grave after.
                var before = TallyOf(m_inventory);
                var beforeGrave = TallyOf(inv);
                // Everything is unequipped before the move.
                UnequipAllItems();
                // An empty chest receives the pack through MoveInventoryToGrave. A chest that
                // already holds items, as in a resumed fill, uses MoveAll.
                if (inv.NrOfItems() == 0) inv.MoveInventoryToGrave(m_inventory); else inv.MoveAll(m_inventory);
                if (freshGrave)
                    tombStone.Setup(GraveOwnerName(), global::Altarex.Valheim.LivingCompanion.Core.BedSleep
                        .BedClaimRules.NpcOwnerId(Commander));
                var survived = TallyOf(m_inventory);
                var inGrave = TallyOf(inv);
                // A mismatch is only recorded under its own diagnostics tag; the fill and the book
                // update still go ahead.
                if (!global::Altarex.Valheim.LivingCompanion.Core.Death.GraveRules.FillConserved(
                    global::Altarex.Valheim.LivingCompanion.Core.Death.ItemTally.Sum(before, beforeGrave), survived, inGrave, out var fillError))
                    CompanionDiagnostics.Record(this, "tombstone-conservation", fillError);
                // The companion's state is saved after the move and before the book records the
                // result.
                SaveState();
                var g = grave.transform.position;   // where the chest actually rests
                // Stacks are read from the chest after the move; units come from the tally total.
                int graveStacks = inv.NrOfItems(); int graveUnits = inGrave.Total;
                global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.Update(
                    store, world, Commander,
                    b =>
                    {
                        var e = b.FindGrave(incident.Id);
                        if (e == null) return false;
                        // StateAfterFill picks the final state from the stack count. Stacks are
                        // stored capped at 255, so 300 becomes 255. The stored position is
                        // replaced by where the chest actually rests.
                        e.State = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveRules
                            .StateAfterFill(graveStacks);
                        e.Stacks = Math.Min(255, graveStacks);
                        e.Units = graveUnits;
                        e.X = g.x; e.Y = g.y; e.Z = g.z;
                        return true;
                    }, out _);
                CompanionDiagnostics.Record(this, "tombstone",
                    "belongings of incident " + incident.Id.Substring(0, 8)
                    + " are in the tombstone: " + graveStacks + " stacks, " + graveUnits + " units"
                    + (graveStacks > 0 ? "" : " (nothing moved: ground drop)"));
                // True only when at least one stack ended up in the chest.
                return graveStacks > 0;
            }
            catch (Exception ex)
            {
                // On any exception, the type and message are recorded, a tombstone not yet in the
                // book is destroyed, and a grave still in Created is settled from its real
                // contents.
                CompanionDiagnostics.Record(this, "tombstone-error",
                    ex.GetType().Name + ": " + ex.Message);
                if (created != null) DiscardTombstone(created);
                if (incident != null && store != null) SettleGrave(store, world, incident.Id);
                return false;
            }
        }
        /// <summary>Reads the book and settles a grave still in the Created state from the real
        /// contents of its chest.</summary>
        private void SettleGrave(ProfileBlobStore store, long world, string incidentId)
        {
            // Every exception is swallowed, so this never throws back into the catch block of
            // TryDeathTombstone.
            try
            {
                if (!global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.TryLoad(store, world, Commander,
                    out var book, out _) || book == null)
                    return;
                var pending = book.FindGrave(incidentId);
                // Only a Created entry is changed; graves in any other state are already settled.
                if (pending == null || pending.State != global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Created) return;
                GameObject graveGo = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(new ZDOID(pending.ZdoUser, pending.ZdoId)) : null;
                // With the tombstone not loaded, contents is null and both counts are 0.
                Inventory contents = graveGo != null ? graveGo.GetComponent<Container>()?.GetInventory() : null;
                int stacks = contents != null ? contents.NrOfItems() : 0;
                int units = contents != null ? TallyOf(contents).Total : 0;
                // Unreadable is decided from three facts: the object was found, it is registered
                // but not loaded, and the pack is empty. SettledState then uses it with the stack
                // count.
                bool unreadable = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveRules.Unreadable(
                    graveGo != null, graveGo == null && TombstoneRegistered(pending),
                    m_inventory.NrOfItems() == 0);
                global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper.Update(store, world, Commander,
                    b =>
                    {
                        var e = b.FindGrave(incidentId);
                        // Created is checked again inside the update, so a grave that changed
                        // state after the load is left as it is.
                        if (e == null || e.State != global::Altarex.Valheim.LivingCompanion.Core.Death.GraveState.Created) return false;
                        e.State = global::Altarex.Valheim.LivingCompanion.Core.Death.GraveRules.SettledState(stacks, unreadable);
                        e.Stacks = Math.Min(255, stacks);
                        e.Units = units;
                        return true;
                    }, out _);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A networked tombstone is removed through its ZNetView so its ZDO goes too; an object
        /// without a valid view is destroyed as a plain Unity object. Exceptions are swallowed.
        /// </summary>
        private static void DiscardTombstone(GameObject tombstone)
        {
            try
            {
                var view = tombstone != null ? tombstone.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid()) view.Destroy();
                else if (tombstone != null)
                {
                    UnityEngine.Object.Destroy(tombstone);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True when ZDOMan holds a valid ZDO for the recorded id, even if the object is not
        /// instantiated. False for a null entry, a missing ZDOMan, or any exception.
        /// </summary>
        internal static bool TombstoneRegistered(global::Altarex.Valheim.LivingCompanion.Core.Death.GraveEntry entry)
        {
            try
            {
                var zdoman = ZDOMan.instance;
                var z = zdoman != null && entry != null
                    ? zdoman.GetZDO(new ZDOID(entry.ZdoUser, entry.ZdoId)) : null;
                return z != null && z.IsValid();
            }
            catch (Exception) { return false; }
        }


        /// <summary>The grave this commander's companion left at an incident, as a copy, when it
        /// still holds items; null otherwise.</summary>
        internal static global::Altarex.Valheim.LivingCompanion.Core.Death.GraveEntry FindGrave(long world, long commander, string incidentId)
        {
            // Returns null when the store is unavailable, the book fails to load, no entry exists,
            // or the entry no longer holds items.
            var store = ProfileBlobStore.Afterlife(world, commander);
            if (!store.Available || !global::Altarex.Valheim.LivingCompanion.Core.Death.AfterlifeKeeper
                .TryLoad(store, world, commander, out var book, out _) || book == null) return null;
            var g = book.FindGrave(incidentId);
            if (g == null || !g.HoldsItems) return null;
            return g.Copy();
        }

        /// <summary>
        /// Defaults the radius to 32 metres.
        /// </summary>
        internal DialogueExecutionResult SetGatherTarget(Player player, string prefab, int amount)
            => SetGatherTarget(player, prefab, amount, 32f);

        /// <summary>
        /// Defaults to a hand-picked item, not a tool harvest.
        /// </summary>
        internal DialogueExecutionResult SetGatherTarget(Player player, string prefab, int amount, float radius)
            => SetGatherTarget(player, prefab, amount, radius, false);

        /// <summary>
        /// Callable only by the local player who is the commander, with interaction and the
        /// inventory free. The amount must be 1 to 20, and the radius finite, at least
        /// RoleNoteSeconds and at most 64.
        /// </summary>
        internal DialogueExecutionResult SetGatherTarget(Player player, string prefab, int amount, float radius, bool toolIntent)
        {
            // Registration runs before PlanFor is asked about the prefab.
            NativeResourceLive.EnsureRegistered();
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() != Commander
                || !CanInteractLocally() || InventoryMutationLocked
                || !TargetGatherFilter.Supported(prefab) || amount < 1 || amount > 20
                || float.IsNaN(radius) || float.IsInfinity(radius)
                || radius < RoleNoteSeconds || radius > 64f)
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.i_need_the_commander_s_right_a_ready_inventory"));
            // For non-legacy prefabs, the plan must be known, and its harvest kind must match the
            // request. A harvested item needs toolIntent true; a hand-picked one needs it false.
            if (!TargetGatherFilter.IsLegacy(prefab))
            {
                var plan = NativeResourceLive.PlanFor(prefab);
                if (!plan.Known)
                    return DialogueExecutionResult.Rejected(PluginText.F(
                        "harvest.i_do_not_know_how_to_obtain_this_item_on_my_own", new object[] { plan.Reason }));
                if (plan.IsHarvest != toolIntent)
                    return DialogueExecutionResult.Rejected(toolIntent
                        ? PluginText.T("harvest.this_item_is_picked_by_hand_not_with_a_tool")
                        : PluginText.T("harvest.this_item_is_harvested_with_a_tool_choose"));
            }
            // Quest items are refused. The foraging component must be ready for control and not
            // holding the inventory.
            var itemDrop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            var forage = GetComponent<CompanionForaging>();
            if (itemDrop == null || itemDrop.m_itemData.m_shared.m_questItem
                || forage == null || !forage.ReadyForControl || forage.InventoryHoldRequired)
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_game_item_or_the_gathering_journal_is"));
            // Accept-then-verify: the limit must reach the executing owner.
            var zdo = m_nview.GetZDO();
            // The ZDO owner is remembered here so a change of owner during the command can be
            // caught below.
            var requestedPackOwner = zdo.GetOwner();
            // The pending flag is raised and read back before any command. From this point
            // TryReadGatherTarget refuses to read until the flag is lowered.
            zdo.Set(GatherTargetPendingKey, true);
            if (!m_nview.IsOwner() || !zdo.GetBool(GatherTargetPendingKey, false))
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_gathering_limit_was_not_saved_actions_are"));
            // Any exception returns a rejection naming the exception type; the pending flag is
            // left as it stands.
            try
            {
            // A refused Forage command returns without lowering the pending flag.
            if (!Command(CompanionMode.Forage))
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_task_was_not_accepted_gathering_is_held"));
            // The filter is bound to the world UID, the companion's lc_id, the commander and the
            // requested forage command number. TryReadGatherTarget decodes it against those same
            // values.
            var filter = new TargetGatherFilter { World = ZNet.instance.GetWorldUID(), Npc = zdo.GetString("lc_id", ""),
                Author = Commander, Task = zdo.GetLong("lc_forage_requested_command", 0), Prefab = prefab, Limit = amount, Radius = radius };
            var filterPacket = filter.Encode();
            zdo.Set(GatherTargetKey, filterPacket);
            // The write counts only if this peer is still owner, the owner is unchanged,
            // lc_last_command equals the filter's task, and the stored bytes match the encoded
            // packet byte for byte.
            if (!m_nview.IsOwner() || zdo.GetOwner() != requestedPackOwner
                || zdo.GetLong("lc_last_command", 0) != filter.Task
                || !filterPacket.AsSpan().SequenceEqual(zdo.GetByteArray(GatherTargetKey) ?? Array.Empty<byte>()))
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_filter_was_not_confirmed_by_a_save_gathering"));
            // The flag is lowered and read back, and the task is accepted only when it reads
            // false.
            zdo.Set(GatherTargetPendingKey, false);
            if (zdo.GetBool(GatherTargetPendingKey, false))
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_filter_is_saved_the_permission_to_start_is"));
            // The radius is shown rounded to whole metres, so 31.6 appears as "32".
            return DialogueExecutionResult.Accepted(PluginText.F(
                "harvest.gathering_only_up_to_new_units_within_m",
                new object[] { Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name), amount, radius.ToString("0") }));
            }
            catch (Exception ex)
            {
                return DialogueExecutionResult.Rejected(PluginText.F(
                    "harvest.gathering_is_held", new object[] { ex.GetType().Name }));
            }
        }

        /// <summary>
        /// Returns true with a null filter when no filter bytes are stored. Returns false with a
        /// reason when this peer is not owner, the pending flag is up, or the stored filter does
        /// not decode for this world, companion, commander and task.
        /// </summary>
        internal bool TryReadGatherTarget(long task, out TargetGatherFilter filter, out string reason)
        {
            filter = null;
            reason = "";
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
            {
                reason = PluginText.T("harvest.the_gathering_owner_is_unavailable");
                return false;
            }
            var z = m_nview.GetZDO();
            if (z.GetBool(GatherTargetPendingKey, false))
            {
                reason = PluginText.T("harvest.the_gathering_filter_waits_for_confirmation");
                return false;
            }
            var bytes = z.GetByteArray(GatherTargetKey);
            // No stored filter means gathering has no item limit; filter stays null and reason
            // stays empty.
            if (bytes == null) return true;
            if (!TargetGatherFilter.TryDecode(bytes, ZNet.instance.GetWorldUID(), z.GetString("lc_id", ""), Commander, task, out filter))
            {
                reason = PluginText.T("harvest.the_saved_gathering_filter_needs_reconciling");
                return false;
            }
            return true;
        }

        // The resumed plan is re-bound to the new command number and only kept when it
        // still matches the filter (prefab, limit and radius).
        internal bool RestoreGatherTarget(TargetGatherFilter filter, long newTask)
        {
            // The new task must be positive and equal to the requested forage command. The filter
            // must belong to this world, companion and commander.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null || newTask <= 0
                || m_nview.GetZDO().GetLong("lc_forage_requested_command", 0) != newTask)
                return false;
            var zdo = m_nview.GetZDO();
            if (filter.World != ZNet.instance.GetWorldUID() || filter.Npc != zdo.GetString("lc_id", "")
                || filter.Author != Commander)
                return false;
            // Raised before the rewrite and left up on every later false return, so a half-done
            // resume cannot be read as a valid filter.
            zdo.Set(GatherTargetPendingKey, true);
            var packet = zdo.GetByteArray(HarvestPlanKey);
            // Reads the stored plan against the stored filter under the filter's old task. An
            // existing plan must match the filter's prefab, limit and radius exactly.
            if (!ForageHarvestPlan.TryReadActive(packet, zdo.GetByteArray(GatherTargetKey), filter.World,
                    filter.Npc, filter.Author, filter.Task, out var oldPlan, out _))
                return false;
            if (oldPlan != null && (oldPlan.Prefab != filter.Prefab || oldPlan.Limit != filter.Limit
                    || oldPlan.Radius != filter.Radius))
                return false;
            // Changes the caller's filter object so it carries the new task.
            filter.Task = newTask;
            var filterPacket = filter.Encode();
            zdo.Set(GatherTargetKey, filterPacket);
            if (!m_nview.IsOwner() || !filterPacket.AsSpan().SequenceEqual(
                    zdo.GetByteArray(GatherTargetKey) ?? Array.Empty<byte>()))
                return false;
            // With no old plan, the stored packet is kept unchanged, and it may be null. Otherwise
            // the plan is rebound to the new filter and written back.
            byte[] rebound = oldPlan == null ? packet : oldPlan.Rebind(filter).Encode();
            if (oldPlan != null) zdo.Set(HarvestPlanKey, rebound);
            // The stored plan must equal the rebound bytes and must still read as active under the
            // new task and filter.
            if (!ForagingWorkReceipt.Same(rebound, zdo.GetByteArray(HarvestPlanKey))
                || !ForageHarvestPlan.TryReadActive(zdo.GetByteArray(HarvestPlanKey), filterPacket,
                    filter.World, filter.Npc, filter.Author, newTask, out _, out _))
                return false;
            // Remembers the task and a copy of the packet, so FinishGatherTargetResume can check
            // that the stored plan was not replaced in between.
            pendingResumeHarvestTask = newTask;
            pendingResumeHarvestPacket = rebound == null ? null : (byte[])rebound.Clone();
            return true;
        }

        /// <summary>
        /// Second step of the resume. The forage command and the requested command must both equal
        /// the task, no persistence error may be present, the filter must decode, and the collected
        /// count must lie in 0 to Limit. With Limit 10, a count of 11 gives false.
        /// </summary>
        internal bool FinishGatherTargetResume(long task)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return false;
            var zdo = m_nview.GetZDO();
            if (!m_nview.IsValid() || !m_nview.IsOwner() || PersistenceError || zdo.GetLong("lc_forage_command", 0) != task
                || zdo.GetLong("lc_forage_requested_command", 0) != task
                || !TargetGatherFilter.TryDecode(zdo.GetByteArray(GatherTargetKey), ZNet.instance.GetWorldUID(),
                    zdo.GetString("lc_id", ""), Commander, task, out var currentFilter)
                || zdo.GetInt("lc_forage_collected", -1) < 0
                || zdo.GetInt("lc_forage_collected", -1) > currentFilter.Limit)
                return false;
            // Only the resume prepared by RestoreGatherTarget for this task is finished, and only
            // if the stored plan still equals the remembered packet and reads as active.
            if (pendingResumeHarvestTask != task || !ForagingWorkReceipt.Same(pendingResumeHarvestPacket,
                    zdo.GetByteArray(HarvestPlanKey))
                || !ForageHarvestPlan.TryReadActive(zdo.GetByteArray(HarvestPlanKey),
                    zdo.GetByteArray(GatherTargetKey), ZNet.instance.GetWorldUID(), zdo.GetString("lc_id", ""),
                    Commander, task, out _, out _))
                return false;
            // The flag is lowered and read back; the remembered resume state is cleared only after
            // that succeeds.
            zdo.Set(GatherTargetPendingKey, false);
            if (zdo.GetBool(GatherTargetPendingKey, false)) return false;
            pendingResumeHarvestTask = 0;
            pendingResumeHarvestPacket = null;
            return true;
        }

        // Begins one fresh generic gathering: the old filter is cleared and the pending
        // flag is lifted only once that clear is confirmed.
        internal DialogueExecutionResult BeginGenericForage(Player player)
        {
            // The same caller checks as SetGatherTarget, without the item, amount and radius
            // checks.
            if (player == null || player != Player.m_localPlayer || player.GetPlayerID() != Commander
                || !CanInteractLocally() || InventoryMutationLocked)
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.could_not_start_new_gathering"));
            // The flag goes up and must read back before the Forage command is issued.
            var zdo = m_nview.GetZDO();
            zdo.Set(GatherTargetPendingKey, true);
            if (!zdo.GetBool(GatherTargetPendingKey, false) || !Command(CompanionMode.Forage))
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_new_command_was_not_saved_gathering_is_held"));
            // The old filter is removed through the key's stable hash, and its removal is verified
            // by reading the key again.
            zdo.RemoveByteArray(GatherTargetKey.GetStableHashCode());
            if (!m_nview.IsOwner() || zdo.GetByteArray(GatherTargetKey) != null)
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_old_filter_was_not_replaced_actions_are_held"));
            // Once the flag is down, TryReadGatherTarget finds no filter bytes and reports
            // gathering with no item limit.
            zdo.Set(GatherTargetPendingKey, false);
            if (zdo.GetBool(GatherTargetPendingKey, false))
                return DialogueExecutionResult.Rejected(PluginText.T("harvest.the_start_of_gathering_is_not_confirmed_yet"));
            return DialogueExecutionResult.Accepted(PluginText.T("harvest.a_new_gathering_of_available_wild_resources"));
        }
    }
}
