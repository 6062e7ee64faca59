/*
 * Builds a fixed preparation list for every boss in BossChainData.Steps: summon item, weapon,
 * chest, legs, optional bow and arrows, food, meads and camp kit, each with a gate and a list of
 * acceptable alternatives. The static constructor fills the two piece lists first and only then
 * builds the table, because BuildOne reads both lists. Each line's gate is a boss order; a piece
 * counts as reachable for a boss only when its gate is strictly below that boss's Order. The
 * public helpers that work out gates, tiers and best pieces are also used by BuildOne.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// One fight, answered: the gear, the food, and the arrows a boss is owed.
/// </summary>
public static class BossChainPrepTable
{
    /// <summary>
    /// Arrow count put on the Ammo line when the boss flies; that line is then required.
    /// </summary>
    public const int ArrowsMandatory = 100;
    /// <summary>
    /// Arrow count for a non-flying boss whose weakness an arrow exploits; that line stays
    /// optional.
    /// </summary>
    public const int ArrowsUseful = 40;

    /// <summary>An arrow counts only if it delivers at least this fraction of the
    /// chosen arrow's value.</summary>
    public const float AmmoFitRatio = 0.5f;

    /// <summary>Skill at the rank a fight assumes, by boss order.</summary>
    private static readonly float[] SkillByOrder = { 0f, 10f, 15f, 20f, 25f, 30f, 35f, 40f };
    /// <summary>
    /// Bow skill the entry expects, set only when the boss flies; the weakness-only bow path leaves
    /// the expected bow skill at 0.
    /// </summary>
    public const float BowSkillFlying = 20f;

    /// <summary>
    /// Flint-age weapons and the leather chest and legs, used by BuildOne when the honest tier is
    /// 0. StarterPiece and BestStarterWeapon fall back to element 0, so the list must never be
    /// empty.
    /// </summary>
    public static readonly IReadOnlyList<BossPrepPiece> Starter;
    /// <summary>
    /// Bows and arrows searched by Best, ArrowExploitsWeakness and the tie lists; their order
    /// decides which piece wins when two are worth the same.
    /// </summary>
    public static readonly IReadOnlyList<BossPrepPiece> Ranged;

    /// <summary>
    /// One entry per boss, in BossChainData.Steps order, built once at type load.
    /// </summary>
    private static readonly IReadOnlyList<BossPrepEntry> Table;

    static BossChainPrepTable()
    {
        List<BossPrepPiece> pieces = new List<BossPrepPiece>();
        pieces.Add(new BossPrepPiece("AxeFlint", "axe", 0f, new[] { 0f, 20f }, "piece_workbench", 1, new[] { "Wood", "Flint" }));
        pieces.Add(new BossPrepPiece("SpearFlint", "spear", 0f, new[] { 0f, 0f, 20f }, "piece_workbench", 1, new[] { "Wood", "Flint", "LeatherScraps" }));
        pieces.Add(new BossPrepPiece("Club", "mace", 0f, new[] { 12f }, "", 1, new[] { "Wood" }));
        pieces.Add(new BossPrepPiece("ArmorLeatherChest", "chest", 2f, null, "piece_workbench", 2, new[] { "DeerHide" }));
        pieces.Add(new BossPrepPiece("ArmorLeatherLegs", "legs", 2f, null, "piece_workbench", 2, new[] { "DeerHide" }));
        Starter = pieces.AsReadOnly();

        pieces = new List<BossPrepPiece>();
        pieces.Add(new BossPrepPiece("Bow", "bow", 0f, new[] { 0f, 0f, 22f }, "piece_workbench", 1, new[] { "Wood", "LeatherScraps" }));
        pieces.Add(new BossPrepPiece("BowFineWood", "bow", 0f, new[] { 0f, 0f, 32f }, "piece_workbench", 1, new[] { "FineWood", "RoundLog", "DeerHide" }));
        pieces.Add(new BossPrepPiece("BowHuntsman", "bow", 0f, new[] { 0f, 0f, 42f }, "forge", 1, new[] { "FineWood", "Iron", "Feathers", "DeerHide" }));
        pieces.Add(new BossPrepPiece("BowDraugrFang", "bow", 0f, new[] { 0f, 0f, 47f, 0f, 0f, 0f, 5f }, "forge", 2, new[] { "ElderBark", "Silver", "DeerHide", "Guck" }));
        pieces.Add(new BossPrepPiece("ArrowWood", "arrow", 0f, new[] { 0f, 0f, 22f }, "piece_workbench", 1, new[] { "Wood" }));
        pieces.Add(new BossPrepPiece("ArrowFlint", "arrow", 0f, new[] { 0f, 0f, 27f }, "piece_workbench", 2, new[] { "Wood", "Flint", "Feathers" }));
        pieces.Add(new BossPrepPiece("ArrowFire", "arrow", 0f, new[] { 0f, 0f, 11f, 22f }, "piece_workbench", 2, new[] { "Wood", "Resin", "Feathers" }));
        pieces.Add(new BossPrepPiece("ArrowBronze", "arrow", 0f, new[] { 0f, 0f, 32f }, "forge", 1, new[] { "Wood", "Bronze", "Feathers" }));
        pieces.Add(new BossPrepPiece("ArrowIron", "arrow", 0f, new[] { 0f, 0f, 42f }, "forge", 2, new[] { "Wood", "Iron", "Feathers" }));
        pieces.Add(new BossPrepPiece("ArrowObsidian", "arrow", 0f, new[] { 0f, 0f, 52f }, "piece_workbench", 3, new[] { "Wood", "Obsidian", "Feathers" }));
        pieces.Add(new BossPrepPiece("ArrowPoison", "arrow", 0f, new[] { 0f, 0f, 26f, 0f, 0f, 0f, 52f }, "piece_workbench", 3, new[] { "Wood", "Obsidian", "Feathers", "Ooze" }));
        pieces.Add(new BossPrepPiece("ArrowSilver", "arrow", 0f, new[] { 0f, 0f, 52f, 0f, 0f, 0f, 0f, 20f }, "forge", 3, new[] { "Wood", "Silver", "Feathers" }));
        Ranged = pieces.AsReadOnly();

        // Must stay after both list assignments: Build reads Starter and Ranged, which would still
        // be null above this point.
        Table = Build();
    }

    public static IReadOnlyList<BossPrepEntry> All => Table;

    /// <summary>
    /// Resolves the name through BossChainData.Find, then matches by Id. Returns null for an
    /// unknown boss or for a step with no entry in the table.
    /// </summary>
    public static BossPrepEntry For(string boss)
    {
        BossChainStep step = BossChainData.Find(boss);
        if (step == null)
        {
            return null;
        }
        foreach (BossPrepEntry entry in Table)
        {
            if (entry.Boss.Id == step.Id)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>A recipe is craftable when its station is built to the level it needs
    /// and every material in it is already gathered: the latest of these gates.</summary>
    public static int RecipeGate(string station, int level, IReadOnlyList<string> materials)
    {
        // The result is the latest gate among the station and all the materials. A material with a
        // negative gate is treated as never reachable (int.MaxValue). A null material list leaves
        // only the station gate.
        int gate = BossChainProgression.StationGate(station, level);
        if (materials != null)
        {
            foreach (string material in materials)
            {
                int cadence = BossChainProgression.MaterialGate(material);
                gate = System.Math.Max(gate, cadence < 0 ? int.MaxValue : cadence);
            }
        }
        return gate;
    }

    public static int GearGate(BossChainGearPiece piece)
    {
        // A null piece is never reachable; otherwise the later of its tier gate and its station
        // gate wins.
        return piece == null
            ? int.MaxValue
            : System.Math.Max(BossChainProgression.TierGate(piece.Tier), BossChainProgression.StationGate(piece.Station, piece.StationLevel));
    }

    /// <summary>The highest tier reachable before this boss, capped at the boss's
    /// own gear tier (tier 0 = Starter).</summary>
    public static int HonestTier(BossChainStep boss)
    {
        int tier = 0;
        // Keeps the last tier from 1 to 5 whose gate falls before the boss. For example, with tier
        // gates 1, 3, 6 for tiers 1 to 3 and boss Order 4, the result is tier 2. That value is
        // then capped by Prep.GearTier, and a negative GearTier clamps to 0.
        for (int t = 1; t <= 5; t++)
        {
            if (BossChainProgression.TierGate(t) < boss.Order)
            {
                tier = t;
            }
        }
        return System.Math.Min(tier, System.Math.Max(0, boss.Prep.GearTier));
    }

    /// <summary>The altar's item: a gathered one, or -- for the Bell -- the recipe for it.</summary>
    public static int SummonGate(BossChainStep boss)
    {
        // A non-negative material gate means the item is gathered directly and wins. Only the Bell
        // falls back to a blackforge level-1 recipe with BellFragment; any other unknown item is
        // unreachable.
        int gate = BossChainProgression.MaterialGate(boss.Summon.Item);
        if (gate >= 0)
        {
            return gate;
        }
        return string.Equals(boss.Summon.Item, "Bell", System.StringComparison.Ordinal)
            ? RecipeGate("blackforge", 1, new[] { "BellFragment" })
            : int.MaxValue;
    }

    public static BossPrepVerb SummonVerb(BossChainStep boss)
    {
        // Only the first listed source decides the verb, by prefix. An empty source list or an
        // unknown prefix gives Gather.
        string source = boss.Summon.Sources.Count > 0 ? boss.Summon.Sources[0] : "";
        if (source.StartsWith("creature_drop:", System.StringComparison.Ordinal))
        {
            return BossPrepVerb.Hunt;
        }
        if (source.StartsWith("loot:", System.StringComparison.Ordinal))
        {
            return BossPrepVerb.Loot;
        }
        if (source.StartsWith("recipe:", System.StringComparison.Ordinal))
        {
            return BossPrepVerb.Craft;
        }
        return BossPrepVerb.Gather;
    }

    /// <summary>
    /// Maps a weapon family to its skill name; unknown families, including armour kinds, give an
    /// empty string.
    /// </summary>
    public static string SkillOf(string family)
    {
        switch (family)
        {
            case "sword": return "Swords";
            case "mace": return "Clubs";
            case "axe": return "Axes";
            case "spear": return "Spears";
            case "bow": return "Bows";
            default: return "";
        }
    }

    public static float ExpectedSkill(int order)
    {
        // Orders 0 to 7 index SkillByOrder directly, so order 3 gives 20. Negative orders and
        // orders past the end both get the last value, 40.
        return order >= 0 && order < SkillByOrder.Length ? SkillByOrder[order] : SkillByOrder[SkillByOrder.Length - 1];
    }

    /// <summary>The resist status a drink grants.</summary>
    public static string ResistEffectOf(string drink)
    {
        // Fire resistance maps to the barleywine status; kinds other than the three resists give
        // an empty string.
        switch (BossMeadRules.KindOf(drink))
        {
            case BossMeadKind.PoisonResist: return "Potion_poisonresist";
            case BossMeadKind.FrostResist: return "Potion_frostresist";
            case BossMeadKind.FireResist: return "Potion_barleywine";
            default: return "";
        }
    }

    public static BossPrepPiece BestBow(BossChainStep boss)
    {
        return Best("bow", boss);
    }

    public static BossPrepPiece BestArrow(BossChainStep boss)
    {
        return Best("arrow", boss);
    }

    /// <summary>
    /// Skips other kinds and anything not reachable before the boss. The 0.001 margin means a later
    /// piece must be strictly better to replace an earlier one, so ties keep list order. Returns
    /// null when nothing qualifies.
    /// </summary>
    private static BossPrepPiece Best(string kind, BossChainStep boss)
    {
        BossPrepPiece best = null;
        float bestValue = float.NegativeInfinity;
        foreach (BossPrepPiece piece in Ranged)
        {
            if (piece.Kind != kind || piece.Gate >= boss.Order)
            {
                continue;
            }
            float value = piece.ValueAgainst(boss);
            if (value > bestValue + 0.001f)
            {
                best = piece;
                bestValue = value;
            }
        }
        return best;
    }

    /// <summary>The arrow whose damage in a type the boss is weak to (x1.5 or more)
    /// is the largest after that multiplier.</summary>
    private static bool ArrowExploitsWeakness(BossChainStep boss, out BossPrepPiece arrow)
    {
        // Every damage type of every reachable arrow is scored as damage times multiplier,
        // counting only multipliers of about 1.5 or more. The 1.499 cutoff absorbs float error
        // around 1.5. Because bestValue starts at 0, only positive scores count. For example, 52
        // damage in a x1.5 type scores 78 and beats 27 in the same type (40.5).
        arrow = null;
        float bestValue = 0f;
        foreach (BossPrepPiece piece in Ranged)
        {
            if (piece.Kind != "arrow" || piece.Gate >= boss.Order)
            {
                continue;
            }
            for (int damageType = 0; damageType < BossChainGear.DamageTypes.Length; damageType++)
            {
                float mult = boss.Prep.Multiplier(BossChainGear.DamageTypes[damageType]);
                if (mult < 1.499f || piece.DamageOf(damageType) <= 0f)
                {
                    continue;
                }
                float value = piece.DamageOf(damageType) * mult;
                if (value > bestValue)
                {
                    bestValue = value;
                    arrow = piece;
                }
            }
        }
        return arrow != null;
    }

    private static IReadOnlyList<BossPrepEntry> Build()
    {
        List<BossPrepEntry> table = new List<BossPrepEntry>();
        foreach (BossChainStep boss in BossChainData.Steps)
        {
            table.Add(BuildOne(boss));
        }
        return table.AsReadOnly();
    }

    private static BossPrepEntry BuildOne(BossChainStep boss)
    {
        List<BossPrepLine> lines = new List<BossPrepLine>();
        int tier = HonestTier(boss);

        // The summon verb decides the station: Craft points at blackforge level 1, the same recipe
        // SummonGate checks for the Bell; other verbs get no station.
        lines.Add(new BossPrepLine(BossPrepSlot.Summon, boss.Summon.Item, boss.Summon.Count, SummonGate(boss), SummonVerb(boss), required: true,
            note: boss.Summon.Count + " " + boss.Summon.Item + (boss.Altar.OnStands ? " for the item stands" : " for the bowl") + " of " + boss.Altar.Location + " (" + string.Join(", ", boss.Summon.Sources) + ")",
            station: SummonVerb(boss) == BossPrepVerb.Craft ? "blackforge" : "",
            stationLevel: SummonVerb(boss) == BossPrepVerb.Craft ? 1 : 0));

        string weaponSkill;
        float armor;
        // Tier 0 means no metal tier is reachable yet, so the line comes from the Starter list
        // instead of BossChainGear.
        if (tier <= 0)
        {
            // No metal yet: starter weapon, leather set.
            BossPrepPiece weapon = BestStarterWeapon(boss);
            List<string> starter = new List<string>();
            foreach (BossPrepPiece piece in Starter)
            {
                // Alternatives are starter weapons worth at least 67% of the chosen one. For
                // example, a weapon worth 30 sets the bar at 20.1, and the 0.001 margin keeps a
                // weapon worth exactly 20.1 in. Every BossChainGear weapon is then added as an
                // upgrade.
                if (piece.Kind != "chest" && piece.Kind != "legs" && piece.ValueAgainst(boss) + 0.001f >= 0.67f * weapon.ValueAgainst(boss))
                {
                    starter.Add(piece.Item);
                }
            }
            foreach (BossChainGearPiece plank in BossChainGear.Pieces)
            {
                if (plank.IsWeapon)
                {
                    starter.Add(plank.Item);
                }
            }
            lines.Add(new BossPrepLine(BossPrepSlot.Weapon, weapon.Item, 1, weapon.Gate, BossPrepVerb.Craft, required: true,
                note: "starter weapon (no metal before " + boss.NameRu + "): " + weapon.Kind + ", worth " + F(weapon.ValueAgainst(boss)) + " a hit", better: starter, station: weapon.Station, stationLevel: weapon.StationLevel));
            weaponSkill = SkillOf(weapon.Kind);
            BossPrepPiece chest = StarterPiece("chest");
            BossPrepPiece legs = StarterPiece("legs");
            lines.Add(new BossPrepLine(BossPrepSlot.Chest, chest.Item, 1, chest.Gate, BossPrepVerb.Craft, required: true,
                note: "leather chest (armor " + F(chest.Armor) + ")", better: Better(BossChainGearSlot.Chest, 0), station: chest.Station, stationLevel: chest.StationLevel));
            lines.Add(new BossPrepLine(BossPrepSlot.Legs, legs.Item, 1, legs.Gate, BossPrepVerb.Craft, required: true,
                note: "leather legs (armor " + F(legs.Armor) + ")", better: Better(BossChainGearSlot.Legs, 0), station: legs.Station, stationLevel: legs.StationLevel));
            armor = chest.Armor + legs.Armor;
        }
        else
        {
            BossChainGearPiece weapon = BossChainGear.Best(BossChainGearSlot.Weapon, tier, boss);
            // Alternatives are weapons of this tier or higher that reach 67% of the chosen
            // weapon's value, with the same 0.001 tolerance used for starter weapons.
            float weaponTarget = BossChainGear.WeaponValue(weapon, boss) * 0.67f;
            List<string> weaponTies = new List<string>();
            foreach (BossChainGearPiece piece in BossChainGear.Pieces)
            {
                if (piece.IsWeapon && piece.Tier >= tier && BossChainGear.WeaponValue(piece, boss) + 0.001f >= weaponTarget)
                {
                    weaponTies.Add(piece.Item);
                }
            }
            lines.Add(new BossPrepLine(BossPrepSlot.Weapon, weapon.Item, 1, GearGate(weapon), BossPrepVerb.Craft, required: true,
                note: "tier " + tier + " " + weapon.Family + " against " + boss.NameRu + ": worth " + F(BossChainGear.WeaponValue(weapon, boss)) + " a hit (" + Modifiers(boss) + ")", better: weaponTies, station: weapon.Station, stationLevel: weapon.StationLevel));
            weaponSkill = SkillOf(weapon.Family);
            BossChainGearPiece chest = BossChainGear.Best(BossChainGearSlot.Chest, tier, boss);
            BossChainGearPiece legs = BossChainGear.Best(BossChainGearSlot.Legs, tier, boss);
            lines.Add(new BossPrepLine(BossPrepSlot.Chest, chest.Item, 1, GearGate(chest), BossPrepVerb.Craft, required: true,
                note: "tier " + tier + " chest (armor " + F(chest.Armor) + Resists(chest, boss) + ")", better: Better(BossChainGearSlot.Chest, tier), station: chest.Station, stationLevel: chest.StationLevel));
            lines.Add(new BossPrepLine(BossPrepSlot.Legs, legs.Item, 1, GearGate(legs), BossPrepVerb.Craft, required: true,
                note: "tier " + tier + " legs (armor " + F(legs.Armor) + Resists(legs, boss) + ")", better: Better(BossChainGearSlot.Legs, tier), station: legs.Station, stationLevel: legs.StationLevel));
            armor = chest.Armor + legs.Armor;
        }

        float skill = 0f;
        BossPrepPiece flintArrow = null;
        bool flying = boss.Flying;
        // The weakness search runs only for non-flying bosses; a flying boss always takes
        // BestArrow instead. If either the bow or the arrow comes back null, no Ranged or Ammo
        // line is added at all.
        bool fits = !flying && ArrowExploitsWeakness(boss, out flintArrow);
        if (flying || fits)
        {
            BossPrepPiece bow = BestBow(boss);
            BossPrepPiece arrow = flying ? BestArrow(boss) : flintArrow;
            if (bow != null && arrow != null)
            {
                List<string> bowTies = new List<string>();
                // Every bow reachable before the boss is offered, with no value threshold.
                foreach (BossPrepPiece piece in Ranged)
                {
                    if (piece.Kind == "bow" && piece.Gate < boss.Order)
                    {
                        bowTies.Add(piece.Item);
                    }
                }
                // With AmmoFitRatio 0.5, an arrow worth 52 against the boss lets any reachable
                // arrow worth 26 or more count as an alternative.
                float target = arrow.ValueAgainst(boss) * AmmoFitRatio;
                List<string> ammoTies = new List<string>();
                foreach (BossPrepPiece piece in Ranged)
                {
                    if (piece.Kind == "arrow" && piece.Gate < boss.Order && piece.ValueAgainst(boss) + 0.001f >= target)
                    {
                        ammoTies.Add(piece.Item);
                    }
                }
                string why = flying ? boss.NameRu + " flies: the bow reaches him in the air" : boss.NameRu + " is weak to what " + arrow.Item + " carries (" + Modifiers(boss) + ")";
                lines.Add(new BossPrepLine(BossPrepSlot.Ranged, bow.Item, 1, bow.Gate, BossPrepVerb.Craft, required: flying, note: why, better: bowTies, station: bow.Station, stationLevel: bow.StationLevel));
                // The shown worth adds the bow's damage at index 2, scaled by the boss's pierce
                // multiplier, to the arrow's value.
                lines.Add(new BossPrepLine(BossPrepSlot.Ammo, arrow.Item, flying ? ArrowsMandatory : ArrowsUseful, arrow.Gate, BossPrepVerb.Craft, required: flying,
                    note: arrow.Item + ": worth " + F(arrow.ValueAgainst(boss) + bow.DamageOf(2) * boss.Prep.Multiplier("pierce")) + " a shot from " + bow.Item, better: ammoTies, station: arrow.Station, stationLevel: arrow.StationLevel));
                if (flying)
                {
                    skill = BowSkillFlying;
                }
            }
        }

        // The entry's meal gate is the latest gate among all listed foods, while the Food line
        // itself names only the first food. No foods gives gate 0 and no Food line.
        int mealGate = 0;
        foreach (string food in boss.Prep.Foods)
        {
            mealGate = System.Math.Max(mealGate, BossChainProgression.Gate(food));
        }
        if (boss.Prep.Foods.Count > 0)
        {
            lines.Add(new BossPrepLine(BossPrepSlot.Food, boss.Prep.Foods[0], 3, BossChainProgression.Gate(boss.Prep.Foods[0]), BossPrepVerb.Eat, required: true,
                note: 3 + " units of the tier's food: " + string.Join("/", boss.Prep.Foods), better: boss.Prep.Foods));
        }
        foreach (string drink in boss.Prep.Meads)
        {
            // Utility meads are optional; resist meads in the next loop are required and name the
            // resist status they grant.
            lines.Add(new BossPrepLine(BossPrepSlot.Mead, drink, 2, BossChainProgression.Gate(drink), BossPrepVerb.Brew, required: false,
                note: "utility mead"));
        }
        foreach (string drink in boss.Prep.ResistMeads)
        {
            lines.Add(new BossPrepLine(BossPrepSlot.ResistMead, drink, 2, BossChainProgression.Gate(drink), BossPrepVerb.Brew, required: true,
                note: "resists the " + string.Join("/", boss.Prep.IncomingDamage) + " " + boss.NameRu + " deals (" + ResistEffectOf(drink) + ")"));
        }
        foreach (KeyValuePair<string, int> kit in BossCampKit.Bill)
        {
            bool hammer = string.Equals(kit.Key, "Hammer", System.StringComparison.Ordinal);
            // The Hammer is always asked for once and crafted; every other kit item keeps its
            // count from the bill and is gathered.
            lines.Add(new BossPrepLine(BossPrepSlot.CampKit, kit.Key, hammer ? 1 : kit.Value, BossChainCamp.KitGate(kit.Key), hammer ? BossPrepVerb.Craft : BossPrepVerb.Gather, required: false,
                note: "staging camp 25-40 m from the altar (workbench, roof, fire pit)"));
        }

        // The expected skill comes from boss order; the last argument is the bow skill, which is
        // non-zero only for flying bosses.
        return new BossPrepEntry(boss, tier, lines, armor, mealGate, weaponSkill, ExpectedSkill(boss.Order), skill);
    }

    private static BossPrepPiece BestStarterWeapon(BossChainStep boss)
    {
        BossPrepPiece best = null;
        float bestValue = float.NegativeInfinity;
        foreach (BossPrepPiece piece in Starter)
        {
            // Armour kinds are skipped so only weapons compete; if nothing is reachable, element 0
            // of Starter is used.
            if (piece.Kind == "chest" || piece.Kind == "legs" || piece.Gate >= boss.Order)
            {
                continue;
            }
            float value = piece.ValueAgainst(boss);
            if (value > bestValue + 0.001f)
            {
                best = piece;
                bestValue = value;
            }
        }
        return best ?? Starter[0];
    }

    /// <summary>
    /// Returns the first Starter piece of the kind, or element 0 when none matches.
    /// </summary>
    private static BossPrepPiece StarterPiece(string kind)
    {
        foreach (BossPrepPiece piece in Starter)
        {
            if (piece.Kind == kind)
            {
                return piece;
            }
        }
        return Starter[0];
    }

    /// <summary>
    /// Lists every gear piece in the slot at the given tier or above; tier 0 lists the whole slot.
    /// </summary>
    private static List<string> Better(BossChainGearSlot slot, int tier)
    {
        var pieces = new List<string>();
        foreach (BossChainGearPiece piece in BossChainGear.Pieces)
        {
            if (piece.Slot == slot && piece.Tier >= tier)
            {
                pieces.Add(piece.Item);
            }
        }
        return pieces;
    }

    private static string Resists(BossChainGearPiece piece, BossChainStep boss)
    {
        // Stops at the first resist type the boss also deals, so at most one type is named.
        foreach (string type in piece.Resists)
        {
            if (System.Linq.Enumerable.Contains(boss.Prep.IncomingDamage, type))
            {
                return ", resists " + type;
            }
        }
        return "";
    }

    private static string Modifiers(BossChainStep boss)
    {
        return boss.Prep.Modifiers.Count > 0 ? string.Join(", ", boss.Prep.Modifiers) : "no modifiers";
    }

    /// <summary>
    /// Writes at most one decimal with invariant culture, so 12.34 becomes "12.3" and 20 becomes
    /// "20" whatever the locale.
    /// </summary>
    private static string F(float value)
    {
        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
