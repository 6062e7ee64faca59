/*
 * Each Tick reads the companion's health, roof cover, nearby heat and the local weather, and turns
 * them into a SurvivalEnvironmentState through SurvivalRules.Environment. That state is then
 * copied onto the companion's native status effects: Shelter, CampFire, Cold, Freezing and Wet.
 * Resting needs both SetResting(true) and a state whose CanRest holds. Once the native Resting
 * delay has passed, the Rested duration is set from the comfort level. Capture packs the remaining
 * Wet and Rested times into a blob that Save writes to a ZDO. Load checks that blob in full before
 * it changes anything, then restores the two timers.
 */
using System;
using System.IO;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>Directly observed weather and shelter become the native local
/// Shelter effect. Resting uses the native Rested effect duration from
/// current comfort.</summary>
internal sealed class CompanionEnvironment
{
    /// <summary>
    /// ZDO key for the 9-byte timer blob that Capture builds and Load reads.
    /// </summary>
    const string StateKey = "lc_environment_v1";
    /// <summary>
    /// Handle to StatusEffect's non-public elapsed-time field. Restore writes it so that a restored
    /// Wet effect keeps its native duration and still shows the saved remaining time.
    /// </summary>
    static readonly FieldInfo NativeElapsed = typeof(StatusEffect).GetField(
        "m_time",
        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Load refuses a positive Wet timer unless this field exists as a float instance field with
    /// protected access, so Restore's SetValue only runs on the expected layout.
    /// </summary>
    static bool CanRestoreNativeElapsed =>
        NativeElapsed != null && NativeElapsed.FieldType == typeof(float) && !NativeElapsed.IsStatic &&
        (NativeElapsed.IsFamily || NativeElapsed.IsFamilyOrAssembly);

    readonly CompanionHumanoid body;
    readonly CompanionRestAnchors restAnchors;
    /// <summary>
    /// coverTimer counts down to the next roof probe, which runs every 1 s. fireAge is the time
    /// since OnNearFire, capped at 2; it starts at 1, so the companion does not begin near a fire.
    /// restTime is continuous resting time. recentDamage is a 10 s countdown started by health
    /// loss.
    /// </summary>
    float coverTimer, cover, fireAge = 1f, restTime, recentDamage, previousHealth;
    bool underRoof, threatened, restIntent;
    SE_Stats restingTemplate, restedTemplate;

    internal SurvivalEnvironmentState State { get; private set; }
    internal bool IsRestingIntent => restIntent;
    /// <summary>
    /// Needs both the intent and a current state that allows rest; losing CanRest ends RestingNow
    /// without clearing the intent.
    /// </summary>
    internal bool RestingNow => restIntent && State.CanRest;
    internal bool RestingSeated => RestingNow && State.Sitting;
    internal bool RestingSheltered => RestingNow && !State.Sitting && State.Shelter;
    /// <summary>
    /// Stays true for up to 10 s after any drop in health, even when no threat has been set.
    /// </summary>
    internal bool Threatened => threatened || recentDamage > 0f;
    internal float ContinuousRest => restTime;

    internal CompanionEnvironment(CompanionHumanoid body, CompanionRestAnchors restAnchors)
    {
        this.body = body;
        this.restAnchors = restAnchors;
        previousHealth = body.GetHealth();
    }

    /// <summary>
    /// The point is ignored. Only calls made within the last 0.25 s count as near fire in Tick.
    /// </summary>
    internal void OnNearFire(Vector3 point) => fireAge = 0f;
    internal void SetThreatened(bool value)
    {
        threatened = value;
        // Becoming threatened also cancels the intent, which resets restTime and removes the
        // native Resting effect.
        if (value) { SetResting(false); }
    }
    internal void SetResting(bool value)
    {
        restIntent = value;
        if (!value)
        {
            restTime = 0f;
            body.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectResting, true);
        }
    }

    /// <summary>
    /// Joins localized words with spaces in a fixed order: temperature (freezing over cold over
    /// warm), wetness, shelter, then rest. When the weather is unconfirmed, the whole summary is
    /// one message.
    /// </summary>
    internal string Summary => State.Known
        ? (State.Freezing ? PluginText.T("survival.freezing") + " " :
            State.Cold ? PluginText.T("survival.cold") + " " : PluginText.T("survival.warm") + " ") +
            (State.Wet ? PluginText.T("survival.wet") + " " : PluginText.T("survival.dry") + " ") +
            (State.Shelter ? PluginText.T("survival.sheltered") + " " : PluginText.T("survival.unsheltered") + " ") +
            (State.CanRest ? PluginText.T("survival.can_rest") : PluginText.T("survival.no_conditions_for_a_safe_rest"))
        : PluginText.T("survival.the_local_weather_is_not_confirmed");

