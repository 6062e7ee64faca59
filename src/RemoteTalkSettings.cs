/*
 * Binds the BepInEx entries for remote talk and alerts, and exposes their values. Each property
 * falls back to a default when Initialize has not yet bound the entry. The hotkey is resolved
 * lazily against the point-command key and cached until either key string changes. Both Key and
 * KeyName run that resolution before returning.
 */
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>The remote-talk and alert-ping settings (BepInEx F1).</summary>
internal static class RemoteTalkSettings
{
   private static ConfigEntry<bool>? enabled;
   private static ConfigEntry<bool>? radioToChat;
   private static ConfigEntry<bool>? minimapPing;
   private static ConfigEntry<string>? hotkey;
   private static ConfigEntry<string>? alertLevel;
   private static ConfigEntry<float>? expiry;

   /// <summary>Why the configured key had to be refused, empty when it was accepted
   /// (written to the log when the key is resolved).</summary>
   internal static string Problem { get; private set; } = "";

   internal static void Initialize(ConfigFile config)
   {
      enabled = config.Bind("RemoteTalk", "Enabled", true,
         "Remote talk: press the hotkey, type one short phrase and the companion gets it from any distance "
         + "(only orders that need no proximity; replies come as a radio line). Singleplayer only.");
      hotkey = config.Bind("RemoteTalk", "Hotkey", "H",
         "Key NAME that opens the one-line text box (a letter, F6, F8, F9, Insert, Home, End or Delete). "
         + "A key the game, this mod or the point command uses is refused and another free letter is used "
         + "(see docs/REMOTE_TALK.md).");
      // BepInEx enforces the 1–120 range shown in F1. QueueTtlSeconds still passes the value
      // through RemoteTalkRules.ClampExpiryMinutes before multiplying by 60, so the default 20
      // gives 1200 seconds.
      expiry = config.Bind("RemoteTalk", "QueueExpiryMinutes", 20f,
         new ConfigDescription("Minutes an order for a companion that is not loaded stays stored (in world time) "
            + "before it expires unexecuted (at most 4 orders wait per companion).",
            new AcceptableValueRange<float>(1f, 120f)));
      radioToChat = config.Bind("RemoteTalk", "RadioToChat", true,
         "Also write the radio lines into the chat log (they always appear in the top-left message area).");

      alertLevel = config.Bind("Alerts", "Level", "Important",
         new ConfigDescription("What the companion pings you about on its own at any distance: Off, Important "
            + "(fight, health, breakage, food, stuck, base threat) or All (also finds, finished tasks, shelter).",
            new AcceptableValueList<string>("Off", "Important", "All")));
      minimapPing = config.Bind("Alerts", "MinimapPing", true,
         "Show a short-lived marker on your map where an important alert or a rare find happened "
         + "(never saved, never one of your own pins).");
   }

   /// <summary>
   /// These defaults apply only while the entries are unbound.
   /// </summary>
   internal static bool Enabled => enabled?.Value ?? true;
   internal static bool RadioToChat => radioToChat?.Value ?? true;
   internal static bool MinimapPing => minimapPing?.Value ?? true;

   /// <summary>Order lifetime in seconds (minutes kept clamped, a hand-edited file can say more).</summary>
   internal static double QueueTtlSeconds
      => RemoteTalkRules.ClampExpiryMinutes(expiry?.Value ?? 20f) * 60d;

   internal static RemoteAlertLevel AlertLevel
   {
      get
      {
         // An unbound entry returns the value last set. A bound entry whose text fails to parse
         // returns Important.
         if (alertLevel is null) return fallbackLevel;
         return RemoteAlertRules.TryParseLevel(alertLevel.Value, out var value) ? value : RemoteAlertLevel.Important;
      }
      set
      {
         // The fallback is stored even when the entry is bound, so the unbound path returns the
         // last level set. Any level other than All or Off is written as "Important".
         fallbackLevel = value;
         if (alertLevel is not null) alertLevel.Value = value switch
         {
            RemoteAlertLevel.All => "All",
            RemoteAlertLevel.Off => "Off",
            _ => "Important",
         };
      }
   }

   internal static KeyCode Key
   {
      get { Resolve(); return resolvedKey; }
   }

   /// <summary>Canonical name for items and messages.</summary>
   internal static string KeyName
   {
      get { Resolve(); return resolvedName; }
   }

   /// <summary>
   /// These values, together with resolvedKey starting at None, make the first Resolve call do the
   /// full resolution.
   /// </summary>
   private static string resolvedFrom = "\u0001";
   private static string resolvedAgainst = "\u0001";
   private static KeyCode resolvedKey;
   private static string resolvedName = "H";
   /// <summary>The alert level used while the config entry is not bound.</summary>
   private static RemoteAlertLevel fallbackLevel = RemoteAlertLevel.Important;

   /// <summary>Re-resolved when either this key or the point key changed.</summary>
   private static void Resolve()
   {
      string raw = hotkey?.Value ?? "H";
      string point = PointCommandSettings.KeyName;
      // A cache hit needs a key that was already resolved and both raw strings unchanged by
      // ordinal comparison.
      if (resolvedKey != KeyCode.None && string.Equals(raw, resolvedFrom, System.StringComparison.Ordinal)
         && string.Equals(point, resolvedAgainst, System.StringComparison.Ordinal))
      {
         return;
      }

      resolvedFrom = raw;
      resolvedAgainst = point;
      resolvedName = RemoteTalkHotkey.Resolve(raw, point, out var problem);
      Problem = problem;
      // Parsing is case-insensitive. If the resolved name is no KeyCode, or parses to None, the
      // problem text is replaced and "H" is used instead.
      if (!System.Enum.TryParse<KeyCode>(resolvedName, true, out var parsed) || parsed == KeyCode.None)
      {
         Problem = $"hotkey '{raw}' is not a Unity key name; using the default";
         resolvedName = "H";
         System.Enum.TryParse(resolvedName, true, out parsed);
      }

      resolvedKey = parsed;
      // The warning is logged once per re-resolution that has a problem, not on every Key or
      // KeyName read.
      if (Problem.Length > 0) BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.RemoteTalk").LogWarning(Problem);
   }
}
