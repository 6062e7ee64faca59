/*
 * Reaches private members of the stock fishing float, fish, humanoid and item drop through
 * reflection, and wraps every call so that a missing member or a throwing call yields null, false
 * or NaN instead of an exception. FishingNativeOwnership puts Harmony prefixes on the float's
 * GetOwner and FixedUpdate. A float registered in its static table gets its owner from the
 * registered actor and its physics step from that driver's NativeStep. Any other float runs the
 * stock code. FishingSettings binds the config entries and clamps them through FishingBudget. It
 * installs both patch sets only when fishing is enabled and every reflected member is bound, and
 * it attaches a FishingDriver only to an exact, locally owned actor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Reflection access to the private members of the stock fishing float and fish (nibbler,
    /// nibble time, line length, SetCatch, GetOwner, water level and point depth). A companion
    /// driver uses them to cast, hook, reel and release with the native float. Bound tells
    /// whether every member was found with the expected type.
    /// </summary>
    internal static class FishingNative
    {
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Each lookup runs once, when the class is first used; a member that is not found leaves
        /// its field null, and Bound reports that.
        /// </summary>
        private static readonly FieldInfo nibbler = typeof(FishingFloat).GetField("m_nibbler", PrivateInstance);
        private static readonly FieldInfo nibbleTime = typeof(FishingFloat).GetField("m_nibbleTime", PrivateInstance);
        private static readonly FieldInfo lineLength = typeof(FishingFloat).GetField("m_lineLength", PrivateInstance);
        private static readonly MethodInfo setCatch = typeof(FishingFloat).GetMethod("SetCatch", PrivateInstance, null, new[] { typeof(Fish) }, null);
        private static readonly MethodInfo owner = typeof(FishingFloat).GetMethod("GetOwner", PrivateInstance, null, Type.EmptyTypes, null);
        /// <summary>
        /// Public is added to the flags so GetRightItem and Save are found whether they are public
        /// or private; RightItem copes with a null lookup through the null-conditional Invoke.
        /// </summary>
        private static readonly MethodInfo right = typeof(Humanoid).GetMethod("GetRightItem", PrivateInstance | BindingFlags.Public, null, Type.EmptyTypes, null);
        private static readonly MethodInfo depth = typeof(Fish).GetMethod("GetPointDepth", PrivateInstance, null, new[] { typeof(Vector3) }, null);
        private static readonly MethodInfo water = typeof(Fish).GetMethod("GetWaterLevel", PrivateInstance, null, new[] { typeof(Vector3) }, null);
        private static readonly MethodInfo dropSave = typeof(ItemDrop).GetMethod("Save", PrivateInstance | BindingFlags.Public, null, Type.EmptyTypes, null);
        /// <summary>
        /// Checks field and return types as well as presence, so a member that exists with a
        /// different type still makes every hook, water and nibbler path return false or null; the
        /// right-item lookup is not part of this test.
        /// </summary>
        internal static bool Bound => nibbler?.FieldType == typeof(Fish) && nibbleTime?.FieldType == typeof(float)
            && lineLength?.FieldType == typeof(float) && setCatch != null && depth?.ReturnType == typeof(float)
            && water?.ReturnType == typeof(float) && owner?.ReturnType == typeof(Character) && dropSave != null;
        internal static Character Owner(FishingFloat value)
        {
            // Once the ownership patch is installed, this reflected call passes through
            // OwnerPrefix, so a registered float answers with its registered actor or null.
            try { return owner?.Invoke(value, Array.Empty<object>()) as Character; }
            catch { return null; }
        }
        internal static ItemDrop.ItemData RightItem(Humanoid actor)
        {
            try { return right?.Invoke(actor, Array.Empty<object>()) as ItemDrop.ItemData; }
            catch { return null; }
        }
        internal static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
        /// <summary>
        /// The Unity object truth test treats a destroyed prefab as missing; a null item or a
        /// missing prefab gives the empty string.
        /// </summary>
        internal static string Prefab(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : "";
        /// <summary>
        /// Sums the stacks of every item whose prefab name matches, so an empty name counts all
        /// items without a drop prefab.
        /// </summary>
        internal static int Count(Inventory inventory, string prefab)
        {
            long sum = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (Prefab(item) == prefab) sum += item.m_stack;
            // The sum is kept in a long so a total above int.MaxValue or below zero is reported as
            // -1 instead of wrapping.
            return sum < 0 || sum > int.MaxValue ? -1 : (int)sum;
        }
        /// <summary>
        /// Both outputs start as NaN and may hold the invoked values even when the result is false.
        /// actual is how far the point lies below the water surface. Example: water level 30 and
        /// point y 28 give actual 2; with minDepth 1, maxDepth 5, bottom depth 4 and height 0.5,
        /// the upper bound is min(5, 3.5) = 3.5, so 2 passes.
        /// </summary>
        internal static bool TryWater(Fish fish, Vector3 point, out float waterLevel, out float bottomDepth)
        {
            waterLevel = bottomDepth = float.NaN;
            try
            {
                // Rejects a fish out of water and depth or height settings that are non-finite,
                // negative or inverted before any reflected call.
                if (!Bound || fish == null || fish.IsOutOfWater() || !Finite(fish.m_minDepth) || !Finite(fish.m_maxDepth)
                    || fish.m_minDepth < 0f || fish.m_maxDepth < fish.m_minDepth || !Finite(fish.m_height) || fish.m_height < 0f) return false;
                waterLevel = (float)water.Invoke(fish, new object[] { point });
                bottomDepth = (float)depth.Invoke(fish, new object[] { point });
                float actual = waterLevel - point.y;
                return Finite(waterLevel) && Finite(bottomDepth) && bottomDepth >= fish.m_minDepth
                    && actual >= fish.m_minDepth && actual <= Mathf.Min(fish.m_maxDepth, bottomDepth - fish.m_height);
            }
            catch { return false; }
        }
        /// <summary>
        /// A bait list longer than 64 is refused outright. A match needs the same prefab name and a
        /// finite chance in (0, 1].
        /// </summary>
        internal static bool Compatible(Fish fish, ItemDrop.ItemData bait)
        {
            if (fish.m_baits == null || fish.m_baits.Count > 64 || string.IsNullOrEmpty(Prefab(bait))) return false;
            foreach (Fish.BaitSetting setting in fish.m_baits)
                if (setting != null && setting.m_bait && setting.m_bait.name == Prefab(bait) && Finite(setting.m_chance)
                    && setting.m_chance > 0f && setting.m_chance <= 1f) return true;
            return false;
        }
        /// <summary>
        /// Returns the highest valid chance among settings for the same bait, or 0. Example:
        /// entries of 0.3 and 0.6 for one bait give 0.6, and an entry of 1.5 is skipped.
        /// </summary>
        internal static double Chance(Fish fish, ItemDrop.ItemData bait)
        {
            if (fish == null || fish.m_baits == null || fish.m_baits.Count > 64 || string.IsNullOrEmpty(Prefab(bait))) return 0;
            double best = 0;
            foreach (Fish.BaitSetting setting in fish.m_baits)
                if (setting != null && setting.m_bait && setting.m_bait.name == Prefab(bait) && Finite(setting.m_chance)
                    && setting.m_chance > best && setting.m_chance <= 1f) best = setting.m_chance;
            return best;
        }
        internal static Fish Nibbler(FishingFloat value)
        {
            try { return Bound ? nibbler.GetValue(value) as Fish : null; } catch { return null; }
        }
        /// <summary>
        /// True only while no catch is set, the float's nibbler is this very fish, and at most half
        /// a second has passed since the nibble time. Example: a nibble time of 10.0 passes at 10.3
        /// and fails at 10.5 or before 10.0.
        /// </summary>
        internal static bool CanHook(FishingFloat value, Fish target)
        {
            try
            {
                return Bound && value.GetCatch() == null && nibbler.GetValue(value) == target
                    && nibbleTime.GetValue(value) is float time && Finite(time) && Time.time >= time && Time.time - time < 0.5f;
            }
            catch { return false; }
        }
        /// <summary>
        /// Looks for a child named _RodTop anywhere under the actor's transform; null when there is
        /// no actor or no such child.
        /// </summary>
        internal static Transform RodTop(Humanoid actor) => actor == null ? null : Utils.FindChild(actor.transform, "_RodTop");
        internal static void Leash(FishingFloat value, Vector3 rodTop)
        {
            // Needs a readable, non-negative line length and a positive finite move force,
            // otherwise the float is left alone.
            if (!TryLine(value, out float length) || !Finite(value.m_moveForce) || value.m_moveForce <= 0f) return;
            Rigidbody body = value.GetComponent<Rigidbody>();
            if (body == null) return;
            // Passes the current line length and the float's move force to Utils.Pull toward the
            // rod tip.
            Utils.Pull(body, rodTop, length, value.m_moveForce, 1f, 0.3f, false, false);
        }
        internal static void PullToFish(FishingFloat value, Fish fish)
        {
            if (fish == null || !Finite(value.m_moveForce) || value.m_moveForce <= 0f) return;
            Rigidbody body = value.GetComponent<Rigidbody>();
            if (body == null) return;
            // Same pull as Leash but toward the fish, with a fixed 0.5 in place of the line
            // length.
            Utils.Pull(body, fish.transform.position, 0.5f, value.m_moveForce, 0.5f, 0.3f, false, false);
        }
        internal static bool TryHook(FishingFloat value, Fish target)
        {
            try
            {
                // Repeats the CanHook window test inside the same call, so the hook cannot land on
                // a nibble that has gone stale.
                if (!Bound || value.GetCatch() != null || nibbler.GetValue(value) != target
                    || !(nibbleTime.GetValue(value) is float time) || !Finite(time) || Time.time < time || Time.time - time >= 0.5f)
                    return false;
                setCatch.Invoke(value, new object[] { target });
                // Clearing the nibbler after SetCatch makes any second CanHook or TryHook for the
                // same nibble fail, because both require the nibbler to equal the target.
                nibbler.SetValue(value, null);
                // Success is judged by reading the catch back, not by the absence of an exception.
                return value.GetCatch() == target;
            }
            catch { return false; }
        }
        internal static bool TryLine(FishingFloat value, out float length)
        {
            length = float.NaN;
            // A negative or non-finite length is treated like a failed read and leaves length as
            // NaN.
            try { if (lineLength?.GetValue(value) is float actual && Finite(actual) && actual >= 0f) { length = actual; return true; } }
            catch { }
            return false;
        }
        internal static bool Reel(FishingFloat value, Vector3 rodTop, float distance)
        {
            if (!TryLine(value, out float current) || !Finite(distance) || distance <= 0f || !Finite(value.m_moveForce) || value.m_moveForce <= 0f)
                return false;
            Rigidbody body = value.GetComponent<Rigidbody>();
            if (body == null) return false;
            // The line shrinks by distance and stops at zero. Example: a 12 m line reeled by 5
            // becomes 7; a 3 m line reeled by 5 becomes 0.
            float nextLine = Mathf.Max(0f, current - distance);
            // The new length is written before the pull so the pull already uses it; if the write
            // throws, nothing is pulled and the call returns false.
            try { lineLength.SetValue(value, nextLine); }
            catch { return false; }
            Utils.Pull(body, rodTop, nextLine, value.m_moveForce, 1f, 0.3f, false, false);
            return true;
        }
        internal static bool PersistDrop(ItemDrop drop)
        {
            // Reports false when the Save method was not found or threw.
            try { dropSave?.Invoke(drop, Array.Empty<object>()); return dropSave != null; }
            catch { return false; }
        }
        internal static void Release(FishingFloat value, Fish target)
        {
            ZNetView view = target != null ? target.GetComponent<ZNetView>() : null;
            // Only the local owner of the fish's network view tells the fish it is unhooked, and
            // only if this float still holds that fish.
            if (target != null && view != null && view.IsValid() && view.IsOwner() && value.GetCatch() == target) target.OnHooked(null);
            // The float's catch is cleared in every case, even when the fish was not told.
            try { setCatch?.Invoke(value, new object[] { null }); } catch { }
        }
        internal static bool TryVelocity(ItemDrop.ItemData rod, float projectileGravity, Vector3 start, Vector3 target, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            // Without an attack definition on the rod there is no projectile speed to aim with.
            if (rod.m_shared?.m_attack == null) return false;
            float speed = rod.m_shared.m_attack.m_projectileVel;
            Vector3 delta = target - start;
            Vector3 horizontal = new Vector3(delta.x, 0f, delta.z);
            // Splits the offset into horizontal distance and height difference; TryBallisticAim
            // decides whether the rod's projectile speed and the given gravity can reach the
            // target.
            if (!FishingRuntimeRules.TryBallisticAim(speed, projectileGravity, horizontal.magnitude, delta.y,
                    out double cos, out double sin)) return false;
            // Combines the horizontal direction scaled by cos with the up direction scaled by sin;
            // when the target lies straight above or below, the normalized horizontal is zero.
            velocity = horizontal.normalized * (float)cos + Vector3.up * (float)sin;
            return Finite(velocity.x) && Finite(velocity.y) && Finite(velocity.z);
        }
    }

    /// <summary>
    /// Its dictionary is shared between Register, Matches, Unregister and the two Harmony prefixes,
    /// holds at most 32 floats, and allows one float per actor ZDO id.
    /// </summary>
    internal static class FishingNativeOwnership
    {
        // Maps floats cast by a companion to their driver. For a registered float, GetOwner and
        // FixedUpdate are answered by that driver; every other float keeps the stock behaviour.
        private sealed class Entry
        {
            internal readonly FishingDriver Driver;
            internal readonly Humanoid Actor;
            /// <summary>
            /// Both ids are captured at registration, so Matches can tell when the actor or the
            /// float later carries a different ZDO.
            /// </summary>
            internal readonly ZDOID ActorId;
            internal readonly ZDOID FloatId;
            internal Entry(FishingDriver driver, Humanoid actor, FishingFloat value)
            {
                Driver = driver; Actor = actor; ActorId = actor.GetZDOID();
                // Register checks that the float has a valid network view before it builds an
                // entry.
                FloatId = value.GetComponent<ZNetView>().GetZDO().m_uid;
            }
        }
        /// <summary>
        /// Keyed by Unity object; a destroyed float stays as a key until the next Register sweeps
        /// it out.
        /// </summary>
        private static readonly Dictionary<FishingFloat, Entry> own = new Dictionary<FishingFloat, Entry>();
        private static bool installed;
        internal static bool Install()
        {
            // Repeated calls after a successful install do nothing and report success.
            if (installed) return true;
            try
            {
                MethodInfo getter = AccessTools.Method(typeof(FishingFloat), "GetOwner", Type.EmptyTypes);
                MethodInfo update = AccessTools.Method(typeof(FishingFloat), "FixedUpdate", Type.EmptyTypes);
                // The signatures are checked before patching, so a changed GetOwner return type or
                // a missing FixedUpdate leaves the game unpatched.
                if (getter == null || getter.ReturnType != typeof(Character) || update == null) return false;
                // Uninstall uses the same Harmony id, so UnpatchSelf removes exactly these two
                // patches.
                Harmony harmony = new Harmony("Altarex.LivingCompanion.Fishing.OwnFloats");
                harmony.Patch(getter, prefix: new HarmonyMethod(typeof(FishingNativeOwnership), nameof(OwnerPrefix)));
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(FishingNativeOwnership), nameof(UpdatePrefix)));
                installed = true; return true;
            }
            catch { return false; }
        }
        internal static void Uninstall()
        {
            if (!installed) return;
            try { new Harmony("Altarex.LivingCompanion.Fishing.OwnFloats").UnpatchSelf(); } catch { }
            // The table is emptied so that a later Install starts without entries from the earlier
            // session.
            own.Clear();
            installed = false;
        }
        internal static bool Register(FishingDriver driver, Humanoid actor, FishingFloat value)
        {
            List<FishingFloat> stale = new List<FishingFloat>();
            foreach (KeyValuePair<FishingFloat, Entry> item in own)
                if (item.Key == null) stale.Add(item.Key);
            foreach (FishingFloat key in stale) own.Remove(key);
            // Refuses an inexact actor, a null float, a full table of 32, or a float that is
            // already registered.
            if (!FishingActor.Exact(actor) || value == null || own.Count >= 32 || own.ContainsKey(value)) return false;
            ZNetView floatView = value.GetComponent<ZNetView>();
            ZNetView actorView = actor.GetComponent<ZNetView>();
            // Both the float and the actor must be valid and owned by this client.
            if (floatView == null || actorView == null || !floatView.IsValid() || !floatView.IsOwner() || !actorView.IsValid() || !actorView.IsOwner()) return false;
            // One float per actor: a second cast by the same actor ZDO is refused while the first
            // is registered.
            foreach (Entry existing in own.Values) if (existing.ActorId == actor.GetZDOID()) return false;
            own.Add(value, new Entry(driver, actor, value));
            return true;
        }
        internal static bool Matches(FishingDriver driver, FishingFloat value, Humanoid actor)
        {
            // Every field of the entry must still agree, including the actor's current ZDO id.
            if (value == null || actor == null || !own.TryGetValue(value, out Entry entry) || entry.Driver != driver || entry.Actor != actor
                || entry.ActorId != actor.GetZDOID()) return false;
            ZNetView floatView = value.GetComponent<ZNetView>(), actorView = actor.GetComponent<ZNetView>();
            // Ownership is checked again on each call, so losing ownership of either view ends the
            // match without unregistering.
            return floatView != null && actorView != null && floatView.IsValid() && floatView.IsOwner() && actorView.IsValid() && actorView.IsOwner()
                && floatView.GetZDO().m_uid == entry.FloatId;
        }
        internal static void Unregister(FishingDriver driver, FishingFloat value)
        {
            // The cast to object skips Unity's null test, so a float that is already destroyed can
            // still be removed by reference. Only the driver that registered it can remove it.
            if ((object)value != null && own.TryGetValue(value, out Entry entry) && entry.Driver == driver) own.Remove(value);
        }
        private static bool OwnerPrefix(FishingFloat __instance, ref Character __result)
        {
            if (!own.TryGetValue(__instance, out Entry entry)) return true;
            // Returning false skips the stock GetOwner; a registered float whose entry no longer
            // matches reports no owner at all.
            __result = Matches(entry.Driver, __instance, entry.Actor) ? entry.Actor : null;
            return false;
        }
        private static bool UpdatePrefix(FishingFloat __instance)
        {
            if (!own.TryGetValue(__instance, out Entry entry)) return true;
            entry.Driver.NativeStep(__instance);
            // The stock FixedUpdate never runs for a registered float; its driver steps it
            // instead.
            return false;
        }
    }

    internal static class FishingSettings
    {
        /// <summary>
        /// A non-null override wins over the config value; null falls back to the bound entry.
        /// </summary>
        internal static bool? EnabledOverride { get; set; }
        internal static bool? DaylightOverride { get; set; }
        private static ConfigEntry<bool> enabled, daylight, returnBait;
        private static ConfigEntry<int> maxCatch, maxCasts;
        private static ConfigEntry<float> biteWait, maxWalk, commanderDistance;
        /// <summary>
        /// Before Initialize has run, the entries are null and the defaults shown here are used.
        /// </summary>
        internal static bool Enabled => EnabledOverride ?? enabled?.Value ?? false;
        internal static bool DaylightOnly => DaylightOverride ?? daylight?.Value ?? true;
        /// <summary>
        /// Config values and defaults alike pass through the FishingBudget clamps.
        /// </summary>
        internal static int MaxCatch => FishingBudget.ClampMaxCatch(maxCatch?.Value ?? 10);
        internal static int MaxCasts => FishingBudget.ClampMaxCasts(maxCasts?.Value ?? 15);
        internal static float BiteWait => FishingBudget.ClampBiteWait(biteWait?.Value ?? 60f);
        internal static float MaxWalk => FishingBudget.ClampMaxWalk(maxWalk?.Value ?? 24f);
        internal static float CommanderDistance => FishingBudget.ClampCommanderDistance(commanderDistance?.Value ?? 40f);
        internal static bool ReturnUnusedBait => returnBait?.Value ?? true;
        internal static void Initialize(ConfigFile config)
        {
            enabled = config.Bind("Fishing", "Enabled", false,
                "Enable the spoken fishing order (\"go fishing\", \"catch 5 fish\"): the companion fishes with the real FishingRod and fishing bait from its own pack, through its own cast/hook/reel code (the stock float only knows Players). Default OFF; native validation pending; unresolved catch receipts hold the fishing order.");
            daylight = config.Bind("Fishing", "DaylightOnly", true,
                "The companion refuses a fishing order at night and stops a cast that is under way when night falls. Off: it may fish through the night (a visible danger still stops it).");
            maxCatch = config.Bind("Fishing", "MaxCatchPerOrder", 10,
                new ConfigDescription("Most fish one fishing order may ask for; a larger spoken number is cut down to this and the companion says so.", new AcceptableValueRange<int>(1, 50)));
            maxCasts = config.Bind("Fishing", "MaxCastsPerOrder", 15,
                new ConfigDescription("Most casts (each uses one bait) one fishing order may make before it stops with what is caught so far.", new AcceptableValueRange<int>(1, 60)));
            biteWait = config.Bind("Fishing", "BiteWaitSeconds", 60f,
                new ConfigDescription("Seconds the companion waits for a real bite after a cast before it reels in the line and casts again (the unused bait is returned).", new AcceptableValueRange<float>(15f, 180f)));
            maxWalk = config.Bind("Fishing", "MaxWalkMeters", 24f,
                new ConfigDescription("Farthest walk (metres) from where the order was given to a shore spot where the companion stands to cast; fish farther than this are ignored.", new AcceptableValueRange<float>(4f, 32f)));
            commanderDistance = config.Bind("Fishing", "MaxCommanderDistance", 40f,
                new ConfigDescription("Farthest distance (metres) the commander may walk away while the companion fishes; beyond it the fishing ends and the companion follows again.", new AcceptableValueRange<float>(15f, 100f)));
            returnBait = config.Bind("Fishing", "ReturnUnusedBait", true,
                "Give the bait back to the companion's pack when a cast ends before any fish was hooked (what the stock float does for a Player). Off: a cast without a bite loses its bait.");
        }
        internal static bool InstallPatches()
        {
            // Each step runs only when the one before it succeeded: nothing is patched while
            // fishing is disabled or a reflected member is missing.
            return Enabled && FishingNative.Bound && FishingNativeOwnership.Install() && FishingCastBridge.Install();
        }
        internal static void Shutdown()
        {
            FishingNativeOwnership.Uninstall();
            FishingCastBridge.Uninstall();
        }
        internal static FishingDriver EnsureFor(Humanoid body)
        {
            if (!FishingActor.Exact(body)) return null;
            FishingDriver driver = body.GetComponent<FishingDriver>();
            ZNetView view = body.GetComponent<ZNetView>();
            // Only the local owner of the actor's network view gets a driver.
            if (view == null || !view.IsValid() || !view.IsOwner()) return null;
            if (!Enabled)
            {
                // When fishing is disabled, an existing driver is cancelled and still returned.
                if (driver != null) { driver.Cancel("Fishing disabled"); return driver; }
                byte[] storedLedger = view.GetZDO().GetByteArray("lc_fishing_ledger_v1", null);
                // With fishing disabled, a driver is still created if the actor's ZDO holds a
                // pending order string or a non-empty ledger; otherwise none is.
                if (string.IsNullOrEmpty(view.GetZDO().GetString("lc_fishing_pending_v1", ""))
                    && (storedLedger == null || storedLedger.Length == 0)) return null;
            }
            return driver != null ? driver : body.gameObject.AddComponent<FishingDriver>();
        }
    }
}
