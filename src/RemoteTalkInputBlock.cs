using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Input boundary for remote talk: while the talk box or panel is open, and for three frames after it closes, ZInput readers answer false/zero unless Bypass is set. The game camera does not update and releases the cursor while the talk box is open.
/// </summary>
internal static class RemoteTalkInputBlock
{
    /// <summary>Diagnostics: number of blocked reads and of patched ZInput readers.</summary>
    internal static int BlockedReads;
    internal static bool Bypass;      // set while this mod's own key reads must pass
    internal static int PatchedMethods;

    /// <summary>
    /// The block also lasts three frames past closing. Example: closed on frame 100, reads stay
    /// blocked through frame 103. Bypass overrides every case.
    /// </summary>
    private static bool Closed => (Plugin.RemoteTalkBoxOpen || Plugin.Panel != null
                                   || Time.frameCount - Plugin.talkBoxClosedFrame <= 3) && !Bypass;

    /// <summary>
    /// Postfixes overwrite the result after the original reader has run.
    /// </summary>
    private static void BlockBool(ref bool __result) { if (Closed) { __result = false; BlockedReads++; } }
    private static void BlockFloat(ref float __result) { if (Closed) { __result = 0f; BlockedReads++; } }
    private static void BlockVector(ref Vector2 __result) { if (Closed) { __result = Vector2.zero; BlockedReads++; } }

    /// <summary>The camera stands still while the talk box is open.</summary>
    private static bool CameraUpdate() => !Plugin.RemoteTalkBoxOpen;

    /// <summary>
    /// While the box is open the cursor is released and the original capture is skipped.
    /// </summary>
    private static bool CameraMouseCapture()
    {
        if (!Plugin.RemoteTalkBoxOpen) return true;
        Plugin.ReleaseCursorForTalk();
        return false;
    }

    internal static void Install(Harmony harmony)
    {
        try
        {
            int count = 0;
            // Only public static ZInput methods whose names RemoteTalkInputScope lists are
            // considered.
            foreach (MethodInfo method in typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (!RemoteTalkInputScope.IsBlockedName(method.Name)) continue;
                string postfix = method.ReturnType == typeof(bool) ? nameof(BlockBool)
                              : method.ReturnType == typeof(float) ? nameof(BlockFloat)
                              : method.ReturnType == typeof(Vector2) ? nameof(BlockVector) : "";
                // Readers returning anything other than bool, float or Vector2 are left unpatched.
                if (postfix.Length == 0) continue;
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(RemoteTalkInputBlock), postfix));
                count++;
            }

            // Camera: mouse capture and camera update.
            MethodInfo mouse = AccessTools.DeclaredMethod(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes);
            MethodInfo update = AccessTools.DeclaredMethod(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) });
            // The void return check confirms the expected signature before patching.
            if (mouse != null && mouse.ReturnType == typeof(void))
                harmony.Patch(mouse, prefix: new HarmonyMethod(typeof(RemoteTalkInputBlock), nameof(CameraMouseCapture)));
            if (update != null && update.ReturnType == typeof(void))
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(RemoteTalkInputBlock), nameof(CameraUpdate)));
            PatchedMethods = count;
            // Camera is logged true only when both camera methods were found.
            RemoteTalkLog.Info("input block installed: " + count + " ZInput readers, camera=" + (mouse != null && update != null));
        }
        catch (Exception exception) { RemoteTalkLog.Info("input block NOT installed: " + exception.GetType().Name + " " + exception.Message); }
    }

    /// <summary>Reads a key past the block: Unity input first, then ZInput with Bypass set.</summary>
    internal static bool KeyDown(KeyCode code)
    {
        // Unity input is read first and bypasses the ZInput patches entirely.
        try { if (Input.GetKeyDown(code)) return true; }
        catch (Exception) { }
        // The previous value is restored in finally, so a nested call keeps the outer Bypass
        // setting.
        bool previous = Bypass;
        Bypass = true;
        try { return ZInput.GetKeyDown(code, false); }
        catch (Exception) { return false; }
        finally { Bypass = previous; }
    }
}
