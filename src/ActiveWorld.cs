/*
 * Resolves the game methods that the keep-alive hooks attach to and checks their signatures. It
 * also supplies the hook bodies, stores a per-companion right on the companion's ZDO and registers
 * localized text defaults. Resolve returns a filled ActiveWorldTargets, or null with a reason.
 * Every hook body does nothing unless ActiveWorldKeepAlive.Active is set, times its work with
 * CostBegin/CostEnd and sends exceptions to Fault. Apply writes three ZDO keys and reads them back
 * through Read, which hands the raw values to ActiveWorldGrantCodec.Resolve and treats any failure
 * as unreadable and not granted.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Resolves and checks the game methods the keep-alive hooks depend on:
    // ZoneSystem.CreateLocalZones / PokeLocalZone, ZNetScene.CreateObjects /
    // RemoveObjects and ZDOMan.ReleaseNearbyZDOS, plus the helpers
    // ZDOMan.FindSectorObjects, ZoneSystem.ZonesWithinRadius,
    // ZNet.GetSyncedSimulationDistance and ZNet.GetReferencePosition.
    // Any mismatch returns null with a reason.
    internal sealed class ActiveWorldTargets
    {
        /// <summary>
        /// Only Resolve sets these fields. When Resolve returns non-null, all five are non-null
        /// instance methods with the return type checked below and no AggressiveInlining flag.
        /// </summary>
        internal MethodInfo CreateLocalZones, PokeLocalZone, CreateObjects,
            RemoveObjects, ReleaseNearbyZDOS;

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails sets why and returns null.
        /// On success why stays empty. Any exception is caught, and why then names only the
        /// exception type.
        /// </summary>
        internal static ActiveWorldTargets Resolve(out string why)
        {
            why = "";
            try
            {
                var z = typeof(ZoneSystem);
                var znet = typeof(ZNetScene);
                var zdo = typeof(ZDOMan);
                var list = typeof(List<ZDO>);
                // AccessTools.DeclaredMethod matches only methods declared on that exact type with
                // exactly these parameter types. It yields null when no such method exists, which
                // the checks below turn into a failure reason.
                var t = new ActiveWorldTargets
                {
                    CreateLocalZones = AccessTools.DeclaredMethod(z, "CreateLocalZones", new[] { typeof(Vector3) }),
                    PokeLocalZone = AccessTools.DeclaredMethod(z, "PokeLocalZone", new[] { typeof(Vector2s) }),
                    CreateObjects = AccessTools.DeclaredMethod(znet, "CreateObjects", new[] { list, list }),
                    RemoveObjects = AccessTools.DeclaredMethod(znet, "RemoveObjects", new[] { list, list }),
                    ReleaseNearbyZDOS = AccessTools.DeclaredMethod(zdo, "ReleaseNearbyZDOS", new[] { typeof(Vector3), typeof(long) }),
                };
                // The return type must match exactly because the hooks depend on it.
                // AfterCreateLocalZones takes a bool __result, so a non-bool return here would not
                // bind.
                if (t.CreateLocalZones == null || t.CreateLocalZones.ReturnType != typeof(bool) || t.CreateLocalZones.IsStatic)
                {
                    why = "ZoneSystem.CreateLocalZones(Vector3) bool changed"; return null;
                }
                if (t.PokeLocalZone == null || t.PokeLocalZone.ReturnType != typeof(bool) || t.PokeLocalZone.IsStatic)
                {
                    why = "ZoneSystem.PokeLocalZone(Vector2s) bool changed"; return null;
                }
                if (t.CreateObjects == null || t.CreateObjects.ReturnType != typeof(void) || t.CreateObjects.IsStatic)
                {
                    why = "ZNetScene.CreateObjects(List<ZDO>, List<ZDO>) changed"; return null;
                }
                if (t.RemoveObjects == null || t.RemoveObjects.ReturnType != typeof(void) || t.RemoveObjects.IsStatic)
                {
                    why = "ZNetScene.RemoveObjects(List<ZDO>, List<ZDO>) changed"; return null;
                }
                if (t.ReleaseNearbyZDOS == null || t.ReleaseNearbyZDOS.ReturnType != typeof(void) || t.ReleaseNearbyZDOS.IsStatic)
                {
                    why = "ZDOMan.ReleaseNearbyZDOS(Vector3, long) changed"; return null;
                }
                // These four helpers are only checked for existence and are not stored.
                // FindSectorObjects and ZonesWithinRadius are checked by parameters only, with no
                // return type check.
                var simType = typeof(SimulationDistance);
                if (AccessTools.DeclaredMethod(zdo, "FindSectorObjects", new[] { typeof(Vector2s), simType, list, list }) == null)
                {
                    why = "ZDOMan.FindSectorObjects changed"; return null;
                }
                if (AccessTools.DeclaredMethod(z, "ZonesWithinRadius", new[] { typeof(Vector2s), typeof(Vector2s), typeof(int), typeof(bool) }) == null)
                {
                    why = "ZoneSystem.ZonesWithinRadius changed"; return null;
                }
                // The null-conditional makes a missing method compare as null against simType, so
                // absence and a wrong return type fail the same way.
                if (AccessTools.DeclaredMethod(typeof(ZNet), "GetSyncedSimulationDistance", Type.EmptyTypes)?.ReturnType != simType)
                {
                    why = "ZNet.GetSyncedSimulationDistance changed"; return null;
                }
                if (AccessTools.DeclaredMethod(typeof(ZNet), "GetReferencePosition", Type.EmptyTypes)?.ReturnType != typeof(Vector3))
                {
                    why = "ZNet.GetReferencePosition changed"; return null;
                }
                // A method marked AggressiveInlining may be inlined into its callers by the JIT,
                // and a patch on it could then be bypassed. Such a target is refused.
                foreach (var m in new[] { t.CreateLocalZones, t.PokeLocalZone, t.CreateObjects, t.RemoveObjects, t.ReleaseNearbyZDOS })
                {
                    if ((m.MethodImplementationFlags & MethodImplAttributes.AggressiveInlining) != 0)
                    { why = m.Name + " is marked AggressiveInlining"; return null; }
                }
                return t;
            }
            catch (Exception e) { why = "signature check failed: " + e.GetType().Name; return null; }
        }
    }

    // Hook bodies for the resolved game methods; each is a no-op while the
    // keep-alive is inactive and reports its own cost and faults.
    internal static class ActiveWorldPatches
    {
        /// <summary>
        /// Harmony postfix: it runs after CreateLocalZones and passes the instance and the original
        /// bool result on to PokeZones.
        /// </summary>
        internal static void AfterCreateLocalZones(ZoneSystem __instance, bool __result)
        {
            if (!ActiveWorldKeepAlive.Active) return;
            // CostBegin is taken before the try and CostEnd runs in finally, so time is recorded
            // even when PokeZones throws.
            long begin = ActiveWorldKeepAlive.CostBegin();
            try { ActiveWorldKeepAlive.PokeZones(__instance, __result); }
            catch (Exception e) { ActiveWorldKeepAlive.Fault("CreateLocalZones postfix", e); }
            finally { ActiveWorldKeepAlive.CostEnd(begin); }
        }

        /// <summary>
        /// Prefix: __0 is the original's first argument by position. Augment gets the same list
        /// object that CreateObjects will process afterwards, so any change Augment makes is what
        /// the original sees.
        /// </summary>
        internal static void BeforeCreateObjects(List<ZDO> __0)
        {
            if (!ActiveWorldKeepAlive.Active) return;
            long begin = ActiveWorldKeepAlive.CostBegin();
            try { ActiveWorldKeepAlive.Augment(__0); }
            catch (Exception e) { ActiveWorldKeepAlive.Fault("CreateObjects prefix", e); }
            finally { ActiveWorldKeepAlive.CostEnd(begin); }
        }

        /// <summary>
        /// Same pattern as BeforeCreateObjects, and both share Augment for the first list argument
        /// of RemoveObjects.
        /// </summary>
        internal static void BeforeRemoveObjects(List<ZDO> __0)
        {
            if (!ActiveWorldKeepAlive.Active) return;
            long begin = ActiveWorldKeepAlive.CostBegin();
            try { ActiveWorldKeepAlive.Augment(__0); }
            catch (Exception e) { ActiveWorldKeepAlive.Fault("RemoveObjects prefix", e); }
            finally { ActiveWorldKeepAlive.CostEnd(begin); }
        }

        /// <summary>
        /// Postfix: __1 is the long second argument. Claim runs only when that value equals this
        /// session's ID, after the original release has finished.
        /// </summary>
        internal static void AfterReleaseNearbyZDOS(long __1)
        {
            if (!ActiveWorldKeepAlive.Active) return;
            long begin = ActiveWorldKeepAlive.CostBegin();
            try { if (__1 == ZDOMan.GetSessionID()) ActiveWorldKeepAlive.Claim(); }
            catch (Exception e) { ActiveWorldKeepAlive.Fault("ReleaseNearbyZDOS postfix", e); }
            finally { ActiveWorldKeepAlive.CostEnd(begin); }
        }
    }

    // The right is stored on the companion ZDO. Anything unreadable fails
    // closed.
    internal static class ActiveWorldRights
    {
        internal const string Code = "trips";

        /// <summary>
        /// Returns false both for an explicit refusal and for any exception, so an unreadable
        /// record never counts as granted.
        /// </summary>
        internal static bool Granted(CompanionHumanoid body)
        {
            try { return Read(body).Granted; } catch (Exception) { return false; }
        }

        /// <summary>
        /// A null body or a missing or invalid ZNetView yields Unreadable and not granted.
        /// Otherwise the three stored keys, each read as 0 when absent, go to the codec together
        /// with the current Commander and the configured default.
        /// </summary>
        internal static ActiveWorldRightState Read(CompanionHumanoid body)
        {
            try
            {
                if (body == null) return new ActiveWorldRightState(ActiveWorldRightSource.Unreadable, false);
                var view = body.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return new ActiveWorldRightState(ActiveWorldRightSource.Unreadable, false);
                var zdo = view.GetZDO();
                return ActiveWorldGrantCodec.Resolve(
                    zdo.GetInt("lc_aw_schema", 0), zdo.GetInt("lc_aw_flags", 0),
                    zdo.GetLong("lc_aw_author", 0L), body.Commander, ActiveWorldConfig.Settings.RightDefault);
            }
            catch (Exception) { return new ActiveWorldRightState(ActiveWorldRightSource.Unreadable, false); }
        }

        /// <summary>
        /// A change is accepted only when the view is valid, this client owns it, Commander is
        /// non-zero and CanInteractLocally holds. A failure returns the refusal text without
        /// writing anything.
        /// </summary>
        internal static DialogueExecutionResult Apply(CompanionHumanoid body, bool grant)
        {
            try
            {
                var view = body.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner() || body.Commander == 0 || !body.CanInteractLocally())
                    return DialogueExecutionResult.Rejected(CompanionLocalization.Text("aw.grant.refused",
                        "Не удалось изменить право на автономные выходы: нужен твой командирский доступ рядом со мной.",
                        "Could not change the autonomous trips right: I need your commander access next to me."));
                var zdo = view.GetZDO();
                // Schema version 1, the encoded flag and the current Commander as author are
                // written together, and Read later compares the stored author against the
                // Commander.
                zdo.Set("lc_aw_schema", 1);
                zdo.Set("lc_aw_flags", ActiveWorldGrantCodec.Encode(grant));
                zdo.Set("lc_aw_author", body.Commander);
                // Read back immediately; a record that does not read back as
                // written is rejected.
                if (Granted(body) != grant)
                    return DialogueExecutionResult.Rejected(CompanionLocalization.Text("aw.grant.refused",
                        "Не удалось изменить право на автономные выходы: нужен твой командирский доступ рядом со мной.",
                        "Could not change the autonomous trips right: I need your commander access next to me."));
                // The diagnostic line calls Read again and describes the stored state against the
                // configured default.
                CompanionDiagnostics.Record(body, "activeworld", "right " + (grant ? "granted explicitly" : "withdrawn explicitly") + " (stored; now " + Read(body).Describe(ActiveWorldConfig.Settings.RightDefault) + ")");
                // Only a withdrawal notifies ActiveWorldGate, and granting calls nothing further.
                if (!grant) ActiveWorldGate.OnRightWithdrawn(body);
                // The distance is formatted with "0", which rounds to a whole number: 250.4 shows
                // as "250" and 250.6 as "251".
                return DialogueExecutionResult.Accepted(grant
                    ? Format("aw.grant.on", "Хорошо: автономные выходы разрешены. Уйду далеко один только по твоему поручению, в пределах {0} м от тебя, и вернусь.", "Done: autonomous trips are allowed. I will go far alone only for your task, within {0} m of you, and come back.", ActiveWorldConfig.Settings.MaxDistanceMeters.ToString("0"))
                    : Format("aw.grant.off", "Понял: автономные выходы запрещены. Далеко один не пойду.", "Understood: autonomous trips are forbidden. I will not go far alone."));
            }
            catch (Exception e)
            {
                // Only the exception type name is recorded. The caller gets the same refusal text
                // as for a failed precondition, so the two cases look alike from outside.
                CompanionDiagnostics.Record(body, "activeworld-error", "right " + e.GetType().Name);
                return DialogueExecutionResult.Rejected(CompanionLocalization.Text("aw.grant.refused",
                    "Не удалось изменить право на автономные выходы: нужен твой командирский доступ рядом со мной.",
                    "Could not change the autonomous trips right: I need your commander access next to me."));
            }
        }

        /// <summary>
        /// Thin forwarder to CompanionLocalization.Format with the key, the Russian and English
        /// fallbacks and the arguments.
        /// </summary>
        internal static string Format(string key, string ru, string en, params object[] args) => CompanionLocalization.Format(key, ru, en, args);
    }

    // Registers the Russian and English defaults for the active-world and
    // biome readiness lines.
    internal static class ActiveWorldTranslationDefaults
    {
        internal static void Register()
        {
            // ActiveWorldTexts entries expose Key/Ru/En, while BiomeReadinessTexts yields tuples
            // read as key, Russian, English in Item1 to Item3.
            foreach (var e in ActiveWorldTexts.Entries())
                CompanionLocalization.RegisterDefaults(e.Key, e.Ru, e.En);
            foreach (var e in BiomeReadinessTexts.All())
                CompanionLocalization.RegisterDefaults(e.Item1, e.Item2, e.Item3);
        }
    }
}
