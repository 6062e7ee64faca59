/*
 * Puts extended ore sources behind a Harvest config switch and checks prefab data against mineral
 * rules. ResourceOreSettings binds the switch and pushes its value into
 * NativeToolGate.StonePickaxeAdmitted when Initialize runs and on every change. ResourceOreNative
 * accepts a drop table only if it has exactly one entry that passes ResourceOreDropRules and
 * points at the registered prefab for the requested output. TryReadShell accepts a registered
 * Destructible that spawns exactly one mineral rock kind. It reports that rock's drop table and
 * the higher of the two tool tiers.
 */
using System;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class ResourceOreSettings
{
    private static ConfigEntry<bool> enabled;

    /// <summary>
    /// Reads false until Initialize has bound the entry, so any check made before config setup sees
    /// the feature as off.
    /// </summary>
    internal static bool Enabled => enabled?.Value ?? false;

    internal static void Initialize(ConfigFile config)
    {
        enabled = config.Bind(
            "Harvest",
            "ExtendedOreSourcesEnabled",
            false,
            "Enable native singleton zero-weight mineral drops, registered deposit shells and a held stock stone pickaxe. Default off; uses the existing harvest worker and tool-tier checks.");
        // Apply runs once right after binding, so the gate matches the stored value, and again on
        // each SettingChanged.
        Apply();
        enabled.SettingChanged += delegate
        {
            Apply();
        };
    }

    private static void Apply()
    {
        NativeToolGate.StonePickaxeAdmitted = Enabled;
    }
}

// Prefab snapshots only.
internal static class ResourceOreNative
{
    /// <summary>
    /// Upper bound for accepted tool tiers: a tier outside 0 to 16 on the destructible or on the
    /// spawned rock rejects the prefab.
    /// </summary>
    private const int MaximumTier = 16;

    internal static bool AllowsSingletonZero(DropTable table, string output)
    {
        // While the setting is off everything is rejected, as is any table with zero or several
        // drops.
        if (!ResourceOreSettings.Enabled || table == null
            || table.m_drops == null || table.m_drops.Count != 1)
            return false;

        var data = table.m_drops[0];
        // The literal 1 is the drop count confirmed above. The entry's weight and stack range, and
        // the table's drop range and chance, complete the rule check.
        if (!ResourceOreDropRules.AllowsSingletonZero(
            1, data.m_weight, data.m_stackMin, data.m_stackMax,
            table.m_dropMin, table.m_dropMax, table.m_dropChance))
            return false;

        GameObject entry = data.m_item;
        // Unity's implicit bool rejects missing or destroyed objects. The item must be named
        // exactly output, carry ItemDrop, and be the same object ZNetScene holds under that name.
        return entry
            && entry.name == output
            && entry.GetComponent<ItemDrop>()
            && ZNetScene.instance
            && ZNetScene.instance.GetPrefab(output) == entry;
    }

    internal static bool TryReadShell(ZNetScene scene, GameObject prefab,
        out Destructible shell, out DropTable drops, out int tier)
    {
        // Out values are reset first, so every false return leaves shell and drops null and tier
        // at -1.
        shell = null;
        drops = null;
        tier = -1;
        // The prefab must be the registered instance of its own name and must carry no Piece,
        // Plant or WearNTear component.
        if (!ResourceOreSettings.Enabled || !scene
            || !prefab
            || scene.GetPrefab(prefab.name) != prefab
            || prefab.GetComponent<Piece>()
            || prefab.GetComponent<Plant>()
            || prefab.GetComponent<WearNTear>())
            return false;

        Destructible candidate = prefab.GetComponent<Destructible>();
        // Trees and tiers outside 0 to MaximumTier are excluded, and the destructible's damage
        // modifiers must pass the mineral check.
        if (!candidate
            || candidate.m_destructibleType == DestructibleType.Tree
            || candidate.m_minToolTier < 0
            || candidate.m_minToolTier > MaximumTier
            || !Mineral(candidate.m_damages))
            return false;

        GameObject spawn = candidate.m_spawnWhenDestroyed;
        // The spawned object must exist, differ from the prefab itself, and be registered under
        // its own name.
        if (!spawn
            || spawn == prefab
            || scene.GetPrefab(spawn.name) != spawn)
            return false;

        MineRock vein = spawn.GetComponent<MineRock>();
        MineRock5 deposit = spawn.GetComponent<MineRock5>();
        int shellTier;
        // Exactly one of MineRock and MineRock5 must be present and pass the mineral check; a
        // spawn carrying both or neither is rejected.
        if (vein && !deposit && Mineral(vein.m_damageModifiers))
        {
            drops = vein.m_dropItems;
            shellTier = vein.m_minToolTier;
        }
        else if (deposit && !vein && Mineral(deposit.m_damageModifiers))
        {
            drops = deposit.m_dropItems;
            shellTier = deposit.m_minToolTier;
        }
        else
            return false;

        // An empty table, or one with more than 128 entries, rejects the shell. drops is cleared
        // so the false return carries no table.
        const int MaximumDrops = 128;
        if (shellTier < 0 || shellTier > MaximumTier
            || drops == null
            || drops.m_drops == null || drops.m_drops.Count == 0
            || drops.m_drops.Count > MaximumDrops)
        {
            drops = null;
            return false;
        }

        // The reported tier is the stricter of the two. For example, a shell tier of 0 with a
        // spawned rock tier of 2 gives 2.
        tier = Math.Max(candidate.m_minToolTier, shellTier);
        shell = candidate;
        return true;
    }

    private static bool Mineral(HitData.DamageModifiers damage)
    {
        // Each modifier is passed as its enum name string, in pickaxe, chop, blunt, slash, pierce
        // order.
        return ResourceOreDropRules.MineralDamage(
            damage.m_pickaxe.ToString(),
            damage.m_chop.ToString(),
            damage.m_blunt.ToString(),
            damage.m_slash.ToString(),
            damage.m_pierce.ToString());
    }
}
