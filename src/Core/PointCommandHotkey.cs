using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Checks the pointing command's hotkey. The reserved list holds every key the stock game and
    /// this mod already answer to, so that a configured key cannot reach into another function.
    /// </summary>
    public static class PointCommandHotkey
    {
        public const string DefaultName = "Y";

        static readonly string[] Stock =
        {
            "E","R","Q","X","F","G","T","V","C","M","W","A","S","D","Z","B",
            "Space","Tab","Return","Escape","LeftShift","RightShift",
            "LeftControl","RightControl","LeftAlt","RightAlt","Backspace",
            "PageUp","PageDown","UpArrow","DownArrow","LeftArrow","RightArrow",
            "F5","F10","F11","F12","F1","F2","F3","F4",
            "Alpha1","Alpha2","Alpha3","Alpha4","Alpha5","Alpha6","Alpha7","Alpha8","Alpha9","Alpha0",
        };

        /// <summary>
        /// Keys this mod binds itself. They are held apart from Stock but refused in the same way.
        /// </summary>
        static readonly string[] Ours = { "F7","KeypadEnter","Keypad1","Keypad2","Keypad3","Keypad4","Keypad5","Keypad6" };

        /// <summary>
        /// Builds a new list on every read, Stock first and then Ours, so a caller can change it
        /// without touching either table.
        /// </summary>
        public static IReadOnlyList<string> ReservedNames
        {
            get { var l = new List<string>(Stock); l.AddRange(Ours); return l; }
        }

        /// <summary>
        /// Case is ignored, so "f7" and "F7" are both reserved. A null name is never reserved.
        /// </summary>
        public static bool IsReserved(string name)
        {
            foreach (var s in Stock) if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var s in Ours) if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A single letter of any case, F6, F8, F9, or a navigation key.</summary>
        public static bool IsAllowedShape(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Only ASCII letters pass; a letter from another alphabet is refused.
            if (name.Length == 1 && ((name[0] >= 'A' && name[0] <= 'Z') || (name[0] >= 'a' && name[0] <= 'z'))) return true;
            return string.Equals(name, "F6", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "F8", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "F9", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Insert", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Home", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "End", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Delete", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns the key to use; a problem message fills in when the configured one was refused.</summary>
        public static string Resolve(string configured, out string problem)
        {
            // A usable key is always returned. On any refusal the result is Y and problem says
            // why. Problem stays empty only when the configured key is accepted.
            problem = "";
            string c = (configured ?? "").Trim();
            if (c.Length == 0) { problem = "empty hotkey; using Y"; return DefaultName; }
            if (!IsAllowedShape(c)) { problem = "hotkey '" + c + "' is not a letter, F6/F8/F9, Insert, Home, End or Delete; using Y"; return DefaultName; }
            // letters upper case, other keys with only their first letter upper case.
            string name = c.Length == 1 ? c.ToUpperInvariant() : char.ToUpperInvariant(c[0]) + c.Substring(1).ToLowerInvariant();
            // Shape is checked before reservation, so a letter such as "e" passes the shape test
            // and is then refused as "E". "y" becomes "Y" and is accepted.
            if (IsReserved(name)) { problem = "hotkey '" + name + "' is used by the game or by this mod; using Y"; return DefaultName; }
            return name;
        }
    }

    /// <summary>
    /// The pointing command's two ways: a short tap gives the ordinary order, holding past 0.6 s
    /// calls the companion to yourself.
    /// </summary>
    public enum PointPressEvent
    {
        None,
        Tap,
        LongPress,
        /// <summary>The key is still held and the recall has not fired: repeated every frame.</summary>
        HoldingHint,
    }

    /// <summary>
    /// Takes one reading per frame. A single press gives either Tap or LongPress, never both: once
    /// LongPress fires, the release that follows reports nothing.
    /// </summary>
    public sealed class PointPressTracker
    {
        const float LongPressSeconds = 0.6f;

        bool down;
        bool recalled;
        double downAt;

        public bool Down { get { return down; } }
        /// <summary>
        /// Clamped at zero, so a clock that steps back never reports a negative hold.
        /// </summary>
        public double HeldSeconds(double now) { return down ? Math.Max(0.0, now - downAt) : 0.0; }

        public PointPressEvent Update(bool keyIsDown, double now)
        {
            // A non-finite clock drops the press being tracked, and the next key-down starts
            // afresh.
            if (double.IsNaN(now) || double.IsInfinity(now)) { Reset(); return PointPressEvent.None; }
            // The frame the key goes down only starts timing; it can never fire on its own.
            if (keyIsDown && !down) { down = true; recalled = false; downAt = now; return PointPressEvent.None; }
            if (keyIsDown && down)
            {
                // Example: down at 10.0 gives HoldingHint at 10.59, LongPress at 10.6, then None
                // until the key is released.
                if (!recalled && now - downAt >= LongPressSeconds) { recalled = true; return PointPressEvent.LongPress; }
                return recalled ? PointPressEvent.None : PointPressEvent.HoldingHint;
            }
            if (!keyIsDown && down)
            {
                bool fired = recalled;
                down = false; recalled = false;
                // A release before 0.6 s is a Tap.
                return fired ? PointPressEvent.None : PointPressEvent.Tap;
            }
            return PointPressEvent.None;
        }

        public void Reset() { down = false; recalled = false; downAt = 0.0; }
    }
}