    internal void Tick(float dt)
    {
        // Only the 0.25 s threshold matters, so the cap of 2 just keeps the value small.
        fireAge = Math.Min(2f, fireAge + dt);
        coverTimer -= dt;
        recentDamage = Math.Max(0f, recentDamage - dt);
        float health = body.GetHealth();
        // Any drop in a finite health value restarts the 10 s threat window; healing does not
        // clear it.
        if (SurvivalRules.Finite(health) && health < previousHealth) { recentDamage = 10f; }
        previousHealth = health;
        if (coverTimer <= 0f)
        {
            coverTimer = 1f;
            Cover.GetCoverForPoint(body.GetCenterPoint(), out cover, out underRoof, 0.5f);
        }
        SEMan sem = body.GetSEMan();
        EnvMan env = EnvMan.instance;
        // Weather counts as known only if the local player is within 64 m and the environment's
        // current biome matches the biome sampled at the companion's own position.
        bool weatherKnown = env != null && Player.m_localPlayer != null &&
            WorldGenerator.instance != null &&
            Vector3.Distance(Player.m_localPlayer.transform.position, body.transform.position) <= 64f &&
            env.GetCurrentEnvironment() != null &&
            env.GetCurrentBiome() == WorldGenerator.instance.GetBiomeSector(body.transform.position, false).Biome;
        Vector3 position = body.transform.position;
        // While this policy is on, Wet is stripped unless the companion is in water or swimming,
        // Cold is always stripped, and Freezing is stripped outside frost biomes.
        if (NoWetColdPolicy.Enabled)
        {
            if (sem.HaveStatusEffect(SEMan.s_statusEffectWet) && !body.InWater() &&
                !body.IsSwimming())
            { sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true); }
            if (sem.HaveStatusEffect(SEMan.s_statusEffectCold))
            { sem.RemoveStatusEffect(SEMan.s_statusEffectCold, true); }
            if (sem.HaveStatusEffect(SEMan.s_statusEffectFreezing) &&
                !CompanionWeather.InFrostBiome(position))
            { sem.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true); }
        }
        // Reads Wet after the policy removal above but before the rain check below, so getting
        // soaked shows in State one tick later.
        bool wetValue = CompanionWeather.Wet(sem.HaveStatusEffect(SEMan.s_statusEffectWet));
        bool burning = sem.HaveStatusEffect(SEMan.s_statusEffectBurning);
        bool nearFireState = fireAge < .25f || restAnchors.HasPhysicalHeat;
        // Any of the three resistant levels against Frost damage sets extremeHeat.
        HitData.DamageModifier heat = body.GetDamageModifiers().GetModifier(HitData.DamageType.Frost);
        bool extremeHeat = heat == HitData.DamageModifier.Resistant || heat == HitData.DamageModifier.VeryResistant ||
            heat == HitData.DamageModifier.SlightlyResistant;
        bool inHeatshine = EffectArea.IsPointInsideArea(body.transform.position, EffectArea.Type.WarmCozyArea, 1f) != null;
        bool inShield = ShieldGenerator.IsInsideShield(body.transform.position);
        // Counts as rest input only when the companion is not attacking, dodging or swimming and
        // moves slower than 0.1.
        bool restingInput = !body.InAttack() && !body.InDodge() && !body.IsSwimming() && body.GetVelocity().magnitude < .1f;
        State = SurvivalRules.Environment(
            weatherKnown, underRoof, cover, nearFireState,
            wetValue,
            weatherKnown && CompanionWeather.Cold(EnvMan.IsCold()),
            weatherKnown && CompanionWeather.Freezing(position, EnvMan.IsFreezing()),
            weatherKnown && CompanionWeather.Wet(EnvMan.IsWet()),
            inShield, extremeHeat, inHeatshine,
            threatened || recentDamage > 0f, burning,
            sem.HaveStatusEffect(SEMan.s_statusEffectSmoked), sem.HaveStatusEffect(SEMan.s_statusEffectPoison),
            restingInput,
            body.IsSitting(),
            NoWetColdPolicy.Enabled);
        // With unknown weather, the state is rebuilt as unknown. Cold and Freezing come from
        // effects the companion already has, and both CanRest and CanSit are forced false.
        if (!weatherKnown)
        {
            State = new SurvivalEnvironmentState(
                false, State.UnderRoof, State.Shelter, State.NearFire, State.Wet,
                CompanionWeather.Cold(sem.HaveStatusEffect(SEMan.s_statusEffectCold)),
                CompanionWeather.Freezing(position,
                    sem.HaveStatusEffect(SEMan.s_statusEffectFreezing)), false,
                State.Hazard, State.Sitting, false);
        }
        // When the sit policy rules out resting while seated, only CanSit is cleared; every other
        // field is kept.
        if (!SitPolicy.RestSitting && State.CanSit)
        {
            State = new SurvivalEnvironmentState(
                State.Known, State.UnderRoof, State.Shelter, State.NearFire,
                State.Wet, State.Cold, State.Freezing, State.CanRest, State.Hazard,
                State.Sitting, false);
        }
        // Rain on a companion with no roof and no shield adds Wet again on every tick, even after
        // the policy removal above.
        if (weatherKnown && CompanionWeather.Wet(EnvMan.IsWet()) && !underRoof && !inShield)
        { sem.AddStatusEffect(SEMan.s_statusEffectWet, true); }
        Toggle(SEMan.s_statusEffectShelter, State.Shelter);
        Toggle(SEMan.s_statusEffectCampFire, nearFireState);
        // With unknown weather, Cold and Freezing are left as they are, and the state above was
        // built from those same effects.
        if (weatherKnown)
        {
            Toggle(SEMan.s_statusEffectCold, State.Cold);
            Toggle(SEMan.s_statusEffectFreezing, State.Freezing);
        }
        UpdateRest(dt);
        KeepRested();
    }

    /// While the always-rested policy is on, the native Rested state is
    /// kept topped up at 1800 seconds.
    void KeepRested()
    {
        // RestedKeepRules.Decide chooses whether to act from whether the policy applies, whether a
        // native Rested exists, whether the companion has one, and its remaining time.
        if (!SitPolicy.AlwaysRested || ObjectDB.instance == null) { return; }
        var rested = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
        SEMan sem = body.GetSEMan();
        StatusEffect current = sem.GetStatusEffect(SEMan.s_statusEffectRested);
        if (RestedKeepRules.Decide(true, rested != null, current != null,
                current != null ? current.GetRemaningTime() : 0f) == RestedKeepAction.None)
        { return; }
        // The copy is built once and shared with UpdateRest and Load through restedTemplate.
        if (restedTemplate == null) { restedTemplate = CopyStats(rested); }
        if (current == null)
        {
            restedTemplate.m_ttl = 1800f;
            current = sem.AddStatusEffect(restedTemplate);
        }
        // Both a newly added effect and an existing one get the 1800 s TTL and have their elapsed
        // time reset.
        if (current != null) { current.m_ttl = 1800f; current.ResetTime(); }
    }

    /// <summary>
    /// Runs on every tick, so each flag adds or removes its effect every frame.
    /// </summary>
    void Toggle(int hash, bool enabled)
    {
        if (enabled) { body.GetSEMan().AddStatusEffect(hash); } else { body.GetSEMan().RemoveStatusEffect(hash, true); }
    }

    void UpdateRest(float dt)
    {
        // Without intent, or when rest is not allowed, continuous rest time is lost and the
        // Resting effect is removed.
        if (!restIntent || !State.CanRest)
        {
            restTime = 0f;
            body.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectResting, true);
            return;
        }
        // Stops without changing anything if the native Resting or Rested effect is missing or of
        // an unexpected type, or if the Resting delay is not finite or lies outside 0 to 3600 s.
        if (ObjectDB.instance == null ||
            ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectResting) is not SE_Cozy resting ||
            ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) is not SE_Rested rested ||
            !SurvivalRules.Finite(resting.m_delay) || resting.m_delay < 0f ||
            resting.m_delay > 3600f)
        { return; }
        if (restingTemplate == null) { restingTemplate = CopyStats(resting); }
        if (restedTemplate == null) { restedTemplate = CopyStats(rested); }
        SEMan sem = body.GetSEMan();
        // Resting is added on every tick while resting continues.
        sem.AddStatusEffect(restingTemplate);
        // The cap of 3601 is one second above the largest delay allowed, so restTime > delay stays
        // true. For example, with a delay of 20, Rested logic starts once restTime is past 20.
        restTime = Math.Min(3601f, restTime + dt);
        if (restTime <= resting.m_delay) { return; }
        // The comfort level comes from the shelter flag and the companion's position;
        // ComfortRules.Ttl turns it into a target duration using the native base TTL and the
        // per-level increment.
        int comfort = SE_Rested.CalculateComfortLevel(State.Shelter, body.transform.position);
        float target = ComfortRules.Ttl(rested.m_baseTTL, rested.m_TTLPerComfortLevel, comfort);
        // Targets that are not finite, not positive, or longer than one day (86400 s) are ignored.
        if (!SurvivalRules.Finite(target) || target <= 0f || target > 86400f) { return; }
        StatusEffect existing = sem.GetStatusEffect(SEMan.s_statusEffectRested);
        // An existing Rested effect changes only when ComfortRules.Refresh approves. It is given
        // the current TTL, the elapsed time (TTL minus remaining) and the target.
        if (existing != null && !ComfortRules.Refresh(existing.m_ttl,
                existing.m_ttl - existing.GetRemaningTime(), target,
                out _, out _)) { return; }
        if (existing == null)
        {
            restedTemplate.m_ttl = target;
            existing = sem.AddStatusEffect(restedTemplate);
        }
        if (existing != null) { existing.m_ttl = target; existing.ResetTime(); }
    }

    /// <summary>
    /// Copies every public, writable instance field visible on SE_Stats except m_character, which
    /// is cleared. Fields declared only on subclasses are not copied. When existingTemplate is
    /// passed, it is overwritten in place rather than a new instance being created.
    /// </summary>
    static SE_Stats CopyStats(SE_Stats source, SE_Stats existingTemplate = null)
    {
        SE_Stats copy = existingTemplate ?? ScriptableObject.CreateInstance<CompanionRestStats>();
        copy.name = source.name;
        foreach (FieldInfo field in typeof(SE_Stats).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!field.IsInitOnly && field.Name != nameof(SE_Stats.m_character))
            { field.SetValue(copy, field.GetValue(source)); }
        }
        copy.m_character = null;
        return copy;
    }

    internal byte[] Capture()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Layout: version byte 1, then the Wet and Rested remaining times as floats, 9 bytes in
        // total, which matches Load's length check.
        w.Write((byte)1);
        // Remaining throws on a bad timer, so Capture can throw instead of writing a blob.
        w.Write(Remaining(SEMan.s_statusEffectWet));
        w.Write(Remaining(SEMan.s_statusEffectRested));
        return ms.ToArray();
    }
    internal void Save(ZDO zdo, byte[] bytes) => zdo.Set(StateKey, bytes);
    internal bool Load(ZDO zdo)
    {
        byte[] buffer = zdo.GetByteArray(StateKey);
        // No saved blob means there is no stored state: resting is cancelled, current effects are
        // kept, and the call succeeds.
        if (buffer == null) { SetResting(false); return true; }
        if (buffer.Length != 9 || buffer[0] != 1) { return false; }
        using var ms = new MemoryStream(buffer, false);
        using var reader = new BinaryReader(ms);
        reader.ReadByte();
        float wet = reader.ReadSingle(), rested = reader.ReadSingle();
        // Each timer must be finite and between 0 and 86400 s.
        if (!ValidRemaining(wet) || !ValidRemaining(rested)) { return false; }
        StatusEffect wetEffect = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectWet);
        SE_Rested restedEffect = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
        if ((wet > 0f && wetEffect == null) || (rested > 0f && restedEffect == null)) { return false; }
        // Wet must fit inside the native TTL so that the elapsed time is not negative. For
        // example, a TTL of 120 and a saved value of 45 give an elapsed time of 75.
        if (wet > 0f && (!CanRestoreNativeElapsed || !SurvivalRules.Finite(wetEffect.m_ttl) || wetEffect.m_ttl <= 0f ||
                wet > wetEffect.m_ttl))
        { return false; }
        // Every check above runs before this point, so a false return leaves the companion
        // unchanged.
        SetResting(false);
        restTime = 0;
        Restore(SEMan.s_statusEffectWet, wet, wetEffect);
        if (rested > 0f)
        {
            // The template is refreshed from the current native Rested effect before it is reused.
            restedTemplate = CopyStats(restedEffect, restedTemplate);
            Restore(SEMan.s_statusEffectRested, rested, restedTemplate);
        }
        else { body.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true); }
        return true;
    }
    void Restore(int hash, float remaining, StatusEffect source)
    {
        // Any existing copy is removed first, so a zero timer means the effect is gone afterwards.
        body.GetSEMan().RemoveStatusEffect(hash, true);
        if (remaining <= 0f || source == null) { return; }
        StatusEffect restored = body.GetSEMan().AddStatusEffect(source);
        if (restored == null) { return; }
        // Wet keeps its native TTL and gets its elapsed time written directly; other effects get a
        // TTL equal to the remaining time and restart from zero.
        if (hash == SEMan.s_statusEffectWet)
        {
            restored.m_ttl = source.m_ttl;
            NativeElapsed.SetValue(restored, source.m_ttl - remaining);
        }
        else { restored.m_ttl = remaining; restored.ResetTime(); }
    }
    float Remaining(int hash)
    {
        // A missing effect counts as 0, and a negative remaining time is clamped to 0 below.
        float time = body.GetSEMan().GetStatusEffect(hash)?.GetRemaningTime() ?? 0;
        if (!SurvivalRules.Finite(time) || time > 86400f) { throw new InvalidDataException("Invalid environmental effect timer."); }
        return Math.Max(0f, time);
    }
    static bool ValidRemaining(float value) =>
        SurvivalRules.Finite(value) && value >= 0f && value <= 86400f;
}

/// <summary>
/// SE_Stats subclass that CopyStats creates; its ResetTime only sets the elapsed time m_time back
/// to zero.
/// </summary>
public sealed class CompanionRestStats : SE_Stats
{
    public override void ResetTime() => m_time = 0;
}
