/*
 * Routes a companion's portal dialogue orders to its portal builder or portal follow component. It
 * also watches the game's walking and run-check methods so run skill is credited only from one
 * consistent run check. A prefix on Character.UpdateWalking snapshots timing, ground, swimming and
 * position for that step. The CheckRun hooks record the single run check inside it, with stamina
 * before and after. The walking postfix then reports movement to skill progress, during which
 * TryConsume may turn the record into evidence, and the finalizer discards the step; re-entry, a
 * second run check, a timing mismatch or a session change marks the step invalid.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class PortalTravelAdapter
    {
        /// <summary>
        /// Tries the build-phrase format first; a resource is read as a travel order with
        /// destination and origin only when it does not unpack as a build order. A missing
        /// companion component yields a rejection rather than an exception.
        /// </summary>
        internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent)
        {
            if (PortalBuildPhrase.TryUnpack(intent.Resource, out string portalName, out bool omitted, out string cast))
            {
                CompanionPortalBuilder builder = body.GetComponent<CompanionPortalBuilder>();
                if (builder == null)
                    return DialogueExecutionResult.Rejected(CompanionPortalBuilder.Say("portal.build.refuse.notready"));
                return builder.Order(portalName, omitted, cast);
            }
            CompanionPortalFollow follow = body.GetComponent<CompanionPortalFollow>();
            if (follow == null || !PortalPhraseParser.TryUnpack(intent.Resource, out string destination, out string origin))
                return DialogueExecutionResult.Rejected(PortalTravelText.ForReason(PortalTravelReason.MalformedOrder, null, CompanionLocalization.Text));
            return follow.BeginOrder(destination, origin);
        }
    }
    internal sealed class CompanionRunSkillObservation
    {
        /// <summary>
        /// Snapshot taken when UpdateWalking starts for one companion; it lives until the walking
        /// finalizer clears it and collects the run check made inside that step.
        /// </summary>
        private sealed class WalkingStep
        {
            internal readonly Core.SkillProgression.SkillSessionFence Fence;
            internal readonly float Dt;
            internal readonly float At;
            internal readonly double Fixed;
            internal readonly int Frame;
            internal readonly bool Ground;
            internal readonly bool Dry;
            internal readonly UnityEngine.Vector3 Actor;
            internal readonly UnityEngine.Vector3 Body;
            internal readonly UnityEngine.Vector3 Velocity;
            /// <summary>
            /// Once set, every later stage, TryConsume included, refuses this step.
            /// </summary>
            internal bool Invalid;
            /// <summary>
            /// Counts CheckRun entries during the step; any count other than one invalidates it.
            /// </summary>
            internal int Calls;
            internal RunCall Call;
            internal WalkingStep(Core.SkillProgression.SkillSessionFence fence, float dt, int frame, double fixedAt,
                float at, bool ground, bool dry, UnityEngine.Vector3 actor, UnityEngine.Vector3 body, UnityEngine.Vector3 velocity)
            {
                Fence = fence; Dt = dt; Frame = frame; Fixed = fixedAt; At = at; Ground = ground; Dry = dry;
                Actor = actor; Body = body; Velocity = velocity;
            }
        }
        /// <summary>
        /// One CheckRun call, carried as patch state from its prefix to its postfix; the back
        /// references let Accept confirm it still belongs to the live step.
        /// </summary>
        private sealed class RunCall
        {
            internal readonly CompanionRunSkillObservation Observation;
            internal readonly WalkingStep Step;
            internal readonly UnityEngine.Vector3 Direction;
            internal readonly float BeforeStamina;
            internal readonly bool Ground;
            internal readonly bool Dry;
            internal float AfterStamina;
            internal bool Accepted;
            internal bool Returned;
            internal RunCall(CompanionRunSkillObservation observation, WalkingStep step,
                UnityEngine.Vector3 direction, float before, bool ground, bool dry)
            {
                Observation = observation; Step = step; Direction = direction;
                BeforeStamina = before; Ground = ground; Dry = dry;
            }
        }
        private readonly CompanionHumanoid body;
        private readonly ZNetView view;
        /// <summary>
        /// Null outside UpdateWalking; a non-null value on entry means UpdateWalking was
        /// re-entered.
        /// </summary>
        private WalkingStep step;
        /// <summary>
        /// True after Complete: new run captures are refused and TryConsume becomes possible.
        /// </summary>
        private bool returning;
        /// <summary>
        /// Limits TryConsume to one success per step.
        /// </summary>
        private bool consumed;
        internal CompanionRunSkillObservation(CompanionHumanoid body)
        {
            this.body = body;
            view = body.GetComponent<ZNetView>();
        }
        /// <summary>
        /// Looks up both methods by exact signature and throws before patching anything if either
        /// is missing or shaped differently. The finalizer on UpdateWalking runs even when the
        /// method throws, so a begun step is still released.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            MethodInfo walking = typeof(Character).GetMethod("UpdateWalking",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, new Type[] { typeof(float) }, null);
            MethodInfo run = typeof(CompanionHumanoid).GetMethod("CheckRun",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null, new Type[] { typeof(Vector3), typeof(float) }, null);
            if (walking == null || walking.ReturnType != typeof(void) || !walking.IsPrivate ||
                run == null || run.ReturnType != typeof(bool))
                throw new InvalidOperationException("Reviewed native walking/run skill boundary changed");
            harmony.Patch(walking,
                prefix: new HarmonyMethod(typeof(CompanionRunSkillObservation), nameof(WalkingBefore)),
                postfix: new HarmonyMethod(typeof(CompanionRunSkillObservation), nameof(WalkingAfter)),
                finalizer: new HarmonyMethod(typeof(CompanionRunSkillObservation), nameof(WalkingFinally)));
            harmony.Patch(run,
                prefix: new HarmonyMethod(typeof(CompanionRunSkillObservation), nameof(RunBefore)),
                postfix: new HarmonyMethod(typeof(CompanionRunSkillObservation), nameof(RunAfter)));
        }
        /// <summary>
        /// __state stays null when Begin refuses, so that call's postfix and finalizer do nothing
        /// and cannot clear a step owned by an outer call.
        /// </summary>
        private static void WalkingBefore(Character __instance, float dt, out CompanionRunSkillObservation __state)
        {
            __state = null;
            if (!(__instance is CompanionHumanoid hero) || hero.SkillProgress == null) return;
            CompanionRunSkillObservation observation = hero.SkillProgress.RunObservation;
            if (observation.Begin(dt)) __state = observation;
        }
        private static void WalkingAfter(CompanionRunSkillObservation __state)
        {
            __state?.Complete();
        }
        /// <summary>
        /// Hands the incoming exception back unchanged, so Harmony rethrows it if there was one;
        /// this finalizer only cleans up.
        /// </summary>
        private static Exception WalkingFinally(Exception __exception, CompanionRunSkillObservation __state)
        {
            __state?.Clear();
            return __exception;
        }
        private static void RunBefore(CompanionHumanoid __instance, Vector3 moveDir, float dt,
            out RunCall __state)
        {
            __state = __instance.SkillProgress?.RunObservation.Capture(moveDir, dt);
        }
        private static void RunAfter(bool __result, RunCall __state)
        {
            if (__state != null) __state.Observation.Accept(__state, __result);
        }
        /// <summary>
        /// A non-null step means UpdateWalking was entered again before the outer call finished, so
        /// the outer step is poisoned and the nested call is not tracked. dt must be finite and in
        /// (0, 1]: 0.02 passes, while 0 or 1.5 fail.
        /// </summary>
        private bool Begin(float dt)
        {
            if (step != null)
            {
                step.Invalid = true;
                return false;
            }
            if (!Ready() || !Core.SkillProgression.CompanionSkillRules.Finite(dt) ||
                dt <= 0f || dt > 1f || !Fence(out var fence)) return false;
            Rigidbody rigidbody = body.GetComponent<Rigidbody>();
            if (rigidbody == null) return false;
            // Frame, fixed time and time are stored so later hooks can prove they run in the same
            // update; dry means not swimming.
            step = new WalkingStep(fence, dt, Time.frameCount, Time.fixedTimeAsDouble, Time.time,
                body.IsOnGround(), !body.IsSwimming(), body.transform.position, rigidbody.position,
                rigidbody.linearVelocity);
            returning = consumed = false;
            return true;
        }
        /// <summary>
        /// Returns null without invalidating when the step is already returning or the fence
        /// differs. A second call, a non-finite direction, a dt not bit-identical to the walking
        /// dt, or a different frame poisons the whole step. For example, a first call with dt 0.02
        /// is captured, and a second call raises Calls to 2 and invalidates it.
        /// </summary>
        private RunCall Capture(Vector3 direction, float dt)
        {
            if (step == null || returning || step.Invalid || !Ready() || !Fence(out var fence) ||
                !step.Fence.Same(fence)) return null;
            step.Calls++;
            if (step.Calls != 1 || !Finite(direction) || !SameFloat(dt, step.Dt) || !SamePhase(step))
            {
                step.Invalid = true;
                return null;
            }
            RunCall result = new RunCall(this, step, direction, body.Stamina, body.IsOnGround(), !body.IsSwimming());
            step.Call = result;
            return result;
        }
        /// <summary>
        /// Ignores postfixes that are not the current step's capture or that arrive in another
        /// update; a fence that changed or vanished during CheckRun invalidates the step.
        /// </summary>
        private void Accept(RunCall call, bool accepted)
        {
            if (step == null || !ReferenceEquals(step, call.Step) || !ReferenceEquals(step.Call, call) ||
                !SamePhase(step)) return;
            call.Accepted = accepted;
            call.Returned = true;
            call.AfterStamina = body.Stamina;
            if (!Fence(out var fence) || !step.Fence.Same(fence)) step.Invalid = true;
        }
        /// <summary>
        /// Sets returning before reporting movement, so a CheckRun reached during ObserveMovement
        /// is refused while TryConsume is allowed.
        /// </summary>
        private void Complete()
        {
            if (step == null || step.Invalid) return;
            returning = true;
            body.SkillProgress.ObserveMovement(true, step.Dt);
        }
        /// <summary>
        /// Can only succeed between Complete and the finalizer's Clear, after the captured run
        /// check has returned. Entry and current snapshots go to NativeRunMovementRules.CanCount
        /// with previousStep. Horizontal speed is squared from x and z only: a velocity of (3, -9,
        /// 4) gives 25.
        /// </summary>
        internal bool TryConsume(float dt, double previousStep)
        {
            if (!returning || consumed || step == null || step.Invalid || step.Call == null ||
                !step.Call.Returned || !Ready() || !SameFloat(dt, step.Dt) || !Fence(out var fence))
                return false;
            RunCall call = step.Call;
            Rigidbody rigidbody = body.GetComponent<Rigidbody>();
            if (rigidbody == null) return false;
            Vector3 velocity = rigidbody.linearVelocity;
            // Ground and dry must hold both at walking entry and at the run check. The final flag
            // also needs current stamina to be bit-identical to the value read in Accept.
            Core.SkillProgression.NativeRunMovementEvidence evidence = new Core.SkillProgression.NativeRunMovementEvidence(step.Fence, fence,
                step.Frame, Time.frameCount, step.Fixed, Time.fixedTimeAsDouble, step.At, Time.time, dt,
                call.BeforeStamina, call.AfterStamina, call.Direction.sqrMagnitude,
                velocity.x * velocity.x + velocity.z * velocity.z, step.Calls, true, call.Accepted,
                step.Ground && call.Ground, body.IsOnGround(), step.Dry && call.Dry, !body.IsSwimming(),
                body.IsRunning(), Finite(step.Actor) && Finite(step.Body) && Finite(step.Velocity) &&
                Finite(body.transform.position) && Finite(rigidbody.position) && Finite(velocity) &&
                SameFloat(call.AfterStamina, body.Stamina));
            if (!Core.SkillProgression.NativeRunMovementRules.CanCount(evidence, previousStep)) return false;
            // Set only after the rules accept, so a rejected attempt can be tried again within the
            // same step.
            consumed = true;
            return true;
        }
        private bool Ready()
        {
            // Requires the companion to be active, alive, fully loaded, free of persistence and
            // survival failure, with inventory unlocked and a valid network view owned here.
            return body.enabled && body.gameObject.activeInHierarchy && !body.IsDead() && body.StateReady &&
                body.SkillStateReady && !body.PersistenceError && !body.Survival.Failed &&
                !body.InventoryMutationLocked && view != null && view.IsValid() && view.IsOwner();
        }
        /// <summary>
        /// Fails whenever any peer is connected, so observation only happens with no peer
        /// connections. The fence combines world id, companion id, object id, owner and
        /// last-command stamp; comparing two fences with Same detects a change mid-step.
        /// </summary>
        private bool Fence(out Core.SkillProgression.SkillSessionFence fence)
        {
            fence = default(Core.SkillProgression.SkillSessionFence);
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null ||
                ZNet.instance.GetPeerConnections() != 0) return false;
            ZDO zdo = view.GetZDO();
            fence = new Core.SkillProgression.SkillSessionFence(ZNet.instance.GetWorldUID(),
                zdo.GetString("lc_id", ""), zdo.m_uid.UserID, zdo.m_uid.ID, zdo.GetOwner(),
                zdo.GetLong("lc_last_command", 0L));
            return fence.Valid;
        }
        /// <summary>
        /// Bit-level equality of frame count, fixed time and time proves the caller runs in the
        /// same update as the snapshot.
        /// </summary>
        private static bool SamePhase(WalkingStep value)
        {
            return value.Frame == Time.frameCount &&
                BitConverter.DoubleToInt64Bits(value.Fixed) == BitConverter.DoubleToInt64Bits(Time.fixedTimeAsDouble) &&
                SameFloat(value.At, Time.time);
        }
        /// <summary>
        /// Compares raw bits, so 0f and -0f differ while identical NaN patterns match.
        /// </summary>
        private static bool SameFloat(float a, float b)
        {
            return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        }
        private static bool Finite(UnityEngine.Vector3 value)
        {
            return Core.SkillProgression.CompanionSkillRules.Finite(value.x) &&
                Core.SkillProgression.CompanionSkillRules.Finite(value.y) &&
                Core.SkillProgression.CompanionSkillRules.Finite(value.z);
        }
        /// <summary>
        /// Resets everything Begin set; it is reached only from the finalizer of the call whose
        /// Begin succeeded.
        /// </summary>
        private void Clear()
        {
            step = null;
            returning = consumed = false;
        }
    }
}
