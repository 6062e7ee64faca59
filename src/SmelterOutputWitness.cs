/*
 * Attributes items that a stock Smelter spawns to the companion job that armed that machine.
 * Install patches Smelter.Spawn with a prefix and finalizer that track the current machine and ore
 * in thread-static fields. It also patches ItemDrop.OnCreateNew with a postfix that reads those
 * fields. Arm and Release maintain a machine-to-owner map shared by all companions. When a drop is
 * created during a Spawn of an armed machine, it is passed to that owner's QueueProcessingOutput.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Watches stock station output so a companion can confirm the products of its own job.</summary>
    internal static class SmelterOutputWitness
    {
        /// <summary>
        /// Harmony ID, so UnpatchSelf removes only the patches made under it.
        /// </summary>
        private const string HarmonyId = "altarex.livingcompanion.station.processing.witness";
        private const int MaxOwners = 16;
        private static readonly Dictionary<int, CompanionSmelter> owners = new Dictionary<int, CompanionSmelter>();
        /// <summary>
        /// Once installed or rejected is set, Install returns immediately. A rejection is never
        /// retried in this process.
        /// </summary>
        private static bool installed;
        private static bool rejected;
        /// <summary>
        /// The Smelter currently inside Spawn on this thread, with its ore argument in sourceOre;
        /// null when no Spawn is running.
        /// </summary>
        [ThreadStatic] private static Smelter source;
        [ThreadStatic] private static string sourceOre;

        internal static bool Install()
        {
            if (installed) return true;
            if (rejected) return false;
            Harmony harmony = new Harmony(HarmonyId);
            try
            {
                // Both targets are resolved by exact parameter lists. If either is missing,
                // patching is rejected.
                MethodInfo spawn = AccessTools.Method(typeof(Smelter), "Spawn", new[] { typeof(string), typeof(int) });
                MethodInfo created = AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) });
                if (spawn == null || created == null)
                {
                    rejected = true;
                    return false;
                }
                // A finalizer rather than a postfix, so the previous frame is restored even if
                // Spawn throws.
                harmony.Patch(spawn,
                    prefix: new HarmonyMethod(typeof(SmelterOutputWitness), nameof(BeforeSpawn)),
                    finalizer: new HarmonyMethod(typeof(SmelterOutputWitness), nameof(AfterSpawn)));
                harmony.Patch(created, postfix: new HarmonyMethod(typeof(SmelterOutputWitness), nameof(Created)));
                installed = true;
                return true;
            }
            catch (Exception)
            {
                rejected = true;
                // Removes a Spawn patch already applied if the second Patch call failed.
                harmony.UnpatchSelf();
                return false;
            }
        }

        /// <summary>
        /// Each live owner holds at most one machine, and each machine at most one live owner.
        /// Example: an owner armed on machine 1 that arms machine 2 loses key 1, then gets key 2.
        /// Returns false if another live owner holds the machine, or if 16 owners exist and the
        /// machine is new.
        /// </summary>
        internal static bool Arm(Smelter machine, CompanionSmelter owner)
        {
            int key = machine.GetInstanceID();
            CompanionSmelter current;
            if (owners.TryGetValue(key, out current) && current && ReferenceEquals(current, owner)) return true;
            // Stale means a destroyed owner (Unity's bool check) or this owner on a different
            // machine.
            int[] stale = owners
                .Where(pair => !pair.Value || ReferenceEquals(pair.Value, owner) && pair.Key != key)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (int staleKey in stale) owners.Remove(staleKey);
            CompanionSmelter other;
            if (owners.TryGetValue(key, out other) && other && other != owner) return false;
            if (owners.Count >= MaxOwners && !owners.ContainsKey(key)) return false;
            owners[key] = owner;
            return true;
        }

        /// <summary>
        /// Drops this owner's machines together with any entries whose owner was destroyed.
        /// </summary>
        internal static void Release(CompanionSmelter owner)
        {
            int[] released = owners
                .Where(pair => pair.Value == owner || !pair.Value)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (int key in released) owners.Remove(key);
        }

        /// <summary>
        /// Saves the outer frame in __state before overwriting, so a nested Spawn restores the
        /// outer machine afterwards.
        /// </summary>
        private static void BeforeSpawn(Smelter __instance, string __0, out SpawnFrame __state)
        {
            __state = new SpawnFrame(source, sourceOre);
            source = __instance;
            sourceOre = __0;
        }

        private static Exception AfterSpawn(Exception __exception, SpawnFrame __state)
        {
            source = __state.Machine;
            sourceOre = __state.Ore;
            // Returning the exception unchanged lets it propagate as the game would otherwise.
            return __exception;
        }

        /// <summary>
        /// Items created outside a Spawn of an armed machine are ignored. A null ore is passed as
        /// an empty string. Exceptions are swallowed so this postfix does not disturb item
        /// creation.
        /// </summary>
        private static void Created(ItemDrop __0)
        {
            try
            {
                Smelter machine = source;
                CompanionSmelter owner;
                if (!machine || __0 == null || !owners.TryGetValue(machine.GetInstanceID(), out owner) || !owner) return;
                owner.QueueProcessingOutput(machine, sourceOre ?? "", __0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Carries the machine and ore that were current before a Spawn began.
        /// </summary>
        internal readonly struct SpawnFrame
        {
            internal readonly Smelter Machine;
            internal readonly string Ore;

            internal SpawnFrame(Smelter machine, string ore)
            {
                Machine = machine;
                Ore = ore;
            }
        }
    }
}
