/*
 * Binds the point-command options to the BepInEx config file and exposes them as static
 * properties. Each property falls back to a built-in default when read before Initialize. The
 * hotkey is resolved lazily: each read of Key or KeyName calls Resolve, which only does work when
 * the configured string differs from the one last resolved. Between changes, the KeyCode, its name
 * and any Problem text stay cached.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Point command configuration: on switch, hotkey, maximum aiming distance.
/// </summary>
internal static class PointCommandSettings
{
    /// <summary>
    /// Null until Initialize runs; every getter below checks for that with ?. and uses a default.
    /// </summary>
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<string> hotkey;
    private static ConfigEntry<float> maxDistance;

    internal static void Initialize(ConfigFile config)
    {
        enabled = config.Bind(
            "PointCommand", "Enabled", true,
            "Point command: aim at a creature, tree, rock, ore, plant, campfire, bed, door, chest, ship, tombstone or the " +
            "ground and press the hotkey; the companion does what it means (through its existing orders). Hold the key to " +
            "call it to you. Owner only, never while the dialogue is open.");
        hotkey = config.Bind(
            "PointCommand", "Hotkey", "Y",
            "Key NAME of the point command (a letter, F6, F8, F9, Insert, Home, End or Delete). A key the game or this mod " +
            "already uses is refused and the default is used instead (see docs/POINT_COMMAND.md).");
        maxDistance = config.Bind(
            "PointCommand", "MaxDistanceMeters", 60f,
            new ConfigDescription("Farthest object the aim ray may pick, measured from your eyes.",
                new AcceptableValueRange<float>(5f, 120f)));
    }

    /// <summary>On switch.</summary>
    internal static bool Enabled => enabled?.Value ?? true;

    /// <summary>
    /// The fallback 60 matches the bound default. The result always goes through
    /// PointCommandRules.ClampMaxDistance, even when the value came through the 5 to 120 config
    /// range.
    /// </summary>
    internal static float MaxDistance => PointCommandRules.ClampMaxDistance(maxDistance?.Value ?? 60f);

    /// <summary>
    /// The active hotkey, resolved against the keys the game and this mod already own (recomputed only when the
    /// configured entry changes); a refused entry is logged.
    /// </summary>
    internal static KeyCode Key
    {
        get
        {
            Resolve();
            return resolvedKey;
        }
    }

    internal static string KeyName
    {
        get
        {
            Resolve();
            return resolvedName;
        }
    }

    /// <summary>Why the active key is not the configured one, or an empty string.</summary>
    internal static string Problem { get; private set; } = "";

    /// <summary>
    /// Starts as a control character that no typed key name equals, so the very first read always
    /// resolves. resolvedKey and resolvedName both start at Y, so they agree even before that.
    /// </summary>
    private static string resolvedFrom = "\u0001";
    private static KeyCode resolvedKey = KeyCode.Y;
    private static string resolvedName = "Y";

    private static void Resolve()
    {
        var configured = hotkey?.Value ?? "Y";
        // The comparison is ordinal and case-sensitive, so changing "y" to "Y" counts as a new
        // value and resolves again.
        if (string.Equals(configured, resolvedFrom, StringComparison.Ordinal))
        {
            return;
        }

        resolvedFrom = configured;
        resolvedName = PointCommandHotkey.Resolve(configured, out var problem);
        Problem = problem;
        // Parses the name returned by PointCommandHotkey.Resolve, ignoring case. If it is not a
        // KeyCode member, Y is used and this message replaces the Problem that Resolve reported.
        if (!Enum.TryParse(resolvedName, true, out KeyCode parsed))
        {
            parsed = KeyCode.Y;
            resolvedName = "Y";
            Problem = "hotkey '" + configured + "' is not a Unity key name; using " + resolvedName;
        }

        resolvedKey = parsed;
        if (Problem.Length > 0)
        {
            // Logged only when resolution runs, so a bad entry warns once per change rather than
            // on every key check.
            BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.PointCommand").LogWarning(Problem);
        }
    }
}
