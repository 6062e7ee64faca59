/*
 * Turns a configured hotkey name into the key to use. A blank name, a name that fails
 * PointCommandHotkey.IsAllowedShape, or one that PointCommandHotkey.IsReserved accepts falls back
 * to H, and problem explains the substitution. If the result then equals the other key, the first
 * fallback letter that differs from it is used.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;

public static class RemoteTalkHotkey
{
    public const string DefaultName = "H";

    static readonly string[] Fallbacks = { "H", "J", "K", "L", "N", "O", "P", "U" };

    public static string Resolve(string configured, string otherKeyName, out string problem)
    {
        problem = "";
        var wanted = (configured ?? "").Trim();
        var chosen = DefaultName;
        if (wanted.Length == 0)
        {
            problem = "empty hotkey; using H";
        }
        else if (!PointCommandHotkey.IsAllowedShape(wanted))
        {
            problem = "hotkey '" + wanted + "' is not a letter, F6/F8/F9, Insert, Home, End or Delete; using H";
        }
        else
        {
            // One character is upper-cased. A longer name gets a capital first letter and a
            // lower-case rest, so "f6" becomes "F6" and "hOME" becomes "Home".
            var normalized = wanted.Length == 1
                ? wanted.ToUpperInvariant()
                : char.ToUpperInvariant(wanted[0]) + wanted.Substring(1).ToLowerInvariant();
            if (PointCommandHotkey.IsReserved(normalized))
                problem = "hotkey '" + normalized + "' is used by the game or by this mod; using H";
            else
                chosen = normalized;
        }

        // This also runs after a fallback to H, so H itself is replaced when the other key is H.
        if (!string.IsNullOrEmpty(otherKeyName) && string.Equals(chosen, otherKeyName, StringComparison.OrdinalIgnoreCase))
        {
            problem = "hotkey '" + chosen + "' is the point command's key; using another letter";
            foreach (var fb in Fallbacks)
            {
                if (!string.Equals(fb, otherKeyName, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = fb;
                    break;
                }
            }
        }

        return chosen;
    }
}
