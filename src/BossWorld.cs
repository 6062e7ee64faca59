/*
 * Acts as the companion's view of the world for the boss hunt, turning live game objects into the
 * plain fact records the hunt interfaces return and sending the hunt's orders back to the body,
 * the AI and the builder. Scans fill per-instance caches that later calls look up by Unity
 * instance id. ObserveBosses fills bossCache for Permit, Watch, ReadAir and the arrow target.
 * ObserveSummons and ObserveHarassers fill the lists their permit calls search. TryFindAltar fills
 * bowls for Offer, ReadStands and OfferOnStands, and stand reads fill standMap for Place and
 * TakeBack. Hazards sets the profile that the escort test reads, so a caller that skips the scan
 * or Hazards step finds no matching id or no escorts.
 */
namespace Altarex.Valheim.LivingCompanion;

using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>The companion's way into the world for the boss hunt: her own body, her stamina,
/// her food, the boss observation, the altars and the camp.</summary>
internal sealed class BossWorld : HuntBossBody, IBossCampWorld, IBossRestWorld, IBossRestSiteWorld, IBossWorld, IHuntLootWorld, IBossMeadWorld,
    IBossMeadStrengthWorld, IBossMeadNeedWorld, IBossStandWorld, IBossGearWorld, IBossHazardWorld,
    IBossAirWorld, IBossSummonWorld, IBossPlaceWorld, IBossWalkCheckWorld
{
    /// <summary>
    /// Shared scratch buffer for the altar overlap query, sized for 256 colliders, so hits beyond
    /// that count are not seen. TryFindAltar clears it after each use so it keeps no collider
    /// references between calls.
    /// </summary>
    private static readonly Collider[] altarBuffer = new Collider[256];
    /// <summary>
    /// Reflection handle to the poison effect's remaining-damage field, public or not. If the field
    /// is not found it stays null and PoisonLeft reports 0.
    /// </summary>
    private static readonly FieldInfo PoisonLeftField = typeof(SE_Poison).GetField(
        "m_damageLeft", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// True only while a camp job this world ordered is open: BeginCamp sets it when the builder
    /// reports an active job, and DriveCamp's end cases, its exception path and CancelCamp clear
    /// it. DriveCamp and CancelCamp do nothing while it is false.
    /// </summary>
    private bool campOrdered;
    /// <summary>
    /// Looked up again on each use; it is null when the body has no CompanionMap component.
    /// </summary>
    private Core.Places.ObservedPlaceBook CampPlaceBook => body.GetComponent<CompanionMap>()?.Places;
    private readonly BossPolicy policy;
    /// <summary>
    /// Altars found by TryFindAltar, keyed by the bowl's instance id. Offer, ReadStands and
    /// OfferOnStands resolve an altar id only through this map. Entries are overwritten on a later
    /// find and never removed here.
    /// </summary>
    private readonly Dictionary<int, OfferingBowl> bowls = new Dictionary<int, OfferingBowl>();
    /// <summary>
    /// The boss characters from the latest ObserveBosses call, holding at most 4, which matches
    /// that call's cap. It is cleared at the start of each scan.
    /// </summary>
    private readonly List<Character> bossCache = new List<Character>(4);
    internal BossWorld(CompanionHumanoid body, CompanionAI ai, BossPolicy policy = null)
        : base(body, ai) { this.policy = policy ?? new BossPolicy(); }

    /// <summary>
    /// Looks first in camp memory near the point: the first remembered camp with a fire part that
    /// is not Gone wins, even if it is not the nearest. Failing that, it picks the nearest burning
    /// camp fire among all loaded fireplaces. The search radius is clamped to 5..80, so 100 becomes
    /// 80 and 2 becomes 5. Any exception is logged and the method returns false with fire left at
    /// default.
    /// </summary>
    public bool TryFindFire(CampaignPoint near, float radius, out BossCampFireFacts fire)
    {
        fire = default;
        if (!near.Known) return false;
        float seek = Mathf.Clamp(radius, 5f, 80f);
        try
        {
            foreach (CampRecord mark in CampMemory.Near(CampPlaceBook, near.X, near.Z, seek))
            {
                // A record needs both a condition other than Gone and the Fire bit in its parts,
                // otherwise it is skipped.
                if (mark.Condition == Core.Places.ObservedPlaceCondition.Gone || (mark.Parts & CampParts.Fire) == 0) continue;
                // Memory only says a fire was built there, so Burning comes from a live check for
                // a burning camp fire within 18 m of the remembered spot.
                fire = new BossCampFireFacts { Found = true, X = mark.X, Y = mark.Y, Z = mark.Z, Burning = BurningFireNear(mark.X, mark.Z, 18f) };
                return true;
            }
            Fireplace best = null;
            // Starting the best distance at the clamped radius means only fires strictly closer
            // than that radius can be chosen.
            float bestDist = seek;
            foreach (Fireplace place in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                if (place == null || !IsCampFire(place) || !place.IsBurning()) continue;
                Vector3 c = place.transform.position;
                float dx = c.x - near.X; float dz = c.z - near.Z;
                // Horizontal distance only; the fire's height does not matter.
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < bestDist) { best = place; bestDist = d; }
            }
            if (best != null)
            {
                Vector3 c = best.transform.position;
                fire = new BossCampFireFacts { Found = true, Burning = true, X = c.x, Y = c.y, Z = c.z };
                return true;
            }
        }
        catch (Exception e) { CompanionDiagnostics.Record(body, "boss-camp", "fire search " + e.GetType().Name + ": " + e.Message); }
        return false;
    }
    /// <summary>
    /// Only fireplaces whose prefab name starts with fire_pit, bonfire or hearth count as camp
    /// fires, using an ordinal, case-sensitive match. Every other Fireplace prefab is ignored by
    /// both fire searches.
    /// </summary>
    private static bool IsCampFire(Fireplace place)
    {
        string p = Utils.GetPrefabName(place.gameObject);
        return p.StartsWith("fire_pit", StringComparison.Ordinal) || p.StartsWith("bonfire", StringComparison.Ordinal)
            || p.StartsWith("hearth", StringComparison.Ordinal);
    }
    /// <summary>
    /// Compares squared horizontal distance with the squared radius, which avoids a square root and
    /// ignores height. With radius 18, a fire 10 m by 15 m away gives 100 + 225 = 325, which is
    /// just over 324, so it does not count.
    /// </summary>
    private static bool BurningFireNear(float x, float z, float radius)
    {
        foreach (Fireplace place in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            if (place == null || !IsCampFire(place) || !place.IsBurning()) continue;
            Vector3 c = place.transform.position;
            float dx = c.x - x, dz = c.z - z;
            if (dx * dx + dz * dz <= radius * radius) return true;
        }
        return false;
    }
    /// <summary>
    /// The checks run in a fixed order, and each gives its own refusal: a builder component, a
    /// known anchor, the Build right, and no camp job already open. Only then is a small camp
    /// ordered at the anchor. An accepted order that leaves no active job is reported Done at once.
    /// Otherwise campOrdered is set and the builder's status line is returned as Working.
    /// </summary>
    public BossCampJobPoll BeginCamp(CampaignPoint anchor)
    {
        CompanionBuilding building = body.GetComponent<CompanionBuilding>();
        if (building == null) return BossCampJobPoll.Refused(BossCampRefusal.Other, "no builder");
        if (!anchor.Known) return BossCampJobPoll.Refused(BossCampRefusal.NoSite, "no anchor");
        if (!CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build))
            return BossCampJobPoll.Refused(BossCampRefusal.NoRight, "the Build right is off");
        if (building.CampActive) return BossCampJobPoll.Refused(BossCampRefusal.Busy, "another camp job is open");
        try
        {
            var outcome = building.OrderCamp(CampOptions.FromWishes("small"), new Vector3(anchor.X, anchor.Y, anchor.Z), false, true);
            CompanionDiagnostics.Record(body, "boss-camp", "order at (" + anchor.X.ToString("0") + ", " + anchor.Z.ToString("0") +
                "): " + (outcome.Success ? "accepted" : "rejected") + " " + outcome.Message);
            if (!outcome.Success)
                return BossCampJobPoll.Refused(
                    outcome.Message == CampTexts.Ru("camp.busy") || outcome.Message == CampTexts.En("camp.busy")
                        ? BossCampRefusal.Busy : BossCampRefusal.Other, outcome.Message);
            // In this case campOrdered stays false, so a following DriveCamp answers "no camp
            // job".
            if (!building.CampActive) return BossCampJobPoll.Done(outcome.Message);
            campOrdered = true;
            return BossCampJobPoll.Working(building.CampLine);
        }
        catch (Exception e)
        {
            CompanionDiagnostics.Record(body, "boss-camp", "order " + e.GetType().Name + ": " + e.Message);
            return BossCampJobPoll.Refused(BossCampRefusal.Other, e.GetType().Name);
        }
    }
    /// <summary>
    /// Polled each tick after BeginCamp to map the builder's step onto the hunt's poll. A Working
    /// step that wants a walk sends the AI to the builder's spot. The AI runs when the spot is more
    /// than 6 m away, the stop distance is at least 0.3, and dt is clamped to 0.005..0.25 s. Idle,
    /// Done and any unknown step end the job by clearing campOrdered and stopping the AI.
    /// </summary>
    public BossCampJobPoll DriveCamp(float dt)
    {
        CompanionBuilding building = body.GetComponent<CompanionBuilding>();
        if (building == null || !campOrdered) return BossCampJobPoll.Done("no camp job");
        try
        {
            var step = building.DriveCamp(dt, out bool walk, out Vector3 spot, out float stop, out string line);
            switch (step)
            {
                case CampStep.Working:
                    if (walk) ai.HuntBossGoPlace(Mathf.Clamp(dt, 0.005f, 0.25f), spot, Mathf.Max(0.3f, stop),
                        Vector3.Distance(body.transform.position, spot) > 6f);
                    else ai.HuntBossStop();
                    return BossCampJobPoll.Working(line);
                case CampStep.Waiting:
                    ai.HuntBossStop();
                    return BossCampJobPoll.Working(line);
                case CampStep.Idle:
                case CampStep.Done:
                    campOrdered = false;
                    ai.HuntBossStop();
                    return BossCampJobPoll.Done(line);
                // Any step value not named above is treated as a failed job rather than left
                // running.
                default:
                    campOrdered = false;
                    ai.HuntBossStop();
                    return BossCampJobPoll.Refused(BossCampRefusal.Other, line);
            }
        }
        catch (Exception e)
        {
            // The job flag is cleared on an exception too, so later calls report Done instead of
            // driving a job that threw.
            campOrdered = false;
            CompanionDiagnostics.Record(body, "boss-camp", "drive " + e.GetType().Name + ": " + e.Message);
            return BossCampJobPoll.Refused(BossCampRefusal.Other, e.GetType().Name);
        }
    }
    /// <summary>
    /// Cancels only a job this world ordered. The flag is cleared before the builder call, so a
    /// cancel that throws still leaves no open job; the exception is swallowed.
    /// </summary>
    public void CancelCamp(string reason)
    {
        if (!campOrdered) return;
        campOrdered = false;
        try { body.GetComponent<CompanionBuilding>()?.CancelCamp(reason); }
        catch (Exception) { }
    }
    /// <summary>
    /// Both ratios are clamped to 0..1. When either maximum is zero or negative, it returns the
    /// default record with Valid false instead of dividing by it. ActiveFoods is -1 when the body
    /// has no survival component.
    /// </summary>
    public BossCampVitals Vitals()
    {
        float max = body.GetMaxHealth();
        float maxStamina = body.GetMaxStamina();
        if (max <= 0f || maxStamina <= 0f) return default;
        SEMan sem = body.GetSEMan();
        return new BossCampVitals
        {
            Valid = true,
            Health = Mathf.Clamp01(body.GetHealth() / max),
            Stamina = Mathf.Clamp01(body.Stamina / maxStamina),
            Rested = sem != null && sem.GetStatusEffect(SEMan.s_statusEffectRested) != null,
            ActiveFoods = body.Survival != null ? body.Survival.ReadinessActiveFoodCount : -1
        };
    }
    /// <summary>
    /// A null context counts as zero deaths and safety level zero when the rest floors are worked
    /// out.
    /// </summary>
    public void RestFloors(CampaignContext context, CampaignRisk risk, out float health, out float stamina)
    {
        ReadinessRestFloor.ForBoss(context != null ? context.DeathCount : 0,
            context != null ? context.SafetyLevel : 0, risk, out health, out stamina);
    }
    /// <summary>
    /// Polled until it stops returning Running. The rest-fire build guard is cleared only when
    /// recovery ends, whether done or failed. A failure with an empty detail gets a generic reason.
    /// </summary>
    public BossStepPoll Rest(float healthFloor, float staminaFloor)
    {
        var outcome = body.RecoveryFire.RecoverTo(healthFloor, staminaFloor, out string detail);
        switch (outcome)
        {
            case RecoveryFirePoll.Running: return BossStepPoll.Running;
            case RecoveryFirePoll.Done:
                body.RecoveryFireIfAny?.ClearBuildGuard();
                return BossStepPoll.Done;
            default:
                body.RecoveryFireIfAny?.ClearBuildGuard();
                return BossStepPoll.Failed(detail.Length > 0 ? detail : "the recovery failed");
        }
    }
    /// <summary>
    /// A null reason is passed on as an empty string, and the guard is cleared even if the recovery
    /// object was idle.
    /// </summary>
    public void CancelRest(string reason)
    {
        body.RecoveryFireIfAny?.Cancel(reason ?? "");
        body.RecoveryFireIfAny?.ClearBuildGuard();
    }
    public bool CanMakeRestFire(out string why)
    {
        CompanionBuilding building = body.GetComponent<CompanionBuilding>();
        if (building == null) { why = "no builder"; return false; }
        return building.RestFireAllowed(out why);
    }
    /// <summary>
    /// Each point's Known flag is passed next to its vector, so an unknown keep-out point or site
    /// still produces a vector, but the guard also receives the fact that it is unset.
    /// </summary>
    public void SetRestFireGuard(CampaignPoint keepOut, float radius, CampaignPoint site, bool buildFirst)
    {
        body.RecoveryFire.SetBuildGuard(new Vector3(keepOut.X, keepOut.Y, keepOut.Z), radius, keepOut.Known,
            new Vector3(site.X, site.Y, site.Z), site.Known, buildFirst);
    }
    /// <summary>
    /// Returns true when resting is blocked, with the first matching reason. A missing or failed
    /// survival state comes first, then a threat, then a hazard on the spot. When nothing blocks,
    /// why is empty.
    /// </summary>
    public bool RestBlocked(out string why)
    {
        CompanionSurvival survival = body.Survival;
        if (survival == null || survival.Failed) { why = "the survival state is not ready"; return true; }
        if (survival.Threatened) { why = "a threat is in sight or health was lost lately"; return true; }
        if (survival.Environment.Hazard) { why = "a hazard stands on the spot"; return true; }
        why = ""; return false;
    }
    /// <summary>
    /// Null or empty text is not sent, and any failure while telling the commander is swallowed.
    /// </summary>
    public void Tell(string text) { if (!string.IsNullOrEmpty(text)) { try { body.TellCommander(text); } catch (Exception) { } } }

    /// <summary>
    /// Builds the companion's self-report from one pass over the inventory. A weapon counts only if
    /// its attack is supported and it is not broken, meaning it either uses no durability or has
    /// durability above 0. Bows set HasBow and every other weapon sets HasMelee. WorstDurability is
    /// the lowest clamped durability among equipped items that use durability, and it starts at 1
    /// when there are none. FoodUnits sums stacks of carried food, and edible records whether any
    /// food item can be eaten now.
    /// </summary>
    public BossSelf Self()
    {
        float max = body.GetMaxHealth();
        Inventory inventory = body.GetInventory();
        bool melee = false; bool bow = false; float worst = 1f; int food = 0;
        bool edible = false;
        ItemDrop.ItemData firstBow = null;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item == null || item.m_shared == null) continue;
            if (item.IsWeapon() && CompanionGear.SupportedAttack(item) && (!item.m_shared.m_useDurability || !(item.m_durability <= 0f)))
            {
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    bow = true;
                    // The first usable bow in inventory order is the one whose ammo is counted.
                    if (firstBow == null) firstBow = item;
                }
                else melee = true;
            }
            if (item.m_equipped && item.m_shared.m_useDurability)
                worst = Mathf.Min(worst, Mathf.Clamp01(item.GetDurabilityPercentage()));
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f)
            {
                if (body.Survival.IsCarriedFood(item)) food += item.m_stack;
                if (body.Survival.CanEat(item)) edible = true;
            }
        }
        Vector3 p = body.transform.position;
        // StaminaRatio divides by at least 1. AmmoRefillLeft is 100 minus arrows already given
        // back, never below 0, so 37 given back leaves 63 and 120 leaves 0. OtherThreats is one
        // less than the AI's observed enemy count, never below zero. CanEat also needs the body
        // free of attack, dodge, busy evasion and an inventory lock.
        return new BossSelf
        {
            X = p.x, Y = p.y, Z = p.z, HealthRatio = max > 0f ? Mathf.Clamp01(body.GetHealth() / max) : 0f,
            StaminaRatio = Mathf.Clamp01(body.Stamina / Mathf.Max(1f, body.GetMaxStamina())), MaxHealth = max,
            Armor = Mathf.Max(0f, body.GetBodyArmor()), WorstDurability = worst, Dead = body.IsDead(),
            InWater = body.InWater(), Defending = ai.HuntBossDefending, Encumbered = body.IsEncumbered(),
            HasMelee = melee, HasBow = bow, HasShield = body.HuntBossHasShield(),
            Ammo = bow ? HuntBossReads.AmmoFor(inventory, firstBow) : 0,
            AmmoRefillLeft = bow && Core.AmmoFloorPolicy.Enabled
                ? Math.Max(0, 100 - body.ArrowsGivenBack) : 0,
            FoodUnits = food,
            CanEat = edible && !body.InAttack() && !body.InDodge() && body.Evasion?.Busy != true
                && !body.InventoryMutationLocked,
            AttackBusy = body.InAttack() || body.CombatDrawing, AttacksReleased = body.AttacksReleased,
            BossAttacksReleased = body.BossAttacksReleased, ShotNote = body.ShotNote,
            OtherThreats = Math.Max(0, ai.HuntBossObservedEnemies - 1), HazardNear = ai.HuntBossUnsafeEnvironment,
            Swimming = body.IsSwimming(), PoisonLeft = PoisonLeft()
        };
    }
    /// <summary>
    /// Finds the player whose id equals the body's commander id. A missing or dead commander yields
    /// the default record with Present false. InDanger is set below 30% health, so 0.25 counts, or
    /// when any living non-player enemy targeting the commander stands within SummonSenseRadius (20
    /// m). Only such an enemy also sets Attacked.
    /// </summary>
    public BossCommander Commander()
    {
        Player cmd = Player.GetAllPlayers().Find(p => p != null && p.GetPlayerID() == body.Commander);
        if (cmd == null || cmd.IsDead()) return default;
        Vector3 cp = cmd.transform.position;
        float frac = Mathf.Clamp01(cmd.GetHealthPercentage());
        bool danger = frac < 0.3f;
        bool struck = false;
        var all = Character.GetAllCharacters();
        // The loop stops at the first enemy found targeting the commander, since one is enough to
        // set struck.
        for (int i = 0; all != null && i < all.Count && !struck; i++)
        {
            Character other = all[i];
            if (other == null || other.IsDead() || other.IsPlayer() || !BaseAI.IsEnemy(cmd, other)) continue;
            Character target = other.GetBaseAI()?.GetTargetCreature();
            if (target != null && ReferenceEquals(target, cmd) && Vector3.Distance(other.transform.position, cp) < SummonSenseRadius)
                struck = true;
        }
        return new BossCommander
        {
            Present = true, Distance = HorizontalDistance(cp), HealthRatio = frac, X = cp.x, Y = cp.y, Z = cp.z,
            InDanger = danger || struck, Attacked = struck
        };
    }
    /// <summary>
    /// Needs a known point in a loaded zone. Colliders on all layers within the radius, clamped to
    /// 5..60, are resolved through their ZNetView to an OfferingBowl. A bowl qualifies if it has a
    /// boss prefab and either uses item stands or has a boss item with item data. The nearest
    /// qualifying bowl by 3D distance wins. Stand altars are described by ReadStandAltar, and the
    /// others directly from the bowl and inventory. Either way the bowl is stored in bowls under
    /// its instance id.
    /// </summary>
    public bool TryFindAltar(CampaignPoint near, float radius, out BossAltarFacts altar)
    {
        altar = null;
        if (!near.Known || ZoneSystem.instance == null) return false;
        Vector3 anchor = new Vector3(near.X, near.Y, near.Z);
        if (!ZoneSystem.instance.IsZoneLoaded(anchor)) return false;
        OfferingBowl best = null; float bestDist = float.MaxValue;
        int n = Physics.OverlapSphereNonAlloc(anchor, Mathf.Clamp(radius, 5f, 60f), altarBuffer, ~0,
            QueryTriggerInteraction.Ignore);
        try
        {
            for (int i = 0; i < n; i++)
            {
                // Each slot is cleared as it is read, and the finally block clears the whole
                // buffer as well, even when an exception escapes the loop.
                Collider collider = altarBuffer[i]; altarBuffer[i] = null;
                if (collider == null) continue;
                ZNetView view = collider.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                OfferingBowl bowl = view.GetComponentInChildren<OfferingBowl>();
                if (bowl == null || bowl.m_bossPrefab == null) continue;
                if (!bowl.m_useItemStands && (bowl.m_bossItem == null || bowl.m_bossItem.m_itemData == null)) continue;
                float d = Vector3.Distance(bowl.transform.position, anchor);
                if (d < bestDist) { best = bowl; bestDist = d; }
            }
        }
        finally { Array.Clear(altarBuffer, 0, altarBuffer.Length); }
        if (best == null) return false;
        if (best.m_useItemStands)
        {
            // The stand altar is registered before ReadStandAltar runs, so its id resolves in
            // later calls even when that read returns false for lack of stands.
            bowls[best.GetInstanceID()] = best;
            return ReadStandAltar(best, out altar);
        }
        ItemDrop.ItemData.SharedData item = best.m_bossItem.m_itemData.m_shared;
        Vector3 p = best.transform.position;
        bowls[best.GetInstanceID()] = best;
        altar = new BossAltarFacts
        {
            Id = best.GetInstanceID(), X = p.x, Y = p.y, Z = p.z, Distance = HorizontalDistance(p),
            Visible = HasLineOfSight(p + Vector3.up * 0.5f, best.transform.root),
            BossPrefab = best.m_bossPrefab.name, ItemPrefab = best.m_bossItem.name, ItemName = item.m_name,
            Needed = best.m_bossItems, Have = body.GetInventory().CountItems(item.m_name),
            UsesItemStands = best.m_useItemStands, SpawnRadius = best.m_spawnBossMaxDistance,
            SpawnDelay = best.m_spawnBossDelay,
            Profile = HuntBossReads.ReadProfile(best.m_bossPrefab)
        };
        return true;
    }
    /// <summary>
    /// The altar id must come from an earlier TryFindAltar. The offered item is looked up by the
    /// boss item's shared name and checked to still be in the inventory. The body is turned
    /// horizontally toward the bowl before UseItem, and the interaction follows. Called is true
    /// whenever UseItem was reached, even if it threw, and StockReturned carries UseItem's return
    /// value.
    /// </summary>
    public BossOfferResult Offer(int altarId)
    {
        if (!bowls.TryGetValue(altarId, out OfferingBowl bowl) || bowl == null || bowl.m_bossItem == null)
            return new BossOfferResult { Called = false, Reason = "the altar object is not loaded" };
        string item = bowl.m_bossItem.m_itemData.m_shared.m_name;
        ItemDrop.ItemData stock = body.GetInventory().GetItem(item);
        if (stock == null || !body.GetInventory().ContainsItem(stock))
            return new BossOfferResult { Called = false, Reason = "the NPC holds no " + item };
        try
        {
            Vector3 askLook = bowl.transform.position - body.transform.position; askLook.y = 0f;
            ai.HuntBossLook(askLook);
            bool accepted = bowl.UseItem(body, stock);
            body.HuntBossInteract(bowl.gameObject);
            return new BossOfferResult { Called = true, StockReturned = accepted,
                Reason = accepted ? "OfferingBowl.UseItem returned true" : "OfferingBowl.UseItem returned false" };
        }
        catch (Exception e)
        {
            return new BossOfferResult { Called = true, StockReturned = false, Reason = e.GetType().Name + ": " + e.Message };
        }
    }
    /// <summary>
    /// Rebuilds bossCache and appends up to 4 sightings to output without clearing it, returning
    /// how many were added. A match needs a prefab name equal to bossPrefab, ignoring case, and a
    /// horizontal distance within the policy's sense radius. The body and players are skipped. Dead
    /// bosses are still reported, with Dead set. The cache is cleared before the null and empty
    /// checks, so an early return leaves it empty.
    /// </summary>
    public int ObserveBosses(string bossPrefab, List<BossSighting> output)
    {
        bossCache.Clear();
        var all = Character.GetAllCharacters();
        if (all == null || string.IsNullOrEmpty(bossPrefab)) return 0;
        Vector3 here = body.transform.position;
        int n = 0;
        Player commander = Player.GetAllPlayers().Find(p => p != null && p.GetPlayerID() == body.Commander);
        for (int i = 0; i < all.Count && n < 4; i++)
        {
            Character creature = all[i];
            if (creature == null || ReferenceEquals(creature, body) || creature.IsPlayer()) continue;
            if (!string.Equals(Utils.GetPrefabName(creature.gameObject), bossPrefab, StringComparison.OrdinalIgnoreCase)) continue;
            Vector3 at = creature.transform.position;
            Vector3 flat = at - here; flat.y = 0f;
            float d = flat.magnitude;
            // Distance is horizontal, so a boss high above the companion still counts if its
            // ground position is near.
            if (d > policy.SenseRadius) continue;
            BaseAI ai = creature.GetBaseAI();
            Character target = ai != null ? ai.GetTargetCreature() : null;
            Vector3 p = creature.transform.position;
            bossCache.Add(creature);
            bool attacking = creature.InAttack();
            // Attack item and animation are filled only while the boss is in an attack; otherwise
            // both stay empty strings.
            ReadBossAttack(creature, attacking, out string attackItem, out string attackAnimation);
            output.Add(new BossSighting
            {
                Id = creature.GetInstanceID(), Prefab = bossPrefab,
                Level = Math.Max(1, creature.GetLevel()), X = p.x, Y = p.y, Z = p.z, Distance = d,
                HealthRatio = Mathf.Clamp01(creature.GetHealthPercentage()), MaxHealth = creature.GetMaxHealth(),
                Visible = HasLineOfSight(creature.GetCenterPoint(), creature.transform), Dead = creature.IsDead(),
                InAttack = attacking, TargetsNpc = target != null && ReferenceEquals(target, body),
                TargetsCommander = target != null && commander != null && ReferenceEquals(target, commander),
                AttackItem = attackItem, AttackAnimation = attackAnimation,
                Swimming = creature.IsSwimming()
            });
            n++;
        }
        return n;
    }
    /// <summary>
    /// Appends the boss prefab's drop rows to output and returns how many it added. It returns 0
    /// without touching output when the scene, the name or the prefab is missing.
    /// </summary>
    public int DropRows(string bossPrefab, List<HuntDropRow> output)
    {
        if (ZNetScene.instance == null || string.IsNullOrEmpty(bossPrefab)) return 0;
        GameObject prefab = ZNetScene.instance.GetPrefab(bossPrefab);
        if (prefab == null) return 0;
        var rows = HuntBossReads.DropRows(prefab);
        output.AddRange(rows);
        return rows.Length;
    }
    /// <summary>
    /// Asks HuntDeathWatch for a recorded death of this prefab and copies it into the report. On
    /// false, report stays at its default.
    /// </summary>
    public bool ConsumeDeath(string bossPrefab, out BossDeathReport report)
    {
        report = default;
        if (!HuntDeathWatch.TryTakePrefab(bossPrefab, out HuntDeathWatch.Record death)) return false;
        report = new BossDeathReport { Id = death.Id, Prefab = death.Prefab, X = death.Point.x, Y = death.Point.y,
            Z = death.Point.z, At = death.At, DefeatKey = death.DefeatKey };
        return true;
    }
    /// <summary>
    /// An empty key or a missing ZoneSystem reads as false rather than as an error.
    /// </summary>
    public bool GlobalKey(string key)
    {
        return !string.IsNullOrEmpty(key) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
    }
    /// <summary>
    /// Grants an attack permit only for a living boss from the latest ObserveBosses scan. Before
    /// the grant, the boss is registered with HuntDeathWatch, the same store ConsumeDeath reads
    /// from. An unknown or dead id returns false with no permit.
    /// </summary>
    public bool Permit(int bossId, double leaseSeconds)
    {
        foreach (Character c in bossCache)
        {
            if (c != null && c.GetInstanceID() == bossId && !c.IsDead())
            {
                HuntDeathWatch.Watch(c);
                return HuntPermits.GrantAttack(body, c, leaseSeconds);
            }
        }
        return false;
    }
    public void RevokePermit() { HuntPermits.RevokeAttack(body); }
    public void RequestRetreat(double leaseSeconds) { HuntPermits.RequestRetreat(body, leaseSeconds); }
    public void ClearRetreat() { HuntPermits.ClearRetreat(body); }
    /// <summary>
    /// Returns null without a scene or name. A name with no prefab passes null on to ReadProfile.
    /// </summary>
    public BossProfile Profile(string bossPrefab)
    {
        if (ZNetScene.instance == null || string.IsNullOrEmpty(bossPrefab)) return null;
        return HuntBossReads.ReadProfile(ZNetScene.instance.GetPrefab(bossPrefab));
    }
    /// <summary>
    /// Registers a cached boss with HuntDeathWatch like Permit does, but grants no permit and does
    /// not check whether the boss is dead.
    /// </summary>
    public void Watch(int bossId)
    {
        foreach (Character c in bossCache)
        {
            if (c != null && c.GetInstanceID() == bossId) { HuntDeathWatch.Watch(c); break; }
        }
    }

    /// <summary>
    /// Only the four mead kinds map to a supply. Anything else becomes None, which the mead
    /// counters treat as zero and TryDrinkMead as a refusal.
    /// </summary>
    private static SupplyKind SupplyOf(BossMeadKind kind)
    {
        switch (kind)
        {
            case BossMeadKind.Health: return SupplyKind.Health;
            case BossMeadKind.PoisonResist: return SupplyKind.PoisonResist;
            case BossMeadKind.FrostResist: return SupplyKind.FrostResist;
            case BossMeadKind.FireResist: return SupplyKind.FireResist;
            default: return SupplyKind.None;
        }
    }

    /// <summary>
    /// Only the three resist kinds can be required; Health and any other kind return false. The
    /// boss name is first resolved to its chain step's prefab when BossChainData knows it, and used
    /// as given otherwise.
    /// </summary>
    public bool PlaybookRequires(string boss, BossMeadKind kind)
    {
        PlaybookConsumableKind want;
        switch (kind)
        {
            case BossMeadKind.PoisonResist: want = PlaybookConsumableKind.PoisonResist; break;
            case BossMeadKind.FrostResist: want = PlaybookConsumableKind.FrostResist; break;
            case BossMeadKind.FireResist: want = PlaybookConsumableKind.FireResist; break;
            default: return false;
        }
        BossChainStep step = BossChainData.Find(boss);
        return CombatPlaybook.WantsResist(CombatPlaybook.Find(step != null ? step.Prefab : boss), want);
    }

    /// <summary>
    /// Counts ready meads of the mapped supply without preferring strong ones; an unmapped kind
    /// gives 0.
    /// </summary>
    public int ReadyMeads(BossMeadKind kind)
    {
        SupplyKind supply = SupplyOf(kind);
        return supply == SupplyKind.None ? 0 : body.CountReadyPotions(supply, out _, strongFirst: false);
    }

    public int StrongReadyMeads(BossMeadKind kind)
    {
        SupplyKind supply = SupplyOf(kind);
        return supply == SupplyKind.None ? 0 : body.CountReadyStrongPotions(supply);
    }

    /// <summary>
    /// An unmapped kind is refused with its own detail before the body is asked to drink.
    /// </summary>
    public bool TryDrinkMead(BossMeadKind kind, bool strongFirst, out string detail)
    {
        SupplyKind supply = SupplyOf(kind);
        if (supply == SupplyKind.None) { detail = "not a mead kind"; return false; }
        return body.TryDrinkPotion(supply, strongFirst, out detail);
    }

    /// <summary>
    /// Picks the best edible food by a weighted score: food × 0.65 + stamina × 0.35 + regen × 10.
    /// For 40 food, 20 stamina and regen 2 that is 26 + 7 + 20 = 53. Items the cooking component
    /// protects as queued inputs are skipped. On a tie the earlier item is kept. The choice is
    /// eaten without explicit authorization; with no candidate the method returns false.
    /// </summary>
    public bool TryEat()
    {
        CompanionSurvival survival = body.Survival;
        var protect = body.GetComponent<CompanionCooking>();
        ItemDrop.ItemData best = null;
        double bestScore = double.MinValue;
        foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems().ToArray())
        {
            if (item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                || item.m_shared.m_food <= 0f || !survival.CanEat(item)) continue;
            if (protect != null && item.m_dropPrefab != null && protect.ProtectsQueuedInput(item.m_dropPrefab.name)) continue;
            double score = item.m_shared.m_food * 0.65 + item.m_shared.m_foodStamina * 0.35
                + item.m_shared.m_foodRegen * 10.0;
            if (score > bestScore) { best = item; bestScore = score; }
        }
        return best != null && survival.TryEat(best, explicitlyAuthorized: false);
    }

    /// <summary>
    /// The window state and lease go to the body on every call. Only a change of the open state is
    /// logged, and because bowWindowNoted starts false, the first open is logged but a first close
    /// is not.
    /// </summary>
    public void SetBowWindow(bool open, double leaseSeconds)
    {
        body.SetBossBowWindow(open, (float)leaseSeconds);
        if (open == bowWindowNoted) return;
        bowWindowNoted = open;
        CompanionDiagnostics.Record(body, "boss-bow", open
            ? "the director opened the blind-zone bow window (lease " + leaseSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, renewed every tick)"
            : "the director closed the blind-zone bow window");
    }
    private bool bowWindowNoted;

    /// <summary>
    /// The profile last returned by Hazards; IsEscortNow reads it, so escorts are judged against
    /// the boss most recently asked about.
    /// </summary>
    private BossHazardProfile hazardsNow;
    /// <summary>
    /// Static and case-insensitive, so the cache is shared by all instances. Null profiles are
    /// cached too. Entries are only written when the scene exists, so a profile built before
    /// prefabs loaded is built again later.
    /// </summary>
    private static readonly Dictionary<string, BossHazardProfile> hazardCache = new Dictionary<string, BossHazardProfile>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the atlas profile for the boss. If it has a cloud and prefabs are loaded, it rebuilds
    /// the profile with the cloud projectile's live radius and duration. The result becomes
    /// hazardsNow. The AI's escort test is installed only when the profile has summons with escorts
    /// listed, and removed otherwise.
    /// </summary>
    public BossHazardProfile Hazards(string bossPrefab)
    {
        if (string.IsNullOrEmpty(bossPrefab)) return null;
        if (!hazardCache.TryGetValue(bossPrefab, out BossHazardProfile profile))
        {
            profile = BossHazardAtlas.For(bossPrefab);
            bool prefabs = ZNetScene.instance != null;
            if (profile != null && profile.HasCloud && prefabs && ReadCloud(profile.CloudProjectile, out float radius, out float seconds))
            {
                profile = BossHazardAtlas.For(bossPrefab, radius, seconds);
                // CloudRadiusLive is true only when a positive live radius was read. A cloud that
                // yielded only a duration still rebuilds the profile but leaves this false.
                if (profile != null) profile.CloudRadiusLive = radius > 0f;
            }
            if (prefabs) hazardCache[bossPrefab] = profile;
        }
        hazardsNow = profile;
        ai.HuntBossEscort = profile != null && profile.HasSummon && profile.Escorts.Length > 0 ? IsEscortNow : (Func<Character, bool>)null;
        return profile;
    }
    /// <summary>
    /// First looks for an Aoe on the projectile's spawn-on-hit object, then on the prefab itself.
    /// With no Aoe, a positive projectile aoe radius is used with zero seconds. Negative Aoe values
    /// are clamped to 0. Returns true when either value is positive, and any exception yields false
    /// with both at 0.
    /// </summary>
    private static bool ReadCloud(string projectileName, out float radius, out float seconds)
    {
        radius = 0f; seconds = 0f;
        if (string.IsNullOrEmpty(projectileName) || ZNetScene.instance == null) return false;
        try
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(projectileName);
            if (prefab == null) return false;
            Projectile projectile = prefab.GetComponentInChildren<Projectile>(true);
            Aoe aoe = null;
            if (projectile != null && projectile.m_spawnOnHit != null) aoe = projectile.m_spawnOnHit.GetComponentInChildren<Aoe>(true);
            if (aoe == null) aoe = prefab.GetComponentInChildren<Aoe>(true);
            if (aoe != null) { radius = Mathf.Max(0f, aoe.m_radius); seconds = Mathf.Max(0f, aoe.m_ttl); }
            else if (projectile != null && projectile.m_aoe > 0f) radius = projectile.m_aoe;
            return radius > 0f || seconds > 0f;
        }
        catch (Exception) { radius = seconds = 0f; return false; }
    }

    /// <summary>
    /// A creature is an escort now only if the current hazard profile lists its prefab as an escort
    /// and BossEscorts accepts it against at least one living cached boss, by horizontal distance
    /// and boss flag. Before ObserveBosses or Hazards run it returns false.
    /// </summary>
    private bool IsEscortNow(Character creature)
    {
        BossHazardProfile profile = hazardsNow;
        if (profile == null || creature == null || creature.IsDead() || creature.IsPlayer()) return false;
        string prefab = Utils.GetPrefabName(creature.gameObject);
        if (profile.Escort(prefab) == null) return false;
        Vector3 at = creature.transform.position;
        for (int i = 0; i < bossCache.Count; i++)
        {
            Character boss = bossCache[i];
            if (boss == null || boss.IsDead()) continue;
            Vector3 p = boss.transform.position - at; p.y = 0f;
            if (BossEscorts.IsEscort(profile, prefab, p.magnitude, creature.IsBoss())) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the poison effect's remaining damage by reflection. A missing effect or field, a
    /// non-float value, and values that are not positive or that are NaN or infinite all read as 0,
    /// as does any exception.
    /// </summary>
    private float PoisonLeft()
    {
        try
        {
            var se = body.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            if (se == null || PoisonLeftField == null) return 0f;
            return PoisonLeftField.GetValue(se) is float v && v > 0f && !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f;
        }
        catch (Exception) { return 0f; }
    }

    /// <summary>
    /// Leaves both strings empty unless the creature is attacking. The weapon comes from the
    /// observed attack, or from the humanoid's current weapon when the attack gives none. The item
    /// is that weapon's drop prefab name.
    /// </summary>
    private static void ReadBossAttack(Character creature, bool inAttack, out string item, out string animation)
    {
        item = animation = "";
        if (!inAttack || creature == null) return;
        try
        {
            Attack attack = ObservedNativeAttack.Read(creature);
            if (attack == null) return;
            animation = attack.m_attackAnimation ?? "";
            ItemDrop.ItemData weapon = attack.GetWeapon() ?? (creature as Humanoid)?.GetCurrentWeapon();
            if (weapon != null && weapon.m_dropPrefab != null) item = weapon.m_dropPrefab.name;
        }
        catch (Exception) { item = animation = ""; }
    }

    /// <summary>
    /// Only a living boss from the latest ObserveBosses scan is returned; otherwise null.
    /// </summary>
    private Character CachedBoss(int bossId)
    {
        foreach (Character c in bossCache)
            if (c != null && c.GetInstanceID() == bossId && !c.IsDead()) return c;
        return null;
    }

    /// <summary>
    /// Fails for ids outside the latest boss scan and on any exception. Altitude is height above
    /// ground, or NaN when ground height is unavailable. Facing is the forward vector's x and z.
    /// Only during an attack is the attack classified. The damage passed in excludes chop and
    /// pickaxe, and the attack counts as a projectile for both Projectile and TriggerProjectile
    /// types. The range is 0 when no attack object was read.
    /// </summary>
    public bool ReadAir(int bossId, out BossAirFacts air)
    {
        air = default;
        Character boss = CachedBoss(bossId);
        if (boss == null) return false;
        try
        {
            Vector3 p = boss.transform.position;
            Vector3 facing = boss.transform.forward;
            float altitude = float.NaN;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground)) altitude = p.y - ground;
            air = new BossAirFacts { Known = true, Flying = boss.IsFlying(), Altitude = altitude, FacingX = facing.x, FacingZ = facing.z,
                Attack = BossAirAttack.None };
            if (boss.InAttack())
            {
                Attack attack = ObservedNativeAttack.Read(boss);
                ItemDrop.ItemData weapon = attack?.GetWeapon() ?? (boss as Humanoid)?.GetCurrentWeapon();
                float biteDamage = 0f;
                if (weapon?.m_shared != null)
                {
                    var w = weapon.GetDamage();
                    biteDamage = w.GetTotalDamage() - w.m_chop - w.m_pickaxe;
                }
                bool projectile = attack != null && (attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile);
                float range = attack != null ? attack.m_attackRange : 0f;
                air.Attack = BossAirRead.Classify(true, projectile, range, biteDamage);
                if (attack != null) { air.AttackRange = attack.m_attackRange; air.AttackAngle = attack.m_attackAngle;
                    air.AttackRayWidth = attack.m_attackRayWidth; }
            }
            return true;
        }
        catch (Exception) { air = default; return false; }
    }

    /// <summary>
    /// Frost counts as protected for Immune, Ignore and every Resistant tier. The wielded bow is
    /// preferred when usable, else the first usable bow in the inventory. The arrow is the body's
    /// ammo item if it matches the bow's ammo type and is still carried, else the first matching
    /// ammo in the inventory. Damage per arrow sums bow and arrow damage, applies the first living
    /// cached boss's resistances and the bow skill factor, and passes 0.5 to PerArrow.
    /// </summary>
    public bool ReadModerSelf(out ModerSelf self)
    {
        self = new ModerSelf { AmmoName = "" };
        try
        {
            Vector3 at = body.transform.position;
            var mods = body.GetDamageModifiers();
            var frost = mods.GetModifier(HitData.DamageType.Frost);
            self.FrostProtected = frost == HitData.DamageModifier.Immune || frost == HitData.DamageModifier.Resistant
                || frost == HitData.DamageModifier.VeryResistant || frost == HitData.DamageModifier.SlightlyResistant
                || frost == HitData.DamageModifier.Ignore;
            self.Freezing = body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing);
            self.InFrostBiome = CompanionWeather.InFrostBiome(at);
            self.NearFire = body.Survival != null && body.Survival.Environment.NearFire;
            self.FrostMeads = ReadyMeads(BossMeadKind.FrostResist);

            Inventory inventory = body.GetInventory();
            ItemDrop.ItemData bow = null;
            ItemDrop.ItemData wielded = body.GetCurrentWeapon();
            if (wielded?.m_shared != null && wielded.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && UsableWeapon(wielded)) bow = wielded;
            if (bow == null)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && UsableWeapon(item)) { bow = item; break; }
            if (bow != null)
            {
                self.Ammo = HuntBossReads.AmmoFor(inventory, bow);
                string ammoType = bow.m_shared.m_ammoType ?? "";
                ItemDrop.ItemData arrow = body.GetAmmoItem();
                if (arrow == null || arrow.m_shared == null || arrow.m_shared.m_ammoType != ammoType || !inventory.ContainsItem(arrow))
                    arrow = ammoType.Length > 0 ? inventory.GetAmmoItem(ammoType, null) : null;
                float[] package = new float[8];
                AddDamage(package, bow.GetDamage());
                if (arrow != null)
                {
                    AddDamage(package, arrow.GetDamage());
                    self.AmmoName = arrow.m_dropPrefab != null ? arrow.m_dropPrefab.name : arrow.m_shared.m_name;
                }
                Character target = null;
                // The first living boss in the latest scan serves as the target; with none,
                // PerArrow gets null resistances.
                foreach (Character c in bossCache) if (c != null && !c.IsDead()) { target = c; break; }
                float[] targetMul = target != null ? CompanionHumanoid.ResistanceMultipliersOf(target) : null;
                float level = 0f;
                // A failing skill read falls back to level 0 instead of failing the whole report.
                try { level = body.GetSkillFactor(bow.m_shared.m_skillType); } catch (Exception) { level = 0f; }
                self.ArrowDamage = ModerAmmo.PerArrow(package, targetMul, level, 0.5f);
            }
            self.RefillOn = Core.AmmoFloorPolicy.Enabled;
            self.RefillLeft = self.RefillOn ? Math.Max(0, 100 - body.ArrowsGivenBack) : 0;
            return true;
        }
        catch (Exception) { self = new ModerSelf { AmmoName = "" }; return false; }
    }

    private static bool UsableWeapon(ItemDrop.ItemData item) =>
        CompanionGear.SupportedAttack(item) && (!item.m_shared.m_useDurability || !(item.m_durability <= 0f));
    /// <summary>
    /// Adds rather than sets, in the slot order blunt, slash, pierce, fire, frost, lightning,
    /// poison, spirit. The 8-slot arrays built from it rely on that order, and a reused array must
    /// be cleared first.
    /// </summary>
    private static void AddDamage(float[] into, HitData.DamageTypes d)
    {
        into[0] += d.m_blunt; into[1] += d.m_slash; into[2] += d.m_pierce; into[3] += d.m_fire;
        into[4] += d.m_frost; into[5] += d.m_lightning; into[6] += d.m_poison; into[7] += d.m_spirit;
    }

    /// <summary>
    /// Flying enemies count as harassers only within 40 m horizontally, and at most 8 are reported
    /// per scan.
    /// </summary>
    private const float HarasserSenseRadius = 40f;
    private const int HarasserLimit = 8;
    private readonly List<Character> harasserCache = new List<Character>(HarasserLimit);
    private readonly List<Character> harasserFound = new List<Character>(16);
    private readonly List<BossHarasserSighting> harasserRows = new List<BossHarasserSighting>(16);

    /// <summary>
    /// Collects living, flying, non-boss enemies of the body within 40 m horizontally into two
    /// parallel lists. It then appends the nearest ones to output, at most 8, in order of distance,
    /// and keeps exactly those in harasserCache for PermitHarasser. Output is not cleared.
    /// </summary>
    public int ObserveHarassers(List<BossHarasserSighting> output)
    {
        harasserCache.Clear();
        harasserFound.Clear();
        harasserRows.Clear();
        var all = Character.GetAllCharacters();
        if (all == null) return 0;
        Vector3 here = body.transform.position;
        // Collection stops after 16 candidates (SummonLimit), so the nearest 8 are chosen among
        // the first 16 found in character-list order.
        for (int i = 0; i < all.Count && harasserFound.Count < SummonLimit; i++)
        {
            Character creature = all[i];
            if (creature == null || ReferenceEquals(creature, body) || creature.IsPlayer() || creature.IsDead() || creature.IsBoss()) continue;
            if (!creature.IsFlying() || !BaseAI.IsEnemy(body, creature)) continue;
            Vector3 at = creature.transform.position;
            Vector3 flat = at - here; flat.y = 0f;
            float d = flat.magnitude;
            if (d > HarasserSenseRadius) continue;
            BaseAI ai = creature.GetBaseAI();
            Character target = ai != null ? ai.GetTargetCreature() : null;
            harasserFound.Add(creature);
            harasserRows.Add(new BossHarasserSighting
            {
                Id = creature.GetInstanceID(), X = at.x, Y = at.y, Z = at.z, Distance = d,
                HealthRatio = Mathf.Clamp01(creature.GetHealthPercentage()),
                Visible = HasLineOfSight(creature.GetCenterPoint(), creature.transform),
                TargetsNpc = target != null && ReferenceEquals(target, body), InAttack = creature.InAttack()
            });
        }
        int chosen = 0;
        // Selection takes the smallest remaining distance each round, and ties go to the earlier
        // index. For distances 30, 10 and 20 the output order is 10, 20, 30. Rows and characters
        // are removed at the same index so the two lists stay aligned.
        while (chosen < HarasserLimit && harasserRows.Count > 0)
        {
            int best = 0;
            for (int i = 1; i < harasserRows.Count; i++) if (harasserRows[i].Distance < harasserRows[best].Distance) best = i;
            output.Add(harasserRows[best]); harasserCache.Add(harasserFound[best]);
            harasserRows.RemoveAt(best); harasserFound.RemoveAt(best);
            chosen++;
        }
        return chosen;
    }
    /// <summary>
    /// Only a living harasser chosen by the latest ObserveHarassers can be permitted; any other id
    /// returns false.
    /// </summary>
    public bool PermitHarasser(int harasserId, double leaseSeconds)
    {
        for (int i = 0; i < harasserCache.Count; i++)
        {
            Character c = harasserCache[i];
            if (c != null && c.GetInstanceID() == harasserId && !c.IsDead())
                return HuntPermits.GrantAttack(body, c, leaseSeconds);
        }
        return false;
    }
    public void SetAirLease(BossAirWeapon weapon, ModerCone cone, double leaseSeconds)
    {
        BossAirLease.Set(body, weapon, cone, (float)leaseSeconds);
    }

    /// <summary>
    /// Works only for humanoid boss prefabs with default items, and returns null otherwise or on
    /// any exception. Each weapon's damage is run through the companion's own resistances, with the
    /// frost mead counted when one is ready. Weapons felt at 0 or less are dropped. Each remaining
    /// weapon adds one row for its primary attack and one for its secondary, when present, up to 32
    /// rows. The profile is built at level 1.
    /// </summary>
    public BossProfile FeltProfile(string bossPrefab)
    {
        try
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(bossPrefab)) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(bossPrefab);
            Character creature = prefab != null ? prefab.GetComponent<Character>() : null;
            if (!(creature is Humanoid humanoid) || humanoid.m_defaultItems == null) return null;
            float[] player = ModerResist.WithFrostMead(CompanionHumanoid.ResistanceMultipliersOf(body), ReadyMeads(BossMeadKind.FrostResist) > 0);
            var rows = new List<BossAttackRow>(SummonLimit);
            float[] package = new float[8];
            foreach (GameObject entry in humanoid.m_defaultItems)
            {
                ItemDrop drop = entry != null ? entry.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item == null || item.m_shared == null || !item.IsWeapon()) continue;
                // The package is cleared per weapon because AddDamage accumulates.
                Array.Clear(package, 0, package.Length);
                AddDamage(package, item.GetDamage());
                float felt = ModerResist.Felt(package, player);
                if (felt <= 0f) continue;
                // Primary and secondary attacks share the same felt damage, and each row carries
                // its own attack multiplier and ranges.
                foreach (Attack attack in new[] { item.m_shared.m_attack, item.m_shared.m_secondaryAttack })
                {
                    if (attack == null || rows.Count >= 32) continue;
                    rows.Add(new BossAttackRow { Damage = felt, Multiplier = attack.m_damageMultiplier,
                        Projectile = attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile,
                        AttackRange = attack.m_attackRange, AiRange = item.m_shared.m_aiAttackRange,
                        AiRangeMin = item.m_shared.m_aiAttackRangeMin, AiInterval = item.m_shared.m_aiAttackInterval });
                }
            }
            return BossProfileBuilder.Build(prefab.name, creature.m_health, 1, creature.m_defeatSetGlobalKey ?? "", rows);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Unknown altar ids add nothing. Otherwise one row per stand is appended to output, and the
    /// return value is the number added, measured from the list's count before the call.
    /// </summary>
    public int ReadStands(int altarId, List<BossStandFacts> output)
    {
        if (!bowls.TryGetValue(altarId, out OfferingBowl bowl) || bowl == null) return 0;
        int from = output.Count;
        ReadStandFacts(StandsOf(bowl), output);
        return output.Count - from;
    }

    /// <summary>
    /// The guards run in order, and their replies differ: a Refuse reply reports a state this call
    /// will not change, while Pending means the inventory is busy or stand ownership was just
    /// requested, so the caller can try again. Holding ownership, it writes one cloned unit's item
    /// hash and data to the stand's ZDO, unequips the item if needed and removes one from the
    /// inventory. On success it saves state, broadcasts the visual and records the unit for
    /// TakeBack. If removal fails or throws after the write, the item key is set back to 0.
    /// </summary>
    public BossStandPlaceResult Place(int standId, string item)
    {
        if (!standMap.TryGetValue(standId, out ItemStand stand) || stand == null) return Refuse("the item stand is not loaded");
        ZNetView view = ViewOf(stand);
        if (view == null || !view.IsValid()) return Refuse("the item stand has no valid network view");
        if (stand.HaveAttachment()) return Refuse("the item stand already holds an item (not touched)");
        if (!PrivateArea.CheckAccess(stand.transform.position, 0f, false, false)) return Refuse("the item stand lies in a ward");
        if (body.PersistenceError) return Refuse("the NPC's inventory is held for a check (nothing was put down)");
        if (!body.StateReady || body.InventoryMutationLocked || body.IsDead()) return new BossStandPlaceResult { Pending = true, Reason = "the inventory is busy" };
        Inventory inventory = body.GetInventory();
        ItemDrop.ItemData pick = null;
        foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
        {
            if (candidate == null || candidate.m_shared == null || candidate.m_shared.m_questItem || candidate.m_dropPrefab == null) continue;
            if (candidate.m_dropPrefab.name != item || !CanAttach(stand, candidate)) continue;
            // The first match is kept unless it is equipped and a later match is not, so an
            // unequipped copy is preferred.
            if (pick == null || (pick.m_equipped && !candidate.m_equipped)) pick = candidate;
        }
        if (pick == null) return Refuse("the NPC holds no " + item + " this stand accepts");
        if (!view.IsOwner())
        {
            // Ownership is requested at most once per second per stand. Asked at 10.0, a call at
            // 10.6 sends nothing new, while one at 11.2 asks again.
            if (!ownershipAsked.TryGetValue(standId, out float asked) || Time.unscaledTime - asked > 1f)
            {
                ownershipAsked[standId] = Time.unscaledTime;
                view.InvokeRPC("RPC_RequestOwn");
            }
            return new BossStandPlaceResult { Pending = true, Reason = "waiting for ownership of the item stand" };
        }
        ZDO zdo = view.GetZDO();
        bool wrote = false; bool removed = false; string detail = "";
        ItemDrop.ItemData copy = null;
        try
        {
            ItemDrop.ItemData record = pick.Clone();
            record.m_stack = 1;
            int key = StringExtensionMethods.GetStableHashCode(pick.m_dropPrefab.name);
            // The stand's current visual type is read before the write and passed unchanged in the
            // visual broadcast.
            int visualType = zdo.GetInt(ZDOVars.s_type, 0);
            // Set before the first ZDO write, so a throw inside that write still triggers the key
            // reset below.
            wrote = true;
            zdo.Set(ZDOVars.s_item, key);
            ItemDrop.SaveToZDO(record, zdo);
            if (pick.m_equipped) body.UnequipItem(pick, false);
            removed = inventory.RemoveOneItem(pick);
            if (removed)
            {
                copy = record;
                body.SaveState();
                view.InvokeRPC(ZNetView.Everybody, "SetVisualItem", key, record.m_variant, record.m_quality, visualType);
            }
            else detail = "the item could not be taken out of the NPC's inventory";
        }
        catch (Exception e) { detail = e.GetType().Name + ": " + e.Message; }
        if (removed)
        {
            if (copy != null) placedUnits[standId] = copy;
            return new BossStandPlaceResult { Done = true, Reason = detail.Length == 0 ? "attached " + item : "attached " + item + " (" + detail + ")" };
        }
        // Only the item key is reset to 0; the item data written by SaveToZDO is not cleared here.
        if (wrote) zdo.Set(ZDOVars.s_item, 0);
        return Refuse(detail.Length == 0 ? "the item could not be put on the stand" : detail);
    }

    /// <summary>
    /// Unknown or empty item names, or a missing ObjectDB, weigh 0.
    /// </summary>
    public float UnitWeight(string item)
    {
        if (ObjectDB.instance == null || string.IsNullOrEmpty(item)) return 0f;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_weight : 0f;
    }

    /// <summary>
    /// Takes back only a unit this world placed, and only if the stand still shows that unit's item
    /// hash. Unlike Place, a busy inventory is a refusal here, not Pending. Holding ownership, it
    /// clears the stand's item key before adding the unit back. On success it forgets the record,
    /// saves and clears the visual for everybody. If the add fails or throws, the old key is
    /// written back.
    /// </summary>
    public BossStandPlaceResult TakeBack(int standId, string item)
    {
        if (!placedUnits.TryGetValue(standId, out ItemDrop.ItemData unit) || unit == null || unit.m_dropPrefab == null)
            return Refuse("this world put no unit on that item stand");
        if (!standMap.TryGetValue(standId, out ItemStand stand) || stand == null) return Refuse("the item stand is not loaded");
        ZNetView view = ViewOf(stand);
        if (view == null || !view.IsValid()) return Refuse("the item stand has no valid network view");
        int key = StringExtensionMethods.GetStableHashCode(unit.m_dropPrefab.name);
        // When the stand shows something else, the record is dropped, so later calls answer that
        // no unit was placed rather than retrying.
        if (!stand.HaveAttachment() || stand.GetAttachedItem() != key)
        {
            placedUnits.Remove(standId);
            return Refuse("the item stand no longer shows the unit this world put there (not touched)");
        }
        if (body.PersistenceError) return Refuse("the NPC's inventory is held for a check (nothing was taken back)");
        if (!body.StateReady || body.InventoryMutationLocked || body.IsDead()) return Refuse("the inventory is busy");
        if (!view.IsOwner())
        {
            if (!ownershipAsked.TryGetValue(standId, out float asked) || Time.unscaledTime - asked > 1f)
            {
                ownershipAsked[standId] = Time.unscaledTime;
                view.InvokeRPC("RPC_RequestOwn");
            }
            return new BossStandPlaceResult { Pending = true, Reason = "waiting for ownership of the item stand" };
        }
        ZDO zdo = view.GetZDO();
        bool wrote = false; bool added = false; string detail = "";
        try
        {
            zdo.Set(ZDOVars.s_item, 0);
            wrote = true;
            added = body.GetInventory().AddItem(unit);
            if (added)
            {
                placedUnits.Remove(standId);
                body.SaveState();
                view.InvokeRPC(ZNetView.Everybody, "SetVisualItem", 0, 0, 0, 0);
            }
            else detail = "the NPC's pack has no room for the unit";
        }
        catch (Exception e) { detail = e.GetType().Name + ": " + e.Message; }
        if (added) return new BossStandPlaceResult { Done = true, Reason = detail.Length == 0 ? "took back " + item : "took back " + item + " (" + detail + ")" };
        if (wrote) zdo.Set(ZDOVars.s_item, key);
        return Refuse(detail.Length == 0 ? "the unit could not be taken back" : detail);
    }
    /// <summary>
    /// Works only for an item-stand altar found earlier. The body faces the bowl and interacts with
    /// it. Called is true once Interact was reached, and StockReturned carries its return value.
    /// </summary>
    public BossOfferResult OfferOnStands(int altarId)
    {
        if (!bowls.TryGetValue(altarId, out OfferingBowl bowl) || bowl == null || !bowl.m_useItemStands)
            return new BossOfferResult { Called = false, Reason = "the altar object is not loaded" };
        try
        {
            Vector3 askLook = bowl.transform.position - body.transform.position; askLook.y = 0f;
            ai.HuntBossLook(askLook);
            bool accepted = bowl.Interact(body, false, false);
            body.HuntBossInteract(bowl.gameObject);
            return new BossOfferResult { Called = true, StockReturned = accepted,
                Reason = accepted ? "OfferingBowl.Interact returned true" : "OfferingBowl.Interact returned false (a stand is empty or a spawn is already queued)" };
        }
        catch (Exception e)
        {
            return new BossOfferResult { Called = true, StockReturned = false, Reason = e.GetType().Name + ": " + e.Message };
        }
    }

    /// <summary>
    /// An item fits if it has an attach prefab and is not on the stand's unsupported list. It must
    /// also be explicitly supported or of an item type the stand accepts.
    /// </summary>
    private static bool CanAttach(ItemStand stand, ItemDrop.ItemData item)
    {
        return ItemStand.GetAttachPrefab(item.m_dropPrefab) != null && !stand.IsUnsupported(item)
            && (stand.IsSupported(item) || stand.m_supportedTypes.Contains(item.m_shared.m_itemType));
    }

    private static BossStandPlaceResult Refuse(string reason) => new BossStandPlaceResult { Reason = reason };

    internal const bool StandOfferingAvailable = true;

    /// <summary>
    /// Stands seen by ReadStandFacts, keyed by instance id; Place and TakeBack resolve stand ids
    /// only here.
    /// </summary>
    private readonly Dictionary<int, ItemStand> standMap = new Dictionary<int, ItemStand>();
    /// <summary>
    /// Per altar, keyed by the bowl's instance id: the stands last found and the unscaled time of
    /// that scan.
    /// </summary>
    private readonly Dictionary<int, StandSet> standSets = new Dictionary<int, StandSet>();
    /// <summary>
    /// Unscaled time of the last ownership request per stand id, shared by Place and TakeBack for
    /// the one-second throttle.
    /// </summary>
    private readonly Dictionary<int, float> ownershipAsked = new Dictionary<int, float>();
    /// <summary>
    /// Scratch list that ReadStandAltar clears and refills before picking the common item.
    /// </summary>
    private readonly List<BossStandFacts> altarStandFacts = new List<BossStandFacts>(8);
    /// <summary>
    /// Units this world put on stands, keyed by stand id. TakeBack returns exactly this object to
    /// the inventory.
    /// </summary>
    private readonly Dictionary<int, ItemDrop.ItemData> placedUnits = new Dictionary<int, ItemDrop.ItemData>();
    private sealed class StandSet { public readonly List<ItemStand> Stands = new List<ItemStand>(8); public float At = float.NegativeInfinity; }

    /// <summary>
    /// Rescans at most once per LegArrive (1.5 s) of unscaled time. Between scans it only prunes
    /// stands Unity has destroyed. A scan keeps stands within the bowl's item-stand range by 3D
    /// distance whose object name starts with the bowl's prefix, so an empty prefix matches every
    /// stand in range. At starts at negative infinity, so the first call always scans.
    /// </summary>
    private List<ItemStand> StandsOf(OfferingBowl bowl)
    {
        int key = bowl.GetInstanceID();
        if (!standSets.TryGetValue(key, out StandSet set))
        {
            set = new StandSet();
            standSets[key] = set;
        }
        if (Time.unscaledTime - set.At < LegArrive)
        {
            for (int i = set.Stands.Count - 1; i >= 0; i--) if (set.Stands[i] == null) set.Stands.RemoveAt(i);
            return set.Stands;
        }
        set.At = Time.unscaledTime;
        set.Stands.Clear();
        string prefix = bowl.m_itemStandPrefix ?? "";
        Vector3 here = bowl.transform.position;
        foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
        {
            if (stand == null) continue;
            if (Vector3.Distance(here, stand.transform.position) > bowl.m_itemstandMaxRange) continue;
            if (!stand.gameObject.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            set.Stands.Add(stand);
        }
        return set.Stands;
    }

    /// <summary>
    /// Appends one row per stand, so output grows by the stand count. A stand without a valid
    /// network view gets a row with Id 0 and is not registered in standMap. Attached holds the
    /// attached item's prefab name resolved from its hash, or empty when none or unknown. Warded is
    /// true when access at the stand is denied.
    /// </summary>
    private void ReadStandFacts(List<ItemStand> stands, List<BossStandFacts> output)
    {
        foreach (ItemStand stand in stands)
        {
            ZNetView view = ViewOf(stand);
            if (view == null || !view.IsValid()) { output.Add(new BossStandFacts { Id = 0 }); continue; }
            int id = stand.GetInstanceID();
            standMap[id] = stand;
            Vector3 p = stand.transform.position;
            bool occupied = stand.HaveAttachment();
            string attached = "";
            if (occupied && ObjectDB.instance != null)
            {
                GameObject unit = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem());
                if (unit != null) attached = unit.name;
            }
            var facts = new BossStandFacts
            {
                Id = id, X = p.x, Y = p.y, Z = p.z, Distance = HorizontalDistance(p),
                Visible = HasLineOfSight(p + Vector3.up * 0.5f, stand.transform),
                Occupied = occupied, Attached = attached, Warded = !PrivateArea.CheckAccess(p, 0f, false, false)
            };
            foreach (ItemDrop supported in stand.m_supportedItems)
                if (supported != null) facts.Accepts.Add(supported.name);
            output.Add(facts);
        }
    }

    /// <summary>
    /// Fails when the bowl has no stands. The item is the bowl's boss item prefab name when set,
    /// else the item the stands have in common per BossStands. Needed equals the stand count, one
    /// unit per stand.
    /// </summary>
    private bool ReadStandAltar(OfferingBowl bowl, out BossAltarFacts altar)
    {
        altar = null;
        var stands = StandsOf(bowl);
        if (stands.Count == 0) return false;
        altarStandFacts.Clear();
        ReadStandFacts(stands, altarStandFacts);
        string item = bowl.m_bossItem != null ? bowl.m_bossItem.name : BossStands.CommonItem(altarStandFacts);
        Vector3 p = bowl.transform.position;
        altar = new BossAltarFacts
        {
            Id = bowl.GetInstanceID(), X = p.x, Y = p.y, Z = p.z, Distance = HorizontalDistance(p),
            Visible = HasLineOfSight(p + Vector3.up * 0.5f, bowl.transform.root),
            BossPrefab = bowl.m_bossPrefab.name, ItemPrefab = item,
            ItemName = bowl.m_bossItem != null && bowl.m_bossItem.m_itemData != null ? bowl.m_bossItem.m_itemData.m_shared.m_name : "",
            Needed = stands.Count, Have = Count(item),
            UsesItemStands = true, SpawnRadius = bowl.m_spawnBossMaxDistance, SpawnDelay = bowl.m_spawnBossDelay,
            Profile = HuntBossReads.ReadProfile(bowl.m_bossPrefab)
        };
        return true;
    }

    /// <summary>
    /// Uses the override view when one is assigned, else the stand's own ZNetView.
    /// </summary>
    private static ZNetView ViewOf(ItemStand stand)
    {
        return stand.m_netViewOverride ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
    }

    // ---- the summon seat: the director's permits for the boss's adds

    private const float SummonSenseRadius = 20f;
    /// <summary>
    /// At most 16 summons are reported per scan. Up to 32 candidates are collected first, and the
    /// nearest ones are picked from those.
    /// </summary>
    private const int SummonLimit = 16;
    private readonly List<Character> summonCache = new List<Character>(SummonLimit);
    private readonly List<Character> summonFound = new List<Character>(32);
    private readonly List<BossSummonSighting> summonRows = new List<BossSummonSighting>(32);

    /// <summary>
    /// Appends the nearest summons to output, up to 16 of up to 32 candidates, and keeps the chosen
    /// ones in summonCache for PermitSummon. In a fight whose boss clears adds first, its listed
    /// non-boss adds qualify within 30 m. Other creatures qualify as summons per BossSummons, or as
    /// current escorts, within 20 m. Dead creatures are skipped, so Dead is always false.
    /// </summary>
    public int ObserveSummons(List<BossSummonSighting> output)
    {
        summonCache.Clear();
        summonFound.Clear();
        summonRows.Clear();
        var all = Character.GetAllCharacters();
        if (all == null) return 0;
        Vector3 here = body.transform.position;
        // An empty name means no boss fight, which turns the clear-adds-first case off.
        string fightBoss = HuntBossStatus.FightBoss(body);
        bool finale = fightBoss.Length > 0 && BossLateDirector.ClearsAddsFirst(fightBoss);
        for (int i = 0; i < all.Count && summonFound.Count < 32; i++)
        {
            Character creature = all[i];
            if (creature == null || ReferenceEquals(creature, body) || creature.IsPlayer() || creature.IsDead()) continue;
            bool ordered = finale && !creature.IsBoss()
                && BossLateDirector.IsClearFirstAdd(fightBoss, Utils.GetPrefabName(creature.gameObject));
            // The escort test depends on hazardsNow from Hazards and on bossCache from
            // ObserveBosses.
            if (!ordered && !BossSummons.IsSummon(creature.IsBoss(), creature.GetFaction() == Character.Faction.Boss) && !IsEscortNow(creature)) continue;
            Vector3 at = creature.transform.position;
            Vector3 flat = at - here; flat.y = 0f;
            float d = flat.magnitude;
            if (d > (ordered ? 30f : SummonSenseRadius)) continue;
            BaseAI ai = creature.GetBaseAI();
            Character target = ai != null ? ai.GetTargetCreature() : null;
            summonFound.Add(creature);
            summonRows.Add(new BossSummonSighting
            {
                Id = creature.GetInstanceID(), Prefab = Utils.GetPrefabName(creature.gameObject),
                X = at.x, Y = at.y, Z = at.z, Distance = d,
                HealthRatio = Mathf.Clamp01(creature.GetHealthPercentage()),
                Visible = d <= 6f || HasLineOfSight(creature.GetCenterPoint(), creature.transform),
                Dead = false, InAttack = creature.InAttack(),
                TargetsNpc = target != null && ReferenceEquals(target, body)
            });
        }
        int chosen = 0;
        // Same nearest-first selection as for harassers, keeping the parallel lists aligned by
        // removing at the same index.
        while (chosen < SummonLimit && summonRows.Count > 0)
        {
            int best = 0;
            for (int i = 1; i < summonRows.Count; i++) if (summonRows[i].Distance < summonRows[best].Distance) best = i;
            output.Add(summonRows[best]); summonCache.Add(summonFound[best]);
            summonRows.RemoveAt(best); summonFound.RemoveAt(best);
            chosen++;
        }
        return chosen;
    }

    /// <summary>
    /// Only a living summon chosen by the latest ObserveSummons can be permitted; other ids return
    /// false.
    /// </summary>
    public bool PermitSummon(int summonId, double leaseSeconds)
    {
        for (int i = 0; i < summonCache.Count; i++)
        {
            Character c = summonCache[i];
            if (c != null && c.GetInstanceID() == summonId && !c.IsDead())
                return HuntPermits.GrantAttack(body, c, leaseSeconds);
        }
        return false;
    }

    // ---- walking to the boss place (IBossPlaceWorld.MoveToPlace) ----
    public void MoveToPlace(CampaignPoint place, float stopDistance, bool run)
    {
        // An unknown place stops the companion instead of walking.
        if (!place.Known) { StopMoving(); return; }
        // The frame time is clamped to 0.005..0.25 s before it is passed to the AI, as in
        // DriveCamp.
        float dt = Mathf.Clamp(Time.deltaTime, 0.005f, 0.25f);
        ai.HuntBossGoPlace(dt, new Vector3(place.X, place.Y, place.Z), Mathf.Max(0.3f, stopDistance), run);
    }

    public string WalkNote() => ai.AreaLeashNote();

    // ---- checking a leg of the walk (IBossWalkCheckWorld) ----
    private readonly List<Vector3> legPath = new List<Vector3>(16);
    /// <summary>
    /// Also the rescan interval for altar stands in StandsOf.
    /// </summary>
    private const float LegArrive = 1.5f;

    /// <summary>
    /// Snaps the target to the ground and reports it through ground even when the check fails. It
    /// fails on an unknown start or ground, or when the zone or pathfinding system is missing. It
    /// also fails when liquid stands within 0.05 m of the ground or above it, or when no
    /// non-swimming humanoid path of at least two points is found. The path must end within 1.5 m
    /// of the target horizontally: 1.2 m passes, 2 m fails.
    /// </summary>
    public bool LegUsable(CampaignPoint from, CampaignPoint to, out CampaignPoint ground)
    {
        ground = Ground(to);
        if (!from.Known || !ground.Known || ZoneSystem.instance == null || Pathfinding.instance == null) return false;
        var at = new Vector3(ground.X, ground.Y, ground.Z);
        // The liquid check uses the snapped ground height, so a target under water is refused
        // before any path is asked for.
        if (Floating.GetLiquidLevel(at, 0f, LiquidType.All) > at.y - 0.05f) return false;
        legPath.Clear();
        if (!Pathfinding.instance.GetPath(new Vector3(from.X, from.Y, from.Z), at, legPath,
                Pathfinding.AgentType.HumanoidNoSwim, true, false, false) || legPath.Count < 2) return false;
        // The end point takes the target's height, so only the horizontal gap is compared.
        Vector3 last = legPath[legPath.Count - 1]; last.y = at.y;
        return Vector3.Distance(last, at) <= LegArrive;
    }

    /// <summary>
    /// Returns the point unchanged when it is unknown or no ground height is found. Otherwise its Y
    /// is replaced by the ground height at its X and Z.
    /// </summary>
    public CampaignPoint Ground(CampaignPoint point)
    {
        if (!point.Known || ZoneSystem.instance == null) return point;
        if (!ZoneSystem.instance.GetGroundHeight(new Vector3(point.X, 0f, point.Z), out float ground)) return point;
        return new CampaignPoint(point.X, ground, point.Z);
    }
}
