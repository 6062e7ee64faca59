/*
 * Builds a ReadinessFacts snapshot of a companion from its body, survival component, inventory,
 * the game's EnvMan, its stored home record and an optional campaign context. Read is the entry
 * point. It fills vitals, calls ReadResists, copies day and weather data, and calls ReadInventory,
 * which hands consumables to ReadConsumable. It then measures the distance to home through the
 * body's ZNetView and calls HomeChestKnown, which throttles its chest lookup. The cached chest
 * answer and the time it was taken are the only state kept between Read calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
    /// <summary>
    /// Translates live companion state into pure readiness facts. This reader deliberately stops at the
    /// Valheim boundary: it does not add names, localize text, or decide doctrine.
    /// </summary>
    internal sealed class ReadinessFactsReader {
        /// <summary>
        /// Minimum gap in Time.time seconds between two real chest lookups in HomeChestKnown; calls
        /// inside that window return the cached chestKnown.
        /// </summary>
        private const float ChestCheckSeconds = 15f;
        private readonly CompanionHumanoid body;
        private bool chestKnown;
        /// <summary>
        /// Starts at negative infinity so that now minus this value is infinite, and the first
        /// HomeChestKnown call always performs a real lookup.
        /// </summary>
        private float chestCheckedAt = float.NegativeInfinity;

        internal ReadinessFactsReader(CompanionHumanoid body) {
            // A null body is rejected here, so every later method can dereference body without
            // checking.
            this.body = body ?? throw new ArgumentNullException(nameof(body));
        }

        /// <summary>
        /// Mathf.Clamp01 lets NaN through and turns positive infinity into 1, so both are mapped to
        /// 0 first; for example 1.5 gives 1, -0.2 gives 0, and NaN gives 0.
        /// </summary>
        private static float Clamp01(float v)
            => float.IsNaN(v) || float.IsInfinity(v) ? 0f : Mathf.Clamp01(v);

        /// <summary>
        /// With a null context, the threat, combat, hazard, death, safety and commander fields keep
        /// their defaults.
        /// </summary>
        internal ReadinessFacts Read(CampaignContext? context = null) {
            var f = new ReadinessFacts { Now = Time.timeAsDouble };
            var s = body.Survival;
            // Without a survival component only Now is set and every other fact keeps its default,
            // because needs and env below both come from it.
            if (s == null) { f.WeatherKnown = false; return f; }
            var needs = s.Needs;
            var env = s.Environment;
            float maxHealth = body.GetMaxHealth();
            float maxStamina = body.GetMaxStamina();
            f.Dead = body.IsDead();
            // A zero or negative maximum yields 0 instead of dividing by it; for example health 45
            // of a 60 maximum gives 0.75.
            f.HealthRatio = maxHealth > 0f ? Clamp01(body.GetHealth() / maxHealth) : 0f;
            f.StaminaRatio = maxStamina > 0f ? Clamp01(body.Stamina / maxStamina) : 0f;
            f.MaxHealth = s.MaxHealth;
            f.MaxStamina = s.MaxStamina;
            f.ActiveFoods = s.ReadinessActiveFoodCount;
            f.ActiveFoodSecondsLeft = s.ReadinessMinFoodSeconds;
            f.AutoEatAllowed = s.AutoEatAllowed;
            // Both permission facts come from the same AutoEatAllowed flag.
            f.EatingPermitted = s.AutoEatAllowed;
            f.FoodUnitsOverride = needs.EdibleUnits;
            f.CombatBowSupported = true;
            f.BaseHealth = CompanionSurvival.BaseHealth;
            // ReadResists appends to f.Resists and leaves it empty if the lookup throws.
            ReadResists(f);

            var env2 = EnvMan.instance;
            if (env2 != null) {
                f.DayFraction = env2.GetDayFraction();
                f.TimeSkipping = env2.IsTimeSkipping();
                f.IsNight = EnvMan.IsNight();
                // A day length that is not positive is reported as NaN, so readers can tell an
                // unknown length apart from a real one.
                f.DayLengthSeconds = env2.m_dayLengthSec > 0 ? env2.m_dayLengthSec : float.NaN;
            }
            // Weather needs both the survival environment reading and EnvMan; without them the
            // weather, wet, cold and freezing fields keep their defaults.
            f.WeatherKnown = env.Known && env2 != null;
            if (f.WeatherKnown) {
                string raw;
                // A throw or a missing environment gives an empty name, which Classify still
                // receives along with the wet flag.
                try { raw = env2!.GetCurrentEnvironment()?.m_name ?? ""; }
                catch (Exception) { raw = ""; }
                f.Weather = ReadinessWeather.Classify(raw, env.Wet);
                f.Wet = env.Wet;
                f.Cold = env.Cold;
                f.Freezing = env.Freezing;
            }

            ReadInventory(f, s);
            var view = body.GetComponent<ZNetView>();
            // The home lookup runs only on a valid networked view; otherwise HomeKnown and
            // DistanceFromHome are left unset.
            if (view != null && view.IsValid()) {
                var zdo = view.GetZDO();
                f.HomeKnown = CampaignBaseAccess.TryGet(zdo, out var home, out _);
                f.DistanceFromHome = f.HomeKnown ? Vector3.Distance(body.transform.position, home) : float.NaN;
            }
            f.HomeChestKnown = HomeChestKnown();
            if (context != null) {
                f.ThreatNear = context.ThreatNear;
                f.InCombat = context.InCombat;
                f.Hazard = context.Hazard;
                // Death count is floored at 0 and safety is clamped to 0..3, so 5 becomes 3 and -1
                // becomes 0.
                f.DeathCount = Math.Max(0, context.DeathCount);
                f.SafetyLevel = Math.Max(0, Math.Min(3, context.SafetyLevel));
                f.CommanderDistance = context.CommanderDistance;
            }
            return f;
        }

        /// <summary>
        /// Checks eight damage types against the body's modifiers and records each one that is
        /// Resistant, VeryResistant or Immune, using the name at the same index in
        /// ReadinessBossSurvival.DamageTypes.
        /// </summary>
        private void ReadResists(ReadinessFacts f) {
            try {
                var mods = body.GetDamageModifiers(null);
                var types = new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                    HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                    HitData.DamageType.Poison, HitData.DamageType.Spirit };
                // The shorter of the two arrays bounds the loop, because index i must match both
                // arrays.
                for (int i = 0; i < types.Length && i < ReadinessBossSurvival.DamageTypes.Length; i++) {
                    var a = mods.GetModifier(types[i]);
                    if (a is HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant
                        or HitData.DamageModifier.Immune)
                        f.Resists.Add(ReadinessBossSurvival.DamageTypes[i]);
                }
            } catch (Exception) {
                // Any exception discards the types added so far, so Resists is either complete or
                // empty.
                f.Resists.Clear();
            }
        }

        /// <summary>
        /// One pass over the inventory collects counts, worn armor, durability, weapon, bow and
        /// ammo candidates, consumables and tools; the bow is then picked and the totals are
        /// written out.
        /// </summary>
        private void ReadInventory(ReadinessFacts f, CompanionSurvival survival) {
            var inv = body.GetInventory();
            float weight = inv.GetTotalWeight();
            // Weight is divided by carry capacity floored at 1; for example 150 of 300 gives 0.5.
            // The result is not capped, so an overloaded companion reads above 1.
            f.WeightRatio = weight > 0f && !float.IsNaN(weight) && !float.IsInfinity(weight)
                ? weight / Math.Max(1f, body.MaxCarryWeight())
                : 0f;
            f.FreeSlots = Math.Max(0, inv.GetEmptySlots());
            f.TotalSlots = Math.Max(0, inv.GetWidth() * inv.GetHeight());
            float bestWeapon = 0f;
            float bestBow = 0f;
            string arrowType = "";
            // Bow candidates are kept as (damage, ammo type) pairs and ranked after the loop, once
            // all ammo stacks are counted.
            var bowAmmo = new List<KeyValuePair<float, string>>();
            var ammoStacks = new Dictionary<string, int>(StringComparer.Ordinal);
            var ammoDamage = new Dictionary<string, float>(StringComparer.Ordinal);
            var foods = new Dictionary<string, ReadinessFood>(StringComparer.Ordinal);
            var potions = new Dictionary<string, ReadinessPotion>(StringComparer.Ordinal);
            // Starts at 1, meaning full durability, and only equipped items that use durability
            // lower it.
            float worst = 1f;
            bool broken = false;
            float wornTotal = 0f;
            int wornPieces = 0;
            foreach (var item in inv.GetAllItems()) {
                // The drop prefab name is the key for every collection, so items without one,
                // without shared data or with an empty stack are skipped.
                if (item?.m_shared == null || item.m_stack <= 0 || !item.m_dropPrefab)
                    continue;
                var shared = item.m_shared;
                string name = item.m_dropPrefab.name;
                // Stacks of one prefab are summed, so stacks of 20 and 30 give 50.
                f.Inventory[name] = f.Inventory.TryGetValue(name, out int count)
                    ? count + item.m_stack
                    : item.m_stack;
                // An item without durability is always usable; an item with durability is usable
                // only while above zero.
                bool usable = !shared.m_useDurability || item.m_durability > 0f;
                float fraction = shared.m_useDurability
                    ? Clamp01(item.GetDurabilityPercentage()) : 1f;
                switch (shared.m_itemType) {
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                        // Unequipped armor is ignored entirely.
                        if (item.m_equipped) {
                            if (usable) {
                                float armor = item.GetArmor();
                                if (float.IsNaN(armor) || armor < 0f) armor = 0f;
                                var role = shared.m_itemType switch {
                                    ItemDrop.ItemData.ItemType.Helmet => ReadinessItemRole.Helmet,
                                    ItemDrop.ItemData.ItemType.Chest => ReadinessItemRole.Chest,
                                    ItemDrop.ItemData.ItemType.Legs => ReadinessItemRole.Legs,
                                    _ => ReadinessItemRole.Cape
                                };
                                // WornArmorBySlot is keyed by role, while wornTotal and wornPieces
                                // add up every equipped usable piece.
                                f.WornArmorBySlot[role] = armor;
                                wornTotal += armor;
                                wornPieces++;
                            } else {
                                // An equipped broken piece adds no armor but marks the equipment
                                // broken; its durability of 0 still lowers worst on the next line.
                                broken = true;
                            }
                            if (shared.m_useDurability) worst = Math.Min(worst, fraction);
                        }
                        break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                        // Durability counts only for equipped weapons, but any usable weapon
                        // carried can set the best weapon damage.
                        if (item.m_equipped && shared.m_useDurability) {
                            worst = Math.Min(worst, fraction);
                            if (!usable) broken = true;
                        }
                        // Pickaxe-skill weapons are left out of the combat damage ranking.
                        if (usable && CompanionGear.SupportedAttack(item) &&
                            shared.m_skillType != Skills.SkillType.Pickaxes) {
                            bestWeapon = Math.Max(bestWeapon, CompanionGear.CombatDamage(item.GetDamage()));
                        }
                        break;
                    case ItemDrop.ItemData.ItemType.Bow:
                        if (item.m_equipped && shared.m_useDurability) {
                            worst = Math.Min(worst, fraction);
                            if (!usable) broken = true;
                        }
                        if (usable && CompanionGear.SupportedAttack(item)) {
                            float damage = CompanionGear.CombatDamage(item.GetDamage());
                            bowAmmo.Add(new KeyValuePair<float, string>(damage, shared.m_ammoType ?? ""));
                        }
                        break;
                    case ItemDrop.ItemData.ItemType.Ammo:
                    case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                        // Ammo with no type is skipped. Stacks are pooled per type and the highest
                        // damage seen for each type is kept.
                        if (!string.IsNullOrEmpty(shared.m_ammoType)) {
                            ammoStacks[shared.m_ammoType] = ammoStacks.TryGetValue(shared.m_ammoType, out var prev)
                                ? prev + item.m_stack : item.m_stack;
                            float damage = CompanionGear.CombatDamage(item.GetDamage());
                            if (!ammoDamage.TryGetValue(shared.m_ammoType, out var best) || damage > best) {
                                ammoDamage[shared.m_ammoType] = damage;
                            }
                        }
                        break;
                    case ItemDrop.ItemData.ItemType.Shield:
                        // Any usable shield in the inventory counts, whether or not it is
                        // equipped.
                        if (usable) f.HasShield = true;
                        if (item.m_equipped && shared.m_useDurability) {
                            worst = Math.Min(worst, fraction);
                            if (!usable) broken = true;
                        }
                        break;
                    case ItemDrop.ItemData.ItemType.Consumable:
                        ReadConsumable(f, survival, item, name, foods, potions);
                        break;
                }

                // Usable axes and pickaxes with chop or pickaxe damage become tools. Uses left are
                // durability divided by the drain times Game.m_durabilityRate, so 100 durability
                // at drain 1 and rate 1 gives 100; an item without durability, or with no drain,
                // gives infinity.
                if ((shared.m_skillType == Skills.SkillType.Axes || shared.m_skillType == Skills.SkillType.Pickaxes) && usable) {
                    var dmg = item.GetDamage();
                    if (shared.m_skillType == Skills.SkillType.Axes ? dmg.m_chop > 0f : dmg.m_pickaxe > 0f) {
                        float drain = shared.m_useDurabilityDrain * Game.m_durabilityRate;
                        f.Tools.Add(new ReadinessTool {
                            Item = name, Skill = shared.m_skillType.ToString(),
                            Tier = Math.Max(0, shared.m_toolTier), Fraction = fraction,
                            UsesLeft = shared.m_useDurability && drain > 0f ? item.m_durability / drain : float.PositiveInfinity,
                            Equipped = item.m_equipped
                        });
                    }
                } else if (shared.m_skillType == Skills.SkillType.Axes || shared.m_skillType == Skills.SkillType.Pickaxes) {
                    // Broken axes and pickaxes are still listed, with zero fraction and zero uses;
                    // usable ones without chop or pickaxe damage are not listed.
                    if (!usable) f.Tools.Add(new ReadinessTool {
                        Item = name, Skill = shared.m_skillType.ToString(),
                        Tier = Math.Max(0, shared.m_toolTier), Fraction = 0f, UsesLeft = 0f, Equipped = item.m_equipped
                    });
                }
            }
            // Bows whose ammo type has a stack in the inventory rank first, then higher damage
            // wins, and the loop keeps only the first entry. A 40-damage bow with no arrows loses
            // to a 30-damage bow that has arrows. With no bows, bestBow stays 0 and arrowType
            // stays empty.
            foreach (var x in bowAmmo.OrderByDescending(c => ammoStacks.TryGetValue(c.Value, out var q) && q > 0 ? 1 : 0)
                .ThenByDescending(c => c.Key)) {
                bestBow = x.Key; arrowType = x.Value; break;
            }
            f.ArmorValue = wornTotal;
            f.ArmorPieces = wornPieces;
            f.ArmorSlotsKnown = true;
            f.WorstDurability = worst;
            f.EquipmentBroken = broken;
            f.WeaponDamage = bestWeapon;
            f.WeaponTier = ReadinessTiers.WeaponTier(bestWeapon);
            f.AmmoType = arrowType;
            f.Arrows = arrowType.Length > 0 && ammoStacks.TryGetValue(arrowType, out int arrows) ? arrows : 0;
            // NaN marks an arrow damage that is unknown, and the bow damage below treats it as 0.
            f.ArrowDamage = arrowType.Length > 0 && ammoDamage.TryGetValue(arrowType, out float arrowDamage) ? arrowDamage : float.NaN;
            // Bow facts are set only when a bow was chosen; for example a 30 bow with 22 arrows
            // gives 52, and the tier is at least 1.
            if (bestBow > 0f) {
                f.BowDamage = bestBow + (float.IsNaN(f.ArrowDamage) ? 0f : f.ArrowDamage);
                f.BowTier = Math.Max(1, ReadinessTiers.WeaponTier(f.BowDamage));
            }
            // Ordinal name sorting gives the same order every call, whatever the dictionary order.
            f.Foods.AddRange(foods.Values.OrderBy(x => x.Item, StringComparer.Ordinal));
            f.Potions.AddRange(potions.Values.OrderBy(x => x.Item, StringComparer.Ordinal));
            var catalog = ReadinessItemCatalogLive.Current();
            // A missing catalog reports that neither kind of potion exists.
            f.HealthPotionsExist = catalog?.HealthPotionsExist ?? false;
            f.StaminaPotionsExist = catalog?.StaminaPotionsExist ?? false;
        }

        /// <summary>
        /// Food is anything with health, a burn time over one second, and no rested or cozy effect;
        /// protected foods are dropped from both lists. Other items with an SE_Stats effect become
        /// potions, and units add up across stacks of the same name.
        /// </summary>
        private static void ReadConsumable(ReadinessFacts f, CompanionSurvival survival,
            ItemDrop.ItemData item, string name, Dictionary<string, ReadinessFood> foods,
            Dictionary<string, ReadinessPotion> potions) {
            var shared = item.m_shared;
            if (shared.m_food > 0f && shared.m_foodBurnTime > 1f &&
                shared.m_consumeStatusEffect is not SE_Rested and not SE_Cozy) {
                if (survival.ReadinessIsProtectedFood(name)) return;
                if (!foods.TryGetValue(name, out var food)) foods[name] = food = new ReadinessFood {
                    Item = name, Health = shared.m_food, Stamina = shared.m_foodStamina,
                    BurnSeconds = shared.m_foodBurnTime, Regen = shared.m_foodRegen
                };
                food.Units += item.m_stack;
            } else if (shared.m_consumeStatusEffect is SE_Stats stats) {
                // Health is tested first, so an effect that restores both health and stamina
                // counts as a health potion.
                var kind = stats.m_healthUpFront > 0f || stats.m_healthOverTime > 0f
                    ? ReadinessPotionKind.Health
                    : stats.m_staminaUpFront > 0f || stats.m_staminaOverTime > 0f
                        ? ReadinessPotionKind.Stamina
                        : ReadinessPotionKind.Other;
                if (!potions.TryGetValue(name, out var potion)) potions[name] = potion = new ReadinessPotion {
                    Item = name, Kind = kind
                };
                potion.Units += item.m_stack;
            }
        }

        /// <summary>
        /// Reports whether the companion's economy observes any chest with deposit rights, querying
        /// at most once per ChestCheckSeconds.
        /// </summary>
        private bool HomeChestKnown() {
            float now = Time.time;
            // If the check ran at 100 s, a call at 110 s returns the cached value and a call at
            // 116 s queries again.
            if (now - chestCheckedAt < ChestCheckSeconds) return chestKnown;
            // The timestamp is set before the query, so a failed or false result is also cached
            // for the full window.
            chestCheckedAt = now;
            try {
                var economy = body.GetComponent<CompanionEconomy>();
                chestKnown = economy != null && economy.HaulObserveChests().Any(c => c.DepositRight);
            } catch (Exception) {
                chestKnown = false;
            }
            return chestKnown;
        }
    }
}
