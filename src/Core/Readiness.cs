using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Exactly the item shapes the ready chest is allowed to take (see `TryBuildPack` in the host).</summary>
    public sealed class ReadinessItemShape
    {
        public ReadinessItemKind Kind;
        public bool AttackSupported;     // OneHandedWeapon.Attack / BowAttack non-null
        public bool Quest;
        public bool Dlc;
        public float Damage;             // damage the game reports for the item, or 0
        public float Armor;              // GetArmor()
        public float BlockPower;
        // Consumables only. True food has an active duration; those with none are potions, which
        // restore on the first tick rather than over an interval. The raw fields are kept
        // separate so an item which mixes both is not mistaken for either.
        public float Food;
        public float FoodStamina;
        public float FoodBurnSeconds;
        public bool NeedsPlayerEffect;
        public float HealthUpFront, HealthOverTime, StaminaUpFront, StaminaOverTime;
        public string Prefab = "";
        public string Skill = "";        // SkillType string — the host reads the enum by name
        public string AmmoType = "";
    }

    /// <summary>
    /// Decides what kind of thing an item is, from plain fields the host reads off the prefab. A weapon
    /// counts as one only if the game's own attack component exists (club/sword: `OneHandedWeapon.Attack`;
    /// bow: `BowAttack`) — item data never knows damage types, block power basis or negative-armour
    /// effects, so anything we do not model is refused and left out of the chest.
    /// </summary>
    public static class ReadinessItemClassifier
    {
        /// <remarks>
        /// The combat skills that can actually strike, mapped from Valheim's own SkillType enum. Jump,
        /// Sneak and Run are excluded because they are not weapon skills. An unknown string is refused,
        /// and rows with `Prefab=""` never pack, the safe direction.
        /// </remarks>
        public static readonly string[] WeaponSkills =
            { "Swords", "Knives", "Clubs", "Polearms", "Spears", "Axes" };

        public static bool TryClassify(ReadinessItemShape shape, out ReadinessItemInfo info)
        {
            info = new ReadinessItemInfo();
            // An item with no prefab id, a quest item or a DLC item is never classified.
            if (shape == null || shape.Prefab.Length == 0 || shape.Quest || shape.Dlc) return false;
            ReadinessItemRole role;
            float value;
            string ammo = "";
            float burn = 0f;
            switch (shape.Kind)
            {
                case ReadinessItemKind.OneHanded:
                case ReadinessItemKind.TwoHanded:
                    // The skill match is exact and case-sensitive, so "swords" is refused. The
                    // game's attack component must also exist.
                    if (Array.IndexOf(WeaponSkills, shape.Skill) < 0 || !shape.AttackSupported) return false;
                    role = ReadinessItemRole.Weapon; value = shape.Damage; break;
                case ReadinessItemKind.Bow:
                    if (!shape.AttackSupported) return false;
                    // The bow carries its ammo type so arrows of the same type can be matched to
                    // it.
                    role = ReadinessItemRole.Bow; value = shape.Damage; ammo = shape.AmmoType; break;
                case ReadinessItemKind.Ammo:
                    if (shape.AmmoType.Length == 0) return false;
                    role = ReadinessItemRole.Arrow; value = shape.Damage; ammo = shape.AmmoType; break;
                case ReadinessItemKind.Chest: role = ReadinessItemRole.Chest; value = shape.Armor; break;
                case ReadinessItemKind.Legs: role = ReadinessItemRole.Legs; value = shape.Armor; break;
                case ReadinessItemKind.Helmet: role = ReadinessItemRole.Helmet; value = shape.Armor; break;
                // The shoulder slot is stored under the `Cape` role.
                case ReadinessItemKind.Shoulder: role = ReadinessItemRole.Cape; value = shape.Armor; break;
                case ReadinessItemKind.Shield: role = ReadinessItemRole.Shield; value = shape.BlockPower; break;
                case ReadinessItemKind.Consumable:
                    // True food has a duration and needs no player effect; anything else that restores
                    // health counts as a health potion, and what only restores stamina as a stamina potion.
                    if (shape.Food > 0f && shape.FoodBurnSeconds > 1f && !shape.NeedsPlayerEffect)
                    { role = ReadinessItemRole.Food; value = shape.Food + shape.FoodStamina; burn = shape.FoodBurnSeconds; }
                    else if (shape.HealthUpFront > 0f || shape.HealthOverTime > 0f)
                    { role = ReadinessItemRole.HealthPotion; value = shape.HealthUpFront + shape.HealthOverTime; }
                    else if (shape.StaminaUpFront > 0f || shape.StaminaOverTime > 0f)
                    { role = ReadinessItemRole.StaminaPotion; value = shape.StaminaUpFront + shape.StaminaOverTime; }
                    else return false;
                    break;
                default: return false;
            }
            // Whatever the role, a non-finite or non-positive value is refused, for example a
            // shield with 0 block power.
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) return false;
            info = new ReadinessItemInfo
            {
                Id = shape.Prefab,
                Role = role,
                Value = value,
                AmmoType = ammo,
                BurnSeconds = burn,
            };
            // The result still depends on `ReadinessItemInfo.Valid`, so a true return needs both
            // this method's checks and that one.
            return info.Valid;
        }
    }

    /// <summary>The game's environment name and wetness, reduced to the weather kinds the plan reads.</summary>
    public static class ReadinessWeather
    {
        /// <summary>
        /// Name order is checked before the wetness flag on purpose: thunderstorm is wetter than rain,
        /// but its wetness is not "wet outside", it is a separate storm hazard.
        /// </summary>
        public static CampaignWeather Classify(string environmentName, bool wet)
        {
            string name = environmentName ?? "";
            // All matches are case-insensitive substrings, and earlier checks win. "SnowStorm" is
            // a storm, and a wet "Mist" is fog. A null name with `wet` gives rain, and without it
            // clear.
            if (name.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Storm", StringComparison.OrdinalIgnoreCase) >= 0) return CampaignWeather.Storm;
            if (name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) return CampaignWeather.Snow;
            if (name.IndexOf("Mist", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Fog", StringComparison.OrdinalIgnoreCase) >= 0) return CampaignWeather.Fog;
            if (wet || name.IndexOf("Rain", StringComparison.OrdinalIgnoreCase) >= 0) return CampaignWeather.Rain;
            return CampaignWeather.Clear;
        }
    }

    /// <summary>
    /// Adapts the structured knowledge base to the narrow contract the plan reads. The creature ids are
    /// read once and the creatures of each place are cached, so the kit list depends on the place.
    /// </summary>
    public sealed class CampaignKnowledgeReadiness : IReadinessKnowledge, IReadinessBossKnowledge
    {
        /// <summary>
        /// The largest creature set any place check will read. Valheim's creature table is in the hundreds, so
        /// the bound is about a malformed or replaced knowledge provider rather than the normal world size.
        /// </summary>
        public const int MaximumCreaturesScanned = 4096;

        readonly ICampaignKnowledge kb;
        List<string> creatureIds;
        readonly IReadinessBossKnowledge bosses;
        readonly Dictionary<string, IReadOnlyList<ReadinessCreatureFact>> placeCache =
            new Dictionary<string, IReadOnlyList<ReadinessCreatureFact>>(StringComparer.Ordinal);

        public CampaignKnowledgeReadiness(ICampaignKnowledge knowledge, IReadinessBossKnowledge bosses = null)
        {
            // The knowledge base is required. The boss source is optional, and without it every
            // boss lookup fails.
            kb = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
            this.bosses = bosses;
        }

        public bool TryGetBossKit(string id, ICollection<string> keys, out ReadinessBossKit kit)
        {
            kit = new ReadinessBossKit();
            // This is false with no boss source, an empty id, or a source that hands back a null
            // kit.
            return bosses != null && !string.IsNullOrEmpty(id) && bosses.TryGetBossKit(id, keys, out kit)
                && kit != null;
        }

        /// <summary>
        /// Negative health or hit become 0 and the level is held to 1..100, so a bad knowledge row
        /// cannot produce a negative threat.
        /// </summary>
        static ReadinessCreatureFact Fact(CkCreature c) => new ReadinessCreatureFact
        {
            Id = c.Id,
                Health = Math.Max(0, c.Health),
                MaxHit = Math.Max(0, c.MaxAttackDamage),
                Level = Math.Max(1, Math.Min(100, c.Level)),
                Boss = c.IsBoss,
                Passive = c.Passive,
        };

        public bool TryGetCreature(string id, out ReadinessCreatureFact creature)
        {
            creature = new ReadinessCreatureFact();
            if (string.IsNullOrEmpty(id)) return false;
            var c = kb.Creature(id);
            if (c == null) return false;
            creature = Fact(c);
            return creature.Valid;
        }

        public IReadOnlyList<ReadinessCreatureFact> CreaturesAt(string placeId)
        {
            // An empty place id gives a fresh empty array and is not cached.
            if (string.IsNullOrEmpty(placeId)) return new ReadinessCreatureFact[0];
            // Every answer, empty ones included, is cached per instance, so later changes to the
            // knowledge base are not seen for a place already asked.
            if (placeCache.TryGetValue(placeId, out var cached)) return cached;
            var biomes = new HashSet<string>(StringComparer.Ordinal);
            var location = kb.Location(placeId);
            // A location contributes its biomes. Otherwise the id counts only if it names a known
            // biome, and anything else yields an empty, cached list.
            if (location != null) foreach (var b in location.Biomes) biomes.Add(b);
            else if (kb.Biome(placeId) != null) biomes.Add(placeId);   // a needed biome id names itself
            var result = new List<ReadinessCreatureFact>();
            if (biomes.Count > 0)
            {
                // The creature ids are read from the knowledge base's names once and kept.
                if (creatureIds == null)
                    creatureIds = kb.Names
                        .Where(n => n.Category == CampaignNameCategory.Creature
                            || n.Category == CampaignNameCategory.Boss)
                        .Select(n => n.Id)
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(x => x, StringComparer.Ordinal)
                        .Take(MaximumCreaturesScanned)
                        .ToList();
                // The id list is built lazily on the first place that has biomes, and is distinct,
                // ordinal-sorted and capped, so the result order is stable across providers.
                foreach (var cid in creatureIds)
                {
                    var c = kb.Creature(cid);
                    // Bosses are left out of place lists. A creature is included if any of its
                    // biomes matches the place.
                    if (c == null || c.IsBoss) continue;
                    if (!c.Biomes.Any(biomes.Contains)) continue;
                    var fact = Fact(c);
                    if (fact.Valid) result.Add(fact);
                }
            }
            // Callers receive the cached list itself, so one that changes it changes every later
            // answer for that place.
            placeCache[placeId] = result;
            return result;
        }

        public bool TryGetHarvestTool(string item, out string skill, out int tier)
        {
            skill = "";
            tier = 0;
            if (string.IsNullOrEmpty(item)) return false;
            // The cheapest acceptable answer is the lowest tier; ties break by skill name so the result
            // does not follow the knowledge base's list order.
            var source = kb.Sources(item)
                .Where(s => s.Kind == CkSourceKind.Recipe && s.Skill.Length > 0)
                .OrderBy(s => s.MinTier)
                .ThenBy(s => s.Skill, StringComparer.Ordinal)
                .FirstOrDefault();
            // When no recipe source names a skill, the item has no harvest tool.
            if (source == null) return false;
            skill = source.Skill;
            tier = source.MinTier;
            return true;
        }

        public bool TryGetToolOf(string item, out string skill, out int tier)
        {
            skill = "";
            tier = 0;
            if (string.IsNullOrEmpty(item)) return false;
            var it = kb.Item(item);
            // Armour, ammo, consumables and items without a skill are never treated as tools.
            if (it == null || it.Skill.Length == 0 || it.IsArmor || it.IsAmmo || it.IsConsumable) return false;
            skill = it.Skill;
            tier = it.ToolTier;
            return true;
        }
    }

    /// <summary>One row of the carried food.</summary>
    public sealed class ReadinessFood
    {
        public string Item = "";
        public int Units;
        public float Health;
        public float Stamina;
        public float BurnSeconds;
        public float Regen;
        public bool Protected;       // left out of the carried food counts
        /// <summary>
        /// Zero units is valid. Only a negative count, a non-finite number or a negative burn time
        /// rejects the row.
        /// </summary>
        public bool Valid => Item.Length > 0 && Units >= 0
            && Fin(Health) && Fin(Stamina) && Fin(BurnSeconds) && BurnSeconds >= 0f && Fin(Regen);
        static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }

    public sealed class ReadinessPotion
    {
        public string Item = "";
        public int Units;
        public ReadinessPotionKind Kind;
    }

    /// <summary>One tool the inventory can produce.</summary>
    public sealed class ReadinessTool
    {
        public string Item = "";
        public string Skill = "";
        public int Tier;
        public float Fraction = 1f;                // durability; 0 means broken
        public float UsesLeft = float.PositiveInfinity;
        public bool Equipped;
        /// <summary>
        /// A NaN `UsesLeft` still counts as usable because the comparison fails, while a NaN
        /// `Fraction` does not.
        /// </summary>
        public bool Usable => Fraction > 0f && !(UsesLeft < 1f);
    }

    /// <summary>
    /// The band boundaries for weapon damage per hit and summed armour.
    /// </summary>
    public static class ReadinessTiers
    {
        /// <summary>
        /// The bounds must stay ascending. A value below bound i falls in band i + 1, so damage 30
        /// is tier 2 and 160 or more is tier 7.
        /// </summary>
        static readonly float[] WeaponBounds = { 25f, 45f, 65f, 90f, 120f, 160f };
        static readonly float[] ArmorBounds = { 10f, 26f, 48f, 76f, 110f, 150f };

        /// <summary>0 for the bare fist; otherwise the band with the 1-based upper edge.</summary>
        public static int WeaponTier(float damagePerHit) => Band(damagePerHit, WeaponBounds);
        /// <summary>0 bare; otherwise the band with the 1-based upper edge.</summary>
        public static int ArmorTier(float summedArmor) => Band(summedArmor, ArmorBounds);

        public static float WeaponDamageFloor(int tier) => Floor(tier, WeaponBounds);
        public static float ArmorFloor(int tier) => Floor(tier, ArmorBounds);
        public static float WeaponDamageTypical(int tier) => Typical(tier, WeaponBounds);
        public static float ArmorTypical(int tier) => Typical(tier, ArmorBounds);

        static int Band(float value, float[] bounds)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) return 0;
            for (int i = 0; i < bounds.Length; i++) if (value < bounds[i]) return i + 1;
            return bounds.Length + 1;
        }

        /// <summary>
        /// The typical value is 60% of the way up the band. Weapon tier 3 gives 45 + 20 × 0.6 = 57,
        /// tier 1 gives 15, and tier 7 or higher gives 160 × 1.2 = 192. Armour tier 3 gives 39.2.
        /// </summary>
        static float Typical(int tier, float[] bounds)
        {
            if (tier <= 0) return 0f;
            float lo = tier == 1 ? 0f : bounds[Math.Min(tier - 2, bounds.Length - 1)];
            if (tier - 1 >= bounds.Length) return bounds[bounds.Length - 1] * 1.2f;   // top band is open-ended
            return lo + (bounds[tier - 1] - lo) * 0.6f;
        }

        /// <summary>
        /// The floor is the band's lower edge, so `Band(Floor(t)) == t` for tiers 1 to 7. Weapon
        /// tier 3 gives 45, tier 1 gives 1, and tier 8 or higher also gives 160.
        /// </summary>
        static float Floor(int tier, float[] bounds)
        {
            if (tier <= 1) return tier > 0 ? 1f : 0f;
            return tier - 2 < bounds.Length ? bounds[tier - 2] : bounds[bounds.Length - 1];
        }
    }

    /// <summary>
    /// The host's whole situation as plain values, for the pure decision.
    /// </summary>
    public sealed class ReadinessFacts
    {
        public double Now;
        public float DayFraction = float.NaN;
        public bool TimeSkipping;
        public bool IsNight;
        public bool WeatherKnown = true;
        public CampaignWeather Weather;
        public bool Wet;
        public bool Cold;
        public bool Freezing;
        public float DayLengthSeconds = float.NaN;
        public bool Dead;
        public float HealthRatio;
        public float StaminaRatio;
        public float MaxHealth = float.NaN;
        public float MaxStamina = float.NaN;
        public int ActiveFoods = -1;                 // -1 unknown
        public bool ActiveFoodsExact = true;
        public float ActiveFoodSecondsLeft = float.NaN;   // only meaningful with exactly one active food
        public bool AutoEatAllowed;
        public bool EatingPermitted = true;
        public List<ReadinessFood> Foods = new List<ReadinessFood>();
        public int FoodUnitsOverride = -1;           // when >= 0, used instead of the food rows
        public bool HealthPotionsExist;
        public List<ReadinessPotion> Potions = new List<ReadinessPotion>();
        public bool StaminaPotionsExist;
        public float ArmorValue;
        public float WeaponDamage = float.NaN;
        public float BowDamage = float.NaN;
        public string AmmoType = "";
        public float ArrowDamage = float.NaN;
        public float WorstDurability = 1f;
        public List<ReadinessTool> Tools = new List<ReadinessTool>();
        public bool ToolsKnown = true;
        public bool CombatBowSupported = true;
        public HashSet<string> Resists = new HashSet<string>(StringComparer.Ordinal);
        public bool ArmorSlotsKnown;
        public int ArmorPieces;
        public int WeaponTier;
        public int BowTier;
        public int Arrows;
        public bool HasShield;
        public bool EquipmentBroken;
        public float BaseHealth = float.NaN;
        public HashSet<string> DefeatedKeys;
        public float WeightRatio;
        /// <summary>
        /// Free slots default to unlimited until a host sets a count.
        /// </summary>
        public int FreeSlots = int.MaxValue;
        /// <summary>The whole inventory's capacity; -1 when unknown.</summary>
        public int TotalSlots = -1;
        public Dictionary<string, int> Inventory = new Dictionary<string, int>();
        public Dictionary<ReadinessItemRole, float> WornArmorBySlot = new Dictionary<ReadinessItemRole, float>();
        public bool HomeKnown;
        public bool HomeChestKnown;
        public float DistanceFromHome = float.NaN;
        public float CommanderDistance = float.NaN;
        public bool ThreatNear, Hazard, InCombat;
        public int DeathCount;
        public int SafetyLevel;
        public Dictionary<string, float> ObservedHits = new Dictionary<string, float>(StringComparer.Ordinal);

        public bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>The carried food units, not counting protected rows.</summary>
        public int FoodUnits
        {
            get
            {
                // An override of 0 or more replaces the rows entirely. The sum is taken as a long
                // so many large rows cap at `int.MaxValue` instead of wrapping.
                if (FoodUnitsOverride >= 0) return FoodUnitsOverride;
                long total = 0;
                foreach (var f in Foods)
                    if (f != null && f.Units > 0 && !f.Protected) total += f.Units;
                return (int)Math.Min(int.MaxValue, total);
            }
        }

        /// <summary>The seconds of food carried; NaN when only a unit count was supplied.</summary>
        public float FoodBurnSecondsCarried
        {
            get
            {
                // With an override and no rows, burn time is unknown. With rows present they are
                // summed even under an override, for example 3 units × 1800 s = 5400 s.
                if (FoodUnitsOverride >= 0 && Foods.Count == 0) return float.NaN;
                double total = 0d;
                foreach (var f in Foods)
                    if (f != null && f.Units > 0 && !f.Protected && Finite(f.BurnSeconds))
                        total += (double)f.Units * f.BurnSeconds;
                return (float)Math.Min(float.MaxValue, total);
            }
        }

        public int HealthPotionUnits
        {
            get
            {
                int total = 0;
                foreach (var p in Potions)
                    if (p != null && p.Kind == ReadinessPotionKind.Health && p.Units > 0) total += p.Units;
                return total;
            }
        }

        public int StaminaPotionUnits
        {
            get
            {
                int total = 0;
                foreach (var p in Potions)
                    if (p != null && p.Kind == ReadinessPotionKind.Stamina && p.Units > 0) total += p.Units;
                return total;
            }
        }

        /// <summary>Everything well-typed. Anything off is reported by name, never a guess.</summary>
        public bool Valid(out string reason)
        {
            reason = "";
            // The 1.0001 ceiling lets a ratio rounded just past 1 through. The checks run in order
            // and only the first failing group is named. Potions and tools are not checked.
            if (!Finite(HealthRatio) || HealthRatio < 0f || HealthRatio > 1.0001f
                || !Finite(StaminaRatio) || StaminaRatio < 0f || StaminaRatio > 1.0001f)
            { reason = "vital ratios"; return false; }
            if (!Finite(WeightRatio) || WeightRatio < 0f) { reason = "weight"; return false; }
            if (!Finite(ArmorValue) || ArmorValue < 0f || ArmorPieces < 0 || WeaponTier < 0
                || BowTier < 0 || Arrows < 0 || FreeSlots < 0 || DeathCount < 0)
            { reason = "gear or counts"; return false; }
            if (!Finite(WorstDurability) || WorstDurability < 0f || WorstDurability > 1.0001f)
            { reason = "durability"; return false; }
            foreach (var f in Foods)
                if (f == null || !f.Valid) { reason = "food"; return false; }
            return true;
        }

        /// <summary>
        /// Everything comes from the snapshot, not from live inventory probing, so two reads of the same
        /// instance cannot disagree; the knowledge base, when given, only names the tools.
        /// </summary>
        public static ReadinessFacts FromContext(CampaignContext c, IReadinessKnowledge knowledge = null)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            // The context only says fed or not, so the active food count is marked inexact. Tools
            // stay unknown until a knowledge base is given. The food count goes to the override,
            // so burn time reads NaN. A maximum health of 0 or less becomes NaN, and the safety
            // level is held to 0..3.
            var f = new ReadinessFacts
            {
                Now = c.NowSeconds,
                DayFraction = c.DayFraction,
                IsNight = c.IsNight,
                Weather = c.Weather,
                Wet = c.Wet,
                Cold = c.Cold,
                Freezing = c.Freezing,
                Dead = c.Dead,
                HealthRatio = Clamp01(c.HealthRatio),
                StaminaRatio = Clamp01(c.StaminaRatio),
                MaxHealth = c.MaxHealth > 0f ? c.MaxHealth : float.NaN,
                ActiveFoods = c.Fed ? 1 : 0,
                ActiveFoodsExact = false,
                ToolsKnown = false,
                FoodUnitsOverride = Math.Max(0, c.HealingFoodUnits),
                WeightRatio = c.WeightRatio < 0f ? 0f : c.WeightRatio,
                FreeSlots = Math.Max(0, c.FreeSlots),
                ArmorValue = c.ArmorValue < 0f ? 0f : c.ArmorValue,
                ArmorPieces = Math.Max(0, c.ArmorPieces),
                WeaponTier = Math.Max(0, c.WeaponTier),
                BowTier = Math.Max(0, c.BowTier),
                Arrows = Math.Max(0, c.AmmoUnits),
                HasShield = c.HasShield,
                WorstDurability = Clamp01(c.WorstDurability),
                HomeKnown = c.Base.Known,
                DistanceFromHome = c.DistanceFromBase,
                CommanderDistance = c.CommanderDistance,
                ThreatNear = c.ThreatNear,
                Hazard = c.Hazard,
                InCombat = c.InCombat,
                DeathCount = Math.Max(0, c.DeathCount),
                SafetyLevel = Math.Max(0, Math.Min(3, c.SafetyLevel)),
            };
            // The damage behind the weapon slot is the typical damage of its tier.
            f.WeaponDamage = f.WeaponTier > 0 ? ReadinessTiers.WeaponDamageTypical(f.WeaponTier) : 0f;
            // Defeated keys compare case-insensitively. Null global keys give an empty set.
            f.DefeatedKeys = new HashSet<string>(c.GlobalKeys ?? new HashSet<string>(),
                StringComparer.OrdinalIgnoreCase);
            // Only positive counts are kept, and only the first 256 in the context's enumeration
            // order.
            foreach (var kv in c.Inventory)
                if (kv.Value > 0 && f.Inventory.Count < 256) f.Inventory[kv.Key] = kv.Value;
            if (knowledge != null)
            {
                // With a knowledge base, tools count as known even when none are found.
                f.ToolsKnown = true;
                // Inventory and equipped items are merged and sorted ordinally so the tool list
                // has the same order every time.
                foreach (var item in f.Inventory.Keys.Concat(c.Equipped ?? new HashSet<string>())
                             .Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
                {
                    // The snapshot has no per-item durability, so every tool gets the single worst
                    // durability.
                    if (knowledge.TryGetToolOf(item, out var skill, out var tier))
                        f.Tools.Add(new ReadinessTool
                        {
                            Item = item,
                            Skill = skill,
                            Tier = tier,
                            Fraction = f.WorstDurability,
                            Equipped = c.Equipped != null && c.Equipped.Contains(item),
                        });
                }
            }
            return f;
        }

        /// <summary>
        /// Here an unreadable ratio counts as 0, unlike `InputFrom`, which treats a NaN health or
        /// stamina as full.
        /// </summary>
        static float Clamp01(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : Math.Max(0f, Math.Min(1f, v));
    }
}
