using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Chest-label hotkey, decided purely. A colliding or unsupported value
    /// falls back to another key, so it never shadows the remote talk key or
    /// the point command key.
    /// </summary>
    public static class ChestLabelHotkey
    {
        public const string DefaultName = "L";
        /// <summary>
        /// Tried in order when the chosen key collides; the first one is the default.
        /// </summary>
        private static readonly string[] Fallbacks = { "L", "K", "J", "N", "O", "P", "U", "I" };

        public static string Resolve(string configured, string remoteTalkKey,
            string pointCommandKey, out string problem)
        {
            problem = "";
            // Null reads as empty.
            string wanted = (configured ?? "").Trim();
            string chosen = DefaultName;
            if (wanted.Length == 0)
                problem = "empty hotkey; using " + DefaultName;
            else if (!PointCommandHotkey.IsAllowedShape(wanted))
                problem = "hotkey '" + wanted + "' is not a letter, F6/F8/F9, Insert, Home, End or Delete; using " + DefaultName;
            else
            {
                // A single character is upper-cased; a longer name gets a capital and then lower
                // case, e.g. "insert" gives "Insert" and "f6" gives "F6".
                string normalized = wanted.Length == 1 ? wanted.ToUpperInvariant()
                    : char.ToUpperInvariant(wanted[0]) + wanted.Substring(1).ToLowerInvariant();
                if (PointCommandHotkey.IsReserved(normalized))
                    problem = "hotkey '" + normalized + "' is used by the game or by this mod; using " + DefaultName;
                else
                    chosen = normalized;
            }
            // Checked on every path, so even the default L moves when it collides; this message
            // replaces any earlier one.
            if (Same(chosen, remoteTalkKey) || Same(chosen, pointCommandKey))
            {
                problem = "hotkey '" + chosen + "' is the key of the remote talk or the point command; using another letter";
                // Only two keys are avoided, so one of the eight fallbacks is always free.
                foreach (string fallback in Fallbacks)
                    if (!Same(fallback, remoteTalkKey) && !Same(fallback, pointCommandKey)) { chosen = fallback; break; }
            }
            return chosen;
        }

        /// <summary>
        /// An empty or null other key never collides; case is ignored.
        /// </summary>
        private static bool Same(string a, string b) =>
            !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The gamepad chord behind the chest label:
    ///
    ///     [B/Circle] down, then [D-pad right] steps to the NEXT label,
    ///                                [D-pad left] steps to the PREVIOUS one.
    /// </summary>
    public static class ChestLabelPadChord
    {
        /// <summary>Modifier: B / Circle.</summary>
        public const string ModifierButton = "JoyAltKeys";
        /// <summary>D-pad right: next label.</summary>
        public const string NextButton = "JoyDPadRight";
        /// <summary>D-pad left: previous label.</summary>
        public const string PreviousButton = "JoyDPadLeft";

        /// <summary>Stock actions also bound to the D-pad.</summary>
        public static readonly string[] StockAlsoBound = new[] { "JoyMiniMapZoomIn", "JoyMiniMapZoomOut" };

        /// <summary>
        /// Stock hotbar actions swallowed while the chord is on, so stepping a
        /// label does not also switch the hotbar slot.
        /// </summary>
        public static readonly string[] StockSuppressed = new[] { "JoyHotbarLeft", "JoyHotbarRight" };

        /// <summary>The buttons that make up the chord.</summary>
        public static readonly string[] Buttons = new[] { ModifierButton, NextButton, PreviousButton };
    }

    /// <summary>
    /// Turns the per-frame up/down state of the two label halves into at most ONE
    /// label step per press of a half while the modifier is held.
    ///
    /// A gap in the frames (an update that was skipped) makes the remembered
    /// state stale, so no step is taken on that frame; the state is still
    /// refreshed, and the next frame steps on a real edge only.
    /// </summary>
    public sealed class ChestLabelPadTracker
    {
        /// <summary>
        /// Starts fresh so the first Update is not taken as stale.
        /// </summary>
        private bool nextWas, previousWas, fresh = true;
        private long lastFrame;

        /// <summary>Nothing may remain armed across a driver that does not enact steps.</summary>
        public void Idle()
        {
            // After Idle, a half that is already held counts as a new press on the next Update.
            nextWas = previousWas = false;
            fresh = true;
        }

        public ChestLabelPadStep Update(int frame, bool modifierHeld, bool nextHeld, bool previousHeld)
        {
            // Computed in long; a frame number that went back also counts as a gap, while the same
            // frame twice is not stale but cannot step again because the state is already stored.
            long since = frame - lastFrame;
            bool stale = !fresh && (since > 1 || since < 0);
            ChestLabelPadStep step = ChestLabelPadStep.None;
            if (!stale && modifierHeld)
            {
                // Both halves held at once gives no step; only the frame on which a half goes down
                // steps.
                if (nextHeld && !nextWas && !previousHeld) step = ChestLabelPadStep.Next;
                else if (previousHeld && !previousWas && !nextHeld) step = ChestLabelPadStep.Previous;
            }
            // Stored even when stale or without the modifier, so a half held before the modifier
            // does not step until it is pressed again.
            nextWas = nextHeld; previousWas = previousHeld;
            fresh = false;
            lastFrame = frame;
            return step;
        }
    }
}
