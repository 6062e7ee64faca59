/*
 * Maps observed places to marker subkinds and categories, and supplies the per-subkind numbers
 * used by the planner, ledger and suppression: merge radius, minimum count, priority, icon name
 * and the cell key. TryClassify switches on the place kind and, for entrances and dangers, parses
 * the detail string through ClassifyEntrance and ClassifyDanger. Those in turn rely on the
 * spawner, camp and strong-creature prefix tables. CategoryOf is the one source of category that
 * IconName, IsExpired and TryClassify all follow. The class holds no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// The rules behind the shared-map markers: which observations become marker
    /// candidates, how references combine, and one icon per category. Pure, so
    /// every rule is testable without the game.
    /// </summary>
    public static class MapMarkerRules
    {
        /// <summary>Prefix on every name Living Companion writes to the shared map.</summary>
        public const string Tag = "[LC] ";

        /// <summary>
        /// DangerCap also serves below as the maximum length, 32 characters, of spawner and camp
        /// detail strings.
        /// </summary>
        public const int TotalCap = 48;
        public const int DangerCap = 32;
        public const int MaximumOpsPerSync = 6;
        /// <summary>
        /// MapMarkerThrottle reads this, allowing at most one sync per second.
        /// </summary>
        public const double MinimumSyncSeconds = 1.0;
        /// <summary>
        /// This is fifteen minutes. IsExpired converts it to ticks in long arithmetic: 900 ×
        /// 10,000,000 = 9,000,000,000, which would overflow an int.
        /// </summary>
        public const int CreatureLifetimeSeconds = 15 * 60;
        /// <summary>
        /// Diff compares squared distances, so a matched pin moves only when it is more than 1.5 m
        /// off, a squared distance above 2.25.
        /// </summary>
        public const float MoveThresholdMeters = 1.5f;
        public const int MaximumNameCharacters = 48;

        /// <summary>Whether a pin name belongs to this mod.</summary>
        public static bool IsOurs(string pinName)
        {
            // The ordinal prefix match is case-sensitive, so a name starting with a lower-case
            // form of the tag does not count as ours.
            return pinName != null && pinName.StartsWith(Tag, StringComparison.Ordinal);
        }

        public static MapMarkerCategory CategoryOf(MapMarkerSubkind subkind)
        {
            // Food and Resource are decided by numeric ranges of the enum, Raspberry through
            // Mushroom and Flint through OtherOre. A subkind's category therefore depends on where
            // it is declared.
            int raw = (int)subkind;
            if (raw >= (int)MapMarkerSubkind.Raspberry && raw <= (int)MapMarkerSubkind.Mushroom)
            {
                return MapMarkerCategory.Food;
            }

            if (raw >= (int)MapMarkerSubkind.Flint && raw <= (int)MapMarkerSubkind.OtherOre)
            {
                return MapMarkerCategory.Resource;
            }

            switch (subkind)
            {
                case MapMarkerSubkind.BossAltar:
                case MapMarkerSubkind.Crypt:
                case MapMarkerSubkind.Cave:
                case MapMarkerSubkind.Dungeon:
                case MapMarkerSubkind.Camp:
                case MapMarkerSubkind.GreydwarfNest:
                case MapMarkerSubkind.UndeadSpawner:
                case MapMarkerSubkind.OtherSpawner:
                case MapMarkerSubkind.Creature:
                    return MapMarkerCategory.Danger;
            }

            // Anything unmatched, None included, falls to None, which TryClassify treats as not a
            // marker.
            if (subkind == MapMarkerSubkind.Tombstone)
            {
                return MapMarkerCategory.Death;
            }

            return MapMarkerCategory.None;
        }

        /// <summary>Meters within which same-kind observations become one marker.</summary>
        public static float MergeRadius(MapMarkerSubkind subkind)
        {
            // Diff adds 6 m to this radius when matching pins. A Camp marker can therefore claim a
            // pin up to 46 m away, and unlisted subkinds, at 0, match only within 6 m.
            switch (subkind)
            {
                case MapMarkerSubkind.Raspberry:
                case MapMarkerSubkind.Blueberry:
                case MapMarkerSubkind.Cloudberry:
                case MapMarkerSubkind.Mushroom:
                    return 14f;

                case MapMarkerSubkind.Flint:
                    return 10f;

                case MapMarkerSubkind.Stone:
                    return 14f;

                case MapMarkerSubkind.Wood:
                    return 24f;

                case MapMarkerSubkind.CopperOre:
                case MapMarkerSubkind.TinOre:
                case MapMarkerSubkind.IronScrap:
                case MapMarkerSubkind.SilverOre:
                case MapMarkerSubkind.OtherOre:
                    return 10f;

                case MapMarkerSubkind.GreydwarfNest:
                case MapMarkerSubkind.UndeadSpawner:
                case MapMarkerSubkind.OtherSpawner:
                    return 15f;

                case MapMarkerSubkind.Crypt:
                case MapMarkerSubkind.Cave:
                case MapMarkerSubkind.Dungeon:
                    return 20f;

                case MapMarkerSubkind.Camp:
                    return 40f;

                case MapMarkerSubkind.BossAltar:
                    return 30f;

                case MapMarkerSubkind.Creature:
                    return 25f;

                case MapMarkerSubkind.Tombstone:
                    return 8f;

                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Fewest observations a marker needs: a single twig or stone in a cell is not
        /// worth a pin.
        /// </summary>
        public static int MinimumCount(MapMarkerSubkind subkind)
        {
            // Wood needs 12 observations, stone 4 and flint 2. Every other subkind, dangers
            // included, needs only one.
            switch (subkind)
            {
                case MapMarkerSubkind.Flint:
                    return 2;

                case MapMarkerSubkind.Stone:
                    return 4;

                case MapMarkerSubkind.Wood:
                    return 12;

                default:
                    return 1;
            }
        }

        /// <summary>Higher wins when the overflow cap trims the desired set.</summary>
        public static int Priority(MapMarkerSubkind subkind)
        {
            // Ledger eviction and Limit both order by this value. A Tombstone at 110 outranks a
            // BossAltar at 100, while Stone at 14 is trimmed before everything listed. Unlisted
            // subkinds get 0.
            switch (subkind)
            {
                case MapMarkerSubkind.Tombstone:
                    return 110;

                case MapMarkerSubkind.BossAltar:
                    return 100;

                case MapMarkerSubkind.Crypt:
                    return 95;

                case MapMarkerSubkind.Camp:
                    return 92;

                case MapMarkerSubkind.GreydwarfNest:
                case MapMarkerSubkind.UndeadSpawner:
                    return 90;

                case MapMarkerSubkind.Cave:
                case MapMarkerSubkind.Dungeon:
                    return 85;

                case MapMarkerSubkind.OtherSpawner:
                    return 75;

                case MapMarkerSubkind.Creature:
                    return 60;

                case MapMarkerSubkind.SilverOre:
                    return 52;

                case MapMarkerSubkind.IronScrap:
                    return 50;

                case MapMarkerSubkind.TinOre:
                case MapMarkerSubkind.CopperOre:
                    return 48;

                case MapMarkerSubkind.OtherOre:
                    return 46;

                case MapMarkerSubkind.Raspberry:
                case MapMarkerSubkind.Blueberry:
                case MapMarkerSubkind.Cloudberry:
                    return 40;

                case MapMarkerSubkind.Mushroom:
                    return 36;

                case MapMarkerSubkind.Wood:
                    return 24;

                case MapMarkerSubkind.Flint:
                    return 18;

                case MapMarkerSubkind.Stone:
                    return 14;

                default:
                    return 0;
            }
        }

        public static string IconName(MapMarkerSubkind subkind)
        {
            // Diff matches existing pins by this exact string. If a value here changes, pins
            // carrying the old icon go unmatched, so they are planned for removal and their
            // markers are planned as new additions.
            switch (CategoryOf(subkind))
            {
                case MapMarkerCategory.Food:
                    return "Icon0";

                case MapMarkerCategory.Resource:
                    return "Icon2";

                case MapMarkerCategory.Death:
                    return "Death";

                case MapMarkerCategory.Danger:
                    switch (subkind)
                    {
                        case MapMarkerSubkind.GreydwarfNest:
                        case MapMarkerSubkind.UndeadSpawner:
                        case MapMarkerSubkind.OtherSpawner:
                            return "Icon4";

                        case MapMarkerSubkind.BossAltar:
                            return "Boss";

                        default:
                            return "RandomEvent";
                    }

                default:
                    // None and any unlisted category get the same value as FallbackIconName.
                    return "Icon3";
            }
        }

        /// <summary>Generic icon name, the same one uncategorized markers use.</summary>
        public static string FallbackIconName => "Icon3";

        public static string KeyOf(MapMarker marker)
        {
            // Positions snap to 8 m cells with Math.Round, which rounds halves to even. X 12 gives
            // 1.5, rounded to 2, and X 20 gives 2.5, also rounded to 2, so both share a cell. Y is
            // not part of the key.
            const int unit = 8;
            // Invariant culture keeps digits and minus signs the same on every locale, so a key
            // built on one machine matches one built on another.
            return string.Concat(
                ((int)marker.Subkind).ToString(CultureInfo.InvariantCulture),
                ":",
                ((int)Math.Round(marker.X / unit)).ToString(CultureInfo.InvariantCulture),
                ":",
                ((int)Math.Round(marker.Z / unit)).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Classifies one observed place.</summary>
        public static bool TryClassify(ObservedPlace place, out MapMarkerCategory category, out MapMarkerSubkind subkind)
        {
            category = MapMarkerCategory.None;
            subkind = MapMarkerSubkind.None;
            // A null place leaves both outputs at None and returns false.
            if (place == null)
            {
                return false;
            }

            // Berry and ore details are compared exactly and case-sensitively. A detail that
            // matches nothing leaves subkind None, so the method returns false.
            string detail = place.Detail ?? "";
            switch (place.Kind)
            {
                case ObservedPlaceKind.BerryBush:
                    if (detail == "Raspberry")
                    {
                        subkind = MapMarkerSubkind.Raspberry;
                    }
                    else if (detail == "Blueberries")
                    {
                        subkind = MapMarkerSubkind.Blueberry;
                    }
                    else if (detail == "Cloudberry")
                    {
                        subkind = MapMarkerSubkind.Cloudberry;
                    }

                    break;

                case ObservedPlaceKind.Plant:
                    // Only the start of the detail is tested, so any plant detail beginning with
                    // Mushroom counts.
                    if (detail.StartsWith("Mushroom", StringComparison.Ordinal))
                    {
                        subkind = MapMarkerSubkind.Mushroom;
                    }

                    break;

                case ObservedPlaceKind.Flint:
                    subkind = MapMarkerSubkind.Flint;
                    break;

                case ObservedPlaceKind.StoneDeposit:
                    subkind = MapMarkerSubkind.Stone;
                    break;

                case ObservedPlaceKind.TreeGrove:
                    subkind = MapMarkerSubkind.Wood;
                    break;

                case ObservedPlaceKind.CopperOre:
                    subkind = MapMarkerSubkind.CopperOre;
                    break;

                case ObservedPlaceKind.IronScrap:
                    subkind = MapMarkerSubkind.IronScrap;
                    break;

                case ObservedPlaceKind.OtherOre:
                    // Within the OtherOre kind, only the exact details TinOre and SilverOre are
                    // refined. Every other detail stays OtherOre.
                    subkind = detail == "TinOre" ? MapMarkerSubkind.TinOre
                        : detail == "SilverOre" ? MapMarkerSubkind.SilverOre
                        : MapMarkerSubkind.OtherOre;
                    break;

                case ObservedPlaceKind.DungeonEntrance:
                    subkind = ClassifyEntrance(detail);
                    break;

                case ObservedPlaceKind.Danger:
                    subkind = ClassifyDanger(detail);
                    break;
            }

            // Success means the category is not None, so every true result also carries a real
            // category.
            category = CategoryOf(subkind);
            return category != MapMarkerCategory.None;
        }

        /// <summary>Crypt/Grave wins over Cave/Hole because vanilla swamp crypt location names contain both.</summary>
        public static MapMarkerSubkind ClassifyEntrance(string locationName)
        {
            string name = locationName ?? "";
            if (name.Length == 0)
            {
                // An empty name yields the generic Dungeon rather than None, so an unnamed
                // entrance still becomes a marker.
                return MapMarkerSubkind.Dungeon;
            }

            // Has ignores case, so a lower-case crypt or grave anywhere in the name also matches.
            if (Has(name, "Crypt") || Has(name, "Grave"))
            {
                return MapMarkerSubkind.Crypt;
            }

            if (Has(name, "Cave") || Has(name, "Hole"))
            {
                return MapMarkerSubkind.Cave;
            }

            return MapMarkerSubkind.Dungeon;
        }

        /// <summary>The allowlisted danger details: boss, camp, spawner or a named strong creature.</summary>
        public static MapMarkerSubkind ClassifyDanger(string detail)
        {
            string value = detail ?? "";
            if (value.Length == 0)
            {
                return MapMarkerSubkind.None;
            }

            // Checks run in order: exact BossAltar, then the Camp_ prefix, then spawner prefixes,
            // then the strong-creature list. A detail that matches none of them yields None.
            if (value == "BossAltar")
            {
                return MapMarkerSubkind.BossAltar;
            }

            // Camp_ is the prefix CampDetail writes, so details built there are classified here.
            if (value.StartsWith("Camp_", StringComparison.Ordinal))
            {
                return MapMarkerSubkind.Camp;
            }

            if (IsSpawnerDetail(value))
            {
                return ClassifySpawner(value);
            }

            return IsStrongCreature(value) ? MapMarkerSubkind.Creature : MapMarkerSubkind.None;
        }

        public static bool IsSpawnerDetail(string detail)
        {
            // This throws on null. ClassifyDanger always passes a non-null string. Spawn_ is the
            // prefix TrySpawnerDetail writes for creature-based details.
            return detail.StartsWith("Spawner_", StringComparison.Ordinal)
                || detail.StartsWith("Spawn_", StringComparison.Ordinal)
                || detail.StartsWith("BonePile", StringComparison.Ordinal);
        }

        public static MapMarkerSubkind ClassifySpawner(string detail)
        {
            // Greydwarf is tested first, so a detail naming both Greydwarf and an undead word
            // becomes a nest.
            if (Has(detail, "Greydwarf"))
            {
                return MapMarkerSubkind.GreydwarfNest;
            }

            if (Has(detail, "DraugrPile") || Has(detail, "BonePile")
                || Has(detail, "Draugr") || Has(detail, "Skeleton")
                || Has(detail, "Ghost") || Has(detail, "Wraith"))
            {
                return MapMarkerSubkind.UndeadSpawner;
            }

            return MapMarkerSubkind.OtherSpawner;
        }

        private static bool Has(string text, string part)
        {
            // This is a substring test that ignores case. It throws if text is null, so callers
            // replace null with empty first.
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Turns a spawner prefab or its spawned creature into a spawner detail.
        /// Harmless wildlife never becomes a marker.
        /// </summary>
        public static bool TrySpawnerDetail(string prefab, string creature, out string detail)
        {
            detail = "";
            string prefabName = ObservedPlaceRules.SanitizeDetail(prefab);
            string creatureName = ObservedPlaceRules.SanitizeDetail(creature);

            // The harmless-creature test runs before the prefab test, so even a known spawner
            // prefab is rejected when the creature it spawns is harmless wildlife.
            if (creatureName.Length > 0 && IsHarmlessSpawnCreature(creatureName))
            {
                return false;
            }

            if (prefabName.Length > 0 && IsKnownSpawnerPrefab(prefabName))
            {
                // Every known prefab starts with Spawner_ or BonePile, so the detail kept here
                // always passes IsSpawnerDetail.
                detail = prefabName.Length > DangerCap ? prefabName.Substring(0, DangerCap) : prefabName;
                return true;
            }

            if (creatureName.Length == 0)
            {
                return false;
            }

            string value = "Spawn_" + creatureName;
            // A 30-character creature name gives Spawn_ plus 30, which is 36 characters, cut to
            // 32. The cut keeps the Spawn_ prefix, so IsSpawnerDetail still accepts the result.
            detail = value.Length > DangerCap ? value.Substring(0, DangerCap) : value;
            return true;
        }

        public static bool IsKnownSpawnerPrefab(string prefab)
        {
            foreach (string known in KnownSpawnerPrefabs)
            {
                // Prefabs need an exact, case-sensitive match, unlike the creature tables, which
                // match prefixes and ignore case.
                if (string.Equals(known, prefab, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Known spawner prefab names.</summary>
        public static IReadOnlyList<string> KnownSpawnerPrefabNames => KnownSpawnerPrefabs;

        // Nest, hole, bone-pile and stone-spawn prefabs are the hostile vanilla spawners.
        private static readonly string[] KnownSpawnerPrefabs =
        {
            "Spawner_GreydwarfNest",
            "Spawner_DraugrPile",
            "BonePileSpawner",
            "BonePileSpawner_swamp",
            "Spawner_Hole",
            "Spawner_Hole_double",
            "Spawner_CharredStone",
            "Spawner_CharredStone_Elite",
            "Spawner_CharredStone_event",
            "Spawner_CharredCross",
        };

        /// <summary>
        /// Spawn-system creature prefab prefixes that never mark a spawner: harmless wildlife.
        /// </summary>
        private static readonly string[] HarmlessSpawn =
        {
            "Deer", "Boar", "Neck", "Hen", "Chicken", "Bird", "Crow", "Seagull", "Fish",
            "Bat", "Rabbit", "Hare", "Wolf_cub", "Lox_Calf", "Boar_piggy", "Eel",
        };

        public static bool IsHarmlessSpawnCreature(string creature)
        {
            string value = ObservedPlaceRules.SanitizeDetail(creature);
            foreach (string prefix in HarmlessSpawn)
            {
                // Because entries are prefixes, any creature name beginning with, for example, Bat
                // or Hen is also treated as harmless.
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether a location name starts with a known camp prefix. Hildir locations
        /// never count.
        /// </summary>
        public static bool IsCampLocation(string locationName)
        {
            string name = locationName ?? "";
            // The Hildir check ignores case, while the camp prefixes below match case-sensitively.
            if (name.Length == 0 || name.StartsWith("Hildir", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (string prefix in CampPrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Vanilla camp location prefixes.</summary>
        public static IReadOnlyList<string> CampPrefixNames => CampPrefixes;

        public static string CampDetail(string locationName)
        {
            string safe = ObservedPlaceRules.SanitizeDetail(locationName);
            string value = "Camp_" + safe;
            // A 30-character name gives Camp_ plus 30, which is 35 characters, cut to 32. The
            // Camp_ prefix survives, so ClassifyDanger still returns Camp.
            return value.Length <= DangerCap ? value : value.Substring(0, DangerCap);
        }

        // Vanilla camp location prefixes.
        private static readonly string[] CampPrefixes =
        {
            "GoblinCamp", "GoblinHut", "Greydwarf_camp", "BogWitch_Camp",
            "WoodVillage", "CharredFortress", "FimbulLocation", "DrakeNest", "InfestedTree",
        };

        /// <summary>One-word creature allowlist: the strong threats a map marker is worth.</summary>
        public static bool IsStrongCreature(string creature)
        {
            string value = ObservedPlaceRules.SanitizeDetail(creature);
            if (value.Length == 0)
            {
                return false;
            }

            foreach (string name in StrongCreatures)
            {
                // Entries match as prefixes and ignore case, so any name starting with Troll,
                // troll or Ulv counts as strong.
                if (value.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Boss and strong-threat prefixes; ordinary random animals stay off.
        private static readonly string[] StrongCreatures =
        {
            "Troll", "StoneGolem", "Abomination", "GoblinBrute", "GoblinShaman",
            "Draugr_Elite", "Wraith", "Serpent", "SeekerBrute", "Gjall", "Fenring",
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen",
            "Fader", "Surtling", "Skeleton_Poison", "Ulv",
        };

        /// <summary>
        /// Expiry: creatures after their lifetime, other dangers never, everything else
        /// once its place is old.
        /// </summary>
        public static bool IsExpired(ObservedPlace place, MapMarkerSubkind subkind, long nowTicks)
        {
            // Creature markers expire once their age passes 15 minutes. An age of 9,000,000,001
            // ticks is expired, while exactly 9,000,000,000 is not.
            long age = ObservedPlaceRules.AgeTicks(place, nowTicks);
            if (subkind == MapMarkerSubkind.Creature)
            {
                return age > (long)CreatureLifetimeSeconds * TimeSpan.TicksPerSecond;
            }

            if (CategoryOf(subkind) == MapMarkerCategory.Danger)
            {
                return false;
            }

            // Food, resources, tombstones and uncategorized subkinds expire only when
            // ObservedPlaceRules.Assess rates the place Old.
            return ObservedPlaceRules.Assess(place, nowTicks) == ObservedPlaceFreshness.Old;
        }
    }
}
