using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Remote-talk log lines, prefixed with LC_RT.
/// </summary>
internal static class RemoteTalkLog
{
    private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Living Companion");

    internal static void Info(string text)
    {
        try
        {
            // Logging failures are swallowed so they never break the talk flow.
            Source.LogInfo("LC_RT " + text);
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Short screen messages for remote replies, each shown for a limited time.
/// </summary>
internal static class RemoteTalkToasts
{
    /// <summary>At most three toasts; the oldest is dropped first.</summary>
    internal const int Maximum = 3;

    /// <summary>
    /// Add briefly holds Maximum + 1 entries before trimming.
    /// </summary>
    private static readonly List<Toast> toasts = new List<Toast>(4);

    internal readonly struct Toast
    {
        internal readonly string Text;
        internal readonly float Until;
        internal Toast(string text, float until) { Text = text; Until = until; }
    }

    internal static void Add(string text, float seconds = 8f)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Expiry uses unscaled time, 8 s by default.
        toasts.Add(new Toast(text, UnityEngine.Time.unscaledTime + seconds));
        while (toasts.Count > Maximum) toasts.RemoveAt(0);
    }

    internal static IReadOnlyList<Toast> Live()
    {
        // Iterates backwards so RemoveAt does not skip entries. The returned list is the live
        // store that later calls change.
        for (int i = toasts.Count - 1; i >= 0; i--)
            if (toasts[i].Until <= UnityEngine.Time.unscaledTime) toasts.RemoveAt(i);
        return toasts;
    }

    internal static void Clear()
    {
        toasts.Clear();
    }
}
