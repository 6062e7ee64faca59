/*
 * Runs the companion's per-physics-step upkeep and its save and load through the networked
 * object's ZDO. Stamina for running, swimming and native actions is turned into a raw cost, priced
 * as a quote and debited only on the owner. CustomFixedUpdate reloads state when ownership is
 * gained, runs survival, regeneration, encumbrance, durability wear and timed SaveState calls,
 * then ticks the block, evasion, sitting, sleeping, seat, crossbow and cheat helpers before the
 * base update. LoadState checks each persisted field and a copy of the inventory before it
 * replaces live state, and a failure sets PersistenceError, which SaveState and the control gates
 * then refuse. Dialogue control entry points check locality and the readiness of companion
 * components, then persist through SaveState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
    // Native humanoid: real equipment slots, inventory, stamina, defence and death.
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// The selector picks which per-item shared field EquipmentModifier combines across
        /// equipment; the jump modifier below works the same way.
        /// </summary>
        public override float GetEquipmentBlockStaminaModifier() => EquipmentModifier(data => data.m_blockStaminaModifier);
        public override float GetEquipmentJumpStaminaModifier() => EquipmentModifier(data => data.m_jumpStaminaModifier);
        /// <summary>
        /// Jog factor is 1 plus the equipment movement modifier, so a modifier of -0.05 gives 0.95.
        /// </summary>
        protected override float GetJogSpeedFactor() => 1f + GetEquipmentMovementModifier();
        /// <summary>
        /// A skill bonus of up to 25% is multiplied by 1.5 times the equipment modifier; skill
        /// factor 0.4 and modifier -0.1 give 1.1 × 0.85 = 0.935.
        /// </summary>
        protected override float GetRunSpeedFactor() => (1f + GetSkillFactor(Skills.SkillType.Run) * .25f) *
            (1f + GetEquipmentMovementModifier() * 1.5f);
        /// <summary>
        /// Returns true only when running is allowed and this step's stamina was actually debited;
        /// any failed guard refuses the run instead of letting it go uncharged.
        /// </summary>
        protected override bool CheckRun(Vector3 moveDir, float dt)
        {
            // The floor is the larger of 8 and 20% of max stamina, so a 100 pool stops running
            // below 20 and a 30 pool below 8; a dt that is non-finite or outside (0, 1] is refused
            // so one bad frame cannot price a huge debit.
            if (!m_nview.IsOwner() || !StateReady || !SkillStateReady || PersistenceError || Survival.Failed ||
                Evasion.Busy || !base.CheckRun(moveDir, dt) || Stamina <= Math.Max(8f,
                    GetMaxStamina() * .2f) || float.IsNaN(dt) || float.IsInfinity(dt) ||
                dt <= 0f || dt > 1f) return false;
            // Run skill lerps the drain from full down to half; a skill factor of 0.5 gives 0.75 ×
            // NativeRunStaminaDrain.
            float runDrain = CompanionEvasion.NativeRunStaminaDrain * Mathf.Lerp(1f, .5f,
                GetSkillFactor(Skills.SkillType.Run));
            // The movement modifier lowers the drain in proportion (a negative modifier raises it)
            // and the run-stamina modifier then scales the result; drain 10, movement -0.1 gives
            // 11, then a run modifier of 0.2 gives 13.2.
            runDrain -= runDrain * GetEquipmentMovementModifier();
            runDrain += runDrain * GetEquipmentRunStaminaModifier();
            // Status effects may rewrite the drain through the ref argument.
            m_seman.ModifyRunStaminaDrain(runDrain, ref runDrain, moveDir, true);
            // Non-finite or negative output from status effects refuses the run, so no step can
            // credit stamina.
            if (float.IsNaN(runDrain) || float.IsInfinity(runDrain) || runDrain < 0f) return false;
            // World cost scales by frame time and the global move-stamina rate; dt 0.02, drain 10
            // and rate 1 give 0.2 raw.
            float rawWorldRun = dt * runDrain * Game.m_moveStaminaRate;
            RawStaminaCost runRaw;
            StaminaQuote runQuote;
            // The raw cost is validated, priced, required to stay above the same floor as the
            // entry guard, and only then debited; a refusal at any step returns false.
            if (!SkillStateReady ||!StaminaQuoteRules.TryRaw(rawWorldRun, out runRaw) ||
                !TryStaminaQuote(runRaw, out runQuote) ||
                !HaveQuotedStamina(runQuote, Math.Max(8f, GetMaxStamina() * .2f)) ||
                !TrySpendStaminaQuote(runQuote)) return false;
            // Native exhaustion must still halt actual movement after a successful final-option debit.
            bool haveRunStamina = HaveStamina();
            // Run skill only progresses for steps that were charged and left the actor out of
            // exhaustion.
            if (haveRunStamina) SkillProgress.ObserveMovement(true, dt);
            return haveRunStamina && SkillStateReady;
        }

        /// <summary>
        /// The null-conditional call skips fire handling when no Survival component is set.
        /// </summary>
        public override void OnNearFire(Vector3 point)
        {
            Survival?.OnNearFire(point);
        }

        /// <summary>
        /// Replaces the base debit: the amount is priced through the same quote path as running,
        /// and a refused price only sets Status while stamina stays unchanged.
        /// </summary>
        public override void UseStamina(float amount)
        {
            RawStaminaCost raw; StaminaQuote quote;
            // Native action/run/swim values are raw pre-meter work and must enter before the Character debit.
            if (!StaminaQuoteRules.TryRaw(amount, out raw) || !TryStaminaQuote(raw, out quote) ||
                !TrySpendStaminaQuote(quote))
                Status = PluginText.T("body.sp_spending_refused_invalid_raw_price_shared");
        }
        /// <summary>
        /// The quote must carry the current Game.m_staminaRate, so a rate change between quoting
        /// and spending rejects the stale price.
        /// </summary>
        internal bool TrySpendStaminaQuote(StaminaQuote quote)
        {
            float next; bool changed;
            // Raw charging is owner-only, so a remote value must never validate the final-cost action.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !quote.Valid ||
                !StaminaQuoteRules.SameRate(quote.WorldRate, Game.m_staminaRate) ||
                !StaminaQuoteRules.TryDebit(Stamina, quote, out next, out changed)) return false;
            // A waived final price needs no ZDO write.
            if (changed && StaminaDebitWaived(quote.Final.Value)) return true;
            // Fresh timing uses the normal 1.5 second delay.
            if (changed) { Stamina = next; staminaDelay = 1.5f; dirty = true; }
            // Also true when TryDebit reports no change, so an unchanged result counts as paid
            // without touching stamina, delay or dirty.
            return true;
        }

        /// <summary>
        /// Only the owner mutates stamina; dirty is set only on a real change, so regeneration on a
        /// full pool does not trigger saves.
        /// </summary>
        public override void AddStamina(float amount)
        {
            if (m_nview.IsOwner())
            {
                float next = CompanionRules.ClampStamina(Stamina + amount, GetMaxStamina());
                if (next != Stamina) dirty = true;
                Stamina = next;
            }
        }

        /// <summary>
        /// Native swim physics runs on every instance; stamina charging and drowning run
        /// afterwards, and only on the owner.
        /// </summary>
        protected override void OnSwimming(Vector3 targetVelocity, float dt)
        {
            base.OnSwimming(targetVelocity, dt);
            if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
            // An invalid target velocity is reported and nothing is charged this step, but the
            // drowning timer below still advances.
            if (!SwimStaminaRules.Finite(targetVelocity.x) || !SwimStaminaRules.Finite(targetVelocity.y) ||
                !SwimStaminaRules.Finite(targetVelocity.z))
                SwimPhysiology.ReportPhysiologyFailure("Actual native swim target velocity invalid; no autonomous resource admission");
            else if (targetVelocity.magnitude > .10f) { RawStaminaCost swimRaw; string swimReason; StaminaQuote swimQuote;if(SwimPhysiology.TryGetRawDebit(dt,out swimRaw,out swimReason) && TryStaminaQuote(swimRaw,out swimQuote) && TrySpendStaminaQuote(swimQuote)){if(SkillStateReady)SkillProgress.ObserveMovement(false,dt);else Status=swimReason;}else Status=PluginText.F("body.raw_final_sp_spending_not_confirmed",new object[]{swimReason}); }
            float nextTimer; bool emptyAndWet;
            // TryDrowning advances the timer from current stamina and dt and reports when the pool
            // is empty in water; on invalid input the timer is kept and no damage is dealt.
            if (!SwimStaminaRules.TryDrowning(drowningTimer, Stamina, dt, out nextTimer, out emptyAndWet))
            { SwimPhysiology.ReportPhysiologyFailure("Actual raw SP/drowning timer/dt invalid; diagnostic retained without reset/refill");Status=SwimPhysiology.AdmissionReason;return;}
            drowningTimer=nextTimer;
            if (emptyAndWet)
            {
                // Drowning damage is 5% of max health rounded up, so 175 max health deals
                // ceil(8.75) = 9.
                float maxHealth = GetMaxHealth();
                Vector3 point = GetCenterPoint();
                // A finite but huge pool can overflow maxHealth/20; reject before ceil masks it.
                if (SwimStaminaRules.Finite(maxHealth) && maxHealth > 0f && maxHealth <= 1000000f &&
                    SwimStaminaRules.Finite(point.x) && SwimStaminaRules.Finite(point.y) &&
                    SwimStaminaRules.Finite(point.z))
                { HitData drown = new HitData(); drown.m_damage.m_damage = Mathf.Ceil(maxHealth / 20f);
                  drown.m_point = point; drown.m_dir = Vector3.down; drown.m_pushForce = 10f;
                  // Going through Damage lets the normal hit pipeline apply the drowning hit,
                  // including its downward push.
                  drown.m_hitType = HitData.HitType.Drowning; Damage(drown); }
                else { SwimPhysiology.ReportPhysiologyFailure("Native drowning max health/physical point invalid; original data retained"); Status=SwimPhysiology.AdmissionReason; }
            }
        }

        /// <summary>
        /// Step order matters: ownership and persistence first, then owner upkeep or remote
        /// mirroring, then the block and action helpers, then the base physics step.
        /// </summary>
        public override void CustomFixedUpdate(float dt)
        {
            if (m_nview.IsValid())
            {
                bool owner = m_nview.IsOwner();
                // On the step ownership is gained, state is reloaded from the ZDO, so a new owner
                // starts from the persisted image and not from local leftovers.
                if (owner && !wasOwner) LoadState();
                wasOwner = owner;
                ObserveExecutorLease(owner);
                // While skills or stamina pricing are not ready, the owner is held still each
                // step: combat stopped, movement zeroed, run off, with the pricing failure
                // reported before the skill failure.
                if (owner && (!SkillStateReady || !StaminaPricingReady)) { StopCombat();SetMoveDir(Vector3.zero);SetRun(false);Status=!StaminaPricingReady?PluginText.T("body.sp_price_not_confirmed_invalid_shared_rate_or"):PluginText.F("body.skills_are_not_ready_item_spending_and_active",new object[]{SkillProgress?.LastReason??PluginText.T("ai.no_component")}); }
                if (owner && StateReady && !PersistenceError)
                {
                    // Equipment whose restore EquipAvailable deferred is retried here once the
                    // inventory is unlocked.
                    if (equipmentRestorePending && !InventoryMutationLocked) EquipAvailable();
                    Survival.Tick(dt);
                    // Dirty is raised each step survival has not failed, so while healthy a save
                    // is attempted once more than 2 seconds have accumulated.
                    if (!Survival.Failed) dirty = true;
                    // staminaDelay counts down from the 1.5 set by a debit and keeps going
                    // negative; regeneration runs only once it reaches zero.
                    staminaDelay -= dt;
                    if (staminaDelay <= 0f) AddStamina(Survival.StaminaRegenDelta(Stamina, dt));
                    if (IsEncumbered())
                        // Encumbrance drain, so a laden companion really does slow down.
                        // Surface locomotion only: native encumbrance applies to land movement.
                        if (GetVelocity().magnitude > .10f && IsOnGround())
                            UseStamina(NativeStaminaPricing.EncumberedDrain * Math.Min(1f, dt));
                    saveTimer += dt;
                    // SaveState resets saveTimer only when it completes, so a refused save is
                    // tried again on the next step.
                    if (saveTimer > 2f && dirty) SaveState();
                    // Armour and weapons do not wear while the inventory is locked.
                    bool locked = InventoryMutationLocked;
                    if (!locked) FlushArmorWear();
                    // The snapshot list is needed because UnequipItem and RemoveItem inside the
                    // loop change the inventory being walked.
                    foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
                        if (!locked && item.m_equipped && item.m_shared.m_useDurability)
                        {
                            float before = item.m_durability;
                            item.m_durability = Mathf.Max(0f,
                                item.m_durability - item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate);
                            if (before != item.m_durability) dirty = true;
                            // A broken item is recorded and unequipped, and is removed from the
                            // inventory only if its data says broken items are destroyed.
                            if (item.m_durability <= 0f)
                            {
                                NoteWornBreak(item);
                                UnequipItem(item);
                                if (item.m_shared.m_destroyBroken) m_inventory.RemoveItem(item);
                                dirty = true;
                            }
                        }
                }
                else if (!owner)
                    Stamina = m_nview.GetZDO().GetFloat("lc_stamina", CompanionSurvival.BaseStamina);
                // Clearing StateReady on non-owners keeps SaveState from writing until this
                // instance owns the object and has reloaded.
                if (!owner) StateReady = false;
            }
            // Before AI/animation evaluation, so the next frame is already raised.
            ScheduledBlockRaiseTick();
            EnforceBlockLease();
            Evasion?.Tick(dt);
            Sit?.Tick(dt);
            BedSleep?.Tick(dt);
            Seat?.Tick(dt);
            CrossbowTick(dt);
            CheatsTick(dt);
            base.CustomFixedUpdate(dt);
            Sit?.HoldAfterStep();
            CompanionDiagnostics.Observe(this);
        }

        /// <summary>
        /// Checks run in order and any throw lands in the catch, which sets PersistenceError and
        /// leaves the ZDO untouched; StateReady becomes true only after every step passed.
        /// </summary>
        private void LoadState()
        {
            byte[] data = m_nview.GetZDO().GetByteArray(InventoryKey);
            StateReady = false;
            // While loading is set, SaveState returns early, so the equip and vitals calls made
            // during load cannot publish a half-built image.
            loading = true;
            try
            {
                // Only schema 1 is accepted; a missing key reads 0 and fails.
                if (m_nview.GetZDO().GetInt("lc_schema", 0) != 1)
                    throw new InvalidOperationException("Unknown companion schema; original data retained.");
                if (!CompanionRules.IsPersistentMode(m_nview.GetZDO().GetInt("lc_mode", 0)))
                    throw new InvalidOperationException("Unknown persistent task; original data retained.");
                if (!CompanionAI.MovementTargetFinite(m_nview.GetZDO().GetVec3("lc_anchor", transform.position)))
                    throw new InvalidOperationException("Saved navigation anchor is invalid; original data retained.");
                if (m_nview.GetZDO().GetBool("lc_has_home", false))
                {
                    Vector3 savedHome = m_nview.GetZDO().GetVec3("lc_home", new Vector3(
                        float.NaN, float.NaN, float.NaN));
                    if (!BuildingPlan.FinitePosition(savedHome.x, savedHome.y, savedHome.z))
                        throw new InvalidOperationException("Saved home position is invalid; original data retained.");
                }
                if (!Survival.Load(m_nview.GetZDO()))
                    throw new InvalidOperationException("Food state could not be restored; original data retained.");
                // A skill load failure is not fatal: loading continues, and SkillStateReady holds
                // actions elsewhere.
                if (!SkillProgress.Load())
                    Status = PluginText.F("body.skills_were_not_restored_actions_held", new object[]{SkillProgress.LastReason});
                // A null blob means no saved inventory and clears provenance, while a present but
                // empty blob is treated as corrupt.
                if (data != null && data.Length == 0)
                    throw new InvalidOperationException("Saved inventory blob is empty; original data retained.");
                if (data != null && data.Length > 0)
                {
                    // Blobs of 262144 bytes or more are refused before any parsing.
                    if (data.Length >= 262144) throw new InvalidOperationException("Inventory limit exceeded; original data retained.");
                    ZPackage versionProbe = new ZPackage(data);
                    // The version header decides the count width: 2 reads a ushort, another
                    // non-zero width reads an int, and 0 means an unknown schema.
                    int version = versionProbe.ReadInt();
                    int countWidth = GameCompatibility.InventoryCountBytes(version);
                    if (countWidth == 0) throw new InvalidOperationException("Unknown inventory schema; original data retained.");
                    int count = countWidth == 2 ? versionProbe.ReadUShort() : versionProbe.ReadInt();
                    // 32 is the slot count of the 8 × 4 validation grid below.
                    if (count < 0 || count > 32) throw new InvalidOperationException("Inventory exceeds slot count; original data retained.");
                    Inventory validation = new Inventory("Validation", null, 8, 4);
                    // Load full native item records into an isolated grid before replacing the live inventory.
                    // This rejects missing prefabs and impossible saved quantities without exposing partial loot.
                    validation.Load(new ZPackage(data));
                    // Fewer loaded items than the header count means records were dropped; a
                    // header of 5 with 4 items loaded fails here.
                    if (validation.GetAllItems().Count != count)
                        throw new InvalidOperationException("An item prefab is missing; original data retained.");
                    // Each grid position may be claimed once, so two saved items in one slot
                    // reject the blob.
                    HashSet<Vector2i> occupied = new HashSet<Vector2i>();
                    foreach (ItemDrop.ItemData item in validation.GetAllItems())
                    {
                        if (item.m_dropPrefab == null || item.m_shared == null ||
                            item.m_stack < 1 || item.m_stack > item.m_shared.m_maxStackSize ||
                            item.m_quality < 1 ||
                            item.m_quality > Math.Max(1, item.m_shared.m_maxQuality) ||
                            float.IsNaN(item.m_durability) || float.IsInfinity(item.m_durability) ||
                            item.m_durability < 0f ||
                            (item.m_shared.m_useDurability && item.m_durability >
                             item.GetMaxDurability() + .01f) ||
                            !GameCompatibility.IsLoadStableVariant(item.m_variant,
                             item.m_shared.m_variants, item.m_shared.m_icons?.Length ?? 0) ||
                            item.m_worldLevel < 0 || item.m_gridPos.x < 0 ||
                            item.m_gridPos.x >= validation.GetWidth() || item.m_gridPos.y < 0 ||
                            item.m_gridPos.y >= validation.GetHeight() || !occupied.Add(item.m_gridPos))
                            throw new InvalidOperationException("Invalid saved item quantity, quality, durability or slot; original data retained.");
                    }
                    // Live items are unequipped before the replacement load so no equipped state
                    // refers to the discarded items.
                    UnequipAllItems();
                    m_inventory.Load(new ZPackage(data));
                    // Remember exact loaded native bytes so unchanged inventories retain their saved shape.
                    inventoryProvenance.Remember(data, NativeInventoryBytes(), InventoryDurability());
                    // EquipAvailable may defer and set equipmentRestorePending, which
                    // CustomFixedUpdate retries.
                    EquipAvailable();
                }
                else
                    inventoryProvenance.Clear();
                int vitalsBasis = m_nview.GetZDO().GetInt("lc_vitals_basis_v1", 0);
                // Saves without a vitals basis fall back to 75 stamina; upgraded saves fall back
                // to BaseStamina.
                float savedStamina = m_nview.GetZDO().GetFloat("lc_stamina",
                    vitalsBasis == 0 ? 75f : CompanionSurvival.BaseStamina);
                if (!CompanionVitalsRules.TryLoadStamina(savedStamina, GetMaxStamina(),
                    CompanionSurvival.BaseStamina, out savedStamina))
                    throw new InvalidOperationException("Invalid saved stamina; original value retained.");
                Stamina = savedStamina;
                // Runs after Stamina is set because the migration reads it; a throw inside still
                // fails the whole load.
                UpgradeBaseVitals();
                lastCommand = m_nview.GetZDO().GetLong("lc_last_command", 0);
                GetComponent<CompanionBuilding>()?.Load();
                GetComponent<CompanionScout>()?.Load();
                StateReady = true;
            }
            catch (Exception exception) { PersistenceError = true; Status = PluginText.F("body.item_loading_failed",new object[]{exception.Message}); }
            finally { loading = false; }
        }
        /// <summary>
        /// Serialises the live inventory through the native save format, the same shape LoadState
        /// validates.
        /// </summary>
        private byte[] NativeInventoryBytes()
        {
            ZPackage package = new ZPackage();
            m_inventory.Save(package);
            return package.GetArray();
        }
        /// <summary>
        /// TryUpgrade validates the saved vitals even when the basis is already 1, so invalid data
        /// throws; the migration is written only after a successful skill flush, then read back,
        /// and is otherwise left for a later load.
        /// </summary>
        private void UpgradeBaseVitals()
        {
            ZDO zdo=m_nview.GetZDO(); int basis=zdo.GetInt("lc_vitals_basis_v1",0);
            float health,stamina;
            if(!CompanionBaseVitals.TryUpgrade(basis,GetHealth(),GetMaxHealth(),Stamina,GetMaxStamina(),out health,out stamina))
                throw new InvalidOperationException("Unknown or invalid saved base-vitals state; migration refused.");
            if(basis==1)return;
            if(!SkillStateReady||!SkillProgress.Flush())return;
            zdo.Set("lc_vitals_basis_v1",1);SetHealth(health);Stamina=stamina;
            zdo.Set("lc_stamina",stamina);
            if(zdo.GetInt("lc_vitals_basis_v1",0)!=1||zdo.GetFloat("lc_stamina",0f)!=stamina) throw new InvalidOperationException("Base-vitals upgrade readback failed.");
        }
        /// <summary>
        /// Durabilities are taken in inventory order and passed with the native bytes to
        /// provenance.
        /// </summary>
        private float[] InventoryDurability() => m_inventory.GetAllItems().Select(item => item.m_durability).ToArray();
        /// <summary>
        /// Returns whatever provenance resolves for the live inventory, which can be the remembered
        /// loaded bytes when nothing changed.
        /// </summary>
        internal byte[] CaptureInventoryBytes() => inventoryProvenance.Resolve(NativeInventoryBytes(), InventoryDurability());
        /// <summary>
        /// Writes inventory, stamina and component state to the ZDO only after survival saves; any
        /// early return leaves dirty and saveTimer as they were, so the save is retried.
        /// </summary>
        internal void SaveState()
        {
            // A remote/non-persistent avatar has no authoritative ZDO mutation rights. Keep its local instance ticking,
            // but let only the owner flush survival/inventory/stamina data.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || loading ||
                PersistenceError || Survival.Failed || !NetworkParkRules.RuntimeAllowed(NetworkPark.Dedicated)) return;
            // End runs in the finally block, so every early return inside the try is still
            // measured.
            long begin=PerfProbe.Begin(PerfCategory.Persistence);
            try
            {
            // A failed skill baseline leaves prior owner data authoritative and holds actions.
            if (!SkillStateReady||!SkillProgress.Flush()) return;
            byte[] nativeData = NativeInventoryBytes();
            float[] durability = InventoryDurability();
            byte[] data = inventoryProvenance.Resolve(nativeData, durability);
            // A blob over the limit is reported and not written, keeping the previous stored
            // inventory.
            if (data.Length > 262144) { Status = PluginText.T("body.the_inventory_is_too_large_to_save"); return; }
            // Survival has its own ownership/failure contract; never publish a stale image behind its reset.
            if (!Survival.Save(m_nview.GetZDO())) return;
            // Remembering right after the write makes the next Resolve compare against exactly
            // what is stored.
            m_nview.GetZDO().Set(InventoryKey, data); inventoryProvenance.Remember(data, nativeData, durability);
            m_nview.GetZDO().Set("lc_stamina", Stamina);
            GetComponent<CompanionMap>()?.FlushPeriodic();
            GetComponent<CompanionEconomy>()?.Flush();GetComponent<Dialogue.CompanionDialogue>()?.Flush();GetComponent<CompanionBuilding>()?.Flush();GetComponent<CompanionScout>()?.Flush();
            // Timer and dirty reset only here, after every write and component flush has run.
            saveTimer = 0f; dirty = false;
            }
            finally { PerfProbe.End(PerfCategory.Persistence,begin,GetInstanceID()); }
        }
        /// <summary>
        /// Equips every eligible item through WearOrder, then the highest-damage weapon, then the
        /// best shield for a one-handed weapon; if the actor is not ready, only a retry flag is
        /// set.
        /// </summary>
        internal void EquipAvailable()
        {
            // Retry later while the actor is busy, attacking or swimming.
            if (!SkillStateReady || InventoryMutationLocked || Evasion.Busy ||
                InAttack() || (IsSwimming() && !IsOnGround())) { equipmentRestorePending = true; return; }
            // Quest items and broken durability items are never equipped.
            var all = m_inventory.GetAllItems().Where(item => !item.m_shared.m_questItem &&
                (!item.m_shared.m_useDurability || item.m_durability > 0f)).ToArray();
            foreach (var item in WearOrder(all)) EquipItem(item, false);
            var weapon = all.Where(item => item.IsWeapon() && item.m_shared.m_attack != null && item.HavePrimaryAttack())
                .OrderByDescending(item => item.GetDamage().GetTotalDamage()).FirstOrDefault();
            if (weapon != null) EquipItem(weapon, false);
            // Shields are only paired with one-handed weapons, chosen by block power at zero
            // skill.
            if (weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
            {
                var shield = all.Where(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    .OrderByDescending(item => item.GetBlockPower(0f)).FirstOrDefault();
                if (shield != null) EquipItem(shield, false);
            }
            // Dirty ensures the new equipment is included in the next save.
            equipmentRestorePending = false; dirty = true;
        }

        // Owner-only dialogue perception.
        internal bool CanViewRemotely() => Player.m_localPlayer != null && !IsDead() && !Player.m_localPlayer.IsDead() &&
            m_nview != null && m_nview.IsValid() && Player.m_localPlayer.GetPlayerID() == Commander &&
            m_nview.IsOwner() && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0;
        bool CanViewLocally()
        {
            Player player = Player.m_localPlayer;
            // Local viewing needs either RemoteTalkScope coverage, or a distance of 3 m or less
            // with no default, terrain, piece or static geometry between the two eyes.
            return CanViewRemotely() && (RemoteTalkScope.Covers(this) ||
                (Vector3.Distance(transform.position, player.transform.position) <= 3f &&
                 !Physics.Linecast(m_eye.position, player.m_eye.position, LayerMask.GetMask("Default", "terrain", "piece", "static_solid"))));
        }
        /// <summary>
        /// Interaction additionally needs the inventory to be unlocked.
        /// </summary>
        internal bool CanInteractLocally() => !InventoryMutationLocked && CanControlLocally();
        internal bool CanControlLocally() => CanViewLocally() && ControlStateReady();
        internal bool CanControlRemotely() => CanViewRemotely() && ControlStateReady();
        /// <summary>
        /// Components that are absent count as ready; components that are present must report
        /// readiness and no persistence error.
        /// </summary>
        bool ControlStateReady()
        {
            if (!StateReady || PersistenceError || Survival.Failed || !SkillStateReady) return false;
            var dialogue = GetComponent<Dialogue.CompanionDialogue>();
            var economy = GetComponent<CompanionEconomy>();
            var forage = GetComponent<CompanionForaging>();
            return (dialogue == null || (dialogue.Ready && !dialogue.PersistenceError)) &&
                GetComponent<CompanionBuilding>()?.PersistenceError != true &&
                GetComponent<CompanionScout>()?.PersistenceError != true &&
                (economy == null || economy.ReadyForControl) &&
                (forage == null || forage.ReadyForControl);
        }

        // It deliberately does not issue a new goal.
        internal bool ResumePendingRecovery()
        {
            // Only applies while the inventory is locked, so it cannot clear a hold that is not in
            // place.
            if (!CanControlLocally() || !InventoryMutationLocked) return false;
            // The hold flag is cleared, AI execution reset and the result saved in one step so the
            // cleared hold persists.
            m_nview.GetZDO().Set("lc_pending_control_hold", false);
            GetComponent<CompanionAI>()?.ResetExecution();
            SaveState();
            return true;
        }

        internal DialogueExecutionResult ResumeTask()
        {
            if (!CanInteractLocally()) return DialogueExecutionResult.Rejected(
                PluginText.T("body.resuming_is_unavailable_in_the_current_state"));
            // The current mode is combined with the stored resume mode, where -1 means none
            // stored.
            int mode = RuntimePolicyRules.ResolveResumeMode((int)Mode,
                m_nview.GetZDO().GetInt("lc_resume_mode", -1));
            if (mode == 8)
            {
                var build = GetComponent<CompanionBuilding>();
                // Command runs only after the component's Resume succeeded, so a failed resume
                // never switches mode.
                return build != null && build.Resume() && Command(CompanionMode.Build)
                    ? DialogueExecutionResult.Accepted(
                        PluginText.T("body.continuing_the_saved_building_plan_with_a"))
                    : DialogueExecutionResult.Rejected(build?.Summary ??
                        PluginText.T("body.there_is_no_saved_construction"));
            }
            if (mode == 9)
            {
                var scout = GetComponent<CompanionScout>();
                return scout != null && scout.Resume() && Command(CompanionMode.Scout)
                    ? DialogueExecutionResult.Accepted(
                        PluginText.T("body.continuing_the_physical_return_after_the"))
                    : DialogueExecutionResult.Rejected(scout?.Summary ??
                        PluginText.T("body.there_is_no_saved_route"));
            }
            var economy = GetComponent<CompanionEconomy>();
            // If the economy resume fails, mode 7 falls through to the generic check at the end.
            if (mode == 7 && economy?.ActiveTask != null && economy.ResumeActive(Player.m_localPlayer) &&
                Command(CompanionMode.Economy))
                return DialogueExecutionResult.Accepted(PluginText.T("body.the_supply_task_is_resumed_from_the_confirmed"));
            if (mode == 6)
            {
                var helper = GetComponent<CompanionForaging>();
                string reason = PluginText.T("body.the_gathering_module_is_missing");
                // CanResumeExisting may overwrite the default reason; the mode is commanded before
                // ResumeExisting runs.
                return helper != null && helper.CanResumeExisting(out reason) && Command(CompanionMode.Forage) &&
                    helper.ResumeExisting()
                    ? DialogueExecutionResult.Accepted(
                        PluginText.T("body.continuing_the_previous_gathering_with_the_saved"))
                    : DialogueExecutionResult.Rejected(reason);
            }
            // Negative, non-persistent and mode-10 values are never resumed through the generic
            // path.
            return mode >= 0 && CompanionRules.IsPersistentMode(mode) &&
                   mode != 10 && Command((CompanionMode)mode)
                ? DialogueExecutionResult.Accepted(PluginText.T("body.the_saved_task_is_resumed_the_executor_will"))
                : DialogueExecutionResult.Rejected(PluginText.T("body.there_is_no_saved_task_that_can_be_continued_now"));
        }
        internal DialogueExecutionResult CancelTask()
        {
            // Cancelling uses the same interaction gate and mode resolution as ResumeTask.
            if (!CanInteractLocally()) return DialogueExecutionResult.Rejected(
                PluginText.T("body.cancelling_is_unavailable_in_the_current_state"));
            int task = RuntimePolicyRules.ResolveResumeMode((int)Mode,
                m_nview.GetZDO().GetInt("lc_resume_mode", -1));
            var economy = GetComponent<CompanionEconomy>();
            // An economy task that refuses to cancel blocks the whole cancel, and no mode change
            // happens.
            if (task == 7 && economy?.ActiveTask != null && !economy.CancelActive(Player.m_localPlayer))
                return DialogueExecutionResult.Rejected(
                    PluginText.T("body.the_item_handover_is_still_protected_by_the"));
            if (task == 8) GetComponent<CompanionBuilding>()?.Cancel();
            var scout = GetComponent<CompanionScout>();
            bool scouting = task == 9 && scout?.HasActiveTask == true;
            if (scouting) scout.Cancel();
            // A cancelled scout task is commanded into Scout mode; every other cancel returns to
            // Follow.
            if (!Command(scouting ? CompanionMode.Scout : CompanionMode.Follow))
                return DialogueExecutionResult.Rejected(PluginText.T("body.the_cancel_was_not_accepted"));
            // The stored resume mode is cleared only after the command was accepted, then saved.
            m_nview.GetZDO().Set("lc_resume_mode", -1);SaveState();
            return DialogueExecutionResult.Accepted(scouting
                ? PluginText.T("body.scouting_cancelled_discoveries_saved_now")
                : PluginText.T("body.the_task_is_cancelled_confirmed_items_and"));
        }
        /// <summary>
        /// Both setters write the flag, reset AI execution so the new rule applies, and save.
        /// </summary>
        internal bool SetAttackFirst(bool allowed) { if (!CanInteractLocally()) return false; m_nview.GetZDO().Set("lc_attack_first", allowed); GetComponent<CompanionAI>()?.ResetExecution(); SaveState(); return true; }
        internal bool SetNoChase(bool allowed) { if (!CanInteractLocally()) return false; m_nview.GetZDO().Set("lc_no_chase", allowed); GetComponent<CompanionAI>()?.ResetExecution(); SaveState(); return true; }
        internal bool Retreat() { return Command(CompanionMode.Retreat); }
        /// <summary>
        /// -1 is the disarmed value, so any non-negative raise time means armed.
        /// </summary>
        internal bool BlockRaiseArmed{get{return blockRaiseAt>=0f;}}
        /// <summary>
        /// A non-finite or inverted window disarms instead of arming a partial schedule.
        /// </summary>
        internal void ArmBlockRaise(float raiseAt,float until){if(!SurvivalRules.Finite(raiseAt)||!SurvivalRules.Finite(until)||until<raiseAt)blockRaiseAt=blockRaiseUntil=-1f;else{blockRaiseAt=raiseAt;blockRaiseUntil=until;}}
        /// <summary>
        /// One-shot: the schedule is cleared before the checks, so a raise blocked by attack,
        /// dodge, evasion or lost ownership is not retried.
        /// </summary>
        private void ScheduledBlockRaiseTick()
        {
            if(blockRaiseAt<0f||Time.time<blockRaiseAt)return;
            float expires=blockRaiseUntil;blockRaiseAt=blockRaiseUntil=-1f;
            if(Time.time>expires||InAttack()||InDodge()||Evasion?.Busy==true||!m_nview.IsValid()||!m_nview.IsOwner())return;
            SetDefending(true, 0f);
        }
    }
}
