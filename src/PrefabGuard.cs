/*
 * Keeps the companion's saved world object from being dropped when the companion prefab is not
 * registered, saves the companion before its network object is reset, and can suppress enemy
 * checks involving the companion. A ZNetScene.Awake prefix adds an inert placeholder under the
 * companion prefab name when the rules find that name missing. A ZNetView.ResetZDO prefix saves
 * companion objects. NetworkPark caches its parked state once per frame and, when the rules force
 * it, makes BaseAI.IsEnemy report false for pairs including a companion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CompanionPrefabGuard
    {
        private static ManualLogSource logger;
        private static GameObject placeholder;

        /// <summary>
        /// Uses its own Harmony instance and logs, rather than throws, any install failure.
        /// Priority.Last places this prefix after other Awake prefixes.
        /// </summary>
        internal static void Install(ManualLogSource log)
        {
            logger = log;
            try
            {
                MethodInfo awake = AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes);
                if (awake == null)
                {
                    log.LogError("Companion keep-alive guard unavailable: ZNetScene.Awake not found. " +
                        "Do not load a world with the companion until this is fixed.");
                    return;
                }
                new Harmony("altarex.valheim.livingcompanion.unloadguard").Patch(awake,
                    prefix: new HarmonyMethod(typeof(CompanionPrefabGuard), nameof(KeepCompanionZdo)) { priority = Priority.Last });
            }
            catch (Exception exception)
            {
                log.LogError("Companion keep-alive guard could not be installed: " + exception);
            }
        }

        /// <summary>
        /// Keeps any exception from escaping into ZNetScene.Awake.
        /// </summary>
        private static void KeepCompanionZdo(ZNetScene __instance)
        {
            try
            {
                AddPlaceholderIfMissing(__instance);
            }
            catch (Exception exception)
            {
                logger?.LogError("Companion keep-alive guard failed; a world loaded now may lose the companion: " + exception);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddPlaceholderIfMissing(ZNetScene scene)
        {
            List<string> names = new List<string>(scene.m_prefabs.Count + scene.m_nonNetViewPrefabs.Count);
            foreach (GameObject prefab in scene.m_prefabs) names.Add(prefab != null ? prefab.name : null);
            foreach (GameObject prefab in scene.m_nonNetViewPrefabs) names.Add(prefab != null ? prefab.name : null);
            if (!Core.PrefabGuardRules.NeedsPlaceholder(names, "Altarex_LivingCompanion_v1")) return;

            scene.m_prefabs.Add(Placeholder(scene));
            logger?.LogError("LIVING COMPANION IS NOT LOADED (unsupported game version or failed start). " +
                "The companion's saved body is held by an inert placeholder (invisible, does nothing) so the game " +
                "does not delete it. Its inventory and memory are intact. DO NOT REMOVE the plugin while a world " +
                "with the companion exists: without the plugin the game deletes the companion permanently the " +
                "next time that world loads.");
        }

        /// <summary>
        /// Built once and reused on later Awakes. The distant flag is copied from the first prefab
        /// with a Player component; it stays false if there is none or that prefab lacks a
        /// ZNetView. Its parent holder is inactive and survives scene loads, so the placeholder
        /// stays inactive while registered as a persistent, prioritized prefab.
        /// </summary>
        private static GameObject Placeholder(ZNetScene scene)
        {
            if (placeholder != null) return placeholder;
            bool distant = false;
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Player>() == null) continue;
                ZNetView view = prefab.GetComponent<ZNetView>();
                if (view == null) break;
                distant = view.m_distant;
                break;
            }
            GameObject holder = new GameObject("LivingCompanionPlaceholderStorage");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject result = new GameObject("Altarex_LivingCompanion_v1");
            result.transform.SetParent(holder.transform, false);
            ZNetView view2 = result.AddComponent<ZNetView>();
            view2.m_persistent = true;
            view2.m_type = ZDO.ObjectType.Prioritized;
            view2.m_distant = distant;
            placeholder = result;
            return result;
        }

        /// <summary>
        /// Does nothing before a placeholder exists or when given null.
        /// </summary>
        internal static void RemovePlaceholder(List<GameObject> prefabs)
        {
            if (placeholder != null && prefabs != null) prefabs.Remove(placeholder);
        }
    }

    internal static class CompanionUnloadPersistence
    {
        private static int prefabHash;
        private static ManualLogSource logger;
        private static int failures;

        /// <summary>
        /// Refuses to patch if ResetZDO is missing or not void; the prefab hash is computed once
        /// here.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            logger = log;
            MethodInfo reset = AccessTools.DeclaredMethod(typeof(ZNetView), "ResetZDO", Type.EmptyTypes);
            if (reset == null || reset.ReturnType != typeof(void))
                throw new InvalidOperationException("Native ZDO unload boundary changed.");
            prefabHash = "Altarex_LivingCompanion_v1".GetStableHashCode();
            harmony.Patch(reset, prefix: new HarmonyMethod(typeof(CompanionUnloadPersistence),
                nameof(PersistBeforeReset)));
        }

        /// <summary>
        /// The prefix returns void, so ResetZDO always runs afterwards. Failures are swallowed: the
        /// first five are logged, later ones are silent.
        /// </summary>
        private static void PersistBeforeReset(ZNetView __instance)
        {
            try
            {
                ZDO zdo = __instance.GetZDO();
                if (zdo == null || zdo.GetPrefab() != prefabHash) return;
                CompanionHumanoid body = __instance.GetComponent<CompanionHumanoid>();
                if (body != null) body.PersistBeforeUnload();
            }
            catch (Exception exception)
            {
                if (failures++ < 5) logger?.LogWarning("Companion unload save failed: " +
                    exception.GetType().Name + " " + exception.Message);
            }
        }
    }

    internal static class NetworkPark
    {
        /// <summary>
        /// -1 forces the first read of Active to evaluate.
        /// </summary>
        private static int frame = -1;
        private static bool parked;
        internal static bool Dedicated
        {
            get { ZNet network = ZNet.instance; return network != null && network.IsDedicated(); }
        }
        /// <summary>
        /// Evaluated once per frame and then reused; with no ZNet instance the rules get false and
        /// zero peers.
        /// </summary>
        internal static bool Active
        {
            get
            {
                if (frame != Time.frameCount)
                {
                    frame = Time.frameCount;
                    ZNet network = ZNet.instance;
                    parked = Core.NetworkParkRules.Parked(network != null, network != null ? network.GetPeerConnections() : 0);
                }
                return parked;
            }
        }
        internal static void Install(Harmony harmony)
        {
            MethodInfo enemy = AccessTools.DeclaredMethod(typeof(BaseAI), "IsEnemy",
                new Type[] { typeof(Character), typeof(Character) });
            if (enemy == null || !enemy.IsStatic || enemy.ReturnType != typeof(bool))
                throw new InvalidOperationException("Native enemy relation boundary changed.");
            harmony.Patch(enemy, prefix: new HarmonyMethod(typeof(NetworkPark), nameof(ParkedIsNoEnemy)));
        }
        /// <summary>
        /// Pairs without a companion run the native check. Otherwise, when the rules force
        /// non-enemy status, the result is set to false and returning false skips BaseAI.IsEnemy.
        /// </summary>
        private static bool ParkedIsNoEnemy(Character a, Character b, ref bool __result)
        {
            if (!(a is CompanionHumanoid) && !(b is CompanionHumanoid)) return true;
            if (!Core.NetworkParkRules.ForceNotEnemies(true, Active)) return true;
            __result = false;
            return false;
        }
    }
}
