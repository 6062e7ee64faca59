namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Smooths how long this profile's weapon family actually stays in its
/// attack state. Valheim state can revisit Attack, and a damage frame is not a
/// lease end, so this requires an observed release before recording a sample.</summary>
public sealed class SwingDurationTracker {
    public const float Default = 1.10f;
    public const float MinimumRun = 0.2f;
    public const float MaximumRun = 4f;
    public const float Smoothing = 0.35f;
    private bool inAttack;
    private float start;
    private float latest = float.NegativeInfinity;
    private float average = Default;

    public int Samples { get; private set; }
    /// <summary>
    /// Samples up to 4s are averaged, but the reported value is clamped to [0.4, 3].
    /// </summary>
    public float Seconds => CombatMath.Clamp(average, 0.4f, 3f);

    public void Reset() { inAttack = false; latest = float.NegativeInfinity; average = Default; Samples = 0; }

    /// <summary>How long the companion's own swing has been committed so far - zero when it is
    /// not swinging. Used to charge a swing already in flight the time it had left of its window,
    /// so a new counter race does not assume every swing begins at the beginning.</summary>
    public float Elapsed(float now) =>
        !inAttack || !CombatMath.Finite(now) || now < start ? 0f : now - start;

    public void Observe(float now, bool ownInAttack) {
        if (!CombatMath.Finite(now) || now < 0f) {
            return;
        }
        // On a backwards clock the open swing is dropped without recording a sample.
        if (now < latest) {
            inAttack = false;
        }
        latest = now;

        if (ownInAttack && !inAttack) {
            inAttack = true;
            start = now;
        } else if (!ownInAttack && inAttack) {
            inAttack = false;
            // Only a full press-to-release run between 0.2 and 4 seconds counts. The first sample
            // replaces Default outright.
            float sample = now - start;
            if (sample >= MinimumRun && sample <= MaximumRun) {
                average = Samples == 0 ? sample : average + (sample - average) * Smoothing;
                Samples++;
            }
        }
    }
}
