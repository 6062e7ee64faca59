/*
 * Wraps a companion Humanoid for the fishing driver. It reaches the companion's members and two
 * static helpers by reflection, looked up by name once in the constructor. A member that is not
 * found stays null, and the accessor that needs it then returns its refusing value. Ready combines
 * ownership, liveness and four reflected flags, and PersistInventory and SpendRaw each check Ready
 * before and after they act. Both then check the result against state read back from the
 * companion.
 */
using System;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Reflection adapter for the fishing driver over the companion's state, stamina and inventory.
    /// </summary>
    internal sealed class FishingActor
    {
        internal readonly Humanoid Body;
        internal readonly ZNetView View;
        private readonly PropertyInfo ready;
        private readonly PropertyInfo skillReady;
        private readonly PropertyInfo inventoryHeld;
        private readonly PropertyInfo waivedCount;
        private readonly FieldInfo persistenceError;
        private readonly FieldInfo stamina;
        private readonly MethodInfo control;
        private readonly MethodInfo save;
        private readonly MethodInfo capacity;
        private readonly MethodInfo savedMatches;

        /// <summary>
        /// Reflection lookups return null rather than throwing when a name is absent.
        /// </summary>
        internal FishingActor(Humanoid body)
        {
            Body = body;
            View = body.GetComponent<ZNetView>();
            Type type = body.GetType();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            ready = type.GetProperty("StateReady", flags);
            skillReady = type.GetProperty("SkillStateReady", flags);
            inventoryHeld = type.GetProperty("InventoryMutationLocked", flags);
            waivedCount = type.GetProperty("WorkStaminaWaivedCount", flags);
            persistenceError = type.GetField("PersistenceError", flags);
            stamina = type.GetField("Stamina", flags);
            control = type.GetMethod("CanControlLocally", flags, null, Type.EmptyTypes, null);
            save = type.GetMethod("SaveState", flags, null, Type.EmptyTypes, null);
            capacity = type.Assembly.GetType("Altarex.Valheim.LivingCompanion.NativePickupCapacity")?.GetMethod(
                "CanAccept", BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) }, null);
            savedMatches = type.Assembly.GetType("Altarex.Valheim.LivingCompanion.EconomyInventory")?.GetMethod(
                "SavedMatchesSnapshot", BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(Inventory), typeof(byte[]), typeof(byte[]) }, null);
        }

        /// <summary>
        /// Type identity is checked by full name plus the FishingDriver assembly, so a subclass or
        /// a same-named type from another assembly does not count, and players are excluded.
        /// </summary>
        internal static bool Exact(Humanoid body)
        {
            return body != null && !(body is Player) &&
                body.GetType().FullName == "Altarex.Valheim.LivingCompanion.CompanionHumanoid" &&
                body.GetType().Assembly == typeof(FishingDriver).Assembly;
        }

        internal bool Ready
        {
            get
            {
                try
                {
                    // Requires a valid view that this peer owns and a living body. Each reflected
                    // value must be a bool with the right sense, and a missing member counts as
                    // not ready.
                    if (!Exact(Body) || View == null || !View.IsValid() || !View.IsOwner() ||
                        Body.IsDead()) return false;
                    object currentReady = ready?.GetValue(Body);
                    if (!(currentReady is bool) || !(bool)currentReady) return false;
                    object currentSkill = skillReady?.GetValue(Body);
                    if (!(currentSkill is bool) || !(bool)currentSkill) return false;
                    object error = persistenceError?.GetValue(Body);
                    if (!(error is bool) || (bool)error) return false;
                    object canControl = control?.Invoke(Body, Array.Empty<object>());
                    return canControl is bool && (bool)canControl;
                }
                catch { return false; }
            }
        }

        internal bool Held
        {
            get
            {
                try
                {
                    object current = inventoryHeld?.GetValue(Body);
                    // Treats the inventory as locked when the property is missing, not a bool, or
                    // throws.
                    return !(current is bool) || (bool)current;
                }
                catch { return true; }
            }
        }

        internal float Stamina
        {
            // NaN when the field is missing, not a float, or unreadable.
            get { try { return stamina?.GetValue(Body) is float current ? current : float.NaN; } catch { return float.NaN; } }
        }

        private int Waived
        {
            // -1 marks a counter that cannot be read.
            get { try { return waivedCount?.GetValue(Body) is int current ? current : -1; } catch { return -1; } }
        }

        internal bool CanAccept(ItemDrop.ItemData item, int units)
        {
            // False when the capacity helper was not found or throws.
            try { return capacity?.Invoke(null, new object[] { Body.GetInventory(), item, units }) is bool fits && fits; }
            catch { return false; }
        }

        internal bool PersistInventory()
        {
            if (!Ready || save == null || savedMatches == null) return false;
            try
            {
                ZPackage before = new ZPackage();
                Body.GetInventory().Save(before);
                byte[] snapshot = before.GetArray();
                // An inventory whose serialized form exceeds 262144 bytes is refused before
                // anything is saved.
                if (snapshot.Length > 262144) return false;
                save.Invoke(Body, Array.Empty<object>());
                // Succeeds only if the companion is still Ready after SaveState, the ZDO's
                // lc_stamina equals the current Stamina exactly, and the helper reports that the
                // ZDO's lc_inventory_v1 matches the snapshot taken before saving.
                return Ready && View.GetZDO().GetFloat("lc_stamina", float.NaN) == Stamina &&
                    savedMatches.Invoke(null, new object[] { Body.GetInventory(), View.GetZDO().GetByteArray("lc_inventory_v1"), snapshot }) is bool same && same;
            }
            catch { return false; }
        }

        internal bool SpendRaw(float raw, float reserve)
        {
            // Refuses before spending when the raw cost or its quote at the current world rate
            // cannot be formed, the reserve is not finite or is negative, or the stamina cannot
            // cover the quote and keep the reserve.
            if (!Ready || !StaminaQuoteRules.TryRaw(raw, out RawStaminaCost cost) ||
                !StaminaQuoteRules.TryQuote(cost, Game.m_staminaRate, out StaminaQuote quote) ||
                !StaminaQuoteRules.Finite(reserve) || reserve < 0f ||
                !StaminaQuoteRules.HasReserve(Stamina, quote.Final, reserve)) return false;
            // Values from before the spend tell which path UseStamina took.
            int beforeWaived = Waived;
            float beforeStamina = Stamina;
            Body.UseStamina(raw);
            // The spend counts as waived when the waived counter rose by exactly one while stamina
            // stayed within 0.0001.
            bool native = Waived == beforeWaived + 1 &&
                Math.Abs(beforeStamina - Stamina) <= 0.0001f;
            // A world stamina rate that changed since the quote was made refuses the result.
            if (!Ready || !StaminaQuoteRules.SameRate(quote.WorldRate, Game.m_staminaRate)) return false;
            // Otherwise stamina must have dropped by the quoted amount. Example: from 50 with a
            // quote of 10 it must end between 39.9999 and 40.0001, and in both cases it must still
            // be at least the reserve.
            bool delta = native || Math.Abs(beforeStamina - Stamina - quote.Final.Value) <= 0.0001f;
            return delta && Stamina >= reserve;
        }
    }
}
