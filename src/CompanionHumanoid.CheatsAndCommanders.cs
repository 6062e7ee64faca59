/*
 * Runs several of the companion's gameplay helpers and its command authority. A crossbow reload
 * machine reports its state, and a trigger pull counts as a shot. CrossbowTriggerBegin and
 * CrossbowTriggerEnd bracket each shot: begin snapshots the ammo count and end may add a refill,
 * capped by a daily ledger. The code also reads and equips biome gear, waives work stamina outside
 * a fight, and refuels nearby fires on a 6 s clock. Commands from other players pass through
 * gates, role checks, a distance and sight check, and then a command arbiter that is loaded lazily
 * from the companion's ZDO, cached in commandArbiter and dropped whenever the executor lease
 * changes or ownership is handed over.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// These four properties read the Crossbow reload machine directly and add no logic of
        /// their own.
        /// </summary>
        internal int CrossbowReloads { get { return Crossbow.Reloads; } }
        internal int CrossbowShots { get { return Crossbow.Shots; } }
        // The stamina a finished reload really posted.
        internal float CrossbowReloadStaminaSpent { get { return crossbowFinalSpent; } }
        internal string CrossbowState { get { return Crossbow.State; } }

        // Loaded only while the reload machine holds the very weapon that is in hand and in the pack.
        public override bool IsWeaponLoaded()
        {
            // A null crossbowItem fails the check first, so a weapon that was never bound by a
            // reload reads as unloaded even when the phase says Loaded.
            return crossbowItem != null && Crossbow.Phase == Core.CrossbowPhase.Loaded
                && crossbowItem == GetCurrentWeapon() && m_inventory.ContainsItem(crossbowItem);
        }
        /// <summary>
        /// Overrides the stock reset so that a shot and an unequip can be told apart.
        /// </summary>
        public override void ResetLoadedWeapon()
        {
            // An idle machine returns at once and leaves crossbowItem untouched.
            if (Crossbow.Phase == Core.CrossbowPhase.Idle) return;
            // A reset during a live trigger pull on a loaded weapon is the shot itself.
            if (crossbowTriggering && Crossbow.Phase == Core.CrossbowPhase.Loaded)
            {
                // crossbowTriggering is set only between CrossbowTriggerBegin and
                // CrossbowTriggerEnd, so only a reset inside that window is counted as a shot.
                Crossbow.NoteShot();
                CrossbowNote("a bolt left the crossbow (stock attack trigger); the weapon is empty again; shots=" + Crossbow.Shots);
            }
            else
            {
                // Every other reset cancels, including one that arrives mid-load, which also turns
                // the loading animation off.
                CrossbowCancel("the weapon was unequipped or reset");
            }
            // Cleared on both branches, so IsWeaponLoaded reads false until a new reload binds a
            // weapon.
            crossbowItem = null;
        }
        /// <summary>
        /// Must be paired with CrossbowTriggerEnd: the flag set here is what ResetLoadedWeapon
        /// reads, and ArrowShotBegin stores the snapshot that ArrowShotEnd consumes.
        /// </summary>
        private void CrossbowTriggerBegin()
        {
            crossbowTriggering = true;
            NoteShotAmmo();
            ArrowShotBegin();
        }
        private void CrossbowTriggerEnd()
        {
            // The flag is cleared before the refill check, so a reset raised during that check
            // cancels instead of counting a second shot.
            crossbowTriggering = false;
            ArrowShotEnd();
        }
        /// <summary>
        /// Builds an ordinal set of the animator's parameter names on first use. If reading them
        /// throws, the set stays empty, this method never rebuilds it, and every lookup then
        /// returns false.
        /// </summary>
        private bool CrossbowHasParameter(string name)
        {
            // An empty name or a missing animator returns false without creating the cache.
            if (string.IsNullOrEmpty(name) || m_animator == null) return false;
            if (animatorParameters == null)
            {
                animatorParameters = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    foreach (var parameter in m_animator.parameters) animatorParameters.Add(parameter.name);
                }
                catch (Exception) { }
            }
            return animatorParameters.Contains(name);
        }
        /// <summary>
        /// Only the owner drives the animator. With crossbowAnimation set to a name X, turning off
        /// clears the bool X and fires the trigger "X_done" when the controller has it; an empty
        /// name disables both.
        /// </summary>
        private void CrossbowAnimation(bool on)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || crossbowAnimation.Length == 0) return;
            if (CrossbowHasParameter(crossbowAnimation)) m_zanim.SetBool(crossbowAnimation, on);
            if (!on && CrossbowHasParameter(crossbowAnimation + "_done")) m_zanim.SetTrigger(crossbowAnimation + "_done");
        }
        // Loading notes closer than 0.4 s to the previous note are kept but not recorded.
        private void CrossbowNote(string text)
        {
            // The last note is stored even when recording is throttled, so CrossbowState readers
            // and diagnostics can still see it.
            crossbowLastNote = text;
            // The gap is measured from the last recorded note, not from the last note. Loading
            // notes at 0.0, 0.1, 0.2, 0.3 and 0.4 s record only the first and the last, because
            // 0.4 is not under 0.4.
            if (Time.time - crossbowNoteAt < 0.4f && text.StartsWith("loading", StringComparison.Ordinal)) return;
            crossbowNoteAt = Time.time;
            CompanionDiagnostics.Record(this, "crossbow", text + "; own reload function (the game has none for a non-player)");
        }
        /// <summary>
        /// Uses CrossbowAnimationOff rather than CrossbowAnimation(false), so a cancel never fires
        /// the "_done" trigger.
        /// </summary>
        private void CrossbowCancel(string why)
        {
            // Only the Loading phase has the animation on. The check must come before Reset, which
            // changes the phase it reads.
            if (Crossbow.Phase == Core.CrossbowPhase.Loading) CrossbowAnimationOff();
            Crossbow.Reset();
            crossbowItem = null;
            CrossbowNote("reload cancelled: " + why + "; stamina already paid stays paid");
        }
        private void CrossbowAnimationOff()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || crossbowAnimation.Length == 0) return;
            if (CrossbowHasParameter(crossbowAnimation)) m_zanim.SetBool(crossbowAnimation, false);
        }
        /// <summary>
        /// Maps an RPC sender id to the player whose ZDO that peer owns. The scan is linear,
        /// returns the first match, and returns null when no player matches.
        /// </summary>
        private static Player PlayerOfPeer(long sender)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                var znv = p == null ? null : p.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid() && znv.GetZDO().GetOwner() == sender) return p;
            }
            return null;
        }

        /// <summary>
        /// HealthFraction starts as NaN and Known is set true only after every field has been read,
        /// so an early return leaves the facts marked as not read.
        /// </summary>
        internal Core.BiomeGearFacts ReadBiomeGear(double plannedSeconds)
        {
            var facts = new Core.BiomeGearFacts { PlannedSeconds = plannedSeconds, HealthFraction = float.NaN };
            try
            {
                // With no inventory or status manager, or with a dead companion, the facts are
                // returned before any field is filled.
                if (m_inventory == null || m_seman == null || IsDead()) return facts;
                foreach (var it in m_inventory.GetAllItems())
                {
                    if (it == null || it.m_shared == null || it.m_stack <= 0) continue;
                    // An item that is equipped but not usable counts neither as worn nor as in the
                    // bag.
                    bool worn = it.m_equipped && Usable(it);
                    if (Resists(it, HitData.DamageType.Frost))
                    {
                        // Several items can set both flags. For example, an equipped frost chest
                        // plus a usable frost cape in the bag gives FrostGearWorn and
                        // FrostGearInBag.
                        if (worn) facts.FrostGearWorn = true; else if (!it.m_equipped && Usable(it)) facts.FrostGearInBag = true;
                    }
                    if (Resists(it, HitData.DamageType.Fire))
                    {
                        if (worn) facts.FireGearWorn = true; else if (!it.m_equipped && Usable(it)) facts.FireGearInBag = true;
                    }
                    if (IsWispLight(it))
                    {
                        // Wisp lights skip the Usable check that the resistance gear needs.
                        if (it.m_equipped) facts.WispLightWorn = true; else facts.WispLightInBag = true;
                    }
                    string effect = ConsumeEffect(it);
                    // Meads are counted by stack size and only for items with no food value. For
                    // example, stacks of 3 and 5 frost meads give FrostMeads 8.
                    if (effect == "Potion_frostresist" && it.m_shared.m_food <= 0f) facts.FrostMeads += it.m_stack;
                    else if (effect == "Potion_barleywine" && it.m_shared.m_food <= 0f) facts.FireMeads += it.m_stack;
                    var damage = it.m_shared.m_damages;
                    // Any item with pickaxe damage counts as a pickaxe, but blunt damage counts
                    // only on weapons.
                    if (damage.m_pickaxe > 0f) facts.HasPickaxe = true;
                    if (it.IsWeapon() && damage.m_blunt > 0f) facts.HasBlunt = true;
                }
                // The active and stock durations are read through the same two effect hashes, one
                // pair for frost and one for fire.
                facts.FrostMeadActiveSeconds = ActiveSeconds(FrostEffectHash);
                facts.FireMeadActiveSeconds = ActiveSeconds(FireEffectHash);
                facts.FrostMeadSeconds = StockTtl(FrostEffectHash);
                facts.FireMeadSeconds = StockTtl(FireEffectHash);
                facts.Night = EnvMan.instance != null && EnvMan.IsNight();
                facts.HealthFraction = GetHealthPercentage();
                facts.Known = true;
            }
            catch (Exception) { facts.Known = false; }
            return facts;
        }

        /// <summary>
        /// Returns false when gear may not change, when nothing matches, or when the equip did not
        /// take. name is filled only on success and is localized when a localization instance
        /// exists.
        /// </summary>
        internal bool TryEquipForBiome(Core.BiomePrepAction action, out string name)
        {
            name = "";
            if (!GearMayChange(false)) return false;
            ItemDrop.ItemData best = null;
            foreach (var it in m_inventory.GetAllItems())
            {
                if (it == null || it.m_shared == null || it.m_equipped || !Usable(it)) continue;
                // The wisp light matches on IsWispLight alone, frost and fire gear must be
                // equipable non-weapons, and any other action matches nothing.
                bool match = action == Core.BiomePrepAction.EquipWispLight ? IsWispLight(it)
                    : action == Core.BiomePrepAction.EquipFrostGear ? Resists(it, HitData.DamageType.Frost) && it.IsEquipable() && !it.IsWeapon()
                    : action == Core.BiomePrepAction.EquipFireGear && Resists(it, HitData.DamageType.Fire) && it.IsEquipable() && !it.IsWeapon();
                if (!match) continue;
                // Shoulder items win. For example, with a frost chest, then a frost cape, then a
                // frost helmet, the chest is picked first, the cape replaces it, and the helmet
                // cannot replace a Shoulder item. Among several Shoulder items the first one is
                // kept.
                if (best == null || (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && best.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder)) best = it;
            }
            if (best == null) return false;
            EquipItem(best, false);
            // Whether the item was equipped is read back from m_equipped, not assumed from the
            // call.
            if (!best.m_equipped) return false;
            // dirty is set only after a confirmed equip.
            dirty = true;
            name = Localization.instance != null ? Localization.instance.Localize(best.m_shared.m_name) : best.m_shared.m_name;
            CompanionDiagnostics.Record(this, "biome-safety", "equipped " + (best.m_dropPrefab != null ? best.m_dropPrefab.name : best.m_shared.m_name) + " for " + action);
            return true;
        }
        // Stamina the trim let the companion keep: verification only, never read back on a decision path.
        internal float WorkStaminaWaived { get; private set; }
        internal int WorkStaminaWaivedCount { get; private set; }
        // Combat evidence (Core.WorkStaminaRules): stamps the time of the last positive
        // observation and asks whether the fight still counts as going on.
        private bool StaminaCombatNow()
        {
            // The evidence comes from evasion, a weapon being drawn or any non-idle crossbow
            // phase, an attack on a living target, and the AI's own flag.
            bool evasion = Evasion != null && (Evasion.Busy || Evasion.InDodge);
            bool staged = drawWeapon != null || Crossbow.Phase != Core.CrossbowPhase.Idle;
            bool attacking = attackTarget != null && !attackTarget.IsDead() && InAttack();
            // The AI component is looked up lazily and looked up again on each call while it is
            // still missing.
            if (staminaAi == null) staminaAi = GetComponent<CompanionAI>();
            bool evidence = staminaAi != null && staminaAi.StaminaCombatEvidence;
            bool now = Core.WorkStaminaRules.InCombat(IsBlocking(), evasion, staged, attacking, evidence);
            float t = Time.time;
            // The time is stamped only when there is evidence. InFight then receives the seconds
            // since the last stamp, so the fight can still count for a while after the evidence
            // ends.
            if (now) staminaCombatAt = t;
            return Core.WorkStaminaRules.InFight(now, t - staminaCombatAt);
        }
        // Waives a stamina cost when the policy is free, the companion is not fighting and does
        // not swim; the waived cost is counted here.
        private bool StaminaDebitWaived(float finalCost)
        {
            // The policy is checked first, so StaminaCombatNow, which stamps combat time, runs
            // here only under the free policy. A true result means the cost was waived and has
            // been added to the counters.
            if (!Core.WorkStaminaPolicy.Free) return false;
            if (!Core.WorkStaminaRules.Waived(true, StaminaCombatNow(), IsSwimming())) return false;
            WorkStaminaWaived += finalCost;
            WorkStaminaWaivedCount++;
            return true;
        }
        // Arrows the cheat has given back: verification only, never read back.
        internal int ArrowsGivenBack { get; private set; }
        /// <summary>
        /// Matches by drop-prefab name and NativeStackMatches, skips items with no drop prefab, and
        /// counts negative stacks as zero. For example, matching stacks of 40 and 15 bolts give 55.
        /// </summary>
        private int CountAmmo(ItemDrop.ItemData like)
        {
            int n = 0;
            string prefab = like.m_dropPrefab != null ? like.m_dropPrefab.name : "";
            foreach (var it in m_inventory.GetAllItems())
            {
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab && NativePickupCapacity.NativeStackMatches(it, like)) n += Math.Max(0, it.m_stack);
            }
            return n;
        }
        private void ArrowShotBegin()
        {
            // Cleared first, so a snapshot from an earlier shot can never reach ArrowShotEnd, even
            // when this method returns early or throws.
            shotAmmo = null;
            if (!Core.AmmoFloorPolicy.Enabled) return;
            try
            {
                var weapon = GetCurrentWeapon();
                var ammoType = weapon?.m_shared?.m_ammoType ?? "";
                if (weapon == null || ammoType.Length == 0) return;
                // GetAmmoItem returns the cached m_ammoItem or scans for the first item of a type,
                // so several pack columns of a mixed pack resolve to the stock's own pick.
                var pick = GetAmmoItem();
                // Falls back to a type scan when the cached pick has left the pack or has another
                // ammo type.
                if (pick == null || !m_inventory.ContainsItem(pick) || pick.m_shared.m_ammoType != ammoType) pick = m_inventory.GetAmmoItem(ammoType, null);
                // Only ammo that AmmoFloorRules reports as refillable gets a snapshot, so other
                // ammo is never refilled.
                if (pick == null || pick.m_dropPrefab == null || !Core.AmmoFloorRules.IsRefillable(pick.m_dropPrefab.name, pick.m_shared.m_ammoType)) return;
                // The clone becomes the template both for later counting and for the refill item.
                shotAmmo = pick.Clone();
                shotAmmoBefore = CountAmmo(pick);
            }
            catch (Exception) { shotAmmo = null; }
        }
        private void ArrowShotEnd()
        {
            // The snapshot is taken and cleared first, so each Begin allows at most one refill
            // attempt, whatever the later checks do.
            var shot = shotAmmo;
            shotAmmo = null;
            if (shot == null || !Core.AmmoFloorPolicy.Enabled) return;
            try
            {
                if (!m_nview.IsValid() || !m_nview.IsOwner() || IsDead() || InventoryMutationLocked) return;
                int after = CountAmmo(shot);
                // Ledgers are keyed by the companion's ZDO uid, so each companion keeps its own
                // daily count in ammoLedgers.
                string key = m_nview.GetZDO().m_uid.ToString();
                if (!ammoLedgers.TryGetValue(key, out var day))
                {
                    day = new Core.AmmoDayLedger();
                    ammoLedgers[key] = day;
                }
                // The day index comes from EnvMan and is floored at 0; without EnvMan every shot
                // falls on day 0.
                int today = EnvMan.instance != null ? Math.Max(0, EnvMan.instance.GetDay()) : 0;
                // Refill receives the counts before and after the shot, today's used amount, and
                // the constants 20 and 100. The log below reports 100 as today's cap.
                int refill = Core.AmmoFloorRules.Refill(true, shotAmmoBefore, after, day.UsedOn(today), 20, 100);
                if (refill <= 0) return;
                var extra = shot.Clone();
                extra.m_stack = refill;
                extra.m_equipped = false;
                // A pack that cannot hold the refill gets none of it.
                if (!NativePickupCapacity.CanAccept(m_inventory, extra, refill)) return;
                m_inventory.AddItem(extra);
                // The restored amount is measured by recounting rather than taken from refill, so
                // the ledger and the counter record what actually landed. For example, 30 before,
                // 29 after and a refill of 1 that lands gives restored 1.
                int restored = CountAmmo(shot) - after;
                if (restored <= 0) return;
                // The ledger grows only after a refill has landed.
                day.Add(today, restored);
                ArrowsGivenBack += restored;
                dirty = true;
                CompanionDiagnostics.Record(this, "cheat-arrows", "ArrowsWithCap gave back " + restored + " x " + shot.m_dropPrefab.name + " after a shot (pack " + shotAmmoBefore + " -> " + after + " -> " + (after + restored) + "; today " + day.UsedOn(today) + "/" + 100 + "); own function, not the stock rule");
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, and the snapshot is already cleared, so the
                // next shot starts fresh.
                CompanionDiagnostics.Record(this, "cheat-arrows", "ArrowsWithCap failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
        // Own fires this companion refuelled: verification only, never read back.
        internal int OwnFireRefills { get; private set; }
        // Runs on the owner: stamps combat evidence and, every 6 s, refuels the companion's own fires.
        private void CheatsTick(float dt)
        {
            // Stamping runs only under the free stamina policy, for the living owner; its
            // exceptions are ignored.
            if (Core.WorkStaminaPolicy.Free && m_nview.IsValid() && m_nview.IsOwner() && !IsDead())
            {
                // Stamps combat evidence at this cadence too.
                try { StaminaCombatNow(); } catch (Exception) { }
            }
            // With the policy off the clock is reset, so re-enabling it waits a full 6 s before
            // the first refuel.
            if (!Core.OwnFirePolicy.Eternal)
            {
                ownFireClock = 0f;
                return;
            }
            ownFireClock += dt;
            if (ownFireClock < 6f) return;
            // The clock is set to zero rather than reduced by 6, and this happens before the owner
            // and ready checks, so a failed check also waits another full interval.
            ownFireClock = 0f;
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || IsDead()) return;
            try { RefuelOwnFires(); }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(this, "cheat-fire", "EternalOwnFire failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
        private void RefuelOwnFires()
        {
            // The shared scratch list is cleared before and after the scan, so it holds no piece
            // references between ticks.
            ownFireScratch.Clear();
            Piece.GetAllPiecesInRadius(transform.position, 48f, ownFireScratch);
            for (int i = 0; i < ownFireScratch.Count; i++)
            {
                var piece = ownFireScratch[i];
                if (!piece) continue;
                var fireplace = piece.GetComponent<Fireplace>();
                var fireView = fireplace ? fireplace.GetComponent<ZNetView>() : null;
                if (!fireplace || fireView == null || !fireView.IsValid()) continue;
                // The fuel is read from the fire's ZDO, defaulting to 0.
                float fuel = fireView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // ShouldRefill is asked twice. The first call forces both flags true so that only
                // fuel and infinite fuel decide; the second uses the live policy and
                // CompanionBuilding.IsEnginePiece(piece). Both must agree.
                if (Core.OwnFireFuelRules.ShouldRefill(true, true, fireplace.m_infiniteFuel, fuel, fireplace.m_maxFuel)
                    && Core.OwnFireFuelRules.ShouldRefill(Core.OwnFirePolicy.Eternal, CompanionBuilding.IsEnginePiece(piece), fireplace.m_infiniteFuel, fuel, fireplace.m_maxFuel))
                {
                    // SetFuel only; m_infiniteFuel is left untouched.
                    fireplace.SetFuel(Core.OwnFireFuelRules.Target(fireplace.m_maxFuel));
                    OwnFireRefills++;
                    CompanionDiagnostics.Record(this, "cheat-fire", "EternalOwnFire set " + Utils.GetPrefabName(piece.gameObject)
                        + " fuel " + fuel.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        + " -> " + fireplace.m_maxFuel.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        + "; own function, no wood taken");
                }
            }
            ownFireScratch.Clear();
        }

        // The only body commander state is saved from.
        internal bool IsExecutor
        {
            // Requires a valid network view that this machine owns.
            get { return m_nview != null && m_nview.IsValid() && m_nview.IsOwner(); }
        }
        internal bool SaveCommanders(Core.CommanderRegistry next)
        {
            // A non-executor returns false without recording anything; a failed save records the
            // store's error text.
            if (!IsExecutor) return false;
            string error;
            bool saved = Core.CommanderStore.TrySave(new ZdoSlots(m_nview.GetZDO()), next, out error);
            if (!saved) CompanionDiagnostics.Record(this, "registry-save-failed", error);
            return saved;
        }
        // Takes a held order the local player's role may resume.
        internal bool TryTakeHeldOrder(out int mode)
        {
            // mode stays -1 when no order is taken.
            mode = -1;
            if (!Arbiter().TryTakePending(LocalRole(), DateTime.UtcNow.Ticks, out var held)) return false;
            // Saved only after a successful take, so the removal of the held order persists.
            SaveArbiter();
            mode = held.Mode;
            return true;
        }
        internal Core.CommanderLoad LoadCommanders()
        {
            // Without a valid view, returns a Corrupt load carrying a registry for owner 0 rather
            // than throwing.
            if (m_nview == null || !m_nview.IsValid()) return new Core.CommanderLoad(Core.CommanderLoadStatus.Corrupt, Core.CommanderRegistry.ForOwner(0), "no network view");
            return Core.CommanderStore.Load(new ZdoSlots(m_nview.GetZDO()), Commander);
        }
        internal Core.CommanderRole RoleOf(long playerId)
        {
            // Player id 0 maps to None without loading the registry; any other id loads it on each
            // call.
            return playerId == 0 ? Core.CommanderRole.None : LoadCommanders().Registry.RoleOf(playerId);
        }
        internal Core.CommanderRole LocalRole()
        {
            var local = Player.m_localPlayer;
            // With no local player, this returns None.
            return local == null ? Core.CommanderRole.None : RoleOf(local.GetPlayerID());
        }
        // The one living player whose normalized name matches; none when the name is empty or ambiguous.
        internal static Player FindPlayerByName(string spoken)
        {
            string wanted = Core.CommanderRegistry.NormalizeName(spoken);
            if (wanted.Length == 0) return null;
            Player found = null;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || Core.CommanderRegistry.NormalizeName(p.GetPlayerName()) != wanted) continue;
                // A second living match makes the name ambiguous, so null is returned. Dead
                // players are skipped and cannot cause ambiguity.
                if (found != null) return null;
                found = p;
            }
            return found;
        }
        // Local control without peers: a living trusted player within 3 m and in sight.
        internal bool CanControlLocallyAsTrusted()
        {
            var local = Player.m_localPlayer;
            // Only applies with zero peer connections, to an owned and living companion.
            if (local == null || IsDead() || local.IsDead() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()
                || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return false;
            // Relies on role order: every role at or above Trusted passes.
            if (RoleOf(local.GetPlayerID()) < Core.CommanderRole.Trusted) return false;
            // Requires a distance of 3 m or less and a clear line from eye to eye across the four
            // named layers.
            return Vector3.Distance(transform.position, local.transform.position) <= 3f
                && !Physics.Linecast(m_eye.position, local.m_eye.position, LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))
                && ControlStateReady();
        }
        internal bool CommandAsTrusted(CompanionMode mode, out string reason)
        {
            reason = "";
            // Cleared so that only refusal text left by this call's RPC handler is reported.
            CommandRefusal = "";
            if (!CanControlLocallyAsTrusted() || !Core.CommanderPolicy.AllowsMode(Core.CommanderRole.Trusted, (int)mode)
                || lastCommand == long.MaxValue
                || (InventoryMutationLocked && !Core.RuntimePolicyRules.IsSafePendingControl((int)mode)))
            {
                reason = CompanionCommanders.T("cmd.denied.role");
                return false;
            }
            // The nonce never repeats or falls back. For example, with lastCommand 500 and a tick
            // count of 400, the nonce is 501.
            long nonce = Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1);
            m_nview.InvokeRPC("LC_Command", (int)mode, nonce);
            // Success is judged by the ZDO's lc_last_command now equaling the nonce. Otherwise the
            // handler's refusal text is used, or the role-denied text when the handler left none.
            if (m_nview.GetZDO().GetLong("lc_last_command", 0L) == nonce) return true;
            reason = CommandRefusal.Length > 0 ? CommandRefusal : CompanionCommanders.T("cmd.denied.role");
            return false;
        }
        // A command from a trusted player other than the commander goes through the registry.
        private bool RoutesToCommanderRegistry(long sender)
        {
            // Returns false for a default registry, an unknown peer, the commander itself, or a
            // role below Trusted.
            if (m_nview == null || !m_nview.IsValid()) return false;
            var registry = LoadCommanders().Registry;
            if (registry.IsDefault) return false;
            var player = PlayerOfPeer(sender);
            if (player == null) return false;
            long playerId = player.GetPlayerID();
            return playerId != Commander && registry.RoleOf(playerId) >= Core.CommanderRole.Trusted;
        }
        private void RpcForeignCommand(long sender, int mode, long nonce, bool remote)
        {
            // Runs only on the owner, with state ready, alive, with no persistence or survival
            // failure, and with the network gate open.
            if (!m_nview.IsOwner() || !StateReady || IsDead() || PersistenceError || Survival.Failed || !CompanionCommanders.NetworkGateOpen()) return;
            var player = PlayerOfPeer(sender);
            if (player == null || player.IsDead() || !ControlStateReady()) return;
            long playerId = player.GetPlayerID();
            var role = RoleOf(playerId);
            var playerView = player.GetComponent<ZNetView>();
            if (role < Core.CommanderRole.Trusted || playerView == null || !playerView.IsValid()
                || (InventoryMutationLocked && !Core.RuntimePolicyRules.IsSafePendingControl(mode))) return;
            float distance = Vector3.Distance(transform.position, player.transform.position);
            bool allowed;
            if (remote)
            {
                // The remote path has no distance limit except for Follow, which is refused beyond
                // 70 m.
                allowed = Core.RemoteCompanionRules.CanCommand(playerId, playerId, playerView.GetZDO().GetOwner(), sender, mode, nonce, lastCommand, true, m_nview.IsOwner())
                    && (mode != (int)CompanionMode.Follow || !(distance > 70f));
            }
            else
            {
                // The local path checks sight first and then CompanionRules with the measured
                // distance.
                allowed = !Physics.Linecast(m_eye.position, player.m_eye.position, LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))
                    && Core.CompanionRules.CanCommand(playerId, playerId, playerView.GetZDO().GetOwner(), sender, distance, mode, nonce, lastCommand);
            }
            if (!allowed) return;
            // Decide also receives whether the current mode is a protected task and the current
            // mode itself.
            var decision = Arbiter().Decide(role, playerId, Core.CommanderPolicy.ClassifyMode(mode), mode, nonce, DateTime.UtcNow.Ticks, Core.CommanderPolicy.IsProtectedTaskMode((int)Mode), (int)Mode);
            // Saved before acceptance is checked, so both accepted and refused decisions persist.
            SaveArbiter();
            if (!decision.Accepted)
            {
                CommandRefusal = CompanionCommanders.T(Core.CommanderTexts.KeyFor(decision.Verdict, role));
                CompanionDiagnostics.Record(this, "command-refused", "role=" + role + "; mode=" + (CompanionMode)mode + "; verdict=" + decision.Verdict);
                // A held order is announced to the owner and can later be taken through
                // TryTakeHeldOrder.
                if (decision.Verdict == Core.CommandVerdict.NeedsOwnerConfirmation)
                    NotifyOwner(CompanionCommanders.T("order.held", player.GetPlayerName()));
                return;
            }
            ApplyCommand(player, mode, nonce);
        }
        private void NotifyOwner(string text)
        {
            var local = Player.m_localPlayer;
            // Shows text only on the machine whose local player is the commander; elsewhere
            // nothing happens.
            if (local != null && Commander != 0 && local.GetPlayerID() == Commander)
                local.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);
        }
        // Loads the stored arbiter or starts a fresh one, then raises its version to the last
        // accepted command, capped by seedCeiling.
        private Core.CommandArbiter Arbiter(long seedCeiling = long.MaxValue)
        {
            // A cached arbiter is returned as it is, and seedCeiling is then ignored.
            if (commandArbiter != null) return commandArbiter;
            // A store that cannot be decoded must not lock the companion out of every
            // command: no readable history means start a fresh one below.
            Core.CommandArbiter decoded = null;
            var stored = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ArbiterKey, (byte[])null) : null;
            if (stored != null && stored.Length > 0 && Core.CommandArbiter.TryDecode(stored, out var a, out _)) decoded = a;
            commandArbiter = decoded ?? new Core.CommandArbiter();
            // For example, with lastCommand 900 and seedCeiling 799 the version is raised to 799;
            // with the default ceiling it is raised to 900.
            commandArbiter.RaiseVersion(Math.Min(lastCommand, seedCeiling));
            return commandArbiter;
        }
        private void SaveArbiter()
        {
            // Only the owner writes the arbiter.
            if (commandArbiter == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            // Nothing is stored while the registry is still the default one.
            if (LoadCommanders().Registry.IsDefault) return;
            m_nview.GetZDO().Set(ArbiterKey, commandArbiter.Encode());
        }
        // Records the authority of an accepted command: an Owner's command is decided into the
        // arbiter, any other only raises its version.
        private void RecordCommandAuthority(Player player, int mode, long nonce)
        {
            // The ceiling nonce - 1 keeps a freshly loaded arbiter's version below the nonce being
            // recorded.
            var arbiter = Arbiter(nonce - 1);
            // A null player falls back to the Commander id.
            long playerId = player != null ? player.GetPlayerID() : Commander;
            if (RoleOf(playerId) == Core.CommanderRole.Owner)
                arbiter.Decide(Core.CommanderRole.Owner, playerId, Core.CommanderPolicy.ClassifyMode(mode), mode, nonce, DateTime.UtcNow.Ticks, false, (int)Mode);
            else arbiter.RaiseVersion(nonce);
            SaveArbiter();
        }
        // On a lease change the arbiter is reloaded and a transfer plan is invalidated; an
        // acquisition with peers connected advances the executor epoch.
        private void ObserveExecutorLease(bool owner)
        {
            // Observe reports an event only when the lease changes.
            var lease = ExecLease.Observe(owner);
            if (lease == Core.LeaseEvent.None) return;
            // Dropping the cache makes the next Arbiter() call reload from the ZDO.
            commandArbiter = null;
            OwnershipTransfer.Invalidate();
            if (lease == Core.LeaseEvent.Acquired && ZNet.instance != null && ZNet.instance.GetPeerConnections() > 0 && m_nview.IsValid())
            {
                long epoch = Core.ExecutorFence.NextEpoch(m_nview.GetZDO().GetLong(ExecutorEpochKey, 0L));
                // The epoch is written only when NextEpoch returns a positive value.
                if (epoch > 0) m_nview.GetZDO().Set(ExecutorEpochKey, epoch);
            }
            CompanionDiagnostics.Record(this, "executor-" + (lease == Core.LeaseEvent.Acquired ? "acquired" : "lost"), "epoch=" + ExecLease.Epoch);
        }

        // A safe point ownership and the commander may change through: nothing busy is
        // interrupted.
        internal bool TransferSafeNow()
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !StateReady
                || PersistenceError || Survival.Failed || IsDead() || InventoryMutationLocked) return false;
            // Only Movement-class modes pass, and only with no stored resume mode and no follow
            // pickup or forage running.
            if (Core.CommanderPolicy.ClassifyMode((int)Mode) != Core.CommandClass.Movement
                || m_nview.GetZDO().GetInt("lc_resume_mode", -1) >= 0 || FollowPickup || FollowForage) return false;
            var economy = GetComponent<CompanionEconomy>();
            // A companion with no economy component counts as idle.
            return economy == null || economy.ActiveTask == null;
        }
        // Commits a confirmed handover: the fenced write first, then a fresh arbiter and a Stay
        // command for the new owner.
        internal bool ExecuteOwnershipTransfer(Core.CommanderRegistry next, Player newOwner)
        {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !CompanionCommanders.NetworkGateOpen()) return false;
            var zdo = m_nview.GetZDO();
            long previousOwner = Commander;
            // The fenced commit runs first, and a failure returns before any state changes.
            if (!Core.CommanderHandover.TryCommit(new ZdoSlots(zdo), new ZdoOwnerSlot(zdo), next, out string error))
            {
                CompanionDiagnostics.Record(this, "transfer-failed", error);
                return false;
            }
            OwnershipTransfer.Invalidate();
            // A fresh, undecoded arbiter drops the in-memory history; the Stay nonce then stays
            // past lastCommand, as in CommandAsTrusted.
            commandArbiter = new Core.CommandArbiter();
            ApplyCommand(newOwner, (int)CompanionMode.Stay, Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1));
            var dialogue = GetComponent<Altarex.Valheim.LivingCompanion.Dialogue.CompanionDialogue>();
            // The dialogue component is optional, and each handover is recorded with a new id.
            dialogue?.RecordVerifiedGameEvent(Guid.NewGuid().ToString("N"), Core.MemoryGameEvent.CommandAccepted, next.Owner, PluginText.F("body.the_companion_s_owner_was_changed_by_a_handover", Core.CommanderRegistry.CleanName(newOwner.GetPlayerName())));
            CompanionDiagnostics.Record(this, "transfer-done", "owner " + previousOwner + " -> " + next.Owner + "; generation=" + next.Generation);
            return true;
        }
    }
}
