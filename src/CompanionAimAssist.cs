using System;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The game side of the aim assist: a prefix on Projectile.Setup hands every shot the companion
    /// launches at its current target to CompanionHumanoid.AimAssistLaunch, which re-solves the
    /// direction (SilentAim) and may add the homing shot (MagicBullets). Other shooters are untouched.
    /// </summary>
    internal static class CompanionAimAssist
    {
        /// <summary>
        /// The homing shot steers the projectile's own velocity field; without it (a changed game
        /// build) shots still get the solved direction but never home.
        /// </summary>
        internal static bool CanHome { get; private set; }

        internal static AimVector V(Vector3 v) => new AimVector(v.x, v.y, v.z);

        internal static Vector3 U(AimVector v) => new Vector3(v.X, v.Y, v.Z);

        internal static void Install(Harmony harmony)
        {
            try
            {
                FieldInfo velocity = AccessTools.Field(typeof(Projectile), "m_vel");
                CanHome = velocity != null && velocity.FieldType == typeof(Vector3);
                MethodInfo setup = AccessTools.DeclaredMethod(typeof(Projectile), nameof(Projectile.Setup));
                if (setup == null || setup.ReturnType != typeof(void))
                {
                    CanHome = false;
                    global::BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.Aim").LogWarning("Aim assist unavailable: Projectile.Setup not found.");
                    return;
                }
                harmony.Patch(setup, prefix: new HarmonyMethod(typeof(CompanionAimAssist), nameof(BeforeSetup)));
            }
            catch (Exception e)
            {
                CanHome = false;
                global::BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.Aim").LogWarning("Aim assist unavailable: " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void BeforeSetup(Projectile __instance, Character owner, ref Vector3 velocity)
        {
            if (!AimAssistPolicy.Any || !(owner is CompanionHumanoid body)) return;
            try
            {
                BaseAI ai = body.GetComponent<BaseAI>();
                Character target = ai != null ? ai.GetTargetCreature() : null;
                if (target == null || target.IsDead()) return;
                body.AimAssistLaunch(__instance, target, ref velocity);
            }
            // A failing assist leaves the shot as the game aimed it.
            catch (Exception e) { CompanionDiagnostics.Record(body, "cheat-aim", "error " + e.GetType().Name); }
        }
    }
}
