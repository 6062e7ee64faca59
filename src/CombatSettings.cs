/*
 * Binds the companion's combat options in the "Combat" section and exposes each as a static flag
 * that reads the entry's live value at every access. Nine options are bound, two of them opt-in,
 * plus a migration marker. On a start where the marker is false, Initialize forces seven options
 * on once, sets the marker and saves the file. Before Initialize runs, every flag returns its
 * declared default, so callers may read the flags at any time.
 */
using System;
using BepInEx.Configuration;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// The combat-robustness options (default ON as of 2026-10-10; disable any of them with the
/// existing key in LivingCompanion.cfg). False keeps the shipped behaviour exactly.
/// Each setting is consumed only at its live decision point, so flipping one has immediate effect.
/// </summary>
internal static class CombatSettings
{
    /// <summary>
    /// Null until Initialize binds them; the flags below fall back to defaults while they are null.
    /// </summary>
    private static ConfigEntry<bool> byResistance;
    private static ConfigEntry<bool> loadoutByThreats;
    private static ConfigEntry<bool> targetPriority;
    private static ConfigEntry<bool> ammoByWeakness;
    private static ConfigEntry<bool> rangedKiting;
    private static ConfigEntry<bool> recoverAmmo;
    private static ConfigEntry<bool> supplyAware;
    private static ConfigEntry<bool> fightOrAvoid;
    private static ConfigEntry<bool> creatureTactics;
    /// <summary>
    /// Marker entry only; it gates the one-time switch-on and is never read as an option.
    /// </summary>
    private static ConfigEntry<bool> defaultsApplied;

    internal static void Initialize(ConfigFile config)
    {
        byResistance = config.Bind("Combat", "WeaponByResistance", true,
            "While engaged with a creature the companion scores its melee/ranged candidates by expected damage against that creature's REAL damage modifiers (weak / resistant / immune per type) and switches weapon only when the other one is clearly better (35 % margin, 12 s hysteresis, never during an attack, block, dodge or swim): a mace against skeletons, a spear against a troll. false keeps the standard weapon choice exactly.");
        loadoutByThreats = config.Bind("Combat", "LoadoutByThreats", true,
            "The value of a shield is scaled by the number and size of the threats (a crowd makes the shield+one-hander worth more, a lone opponent with small hits makes the two-hander worth more). false keeps the standard loadout choice exactly.");
        targetPriority = config.Bind("Combat", "TargetPriority", true,
            "With several opponents the companion prefers archers, then shamans/casters, then brutes for its ATTACK (a bonus on top of the existing threat score; with a melee weapon only for opponents within 10 m). Which windup it defends against is never changed. false keeps the existing target choice exactly.");
        // Defaults to false and is not touched by the migration, so it stays off unless the player
        // turns it on.
        ammoByWeakness = config.Bind("Combat", "AmmoByWeakness", false,
            "Opt-in: the arrow/bolt stack is chosen by the enemy's real weaknesses (fire, frost, poison, spirit ammunition) and the cheapest stack that still kills within three shots is used against weak enemies; bosses and crowds get the best stack. false keeps the strongest-stack choice.");
        rangedKiting = config.Bind("Combat", "RangedKiting", true,
            "With a bow or crossbow in hand the companion steps back from a melee opponent that closes in (short bounded steps along the clearest heading, towards the commander when possible, never into water or off a ledge) and shoots in between. Not during a campaign hunt / boss phase (its director places the companion). The Ranged stance always does this; false limits it to that stance.");
        // Opt-in like AmmoByWeakness and likewise outside the migration.
        recoverAmmo = config.Bind("Combat", "RecoverAmmo", false,
            "Opt-in: after a fight the companion walks to fired arrows/bolts lying nearby (stock item drops of its own ammunition family, at most 10 per fight, within 90 s) and picks them up with the stock pickup. false leaves them where they fell.");
        supplyAware = config.Bind("Combat", "SupplyAware", true,
            "In a fight the companion drinks a carried health / stamina mead when hurt or exhausted (and frost / poison resistance mead when freezing or poisoned); with several opponents it retreats a little earlier. Carried potions never lower the retreat threshold. Not during a campaign hunt / boss phase (its director drinks). false keeps the plain flee thresholds and no potion use.");
        fightOrAvoid = config.Bind("Combat", "FightOrAvoid", true,
            "A fight the companion would START on its own (attack-first permission) is declined when the opponent is clearly stronger (time to die vs time to kill) or a boss. Fights forced on the companion, a campaign hunt and the commander's explicit target keep the certified rules. false never declines.");
        creatureTactics = config.Bind("Combat", "CreatureTactics", true,
            "The creature tactics model (real attack data of the opponent) may reorder block and dodge when both are acceptable (area/projectile attacks: dodge; a single physical blow the shield stops: block). It never grants an attack. The same real attack data drive the per-enemy tactics: a pack's healer (a zero-damage support ability) is attacked first (with TargetPriority), a slow opponent whose worst hit is too heavy to trade is fought with the bow from range and run from (bow distance up to 14 m), a fight the bow can win from range is not declined, and the companion leaves the reach of an opponent whose worst hit would kill it now. Never against a boss; not during a campaign hunt / boss phase. false keeps the existing defence, weapon and target choice.");
        defaultsApplied = config.Bind("Combat", "DefaultsApplied20261010", false,
            "Migration marker, not a setting: the first run of this version switches WeaponByResistance, LoadoutByThreats, TargetPriority, RangedKiting, SupplyAware, FightOrAvoid and CreatureTactics on once (the new defaults; older versions saved false) and sets this to true. Switch any of them off again afterwards if you want; it is not reset.");
        // Once the marker is true the saved values are left as they are, so options switched off
        // afterwards stay off.
        if (defaultsApplied.Value)
            return;
        try
        {
            // Overwrites the seven saved values even when they were false; AmmoByWeakness and
            // RecoverAmmo keep what the file holds.
            byResistance.Value = true;
            loadoutByThreats.Value = true;
            targetPriority.Value = true;
            rangedKiting.Value = true;
            supplyAware.Value = true;
            fightOrAvoid.Value = true;
            creatureTactics.Value = true;
            // The marker is set with the same save, so the switch-on normally happens once; an
            // exception is swallowed, and a marker that never reached the file repeats the
            // migration next start.
            defaultsApplied.Value = true;
            config.Save();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each fallback equals the default passed to Bind above, so flags read before Initialize match
    /// a fresh config file.
    /// </summary>
    internal static bool WeaponByResistance => byResistance?.Value ?? true;
    internal static bool LoadoutByThreats => loadoutByThreats?.Value ?? true;
    internal static bool TargetPriority => targetPriority?.Value ?? true;
    /// <summary>
    /// False before binding, matching its opt-in default.
    /// </summary>
    internal static bool AmmoByWeakness => ammoByWeakness?.Value ?? false;
    internal static bool RangedKiting => rangedKiting?.Value ?? true;
    internal static bool RecoverAmmo => recoverAmmo?.Value ?? false;
    internal static bool SupplyAware => supplyAware?.Value ?? true;
    internal static bool FightOrAvoid => fightOrAvoid?.Value ?? true;
    internal static bool CreatureTactics => creatureTactics?.Value ?? true;
}
