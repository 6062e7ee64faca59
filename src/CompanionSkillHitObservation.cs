/*
 * Rewrites three game methods (the melee hit, the area-attack hit check and the projectile target
 * check) so that companions also learn of a hit that dodge invincibility rejected. The rewrite
 * targets the spot where a dodge-invincible victim is tested for being a player. Install finds
 * each method by exact signature and patches it with the same Transpile. Transpile swaps one
 * IsPlayer call for a static observer that returns the same bool. Both steps throw when the
 * expected shape is absent, so installation fails instead of patching nothing.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System;

namespace Altarex.Valheim.LivingCompanion;

// Observes unchanged dodge/invincibility rejections, including player projectiles never consumed as hits, before Valheim takes its normal player-only branch.
internal static class CompanionSkillHitObservation
{
    /// <summary>
    /// Each lookup throws if the method is missing or its return type differs, before any patch for
    /// that group is applied.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        var meleeHit = typeof(Attack).GetMethod("DoMeleeAttack", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        var areaClosure = typeof(Attack).GetNestedType("<>c__DisplayClass27_0", BindingFlags.NonPublic);
        // The area check takes an int and the nested type by reference; if that nested type is
        // missing, areaHit stays null and the check below throws.
        var areaHit = areaClosure == null ? null : typeof(Attack).GetMethod("<DoAreaAttack>g__checkHits|27_0", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(int), areaClosure.MakeByRefType() }, null);
        if (meleeHit == null || meleeHit.ReturnType != typeof(void) || areaHit == null || areaHit.ReturnType != typeof(void)) throw new InvalidOperationException("Reviewed native melee/area dodge event signature changed");
        harmony.Patch(meleeHit, transpiler: new HarmonyMethod(typeof(CompanionSkillHitObservation), nameof(Transpile)));
        harmony.Patch(areaHit, transpiler: new HarmonyMethod(typeof(CompanionSkillHitObservation), nameof(Transpile)));
        var projectileHit = typeof(Projectile).GetMethod("IsValidTarget", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(IDestructible) }, null);
        if (projectileHit == null || projectileHit.ReturnType != typeof(bool)) throw new InvalidOperationException("Reviewed projectile dodge event signature changed");
        harmony.Patch(projectileHit, transpiler: new HarmonyMethod(typeof(CompanionSkillHitObservation), nameof(Transpile)));
    }

    // Preserves the exact player branch and reports the rejected hit only for companions.
    private static bool ObserveRejectedHitAndKeepPlayerBranch(Character victim) { if (victim is CompanionHumanoid companion) { companion.Evasion?.ObserveNativeRejectedHitForSkills(); CompanionAI.NoteRejectedHit(companion); } return victim.IsPlayer(); }

    /// <summary>
    /// Looks for eight instructions in order: IsDodgeInvincible call, false branch, load of a
    /// local, IsPlayer call, false branch, load of the same local, isinst Player, HitWhileDodging
    /// call.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> source)
    {
        var code = new List<CodeInstruction>(source);
        var isPlayer = typeof(Character).GetMethod(nameof(Character.IsPlayer), Type.EmptyTypes);
        var dodgeInvincible = typeof(Character).GetMethod(nameof(Character.IsDodgeInvincible), Type.EmptyTypes);
        var hitWhileDodging = typeof(Player).GetMethod(nameof(Player.HitWhileDodging), Type.EmptyTypes);
        var observer = typeof(CompanionSkillHitObservation).GetMethod(nameof(ObserveRejectedHitAndKeepPlayerBranch), BindingFlags.NonPublic | BindingFlags.Static);
        int replaced = 0;
        // Starting at 3 and stopping once i+4 reaches Count keeps every offset in range. The
        // observer takes the same Character and leaves the same bool, so the stack stays balanced.
        // The opcode becomes Call because the observer is static.
        for (int i = 3; i + 4 < code.Count; i++)
            if (code[i].Calls(isPlayer) && code[i - 3].Calls(dodgeInvincible) && FalseBranch(code[i - 2]) && FalseBranch(code[i + 1]) && SameLocal(code[i - 1], code[i + 2]) && code[i + 3].opcode == OpCodes.Isinst && Equals(code[i + 3].operand, typeof(Player)) && code[i + 4].Calls(hitWhileDodging)) { code[i].opcode = OpCodes.Call; code[i].operand = observer; replaced++; }
        // Zero matches or several matches both throw, so a patched method ends up with exactly one
        // rewritten call.
        if (replaced != 1) throw new InvalidOperationException("Reviewed native rejected-hit skill branch changed: " + replaced);
        return code;
    }

    private static bool FalseBranch(CodeInstruction instruction) => instruction.opcode == OpCodes.Brfalse || instruction.opcode == OpCodes.Brfalse_S;

    /// <summary>
    /// Both loads must use the same opcode and operand, so ldloc.s 4 and ldloc 4 do not count as
    /// the same local.
    /// </summary>
    private static bool SameLocal(CodeInstruction first, CodeInstruction second) => (first.opcode == OpCodes.Ldloc || first.opcode == OpCodes.Ldloc_S || first.opcode == OpCodes.Ldloc_0 || first.opcode == OpCodes.Ldloc_1 || first.opcode == OpCodes.Ldloc_2 || first.opcode == OpCodes.Ldloc_3) && first.opcode == second.opcode && Equals(first.operand, second.operand);
}
