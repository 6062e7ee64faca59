/*
 * Makes companion characters take the player-only branches of the damage RPC and of weapon wear,
 * and lets a prefix veto damage RPCs that involve companions. Install checks the native damage
 * signature, attaches the prefix and an armour transpiler to it, then attaches a wear transpiler
 * to three Attack methods. Both transpilers swap one IsPlayer call for UsesEquippedArmor and throw
 * unless exactly one site matches, rather than return code with no rewrite or several.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Lets companions use equipped armour and weapon wear like players, and filters
    /// damage between companions and their allies.
    /// </summary>
    internal static class CompanionArmor
    {
        internal static void Install(Harmony harmony)
        {
            // A null or non-void result means the expected hook is absent; throwing here stops
            // Install before any patch is applied.
            MethodInfo damage = AccessTools.Method(typeof(Character), "RPC_Damage",
                new[] { typeof(long), typeof(HitData) });
            if (damage == null || damage.ReturnType != typeof(void))
            {
                throw new InvalidOperationException(
                    "Native damage signature unavailable; companion disabled.");
            }
            harmony.Patch(damage,
                prefix: new HarmonyMethod(typeof(CompanionArmor), nameof(PreventAllyDamage)),
                transpiler: new HarmonyMethod(typeof(CompanionArmor), nameof(Transpile)));
            // Harmony runs the wear transpiler separately on each of these, so each method needs
            // its own single match.
            foreach (string method in new[] { "ProjectileAttackTriggered", "DoNonAttack", "DoMeleeAttack" })
            {
                harmony.Patch(AccessTools.Method(typeof(Attack), method),
                    transpiler: new HarmonyMethod(typeof(CompanionArmor), nameof(TranspileWeaponWear)));
            }
        }
        /// <summary>
        /// Returning false skips the damage RPC. Companions ignore all hits while the park rules
        /// forbid damage. Hits from companions land only if the policy allows them for the
        /// attacker's enemy status, or for an ordered butchering strike. Other attackers are left alone.
        /// </summary>
        private static bool PreventAllyDamage(Character __instance, HitData hit)
        {
            if (__instance is CompanionHumanoid
                && !NetworkParkRules.AllowDamage(true, NetworkPark.Active))
            {
                return false;
            }
            // A null attacker fails the type test below, so hits with no attacker pass like any
            // non-companion hit.
            Character attacker = hit.GetAttacker();
            // The butchering target is let through before the policy check, so an ordered
            // slaughter strike lands even when IsEnemy is false.
            if (!(attacker is CompanionHumanoid) || ReferenceEquals(__instance, CompanionHusbandry.Butchering))
            {
                return true;
            }
            return RuntimePolicyRules.AllowCharacterDamage(true, BaseAI.IsEnemy(attacker, __instance));
        }

        /// <summary>
        /// Drop-in for Character.IsPlayer: the Character already pushed for the instance call
        /// becomes the argument, and the bool result feeds the same branch.
        /// </summary>
        private static bool UsesEquippedArmor(Character character)
        {
            return character.IsPlayer() || character is CompanionHumanoid;
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            MethodInfo isPlayer = typeof(Character).GetMethod("IsPlayer", Type.EmptyTypes);
            MethodInfo getBodyArmor = typeof(Character).GetMethod("GetBodyArmor", Type.EmptyTypes);
            MethodInfo usesEquippedArmor = typeof(CompanionArmor).GetMethod(
                nameof(UsesEquippedArmor), BindingFlags.NonPublic | BindingFlags.Static);
            int branches = 0;
            // Matches the IsPlayer call, a short or long brfalse, loading argument 0, then the
            // GetBodyArmor call; the loop bound keeps i + 3 in range.
            for (int i = 0; i + 3 < code.Count; i++)
            {
                if (!code[i].Calls(isPlayer)
                    || (code[i + 1].opcode != OpCodes.Brfalse
                        && code[i + 1].opcode != OpCodes.Brfalse_S)
                    || code[i + 2].opcode != OpCodes.Ldarg_0
                    || !code[i + 3].Calls(getBodyArmor))
                {
                    continue;
                }
                // Only the call changes, to a plain Call since the target is static; the branch
                // and its target stay, so the armour path now runs for companions too.
                code[i].opcode = OpCodes.Call;
                code[i].operand = usesEquippedArmor;
                branches++;
            }
            // Zero matches means the pattern is gone and more than one means it is ambiguous;
            // either way no code is returned.
            if (branches != 1)
            {
                throw new InvalidOperationException(
                    "Companion armor native branch signature mismatch: " + branches);
            }
            return code;
        }

        internal static IEnumerable<CodeInstruction> TranspileWeaponWear(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            MethodInfo isPlayer = typeof(Character).GetMethod("IsPlayer", Type.EmptyTypes);
            MethodInfo weaponWearPlayer = typeof(CompanionArmor).GetMethod(
                nameof(UsesEquippedArmor), BindingFlags.NonPublic | BindingFlags.Static);
            int branches = 0;
            // Starting at 4 keeps the i - 4 lookback in range.
            for (int i = 4; i + 1 < code.Count; i++)
            {
                // Needs the m_useDurability load four instructions back, the m_character load just
                // before the IsPlayer call, and a brfalse after it; both fields are matched by
                // name only.
                if (!code[i].Calls(isPlayer)
                    || code[i - 1].opcode != OpCodes.Ldfld
                    || !(code[i - 1].operand is FieldInfo attackerField)
                    || attackerField.Name != "m_character"
                    || code[i - 4].opcode != OpCodes.Ldfld
                    || !(code[i - 4].operand is FieldInfo usageField)
                    || usageField.Name != "m_useDurability"
                    || (code[i + 1].opcode != OpCodes.Brfalse
                        && code[i + 1].opcode != OpCodes.Brfalse_S))
                {
                    continue;
                }
                code[i].opcode = OpCodes.Call;
                code[i].operand = weaponWearPlayer;
                branches++;
            }
            if (branches != 1)
            {
                throw new InvalidOperationException(
                    "Companion weapon wear native branch signature mismatch: " + branches);
            }
            return code;
        }
    }
}
