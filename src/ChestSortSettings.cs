using System;
using BepInEx.Configuration;
using UnityEngine;
using CoreRuleSet = Altarex.Valheim.LivingCompanion.Core.ChestSortRules;
using CoreHotkeySet = Altarex.Valheim.LivingCompanion.Core.ChestLabelHotkey;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Chest sorting (0.2.6). The companion's own arrangement work: it walks to the chests near its home,
/// takes the stacks of other categories out, puts them into the chest of their own category, merges
/// part-stacks and re-orders each chest by category. Every stack travels through the NPC's pack, so each
/// one is a take-from-one-inventory and add-to-another the game itself handles. Nothing changes what an
/// item is or how much there is of it across the move.
/// </summary>
internal static class ChestSortSettings
{
    /// <summary>
    /// All entries stay null until Initialize runs; every getter below then falls back to the same
    /// default the Bind call uses.
    /// </summary>
    private static ConfigEntry<bool>? enabled;
    private static ConfigEntry<bool>? auto;
    private static ConfigEntry<bool>? labelPad;
    private static ConfigEntry<bool>? preferNear;
    private static ConfigEntry<float>? radius;
    private static ConfigEntry<int>? operations;
    private static ConfigEntry<string>? labelKey;

    internal static void Initialize(ConfigFile config)
    {
        enabled = config.Bind("Storage", "ChestSortEnabled", true,
            "Chest sorting by voice ('отсортируй сундуки', 'sort my chests', 'этот сундук для руды'): the NPC walks to the "
            + "player's chests near its home, takes items out and puts them into the chest of their category (weapons, "
            + "armor, tools, food, ingredients, ore and metal, wood and stone, hides, seeds, potions, other), merging "
            + "stacks and ordering each chest. Every item goes through the NPC's own pack; counts are conserved. false = "
            + "the orders are refused and nothing is ever moved.");
        radius = config.Bind("Storage", "SortRadius", 30f,
            new ConfigDescription("How far from the NPC's home anchor (or from the NPC when it has no home) the sorting looks for chests, metres.",
                new AcceptableValueRange<float>(5f, 60f)));
        auto = config.Bind("Storage", "AutoSort", true,
            "While idle at home (standing at its post, no danger, nothing else ordered) the NPC may tidy chests by "
            + "itself, but ONLY chests the owner already allowed it to put things into (a saved container grant with the "
            + "deposit right). Chests without that right are sorted only on an explicit order. false = only on an "
            + "explicit order.");
        operations = config.Bind("Storage", "SortOperationsPerMinute", 24,
            new ConfigDescription("Upper bound of container operations (take, put, tidy) per minute during sorting; walking time is on top of that. Keeps "
                + "the work calm and the frame time flat.",
                new AcceptableValueRange<int>(6, 60)));
        labelKey = config.Bind("Storage", "ChestLabelKey", "L",
            "Key NAME for labelling a chest by key: look at a chest and press it to cycle its category (weapons, armor, ... "
            + "other, then the 'sort me' drop chest, then no label); hold Shift to go backwards. On a chest that already holds "
            + "items the first press labels it after its contents. A letter, F6, F8, F9, Insert, Home, End or Delete; a key the game, this mod, the remote talk or the point command "
            + "uses is refused and another free letter is used. The label is the same one the voice sets ('this chest is for ore'); "
            + "the chest hover text shows it. See docs/CHEST_SORT.md.");
        preferNear = config.Bind("ChestSort", "PreferNearStations", true,
            "OWN FUNCTION (n134, disclosed in the LC_DIAG journal as 'chest-near' lines): when the companion sorts chests "
            + "and several chests could take a category (chests it may use that carry no label, or an empty chest it claims), it prefers the chest that stands near the station that uses the category: ore and scrap near "
            + "the smelters and the blast furnace, coal near the smelters and the charcoal kiln, ingots and other metals near the forge, wood "
            + "near the workbench and the kiln, stone near the stonecutter, food and cooking ingredients near the cooking stations, the oven and the cauldron, seeds near the garden, meads near "
            + "the fermenter. It reads the stations you built near the chests once per sorting run (no per-frame cost). A label on a chest (sign, voice, label key) always wins over proximity, an item already lying in a chest keeps pulling its kind there, and "
            + "nothing is ever moved out of a chest because of proximity: it only chooses between otherwise equal destinations (and, so that proximity can never empty a labelled chest by a side effect, "
            + "the merging of part-stacks takes no stack out of a labelled chest in a category that has a chest near its station). false = destinations are chosen as before (the roomiest chest, then the chest key) and the merging is as before.");
        global::BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.ChestSort").LogInfo(
            "LC_DIAG chest-near: station-aware chest choice (own function, n134) PreferNearStations=" + preferNear.Value
            + "; once per sorting run the stations near the chests are read; a 'chest-near' event of the LC_DIAG journal tells which stations were found and how many chests they pull");
        labelPad = config.Bind("Storage", "ChestLabelPad", true,
            "Gamepad twin of ChestLabelKey (own function of this mod, 0.3): look at a chest, HOLD the game's alt-keys button (the Block button: "
            + "the left trigger, or the left bumper in controller layout Alternative 1) and press D-pad right for the next label or D-pad left for the previous one; one press, one step, the same cycle and "
            + "the same saved label as the key. The chest hover text then shows the two button glyphs instead of a key. Never acts while a menu, chat, console, inventory, the radial wheel or this mod's "
            + "own windows are open. The game's own use of that chord stays: the small map zooms one step per press (the opposite direction undoes it); the hotbar does not move. false = the label key stays "
            + "keyboard-only and the gamepad hover text shows the label without buttons.");
    }

    internal static bool Enabled => enabled?.Value ?? true;
    /// <summary>
    /// AutoSort and the gamepad label both require Enabled. PreferNearStations does not, but it
    /// only matters during a sorting run.
    /// </summary>
    internal static bool AutoSort => Enabled && (auto?.Value ?? true);
    internal static bool LabelPadEnabled => Enabled && (labelPad?.Value ?? true);
    /// <summary>
    /// Clamped again by the core rule, so a value edited outside the accepted 5..60 range still
    /// stays in range.
    /// </summary>
    internal static float Radius => CoreRuleSet.ClampRadius(radius?.Value ?? 30f);

    /// <summary>Are chest choices informed by the stations around the chests (own function, n134)?</summary>
    internal static bool PreferNearStations => preferNear?.Value ?? true;
    /// <summary>
    /// The rate is clamped to 6..60 per minute, giving 1 to 10 seconds between operations. The
    /// default of 24 gives 60 / 24 = 2.5 s.
    /// </summary>
    internal static float SecondsBetweenOperations => 60f / Math.Max(6, Math.Min(60, operations?.Value ?? 24));

    /// <summary>
    /// The resolved chest-label key. Unparsable values fall back to L; a key that the game, this mod, the remote talk or the point command uses is refused and another free letter is used.
    /// A problem with the configured key is logged as a warning.
    /// </summary>
    internal static KeyCode LabelKey
    {
        get { ResolveKey(); return resolvedKey; }
    }

    /// <summary>The resolved key's Unity name, for the NPC's replies and the hover text.</summary>
    internal static string LabelKeyName
    {
        get { ResolveKey(); return resolvedName; }
    }

    /// <summary>
    /// Inputs of the last resolution. Together with resolvedKey being None, they make the first
    /// read resolve.
    /// </summary>
    private static string resolvedFrom = "\u0001";
    private static string resolvedTalk = "\u0001";
    private static string resolvedPoint = "\u0001";
    private static KeyCode resolvedKey = KeyCode.None;
    private static string resolvedName = "L";

    /// <summary>The reason the configured key was not usable, for hover text and the diagnostics log ("" when it was accepted as configured).</summary>
    internal static string KeyProblem { get; private set; } = "";

    /// <summary>
    /// The result depends on all three keys because a key already taken by remote talk or the point
    /// command is refused. It is re-resolved only when one of them changes, so the warning below is
    /// logged once per change rather than on every read.
    /// </summary>
    private static void ResolveKey()
    {
        string configured = labelKey?.Value ?? "L";
        string talkKey = RemoteTalkSettings.KeyName;
        string pointKey = PointCommandSettings.KeyName;
        if (resolvedKey != KeyCode.None
            && string.Equals(configured, resolvedFrom, StringComparison.Ordinal)
            && string.Equals(talkKey, resolvedTalk, StringComparison.Ordinal)
            && string.Equals(pointKey, resolvedPoint, StringComparison.Ordinal))
        {
            return;
        }
        resolvedFrom = configured;
        resolvedTalk = talkKey;
        resolvedPoint = pointKey;

        // Resolve may hand back a different free letter than configured and explains why in
        // problem.
        resolvedName = CoreHotkeySet.Resolve(configured, talkKey, pointKey, out string problem);
        KeyProblem = problem;
        // If the resolved name is not a Unity KeyCode, L is used instead, and this reason replaces
        // the one Resolve gave.
        if (!Enum.TryParse(resolvedName, true, out KeyCode key) || key == KeyCode.None)
        {
            KeyProblem = "hotkey '" + configured + "' is not a Unity key name; using the default";
            resolvedName = "L";
            Enum.TryParse(resolvedName, true, out key);
        }
        resolvedKey = key;
        if (KeyProblem.Length > 0)
        {
            global::BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.ChestSort").LogWarning("[Storage] ChestLabelKey: " + KeyProblem);
        }
    }
}
