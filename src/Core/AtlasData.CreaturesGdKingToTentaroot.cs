/*
 * Supplies one chunk of creature records and the assembly of the gear list for the static atlas.
 * Creatures4 builds a new array of three fixed entries on each call: a boss, a training dummy and
 * a player-faction summoned root. BuildGear hands the seven gear chunks to Join to form one item
 * collection.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Static atlas of known creatures and items. Pure data.
/// </summary>
public static partial class AtlasData
{
    // =================== Creatures (split into chunks to keep methods small) ===================

    private static AtlasCreature[] Creatures4()
    {
        // Arguments are positional, so their order must match the AtlasCreature constructor
        // exactly. AtlasResist takes ten modifiers in a fixed order. Each loadout entry pairs an
        // id with a slot through CI. The root gets one weapon in RandomWeapon and two candidate
        // shields in RandomShield. Only the boss has a trophy, a biome and the value 1; the other
        // two have an empty trophy, None biomes, -1 and "none".
        return new[]
        {
            new AtlasCreature("gd_king", "$enemy_gdking", "Древний", AtlasFaction.Boss, "", true, "boss_gdking", "defeated_gdking", 2500f, 5f, 6f, false, false, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.VeryWeak, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Immune), 50f, 9999f, 9999f, false, false, true, 0f, true, true, false, false, new[] { CI("gd_king_rootspawn", AtlasLoadoutSlot.Default), CI("gd_king_scream", AtlasLoadoutSlot.Default), CI("gd_king_shoot", AtlasLoadoutSlot.Default), CI("gd_king_stomp", AtlasLoadoutSlot.Default) }, "TrophyTheElder", AtlasBiomeSet.BlackForest, AtlasBiomeSet.None, AtlasBiomeSet.None, 1, "boss altar"),
            new AtlasCreature("piece_TrainingDummy", "$piece_trainingdummy", "М.А.Н.Е.К.Е.Н.", AtlasFaction.TrainingDummy, "", false, "", "", 2500f, 0f, 0f, false, false, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal), 30f, 0f, 10f, false, false, true, 0f, false, false, false, false, new[] { CI("TrainingDummy_attack", AtlasLoadoutSlot.Default), CI("TrainingDummy_attack2", AtlasLoadoutSlot.Default), CI("TrainingDummy_attack3", AtlasLoadoutSlot.Default), CI("TrainingDummy_throw", AtlasLoadoutSlot.Default) }, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none"),
            new AtlasCreature("staff_greenroots_tentaroot", "$enemy_summonedroot", "Призванный корень", AtlasFaction.Players, "", false, "", "", 250f, 0f, 0f, false, false, false, false, new AtlasResist(AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Ignore, AtlasModifier.Ignore, AtlasModifier.Resistant, AtlasModifier.Normal, AtlasModifier.Normal, AtlasModifier.Immune, AtlasModifier.Normal), 30f, 30f, 20f, false, false, true, 0f, false, false, false, false, new[] { CI("staff_greenroots_tentaroot_attack", AtlasLoadoutSlot.RandomWeapon), CI("ShieldWood", AtlasLoadoutSlot.RandomShield), CI("ShieldBronzeBuckler", AtlasLoadoutSlot.RandomShield) }, "", AtlasBiomeSet.None, AtlasBiomeSet.None, AtlasBiomeSet.None, -1, "none"),
        };
    }

    /// <summary>
    /// The seven chunks are listed in index order. A new GearN chunk only reaches the combined
    /// result if it is added to this call.
    /// </summary>
    private static AtlasItem[] BuildGear()
        => Join(Gear0(), Gear1(), Gear2(), Gear3(), Gear4(), Gear5(), Gear6());
}
