/*
 * Binds the companion's own settings in one config section and copies each value into a static
 * policy class, so that other code reads the policies rather than the config entries. Initialize
 * binds all thirteen entries, attaches a SettingChanged handler to each that pushes only that
 * value again, and ends by calling Apply, which pushes every value once. Until Initialize has run,
 * the getters return the same defaults the bindings use: true for every switch, 100 health, 150
 * stamina and 2.5 for carry weight. The three numeric values go through a Resolve method of their
 * rules class before any policy receives them.
 */
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
  // Own settings of the companion (section "Companion"). Every switch is
  // pushed to its policy at start and again whenever it changes.
  internal static class CompanionSettings {
    /// <summary>
    /// Every entry below is bound under this one section name. BepInEx stores a value by section
    /// and key, so renaming the section or any key makes previously saved values unreadable, and
    /// the defaults apply again.
    /// </summary>
    private const string Section = "Companion";
    /// <summary>
    /// Each entry is null until Initialize binds it, and every getter below checks for that null
    /// before reading Value.
    /// </summary>
    private static ConfigEntry<bool> knowsAll;
    private static ConfigEntry<bool> alwaysRested;
    private static ConfigEntry<bool> stationNoRoof;
    private static ConfigEntry<bool> fastCraft;
    private static ConfigEntry<bool> eternalOwnFire;
    private static ConfigEntry<bool> workWithoutStamina;
    private static ConfigEntry<bool> noWetCold;
    private static ConfigEntry<bool> arrowsWithCap;
    private static ConfigEntry<bool> silentAim;
    private static ConfigEntry<bool> magicBullets;
    /// <summary>
    /// These three float entries carry an AcceptableValueRange, so BepInEx clamps them to 75..500
    /// for health, 100..500 for stamina and 1..3 for the carry multiplier before this class reads
    /// them.
    /// </summary>
    private static ConfigEntry<float> baseHealth;
    private static ConfigEntry<float> baseStamina;
    private static ConfigEntry<float> carryMultiplier;

    /// <summary>
    /// Needs the plugin's ConfigFile, and must be called before any policy is relied on. The steps
    /// run in a fixed order: bind every entry, attach the change handlers, then push the current
    /// values through Apply.
    /// </summary>
    internal static void Initialize(ConfigFile config) {
      // The second argument is the default written to a new config file, and the last argument is
      // the text shown next to the key. Only the key and the stored value are read back.
      CompanionSettings.knowsAll = config.Bind(CompanionSettings.Section, "KnowsAllRecipes",
        true,
        "The companion knows every building piece and recipe the installed game has, not only the ones its commander has learned (Player.HaveRequirements IsKnown). Real limits stay: the crafting station and its level, the materials in the pack, the hammer's own table, the owner's Build and Craft rights and the boss-chain progression guard. false = a piece must be known to the commander.");
      CompanionSettings.alwaysRested = config.Bind(CompanionSettings.Section, "AlwaysRested",
        true, "The companion always has the stock Rested effect (Бодрость): it is refreshed before it runs out, with the stock regeneration and skill bonuses of the effect and nothing invented. false = the effect is earned by resting at a fire and runs out as in the stock game.");
      // The lower bounds of 75 for health and 100 for stamina come from the descriptions
      // themselves: a lower maximum would stop saved companions from loading, so the range rejects
      // such values instead of passing them on.
      CompanionSettings.baseHealth = config.Bind(CompanionSettings.Section, "BaseHealth",
        100f, new ConfigDescription(
          "The companion's maximum health without food (the player's value is not touched). Food adds on top. The old fixed value was 75; a lower value is not allowed because saved companions would no longer load. A body saved with a lower maximum keeps its current health and heals naturally up to the new one.",
          new AcceptableValueRange<float>(75f, 500f)));
      CompanionSettings.baseStamina = config.Bind(CompanionSettings.Section, "BaseStamina",
        150f, new ConfigDescription(
          "The companion's maximum stamina without food (the player's value is not touched). Food adds on top. The old fixed value was 100; a lower value is not allowed because saved companions would no longer load. Lowering it later clamps a saved stamina that no longer fits; raising it never refills.",
          new AcceptableValueRange<float>(100f, 500f)));
      // Like every switch after it, this one only sets a flag on its policy. The roof exemption
      // itself is done wherever CompanionStationPolicy.NoRoof is read.
      CompanionSettings.stationNoRoof = config.Bind(CompanionSettings.Section, "StationNoRoof",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): the companion may craft, repair and upgrade at a crafting station (workbench, forge, ...) even when the stock check CraftingStation.CheckUsable fails only because the station has no roof or too little cover (m_craftRequireRoof, Cover.GetCoverForPoint), and it never builds a shelter over a station for itself. Only the roof rule is lifted: the fire rule, the station kind and level, the reach, wards, materials and the owner's rights stay, and so do the roof rules of a smelter, kiln or other machine and your own use of any station. false = the stock roof rule for the companion too (a roofed station is needed, or it builds a shelter).");
      CompanionSettings.carryMultiplier = config.Bind(CompanionSettings.Section, "CarryMultiplier",
        2.5f, new ConfigDescription(
          "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): the companion's real maximum carry weight (the stock 300 plus the belt of strength and the world's carry-weight rate, CompanionHumanoid.MaxCarryWeight) is multiplied by this number. Every load planner, the pickup guards, the overload flag and the encumbrance of its body read the same number. 1 = the stock limit (cheat off), 3 = three times as much. Your own carry weight is not touched.",
          new AcceptableValueRange<float>(1f, 3f)));
      CompanionSettings.fastCraft = config.Bind(CompanionSettings.Section, "FastCraft",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): the companion's own crafting and repair at a station finish about four times faster: the craft wait (the stock InventoryGui.m_craftDuration, 2 s) is cut to a quarter with a floor of 0.4 s and the hold at the station before one repair (1 s) to a quarter with a floor of 0.25 s. Materials, station kind and level, roof/fire rules, wards, the owner's rights, the write-ahead journal and its read-back are unchanged, and the physics waits of the building engine are not shortened. false = the stock timers.");
      CompanionSettings.eternalOwnFire = config.Bind(CompanionSettings.Section, "EternalOwnFire",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): a fire the COMPANION built itself (campfire, camp fire pit, boss camp fire, hearth: any Fireplace that carries the operation marker of its building engine or station builder) never runs out of fuel: when its fuel falls below half it is set back to the fire's own maximum, without wood taken from anywhere. Fires you built, fires of the world and every other piece are never touched. false = the stock fuel burn-down.");
      CompanionSettings.workWithoutStamina = config.Bind(CompanionSettings.Section, "WorkWithoutStamina",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): outside a fight the companion spends no stamina: work (harvesting, mining, hauling, crafting, building, planting), running and sprinting after you, jumps and the over-weight drain are free. Combat stays honest and has priority: as soon as there is a fight (a hostile in view that can harm it, a combat target, a defended threat, a hit taken, a roll, a raised block, a bow draw, a crossbow reload, a swing at a creature) EVERY action costs its stock stamina, running, sprinting, repositioning and jumps included, until 5 seconds after the last sign of the fight, and swimming always stays honest (the swim drain and drowning). The quote, owner and rate checks of every debit still run; only the subtraction is skipped. false = every action costs its stock stamina.");
      CompanionSettings.noWetCold = config.Bind(CompanionSettings.Section, "NoWetCold",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): the companion ignores the Wet and Cold environment effects in its own environment logic: no Wet or Cold status effect, no shelter or warmth need and no refused rest because of rain or cold. Freezing is ignored too EXCEPT in the Mountain and the Deep North, where it stays as honest as before (the stock effect, the danger flag, the search for warmth; a frost resistance mead or frost-resistant gear still protect). In the Mountain and Deep North the Cold that the stock formula derives from freezing weather (at a fire without shelter, or in a shelter without a fire) is hidden too; only Freezing itself stays honest. In water (wading or swimming) the stock Wet stays on the body until it is out of the water; the companion's own logic does not count it. Hunger, poison, fire, smoke and drowning are unchanged. false = the stock weather effects for the companion too.");
      CompanionSettings.arrowsWithCap = config.Bind(CompanionSettings.Section, "ArrowsWithCap",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): arrows and bolts the companion shoots are given back so that a stack of the ammunition it ALREADY carries does not fall below min(20, what the stack held before the shot): at most 100 are given back per companion per in-game day (the count restarts when the game restarts), never ammunition it never had, and an arrow taken, given away or dropped is never refilled. Spending a stack above 20 and everything past the daily 100 stays honest. false = every arrow is spent.");
      CompanionSettings.silentAim = config.Bind(CompanionSettings.Section, "SilentAim",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): the companion's own bow and crossbow shots at its own combat target leave in the perfect direction: at the target's upper chest (humanoids) or middle (other creatures), led by the target's velocity over the flight time and lifted for the drop of the arrow, with the stock random spread removed. The flight is computed with the stock speed, gravity and drag of the arrow or bolt; the speed itself, the damage, the ammunition and the stock collision are unchanged. Never the player, a tamed animal or anything the game does not count as the companion's enemy (BaseAI.IsEnemy: game animals such as deer and boar DO count, a peaceful Dverger does not); no solution (out of reach) = the stock shot. Your own shots are not touched. Чит: бесшумный аимбот лука/арбалета компаньона. false = the stock aim.");
      CompanionSettings.magicBullets = config.Bind(CompanionSettings.Section, "MagicBullets",
        true, "OWN FUNCTION, a disclosed cheat (owner, 11 Oct 2026): the companion's own arrows and bolts home onto the target of the shot while they fly, turning at most 720 degrees per second and keeping their speed, only while that target is alive, still counted by the game as the companion's enemy (BaseAI.IsEnemy: game animals such as deer and boar DO count), in front of the arrow, in a clear line and within what the arrow can still fly before its life ends. A wall pauses the homing and the stock collision of the projectile is never changed, so nothing passes through walls; it never homes onto the player, a tamed animal or anything that is not the shot's own target. Your own arrows are not touched. Чит: самонаводящиеся стрелы и болты компаньона. false = the stock flight.");
      // Every handler reads through the public getter, not through the entry's Value, so a policy
      // receives the same resolved value that Apply would give it.
      CompanionSettings.knowsAll.SettingChanged += delegate { CompanionKnowledgePolicy.KnowsAllRecipes = CompanionSettings.KnowsAllRecipes; };
      CompanionSettings.alwaysRested.SettingChanged += delegate { SitPolicy.AlwaysRested = CompanionSettings.AlwaysRested; };
      // The vitals policy takes health and stamina in a single call. Each of these two handlers
      // therefore passes its own new value together with the other value that
      // CompanionVitalsPolicy already holds. For example, if health changes from 100 to 200 while
      // the policy holds 150 stamina, the call is Apply(200, 150), and the stamina entry is not
      // read again.
      CompanionSettings.baseHealth.SettingChanged += delegate { CompanionVitalsPolicy.Apply(CompanionSettings.BaseHealth, CompanionVitalsPolicy.BaseStamina); };
      CompanionSettings.baseStamina.SettingChanged += delegate { CompanionVitalsPolicy.Apply(CompanionVitalsPolicy.BaseHealth, CompanionSettings.BaseStamina); };
      CompanionSettings.stationNoRoof.SettingChanged += delegate { CompanionStationPolicy.NoRoof = CompanionSettings.StationNoRoof; };
      // The carry limit goes through CarryLimitPolicy.Apply instead of a field assignment. The
      // value first passes through CarryLimitRules.ResolveMultiplier inside the CarryMultiplier
      // getter.
      CompanionSettings.carryMultiplier.SettingChanged += delegate { CarryLimitPolicy.Apply(CompanionSettings.CarryMultiplier); };
      CompanionSettings.fastCraft.SettingChanged += delegate { FastCraftPolicy.Enabled = CompanionSettings.FastCraft; };
      CompanionSettings.eternalOwnFire.SettingChanged += delegate { OwnFirePolicy.Eternal = CompanionSettings.EternalOwnFire; };
      CompanionSettings.workWithoutStamina.SettingChanged += delegate { WorkStaminaPolicy.Free = CompanionSettings.WorkWithoutStamina; };
      CompanionSettings.noWetCold.SettingChanged += delegate { NoWetColdPolicy.Enabled = CompanionSettings.NoWetCold; };
      CompanionSettings.arrowsWithCap.SettingChanged += delegate { AmmoFloorPolicy.Enabled = CompanionSettings.ArrowsWithCap; };
      // SilentAim and MagicBullets set two separate fields on the same AimAssistPolicy. Switching
      // one of them leaves the other unchanged.
      CompanionSettings.silentAim.SettingChanged += delegate { AimAssistPolicy.SilentAim = CompanionSettings.SilentAim; };
      CompanionSettings.magicBullets.SettingChanged += delegate { AimAssistPolicy.MagicBullets = CompanionSettings.MagicBullets; };
      // This first push gives every policy a value even if no setting changes during the session.
      // Without it, the policies would keep their own initial values until the first edit.
      CompanionSettings.Apply();
    }

    /// <summary>
    /// A null entry means Initialize has not run yet. Treating null as true makes every switch read
    /// as on until then, which matches the bound default of each switch.
    /// </summary>
    internal static bool KnowsAllRecipes => CompanionSettings.knowsAll == null || CompanionSettings.knowsAll.Value;
    internal static bool AlwaysRested => CompanionSettings.alwaysRested == null || CompanionSettings.alwaysRested.Value;
    internal static bool StationNoRoof => CompanionSettings.stationNoRoof == null || CompanionSettings.stationNoRoof.Value;
    /// <summary>
    /// The fallback of 2.5 also passes through ResolveMultiplier. Because of that, the path before
    /// binding and the path after binding yield a value resolved by the same rule.
    /// </summary>
    internal static float CarryMultiplier => CarryLimitRules.ResolveMultiplier(CompanionSettings.carryMultiplier == null ? 2.5f : CompanionSettings.carryMultiplier.Value);
    internal static bool FastCraft => CompanionSettings.fastCraft == null || CompanionSettings.fastCraft.Value;
    internal static bool EternalOwnFire => CompanionSettings.eternalOwnFire == null || CompanionSettings.eternalOwnFire.Value;
    internal static bool WorkWithoutStamina => CompanionSettings.workWithoutStamina == null || CompanionSettings.workWithoutStamina.Value;
    internal static bool NoWetCold => CompanionSettings.noWetCold == null || CompanionSettings.noWetCold.Value;
    internal static bool ArrowsWithCap => CompanionSettings.arrowsWithCap == null || CompanionSettings.arrowsWithCap.Value;
    internal static bool SilentAim => CompanionSettings.silentAim == null || CompanionSettings.silentAim.Value;
    internal static bool MagicBullets => CompanionSettings.magicBullets == null || CompanionSettings.magicBullets.Value;
    /// <summary>
    /// The health and stamina fallbacks of 100 and 150 match the defaults of their bindings. Both
    /// also pass through CompanionVitalsRules, so callers never see an unresolved number.
    /// </summary>
    internal static float BaseHealth => CompanionVitalsRules.ResolveBaseHealth(CompanionSettings.baseHealth == null ? 100f : CompanionSettings.baseHealth.Value);
    internal static float BaseStamina => CompanionVitalsRules.ResolveBaseStamina(CompanionSettings.baseStamina == null ? 150f : CompanionSettings.baseStamina.Value);

    /// <summary>
    /// Pushes every setting at once and is called only at the end of Initialize. The individual
    /// change handlers cover all later updates.
    /// </summary>
    private static void Apply() {
      CompanionKnowledgePolicy.KnowsAllRecipes = CompanionSettings.KnowsAllRecipes;
      SitPolicy.AlwaysRested = CompanionSettings.AlwaysRested;
      CompanionStationPolicy.NoRoof = CompanionSettings.StationNoRoof;
      CarryLimitPolicy.Apply(CompanionSettings.CarryMultiplier);
      FastCraftPolicy.Enabled = CompanionSettings.FastCraft;
      OwnFirePolicy.Eternal = CompanionSettings.EternalOwnFire;
      WorkStaminaPolicy.Free = CompanionSettings.WorkWithoutStamina;
      NoWetColdPolicy.Enabled = CompanionSettings.NoWetCold;
      AmmoFloorPolicy.Enabled = CompanionSettings.ArrowsWithCap;
      AimAssistPolicy.SilentAim = CompanionSettings.SilentAim;
      AimAssistPolicy.MagicBullets = CompanionSettings.MagicBullets;
      // Unlike the two vitals handlers, this call passes both values freshly read from the
      // settings, so health and stamina are resolved and applied together.
      CompanionVitalsPolicy.Apply(CompanionSettings.BaseHealth, CompanionSettings.BaseStamina);
    }
  }
}
