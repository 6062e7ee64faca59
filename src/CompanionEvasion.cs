/*
 * Drives the game's own player dodge for companion humanoids. Install uses Harmony to patch the
 * DodgeMortal animation event, ApplyRootMotion and UpdateWalking, and each hook finds its body's
 * instance in a weak table. ConfigureNativeTemplate must succeed first: it copies a donor Player's
 * dodge price, animator controller and DodgeMortal clips into shared static metadata. TryDodge
 * checks direction, stamina and a landing site, then spends stamina, opens the window and fires
 * the native trigger. Refresh reads the animator once per update, feeds the window and publishes
 * its invincibility to the ZDO. During travel, horizontal velocity is held to the chosen direction
 * until two settled walking steps end it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.SkillProgression;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>Native player dodge trigger, ZDO invulnerability and bounded physical root motion.</summary>
internal sealed class CompanionEvasion
{
    /// <summary>
    /// Last window.Invincible value seen by ObserveWindowTimes, used to detect when protection
    /// starts and ends.
    /// </summary>
    private bool wasInvincible;
    /// <summary>
    /// Weak table, so an entry does not keep its body alive. The static patches use it to map a
    /// Character back to its evasion instance.
    /// </summary>
    private static readonly ConditionalWeakTable<CompanionHumanoid, CompanionEvasion> Instances = new();
    /// <summary>
    /// Donor clips that carry a DodgeMortal event, at most 8. ConfigureNativeTemplate fills it and
    /// ReadAnimation looks up playing clips in it.
    /// </summary>
    private static readonly Dictionary<AnimationClip, RollClip> NativeClips = new();
    /// <summary>
    /// Compared with both the dodge state's tag hash and the animator trigger parameter's name
    /// hash.
    /// </summary>
    private static readonly int DodgeHash = ZSyncAnimation.GetHash("dodge");
    private static RuntimeAnimatorController? nativeController;
    private static EffectList? nativeEffects;
    /// <summary>
    /// NaN until a donor supplies a finite drain in (0, 100000]. It is set even when the rest of
    /// the template fails.
    /// </summary>
    internal static float NativeRunStaminaDrain { get; private set; } = float.NaN;
    /// <summary>
    /// NaN means no accepted price, which keeps HasNativeMetadata false.
    /// </summary>
    private static float nativeDodgeCost = float.NaN;
    /// <summary>
    /// Largest clip length among accepted clips. It is passed to window.Begin as the window length
    /// and reset to 0 on every configure.
    /// </summary>
    private static float longestClip;
    /// <summary>
    /// Largest estimated root travel among accepted clips, in metres, at most 4.
    /// </summary>
    private static float furthestRoot;
    internal static bool HasNativeMetadata => nativeController != null &&
        SurvivalRules.Finite(nativeDodgeCost) && NativeClips.Count > 0;
    internal static float NativeDodgeStaminaUsage => nativeDodgeCost;
    internal static float NativeMaximumClipDuration => longestClip;
    internal static float NativeMaximumRootDistance => furthestRoot;
    /// <summary>
    /// Fixed query bound, equal to the starting bound in TryDodge before the corridor loop replaces
    /// it.
    /// </summary>
    internal static float NativeQueryBound => 4.5f;
    /// <summary>
    /// Earliest DodgeMortal event time in seconds across accepted clips, or 0 when none were
    /// accepted.
    /// </summary>
    internal static float NativeInvulnerableSeconds { get; private set; }
    internal static string MetadataReason { get; private set; } =
        PluginText.T("combat.the_player_dodge_metadata_has_not_been_checked");

    /// <summary>
    /// Fixed per-clip data. MortalFraction is event time divided by clip length, so it can be
    /// compared with normalized state time; an event at 0.6 s in a 1.2 s clip gives 0.5.
    /// </summary>
    private sealed class RollClip
    {
        internal readonly float Duration;
        internal readonly float MortalFraction;
        internal readonly float RootDistance;
        internal RollClip(float duration, float mortal, float rootDistance)
        {
            Duration = duration;
            MortalFraction = mortal;
            RootDistance = rootDistance;
        }
    }

    /// <summary>
    /// Set by OnDodgeMortal and cleared by each accepted TryDodge.
    /// </summary>
    internal bool NativeMortalObserved { get; private set; }
    /// <summary>
    /// Corridor length chosen by TryDodge, passed to the travel-speed policy on every limited step.
    /// </summary>
    internal float InspectedTravelBound { get; private set; }
    internal Vector3 InspectedTravelOrigin { get; private set; }
    /// <summary>
    /// True from an accepted TryDodge until FinishWalkingStep counts two settled steps or ownership
    /// is lost. StopTravel alone does not clear it.
    /// </summary>
    internal bool InspectedTravelActive { get; private set; }
    /// <summary>
    /// Stays true once any dodge has been accepted.
    /// </summary>
    internal bool HasInspectedTravel { get; private set; }
    /// <summary>
    /// Set whenever root motion, the walking force or settling changed horizontal velocity. Reset
    /// by each accepted dodge.
    /// </summary>
    internal bool NativeVelocityLimited { get; private set; }
    internal string InspectedTravelBlockedReason { get; private set; } = "";
    /// <summary>
    /// Smoothed delay from request to the start of invincibility; NaN until the first sample.
    /// </summary>
    internal float MeasuredRollLatency { get; private set; } = float.NaN;
    internal float LastRequestAt { get; private set; } = -1f;
    internal float LastProtectedFrom { get; private set; } = -1f;
    internal float LastProtectedUntil { get; private set; } = -1f;
    /// <summary>
    /// -1 means no request is waiting for a latency sample.
    /// </summary>
    private float latencyRequestAt = -1f;
    private readonly CompanionHumanoid body;
    private readonly ZNetView? view;
    private readonly Animator? animator;
    private readonly ZSyncAnimation? sync;
    private readonly Rigidbody? rigidbody;
    /// <summary>
    /// Holds the pending, animation and invincible state. Refresh feeds it on every call, and
    /// Begin, OnMortal and Cancel drive it.
    /// </summary>
    private readonly EvasionWindow window = new();
    /// <summary>
    /// Reused buffer whose capacity matches ReadAnimation's eight-clip limit.
    /// </summary>
    private readonly List<AnimatorClipInfo> playing = new(8);
    /// <summary>
    /// MonoUpdaters.UpdateCount at the last animator read. -1 forces the next Refresh to read
    /// again.
    /// </summary>
    private int animationStamp = -1;
    private readonly ObservedDodgeSkillWindow skillWindow = new();
    private bool actualAnimation;
    private float normalized;
    private float mortalFraction;
    /// <summary>
    /// Unit horizontal vector from the travel origin toward the accepted destination.
    /// </summary>
    private Vector3 inspectedDirection;
    /// <summary>
    /// Once set, LimitMotion zeroes horizontal speed for the rest of the current travel; only
    /// TryDodge resets it.
    /// </summary>
    private bool travelStopped;
    /// <summary>
    /// Consecutive walking steps with near-zero horizontal speed and no window or dodge animation.
    /// </summary>
    private int settledSteps;

    /// <summary>
    /// Caches components from the body; any of them may be null and is checked where used.
    /// Instances.Add throws if this body already has an instance, so each body gets one.
    /// </summary>
    internal CompanionEvasion(CompanionHumanoid body)
    {
        this.body = body;
        view = body.GetComponent<ZNetView>();
        animator = body.GetComponentInChildren<Animator>();
        sync = body.GetComponent<ZSyncAnimation>();
        rigidbody = body.GetComponent<Rigidbody>();
        Instances.Add(body, this);
    }
    /// <summary>
    /// Looks up each native method with an exact signature and throws InvalidOperationException if
    /// one differs, so a mismatch fails at install instead of patching the wrong method.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        MethodInfo? native = typeof(CharacterAnimEvent).GetMethod(
            "DodgeMortal",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (native == null || native.ReturnType != typeof(void) || native.GetParameters().Length != 0)
        {
            throw new InvalidOperationException("Reviewed CharacterAnimEvent.DodgeMortal signature changed.");
        }
        harmony.Patch(native, postfix: new HarmonyMethod(typeof(CompanionEvasion), nameof(DodgeMortalPostfix)));
        // The single by-ref Vector3 parameter matches RootMotionPostfix's ref vel, which lets the
        // postfix rewrite the velocity.
        MethodInfo? motion = typeof(Character).GetMethod(
            "ApplyRootMotion",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
            null,
            new[] { typeof(Vector3).MakeByRefType() },
            null);
        MethodInfo? walking = typeof(Character).GetMethod(
            "UpdateWalking",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
            null,
            new[] { typeof(float) },
            null);
        if (motion == null || motion.ReturnType != typeof(void) ||
            walking == null || walking.ReturnType != typeof(void))
        {
            throw new InvalidOperationException("Reviewed native root motion/walking signatures changed.");
        }
        harmony.Patch(motion, postfix: new HarmonyMethod(
            typeof(CompanionEvasion), nameof(RootMotionPostfix)));
        harmony.Patch(
            walking,
            postfix: new HarmonyMethod(typeof(CompanionEvasion), nameof(WalkingPostfix)),
            transpiler: new HarmonyMethod(typeof(CompanionEvasion), nameof(TranspileWalkingForce)));
    }
    /// <summary>
    /// Runs after the native root motion has written vel. inspectStep is false, so no step-site
    /// check happens on this path.
    /// </summary>
    private static void RootMotionPostfix(Character __instance, ref Vector3 vel)
    {
        if (__instance is CompanionHumanoid body &&
            Instances.TryGetValue(body, out CompanionEvasion? evasion))
        {
            evasion.LimitMotion(ref vel, inspectStep: false);
        }
    }
    /// <summary>
    /// Replaces the one Rigidbody.AddForce(Vector3, ForceMode) call in UpdateWalking with a static
    /// call to AddInspectedWalkingForce. The instance call's stack (rigidbody, force, mode) already
    /// matches the static method's parameters, so no other IL changes. Throws unless exactly one
    /// call is found.
    /// </summary>
    internal static IEnumerable<CodeInstruction> TranspileWalkingForce(
        IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> instructions = new(source);
        MethodInfo? add = typeof(Rigidbody).GetMethod(
            nameof(Rigidbody.AddForce), new[] { typeof(Vector3), typeof(ForceMode) });
        MethodInfo? replacement = typeof(CompanionEvasion).GetMethod(
            nameof(AddInspectedWalkingForce),
            BindingFlags.Static | BindingFlags.NonPublic);
        if (add == null || replacement == null || add.ReturnType != typeof(void))
        {
            throw new InvalidOperationException("Reviewed walking force signature unavailable.");
        }
        int patched = 0;
        // Starts at 1 so the previous instruction can be checked.
        for (int i = 1; i < instructions.Count; i++)
        {
            if (!instructions[i].Calls(add))
            {
                continue;
            }
            // ldc.i4.2 loads ForceMode.VelocityChange, the only mode the replacement limits.
            if (instructions[i - 1].opcode != OpCodes.Ldc_I4_2)
            {
                throw new InvalidOperationException("Native walking force mode changed.");
            }
            // Call rather than callvirt, because the replacement is static.
            instructions[i].opcode = OpCodes.Call;
            instructions[i].operand = replacement;
            patched++;
        }
        if (patched != 1)
        {
            throw new InvalidOperationException(
                "Native walking force call changed: " + patched);
        }
        return instructions;
    }
    /// <summary>
    /// For a VelocityChange force the resulting velocity is current plus force. That result is
    /// limited and the force is rebuilt as the difference. Example: before (1,0,0) and force
    /// (2,0,0) give (3,0,0); limited to (1.5,0,0), the force becomes (0.5,0,0). Other modes and
    /// non-companions pass through unchanged.
    /// </summary>
    private static void AddInspectedWalkingForce(
        Rigidbody physicsBody, Vector3 force, ForceMode mode)
    {
        CompanionHumanoid? body = physicsBody.GetComponent<CompanionHumanoid>();
        if (mode == ForceMode.VelocityChange && body != null &&
            Instances.TryGetValue(body, out CompanionEvasion? evasion))
        {
            Vector3 before = physicsBody.linearVelocity;
            Vector3 finalVelocity = before + force;
            if (evasion.LimitMotion(ref finalVelocity, inspectStep: true))
            {
                force = finalVelocity - before;
            }
        }
        physicsBody.AddForce(force, mode);
    }
    /// <summary>
    /// Runs after UpdateWalking has applied the rewritten force, so settling is judged on that
    /// step's final velocity.
    /// </summary>
    private static void WalkingPostfix(Character __instance)
    {
        if (__instance is CompanionHumanoid body &&
            Instances.TryGetValue(body, out CompanionEvasion? evasion))
        {
            evasion.FinishWalkingStep();
        }
    }

    /// <summary>
    /// The animation event component sits on a child of the body, hence the parent lookup.
    /// </summary>
    private static void DodgeMortalPostfix(CharacterAnimEvent __instance)
    {
        CompanionHumanoid? body = __instance.GetComponentInParent<CompanionHumanoid>();
        if (body != null && Instances.TryGetValue(body, out CompanionEvasion? evasion))
        {
            evasion.OnDodgeMortal();
        }
    }

    /// <summary>Reuse the game's current player price and controller, validating its root-motion curve.</summary>
    internal static bool ConfigureNativeTemplate(Player? donor)
    {
        // Clears all shared metadata first, so any early return leaves HasNativeMetadata false.
        NativeRunStaminaDrain = nativeDodgeCost = float.NaN;
        nativeController = null;
        nativeEffects = null;
        NativeClips.Clear();
        longestClip = furthestRoot = 0f;
        NativeInvulnerableSeconds = 0f;
        MetadataReason = PluginText.T("combat.the_native_dodge_price_or_animation_is_not");
        if (donor == null)
        {
            return false;
        }
        // Run drain is taken on its own, even if the dodge price or clips are rejected.
        if (SurvivalRules.Finite(donor.m_runStaminaDrain) &&
            donor.m_runStaminaDrain > 0f && donor.m_runStaminaDrain <= 100000f)
        {
            NativeRunStaminaDrain = donor.m_runStaminaDrain;
        }
        if (!SurvivalRules.Finite(donor.m_dodgeStaminaUsage) || donor.m_dodgeStaminaUsage <= 0f ||
            donor.m_dodgeStaminaUsage > 100000f)
        {
            return false;
        }
        // true includes inactive children when searching for the donor animator.
        Animator? donorAnimator = donor.GetComponentInChildren<Animator>(true);
        RuntimeAnimatorController? controller = donorAnimator == null ? null : donorAnimator.runtimeAnimatorController;
        if (controller == null)
        {
            return false;
        }
        // Only clips with a DodgeMortal event count; clips listed more than once are skipped
        // through ContainsKey.
        foreach (AnimationClip clip in controller.animationClips)
        {
            if (clip == null || NativeClips.ContainsKey(clip))
            {
                continue;
            }
            // float.MaxValue marks that no DodgeMortal event was found; otherwise this keeps the
            // earliest event time.
            float mortal = float.MaxValue;
            foreach (AnimationEvent evt in clip.events)
            {
                if (evt.functionName == "DodgeMortal")
                {
                    mortal = Math.Min(mortal, evt.time);
                }
            }
            if (mortal == float.MaxValue)
            {
                continue;
            }
            float duration = clip.length;
            // Estimated root travel: average speed times length, so 2.5 m/s over 1.2 s gives 3 m.
            float rootDistance = clip.averageSpeed.magnitude * duration;
            // One bad qualifying clip, including a ninth one, rejects the whole template. Limits:
            // non-looping, has root curves, length in (0, 10] s, event strictly inside the clip,
            // travel in (0, 4] m.
            if (NativeClips.Count >= 8 || clip.isLooping || !clip.hasRootCurves ||
                !SurvivalRules.Finite(duration) || duration <= 0f || duration > 10f ||
                !SurvivalRules.Finite(mortal) || mortal <= 0f || mortal >= duration ||
                !SurvivalRules.Finite(rootDistance) || rootDistance <= 0f || rootDistance > 4f)
            {
                NativeClips.Clear();
                MetadataReason =
                    PluginText.T("combat.the_dodgemortal_clip_root_motion_exceeds_the");
                return false;
            }
            NativeClips.Add(clip, new RollClip(
                duration, mortal / duration, rootDistance));
            longestClip = Math.Max(longestClip, duration);
            furthestRoot = Math.Max(furthestRoot, rootDistance);
            // Starts at 0, so the first accepted clip sets it; later clips keep the minimum.
            NativeInvulnerableSeconds = NativeInvulnerableSeconds <= 0f ? mortal :
                Math.Min(NativeInvulnerableSeconds, mortal);
        }
        if (NativeClips.Count == 0)
        {
            NativeInvulnerableSeconds = 0f;
            MetadataReason =
                PluginText.T("combat.the_actual_controller_has_no_finite_root_motion");
            return false;
        }
        // Controller, effects and price are stored only on full success.
        nativeController = controller;
        nativeEffects = donor.m_dodgeEffects;
        nativeDodgeCost = donor.m_dodgeStaminaUsage;
        MetadataReason =
            PluginText.T("combat.the_actual_player_price_controller_root_motion");
        return true;
    }

    /// <summary>
    /// Valid network view, local owner and a live body.
    /// </summary>
    private bool OwnsBody => view != null && view.IsValid() && view.IsOwner() && !body.IsDead();
    /// <summary>All ZDO/RPC handlers require readiness, readable save bookkeeping and an owner.</summary>
    private bool OwnedAlive => OwnsBody && body.StateReady && !body.PersistenceError &&
        body.Survival is { Failed: false } && !body.IsDead();
    /// <summary>
    /// Calls Refresh first so the animation flag reflects the current update.
    /// </summary>
    internal bool InDodge { get { Refresh(); return OwnedAlive && actualAnimation; } }
    internal bool Busy
    {
        get
        {
            Refresh();
            // Busy covers a pending window, a playing dodge clip, and travel that has not settled.
            return OwnedAlive && (window.Pending || actualAnimation || InspectedTravelActive);
        }
    }

    /// <summary>
    /// Non-owners read the replicated flag that PublishWindow writes; the owner evaluates its
    /// window directly.
    /// </summary>
    internal bool IsDodgeInvincible
    {
        get
        {
            if (view == null || !view.IsValid()) return false;
            if (!view.IsOwner()) return view.GetZDO().GetBool(ZDOVars.s_dodgeinv, false);
            Refresh();
            return OwnedAlive && window.Invincible;
        }
    }

    /// <summary>Drive evasion timing/clip verification each frame.</summary>
    internal void Tick(float dt)
    {
        // A non-finite dt, or one outside (0, 1], cancels the window and stops travel before the
        // refresh.
        if (!SurvivalRules.Finite(dt) || dt <= 0f || dt > 1f) Cancel();
        Refresh();
        PublishWindow();
        if (!OwnsBody) InspectedTravelActive = false;
        // During travel the companion's own movement input is cleared, so the limited root motion
        // alone moves it.
        if (InspectedTravelActive && OwnsBody)
        {
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
        }
    }

    internal void Cancel()
    {
        // StopTravel marks travel stopped, but InspectedTravelActive stays true until
        // FinishWalkingStep sees it settle.
        window.Cancel();
        if (InspectedTravelActive)
        {
            StopTravel(PluginText.T("combat.the_dodge_movement_was_stopped_by_a_command_the"));
        }
        PublishWindow();
    }

    /// <summary>Finish only the native player clip that contains DodgeMortal, then clear inside owner Tick.</summary>
    internal void OnDodgeMortal()
    {
        // The window reacts to the native event; the flag is republished at once so other peers
        // see the change.
        NativeMortalObserved = true;
        window.OnMortal();
        PublishWindow();
    }

    /// <summary>
    /// Writes the ZDO only when the stored flag differs from the window's current value.
    /// </summary>
    private void PublishWindow()
    {
        if (view != null && view.IsValid() && view.IsOwner() &&
            view.GetZDO().GetBool(ZDOVars.s_dodgeinv, false) != window.Invincible)
        {
            view.GetZDO().Set(ZDOVars.s_dodgeinv, window.Invincible);
        }
    }

    /// <summary>
    /// The animator is read at most once per MonoUpdaters.UpdateCount, but window.Update, edge
    /// tracking and the skill check run on every call.
    /// </summary>
    private void Refresh()
    {
        if (animationStamp != MonoUpdaters.UpdateCount)
        {
            animationStamp = MonoUpdaters.UpdateCount;
            actualAnimation = ReadAnimation(out normalized, out mortalFraction);
        }
        window.Update(Time.time, OwnedAlive, actualAnimation, normalized, mortalFraction);
        ObserveWindowTimes();
        // Grants 0.1 Dodge skill when skillWindow reports that an accepted dodge's animation
        // began.
        if (skillWindow.TryObserveStarted(OwnedAlive, InspectedTravelActive, actualAnimation))
        {
            body.SkillProgress?.RaiseDirect(
                Skills.SkillType.Dodge, 0.1f,
                SkillGainSource.DodgeAnimation);
        }
    }

    /// <summary>
    /// A rising edge records the start time, clears the end time and takes a latency sample; a
    /// falling edge records the end time.
    /// </summary>
    private void ObserveWindowTimes()
    {
        bool now = window.Invincible;
        if (now && !wasInvincible)
        {
            LastProtectedFrom = Time.time;
            LastProtectedUntil = -1f;
            float observedLatency = Time.time - latencyRequestAt;
            if (latencyRequestAt >= 0f && SurvivalRules.Finite(observedLatency) &&
                observedLatency >= 0f && observedLatency <= 0.5f)
            {
                // Exponential smoothing with factor 0.3: a prior 0.20 and a sample 0.30 give 0.23.
                // Samples above 0.5 s are dropped, but the request is still cleared.
                MeasuredRollLatency = float.IsNaN(MeasuredRollLatency) ? observedLatency :
                    MeasuredRollLatency + (observedLatency - MeasuredRollLatency) * 0.3f;
            }
            latencyRequestAt = -1f;
        }
        else if (!now && wasInvincible)
        {
            LastProtectedUntil = Time.time;
        }
        wasInvincible = now;
    }
    /// <summary>
    /// Grants 1.0 Dodge skill when skillWindow accepts a native rejected hit during this window.
    /// </summary>
    internal void ObserveNativeRejectedHitForSkills()
    {
        Refresh();
        if (skillWindow.TryObserveNativeRejectedHit(
            OwnedAlive, InspectedTravelActive, window.Invincible))
        {
            body.SkillProgress?.RaiseDirect(
                Skills.SkillType.Dodge, 1.0f,
                SkillGainSource.DodgeNativeRejectedHit);
        }
    }
    /// <summary>Bind the actual clip and its native DodgeMortal event, not a one-second substitute.</summary>
    private bool ReadAnimation(out float time, out float mortal)
    {
        // True only when the animator uses the donor controller, the state tag matches the dodge
        // hash, and 1 to 8 clips play with weights in [0, 1], every positive-weight clip being a
        // known roll clip. During a transition the next state is read.
        time = mortal = 0f;
        if (animator == null || !animator.enabled ||
            !animator.gameObject.activeInHierarchy ||
            nativeController == null || animator.runtimeAnimatorController != nativeController)
        {
            return false;
        }
        AnimatorStateInfo state = animator.IsInTransition(0) ?
            animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
        if (state.tagHash != DodgeHash)
        {
            return false;
        }
        playing.Clear();
        if (animator.IsInTransition(0))
            animator.GetNextAnimatorClipInfo(0, playing);
        else
            animator.GetCurrentAnimatorClipInfo(0, playing);
        if (playing.Count == 0 || playing.Count > 8)
        {
            return false;
        }
        // The heaviest clip supplies the MortalFraction; ties keep the first one found.
        RollClip? owner = null;
        float strongest = 0f;
        foreach (AnimatorClipInfo clip in playing)
        {
            if (!SurvivalRules.Finite(clip.weight) || clip.weight < 0f || clip.weight > 1f)
            {
                return false;
            }
            if (clip.weight <= 0f)
            {
                continue;
            }
            if (clip.clip == null || !NativeClips.TryGetValue(clip.clip, out RollClip? active))
            {
                return false;
            }
            if (clip.weight > strongest)
            {
                owner = active;
                strongest = clip.weight;
            }
        }
        if (owner == null)
        {
            return false;
        }
        time = state.normalizedTime;
        mortal = owner.MortalFraction;
        return true;
    }

    /// <summary>Use only the native rootVelocity token already emitted by Character.UpdateMotion.</summary>
    private bool LimitMotion(ref Vector3 velocity, bool inspectStep)
    {
        // Returns true when it took over the velocity. Without ownership it clears travel and
        // leaves the velocity alone. With neither travel nor a dodge clip it changes nothing.
        Refresh();
        if (!OwnsBody || rigidbody == null)
        {
            InspectedTravelActive = false;
            return false;
        }
        if (!InspectedTravelActive && !actualAnimation)
        {
            return false;
        }
        if (!OwnedAlive)
        {
            StopTravel(PluginText.T("combat.the_readiness_of_the_saved_state_is_lost_the"));
            velocity.x = velocity.z = 0f;
            NativeVelocityLimited = true;
            return true;
        }
        // A dodge clip is playing without accepted travel, so horizontal motion is removed.
        if (!InspectedTravelActive)
        {
            velocity.x = velocity.z = 0f;
            NativeVelocityLimited = true;
            InspectedTravelBlockedReason = PluginText.T("combat.a_native_animation_without_an_accepted_physical");
            return true;
        }
        Vector3 position = rigidbody.position;
        if (!SurvivalRules.Finite(position.x) || !SurvivalRules.Finite(position.y) ||
            !SurvivalRules.Finite(position.z) || !SurvivalRules.Finite(velocity.x) ||
            !SurvivalRules.Finite(velocity.y) || !SurvivalRules.Finite(velocity.z))
        {
            StopTravel(PluginText.T("combat.the_physical_position_or_speed_of_the_dodge_is"));
            velocity = Vector3.zero;
            NativeVelocityLimited = true;
            return true;
        }
        // Splits horizontal displacement from the origin into a part along the direction and a
        // lateral remainder. Origin (0,0,0), direction (1,0,0) and position (2,0,0.3) give along 2
        // and lateral 0.3.
        Vector3 travel = position - InspectedTravelOrigin;
        travel.y = 0f;
        float along = Vector3.Dot(travel, inspectedDirection);
        Vector3 lateral = travel - inspectedDirection * along;
        // Signed horizontal speed along the accepted direction; sideways velocity does not count.
        float observedSpeed = Vector3.Dot(
            new Vector3(velocity.x, 0f, velocity.z), inspectedDirection);
        // Travel continues only when not stopped, on ground, not swimming or flying, and the
        // policy accepts the bound, progress, drift and speed for one fixed step.
        bool allowed = !travelStopped
            && body.IsOnGround() && !body.IsSwimming() && !body.IsFlying()
            && ExplorationEvasionPolicy.TryTravelSpeed(
            InspectedTravelBound, along, lateral.magnitude,
            observedSpeed, Time.fixedDeltaTime, out float allowedSpeed);
        Vector3 limited = velocity;
        if (!allowed)
        {
            StopTravel(PluginText.T("combat.the_dodge_movement_was_stopped_the_footing_the"));
            limited.x = limited.z = 0f;
        }
        else
        {
            ExplorationEvasionPolicy.TryTravelSpeed(
                InspectedTravelBound, along, lateral.magnitude,
                observedSpeed, Time.fixedDeltaTime, out float resolvedSpeed);
            // Horizontal velocity is replaced with the direction times the resolved speed, which
            // removes any sideways part; vertical velocity is kept.
            limited.x = inspectedDirection.x * resolvedSpeed;
            limited.z = inspectedDirection.z * resolvedSpeed;
            // Position one fixed step ahead. Only the walking-force path (inspectStep true) checks
            // it against the site.
            Vector3 projected = position + new Vector3(limited.x, 0f, limited.z) * Time.fixedDeltaTime;
            if (inspectStep && !ObservedEvasionSite.TryValidateStep(
                body, position, projected, out string blocked))
            {
                StopTravel(blocked);
                limited.x = limited.z = 0f;
            }
        }
        if (!SurvivalRules.Finite(limited.x) || !SurvivalRules.Finite(limited.z))
        {
            StopTravel(PluginText.T("combat.the_dodge_movement_was_stopped_the_native"));
            limited.x = limited.z = 0f;
        }
        if (velocity.x != limited.x || velocity.z != limited.z) NativeVelocityLimited = true;
        velocity.x = limited.x;
        velocity.z = limited.z;
        return true;
    }

    /// <summary>
    /// Keeps the first reason of a travel unless that reason is empty; travel stays active until
    /// FinishWalkingStep settles it.
    /// </summary>
    private void StopTravel(string reason)
    {
        if (!travelStopped || InspectedTravelBlockedReason.Length == 0)
        {
            InspectedTravelBlockedReason = reason;
        }
        travelStopped = true;
    }

    /// <summary>
    /// Runs after each UpdateWalking while travel is active.
    /// </summary>
    private void FinishWalkingStep()
    {
        Refresh();
        if (!OwnsBody || rigidbody == null)
        {
            InspectedTravelActive = false;
            return;
        }
        if (!InspectedTravelActive) return;
        // Once footing is lost, horizontal rigidbody velocity is zeroed directly as well as
        // stopping travel.
        if (!body.IsOnGround() || body.IsSwimming() || body.IsFlying())
        {
            StopTravel(PluginText.T("combat.the_dry_footing_is_lost_the_horizontal_run_out"));
            Vector3 settled = rigidbody.linearVelocity;
            if (settled.x != 0f || settled.z != 0f) NativeVelocityLimited = true;
            settled.x = settled.z = 0f;
            rigidbody.linearVelocity = settled;
        }
        Vector3 horizontal = rigidbody.linearVelocity;
        horizontal.y = 0f;
        // 0.0025 squared is 0.05 m/s. A step counts as settled only with no pending window and no
        // dodge clip.
        if (!window.Pending && !actualAnimation && SurvivalRules.Finite(horizontal.sqrMagnitude) &&
            horizontal.sqrMagnitude <= 0.0025f)
        {
            settledSteps++;
        }
        else
        {
            settledSteps = 0;
        }
        // Two consecutive settled steps end the travel; any moving step resets the count.
        if (settledSteps >= 2)
        {
            InspectedTravelActive = false;
        }
    }

    /// <summary>Native-trigger a retreat through actual finite player stamina.</summary>
    internal bool TryDodge(
        Vector3 preferredDirection, out string reason,
        BossDangerZone avoid = default)
    {
        // Early failures report the template state held in MetadataReason.
        reason = MetadataReason;
        Refresh();
        if (!OwnedAlive || animator == null || sync == null || rigidbody == null ||
            nativeController == null || animator.runtimeAnimatorController != nativeController)
        {
            return false;
        }
        if (!SurvivalRules.Finite(preferredDirection.x) || !SurvivalRules.Finite(preferredDirection.y) ||
            !SurvivalRules.Finite(preferredDirection.z))
        {
            reason = PluginText.T("combat.the_dodge_direction_is_invalid");
            return false;
        }
        preferredDirection.y = 0f;
        if (preferredDirection.sqrMagnitude < 0.01f)
        {
            reason = PluginText.T("combat.the_dodge_direction_is_not_confirmed");
            return false;
        }
        // The actual animator must have a dodge trigger parameter, otherwise SetTrigger would do
        // nothing useful.
        bool hasTrigger = false;
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.nameHash == DodgeHash &&
                parameter.type == AnimatorControllerParameterType.Trigger)
            {
                hasTrigger = true;
                break;
            }
        }
        if (!hasTrigger)
        {
            reason = PluginText.T("combat.the_actual_animator_has_no_native_dodge_trigger");
            return false;
        }
        // Cost pipeline: native price, then the equipment modifiers, then status effects applied
        // in place, then the Dodge skill factor, then a raw quote the body must be able to afford.
        if (!EvasionRules.TryEquipmentCost(
            nativeDodgeCost, body.GetEquipmentMovementModifier(),
            body.GetEquipmentDodgeStaminaModifier(), out float equipmentCost))
        {
            reason = PluginText.T("combat.the_native_dodge_price_is_not_finite");
            return false;
        }
        body.GetSEMan().ModifyDodgeStaminaUsage(equipmentCost, ref equipmentCost, subtractSkillFactor: true);
        if (!EvasionRules.TrySkillCost(
            equipmentCost, body.GetSkillFactor(Skills.SkillType.Dodge), out float skillCost) ||
            !StaminaQuoteRules.TryRaw(skillCost, out RawStaminaCost rawCost) ||
            !body.TryStaminaQuote(rawCost, out StaminaQuote quote) ||
            !body.HaveQuotedStamina(quote) ||
            !EvasionRules.CanBegin(
            true, true, true, body.IsOnGround(), body.InAttack(), body.IsEncumbered(),
            body.IsStaggering(), body.IsSwimming(), body.InventoryMutationLocked,
            window.Pending || window.InAnimation || actualAnimation || InspectedTravelActive, body.Stamina,
            quote.Final.Value))
        {
            reason = PluginText.T("combat.dodging_is_unavailable_finite_stamina_or_the");
            return false;
        }
        float fixedStep = Time.fixedDeltaTime;
        // Placeholder; the corridor loop always replaces it.
        float bound = 4.5f;
        // The fixed step must be finite and in (0, 0.1] s, because the travel limiter works in
        // fixed-step increments.
        if (!SurvivalRules.Finite(fixedStep) || fixedStep <= 0f || fixedStep > 0.1f)
        {
            reason = PluginText.T("combat.the_physical_step_of_the_actual_root_motion_is");
            return false;
        }
        Vector3 destination = Vector3.zero;
        bool found = false;
        string shortRejected = "";
        // Tries corridor indices 0 to 2 and stops at the first site found; the index-0 rejection
        // is kept for the combined message.
        for (int index = 0; index < 3 && !found; index++)
        {
            bound = ExplorationEvasionPolicy.DodgeCorridor(index);
            found = ObservedEvasionSite.TryFind(
                body, preferredDirection.normalized, bound, out destination, out reason, avoid,
                roll: false);
            if (index == 0 && !found) shortRejected = reason;
        }
        if (!found)
        {
            reason = shortRejected.Length == 0
                ? reason
                : PluginText.F("combat.steps_shorter_than_3_m_and_2_m_were_rejected_too",
                    shortRejected, reason);
            return false;
        }
        Vector3 offset = destination - body.transform.position;
        offset.y = 0f;
        Vector3 origin = rigidbody.position;
        // Requires a finite origin within 0.1 m of the transform, an offset of at least 0.1 m, and
        // a valid footing at the origin. window.Begin runs last, so stamina is spent only after
        // the window opens.
        if (!SurvivalRules.Finite(origin.x) || !SurvivalRules.Finite(origin.y) ||
            !SurvivalRules.Finite(origin.z) ||
            !SurvivalRules.Finite(offset.x) || !SurvivalRules.Finite(offset.y) ||
            !SurvivalRules.Finite(offset.z) ||
            Vector3.Distance(origin, body.transform.position) > 0.1f ||
            offset.sqrMagnitude < 0.01f ||
            !ObservedEvasionSite.TryValidateStep(body, origin, origin, out reason) ||
            !window.Begin(Time.time, longestClip))
        {
            if (reason.Length == 0)
            {
                reason = PluginText.T("combat.the_physical_direction_or_the_dodge_window_is");
            }
            return false;
        }
        // If spending fails, the window that was just opened is cancelled.
        if (!body.TrySpendStaminaQuote(quote))
        {
            window.Cancel();
            reason = PluginText.T("combat.the_owner_or_the_shared_rate_changed_before_the");
            return false;
        }
        // Travel state is set only after stamina is spent.
        InspectedTravelOrigin = body.transform.position;
        InspectedTravelBound = bound;
        inspectedDirection = offset.normalized;
        travelStopped = false;
        settledSteps = 0;
        HasInspectedTravel = InspectedTravelActive = true;
        NativeVelocityLimited = false;
        InspectedTravelBlockedReason = "";
        NativeMortalObserved = false;
        LastRequestAt = latencyRequestAt = Time.time;
        LastProtectedFrom = LastProtectedUntil = -1f;
        skillWindow.BeginAccepted();
        body.SetMoveDir(Vector3.zero);
        body.SetRun(false);
        // Faces the offset direction and copies the rotation to the rigidbody, so the roll's root
        // motion heads toward the destination.
        body.transform.rotation = Quaternion.LookRotation(offset.normalized);
        rigidbody.rotation = body.transform.rotation;
        // Fires the native dodge animation through the synced animator.
        sync.SetTrigger("dodge");
        body.AddNoise(5f);
        nativeEffects?.Create(
            body.transform.position, Quaternion.identity, body.transform, 1f, -1,
            body.GetZDOID());
        // Forces the next Refresh to read the animator again after the trigger.
        animationStamp = -1;
        reason = PluginText.T("combat.the_native_dodge_trigger_is_fired_stamina_is");
        return true;
    }
}
