/*
 * Decides, tick by tick, how an NPC fights a boss that alternates between flying and landing.
 * ModerFight.Step takes one snapshot of tick facts and advances a BossFlightClock to classify the
 * phase. It recomputes the arrow budget with ModerAmmo and builds or replays a danger cone with
 * ModerConeRules. It then returns the first order that applies, in a fixed priority: the hunt's
 * own stop, dodging the cone, cold handling, the no-arrow give-up, a nearby harasser, then air or
 * ground tactics. Every order leaves through Done, which cancels a move whose straight path
 * crosses the active cone; ModerFight keeps timers and hysteresis flags between calls, so Step
 * expects an advancing clock and Reset between fights.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Danger cone of the boss's breath or volley attack, and the geometry for leaving it.</summary>
    public static class ModerConeRules
    {
        /// <summary> Lateral offsets below this are ambiguous; the previous NPC side of the ray decides.</summary>
        public const float AxisBand = 0.3f;
        /// <summary>Build the cone for a known attack kind. Returns an inactive cone when there is no valid source direction.</summary>
        public static ModerCone Build(BossAirAttack kind, CampaignPoint boss, CampaignPoint npc, in BossAirFacts air, float aimX, float aimZ, ModerPolicy policy)
        {
            float dx, dz;
            // Only breath and volley make a cone. Any other kind, an unknown boss or a null policy
            // yields default(ModerCone), whose Active is false.
            if ((kind != BossAirAttack.Breath && kind != BossAirAttack.Volley) || !boss.Known || policy == null) return default;
            // The direction falls back in order: breath uses the boss's facing and volley uses the
            // locked aim. If that vector is zero or non-finite, either kind falls back to the
            // boss-to-NPC line. If that also fails, no cone is built.
            if (kind == BossAirAttack.Breath && Unit(air.FacingX, air.FacingZ, out dx, out dz)) { } // breath follows the boss's facing
            else if (kind == BossAirAttack.Volley && Unit(aimX, aimZ, out dx, out dz)) { } // the cast locks one aim point
            else if (!npc.Known || !Unit(npc.X - boss.X, npc.Z - boss.Z, out dx, out dz)) return default;
            // X, Z is the boss's position and is the apex; DirX, DirZ is a unit vector, which
            // Lateral relies on for its projections.
            var cone = new ModerCone { Active = true, Kind = kind, X = boss.X, Z = boss.Z, DirX = dx, DirZ = dz };
            if (kind == BossAirAttack.Breath)
            {
                // A reported range is floored at 20, so a reported 12 becomes 20. A non-positive
                // or non-finite range uses the policy's BreathRange instead.
                cone.Range = Pos(air.AttackRange) ? Math.Max(air.AttackRange, 20f) : policy.BreathRange;
                // The attack angle is a full sweep, so it is halved before the spread is added.
                // For example, a 60 degree sweep with a spread of 5 gives a half-angle of 35.
                cone.HalfAngle = (Pos(air.AttackAngle) ? air.AttackAngle : policy.BreathSweep) * 0.5f + policy.BreathSpread;
                // The ray width is halved and padded by 0.5, and the policy width acts as a floor.
                // For example, width 4 gives 2.5 unless BreathHalfWidth is larger.
                cone.HalfWidth = Math.Max(policy.BreathHalfWidth, Pos(air.AttackRayWidth) ? air.AttackRayWidth * 0.5f + 0.5f : 0f); // fire column plus our body
            }
            else
            {
                // Volley geometry comes only from the policy; the boss's reported attack values
                // are not read for it.
                cone.Range = policy.VolleyRange; cone.HalfAngle = policy.VolleyHalfAngle; cone.HalfWidth = policy.VolleyHalfWidth;
            }
            return cone;
        }
        /// <summary>Lateral offset toward the cone's right side; <paramref name="along"/> is distance from the boss.</summary>
        public static float Lateral(in ModerCone c, float x, float z, out float along)
        {
            // along is the projection onto the unit direction, and the return value is the signed
            // sideways offset. For example, with direction (1,0) and offset (3,2), along is 3 and
            // the lateral offset is 2, the positive (right) side that SideStep uses.
            float dx = x - c.X, dz = z - c.Z;
            along = dx * c.DirX + dz * c.DirZ;
            return -dx * c.DirZ + dz * c.DirX;
        }
        public static float HalfWidthAt(in ModerCone c, float along)
        {
            // Width grows linearly with distance: base half-width plus along times
            // tan(half-angle). Points behind the boss get the base width, and the angle is clamped
            // to 0..80 degrees so tan stays finite. For example, half-width 2, half-angle 45 and
            // along 10 give 12.
            return c.HalfWidth + Math.Max(0f, along) * (float)Math.Tan(Math.Max(0f, Math.Min(80f, c.HalfAngle)) * Math.PI / 180d);
        }
        /// <summary>True if the point lies in the cone, plus <paramref name="margin"/> of tolerance.</summary>
        public static bool Contains(in ModerCone c, CampaignPoint p, float margin)
        {
            // An inactive cone or an unknown point is never inside.
            if (!c.Active || !p.Known) return false;
            float m = Math.Max(0f, margin);
            float along;
            float across = Lateral(c, p.X, p.Z, out along);
            // The margin pads all three bounds, behind the boss, past the range and to each side;
            // a negative margin counts as zero.
            return along >= -m && along <= c.Range + m && Math.Abs(across) <= HalfWidthAt(c, along) + m;
        }
        /// <summary>Distance left until the point exits the cone; zero if it is outside.</summary>
        public static float ExitDistance(in ModerCone c, CampaignPoint p, float margin)
        {
            if (!Contains(c, p, margin)) return 0f;
            float along;
            float across = Lateral(c, p.X, p.Z, out along);
            // Only the sideways distance to the edge at the current along is measured; leaving
            // through the far end or behind the boss is not. For example, half-width 5, margin 1
            // and lateral 2 give 4.
            return HalfWidthAt(c, along) + Math.Max(0f, margin) - Math.Abs(across);
        }
        /// <summary>Step perpendicular to the cone, away from the NPC's current lateral side.</summary>
        public static CampaignPoint SideStep(in ModerCone c, CampaignPoint npc, int preferSide, int forceSide, ModerPolicy policy, out int side)
        {
            side = 0;
            if (!c.Active || !npc.Known || policy == null) return CampaignPoint.Unknown;
            float along;
            float across = Lateral(c, npc.X, npc.Z, out along);
            // The side is chosen in priority order: a forced side, then the side the NPC already
            // stands on if it is beyond AxisBand from the ray, then the previous dodge side, then
            // +1. This stops the NPC from flipping sides near the axis from tick to tick.
            side = forceSide != 0 ? Math.Sign(forceSide)
                 : Math.Abs(across) > AxisBand ? Math.Sign(across)
                 : preferSide != 0 ? Math.Sign(preferSide) : 1;
            // across*side is positive when the NPC is already on the chosen side, so it shortens
            // the step. For example, half-width 4, margin 1 and across 1.5 on side +1 give a need
            // of 3.5.
            float need = HalfWidthAt(c, along) + policy.DodgeMargin - across * side;
            // The step is the need plus 0.25, clamped to MinSideStep..MaxSideStep. A capped step
            // may not clear the cone in one go, in which case the next tick, still inside, steps
            // again.
            float step = Math.Max(policy.MinSideStep, Math.Min(policy.MaxSideStep, need + 0.25f));
            // The right of (DirX, DirZ) is (-DirZ, DirX).
            return new CampaignPoint(npc.X - c.DirZ * side * step, npc.Y, npc.Z + c.DirX * side * step);
        }
        /// <summary>Can a fixed-length roll from <paramref name="from"/> finish outside the cone?</summary>
        public static bool RollSafe(in ModerCone c, CampaignPoint from, float dirX, float dirZ, float length, float margin)
        {
            // With no cone or an unknown start, any roll counts as safe.
            if (!c.Active || !from.Known) return true;
            float dx, dz;
            // A zero or non-finite direction, or a non-positive length, reduces the test to
            // whether the start itself is outside.
            if (!Unit(dirX, dirZ, out dx, out dz) || !Pos(length)) return !Contains(c, from, margin);
            var end = new CampaignPoint(from.X + dx * length, from.Y, from.Z + dz * length);
            if (Contains(c, end, margin)) return false;
            bool inside = Contains(c, from, margin);
            float a, b, skip;
            a = Lateral(c, from.X, from.Z, out skip);
            b = Lateral(c, end.X, end.Z, out skip);
            // From inside the cone, an outside end is safe only if the path does not cross the
            // ray's axis: both ends on the same lateral side, or either end exactly on it.
            if (inside) return Math.Sign(a) == 0 || Math.Sign(b) == 0 || Math.Sign(a) == Math.Sign(b); // leaves on the side it stands on
            // A straight path from outside could cross the cone, so sample the roll.
            const int Samples = 12;
            // The 11 interior points at twelfths of the length are checked; both endpoints were
            // already tested above.
            for (int i = 1; i < Samples; i++)
            {
                float along = length * i / Samples;
                if (Contains(c, new CampaignPoint(from.X + dx * along, from.Y, from.Z + dz * along), margin)) return false;
            }
            return true;
        }
        /// <summary>Unit vector when the input is finite and nonzero.</summary>
        internal static bool Unit(float x, float z, out float ux, out float uz)
        {
            ux = uz = 0f;
            if (!BossAirRead.Finite(x) || !BossAirRead.Finite(z)) return false;
            float len = (float)Math.Sqrt(x * x + z * z);
            // A length at or below 0.001 counts as no direction, and the negated comparison also
            // rejects NaN.
            if (!(len > 0.001f)) return false;
            ux = x / len; uz = z / len; return true;
        }
        /// <summary>
        /// NaN, infinities, zero and negatives all fail.
        /// </summary>
        private static bool Pos(float v) { return BossAirRead.Finite(v) && v > 0f; }
    }

    /// <summary>Arrow budget: effective count, expected damage per arrow, arrows needed and the verdict.</summary>
    public static class ModerAmmo
    {
        /// <summary>Equipped stack, plus what the refill still holds while it is on.</summary>
        public static int Effective(int pack, bool refillOn, int refillLeft)
        {
            // With no equipped stack there are no arrows, whatever the refill holds.
            if (pack <= 0) return 0;
            // The sum is taken in long and capped at int.MaxValue. A negative refill count counts
            // as zero, and the refill is ignored while off. For example, pack 20 with the refill
            // on and 30 left gives 50.
            long sum = pack + (long)(refillOn ? Math.Max(0, refillLeft) : 0);
            return sum > int.MaxValue ? int.MaxValue : (int)sum;
        }
        /// <summary>
        /// Expected boss damage from one arrow: each damage type times its multiplier, poison scaled by its share,
        /// and the whole scaled by the skill factor.
        /// </summary>
        public static float PerArrow(float[] damage, float[] multipliers, float skillFactor, float poisonShare)
        {
            // At least eight damage slots are required, and only the first eight are read.
            if (damage == null || damage.Length < 8) return 0f;
            float total = 0f;
            for (int i = 0; i < 8; i++)
            {
                float d = damage[i];
                if (!BossAirRead.Finite(d) || d <= 0f) continue;
                // A multiplier array shorter than eight, or a negative or non-finite entry, falls
                // back to 1.
                float m = multipliers != null && multipliers.Length >= 8 && BossAirRead.Finite(multipliers[i]) && multipliers[i] >= 0f ? multipliers[i] : 1f;
                // Index 6 gets the poison scaling, with poisonShare clamped to 0..1; a non-finite
                // share zeroes that slot.
                if (i == 6) m *= BossAirRead.Finite(poisonShare) ? Math.Max(0f, Math.Min(1f, poisonShare)) : 0f;
                total += d * m;
            }
            float s = BossAirRead.Finite(skillFactor) ? Math.Max(0f, Math.Min(1f, skillFactor)) : 0f;
            // Skill maps linearly from 40% at factor 0 to 100% at factor 1. For example, a total
            // of 50 at skill 0.5 gives 50 × 0.7 = 35.
            return total * (0.4f + 0.6f * s);
        }
        /// <summary>Whole arrows needed to outlast the boss's bar at <paramref name="hitRate"/>. Int.MaxValue when undecidable.</summary>
        public static int Needed(float bossHealthRatio, float bossMaxHealth, float perArrow, float hitRate)
        {
            // A non-positive or non-finite per-arrow damage, hit rate or max health makes the
            // count undecidable.
            if (!BossAirRead.Finite(perArrow) || perArrow <= 0f || !BossAirRead.Finite(hitRate) || hitRate <= 0f
                || !BossAirRead.Finite(bossMaxHealth) || bossMaxHealth <= 0f) return int.MaxValue;
            // A non-finite health ratio counts as a full bar, and a hit rate above 1 counts as 1.
            // For example, ratio 0.5, max 5000, 35 per arrow and hit rate 0.5 give ceil(2500 /
            // 17.5) = 143.
            double need = Math.Ceiling((BossAirRead.Finite(bossHealthRatio) ? Math.Max(0f, Math.Min(1f, bossHealthRatio)) : 1f)
                * bossMaxHealth / (perArrow * Math.Min(1f, hitRate)));
            return need >= int.MaxValue ? int.MaxValue : (int)need;
        }
        /// <summary>
        /// The checks run in order: no arrows is Empty, an undecidable need is Short, and a zero
        /// need is Enough. Otherwise, Enough needs needed × TightShare, Tight needs at least
        /// needed, and anything below is Short. For example, with need 100 and a TightShare of 1.5,
        /// 150 or more is Enough, 100..149 is Tight and 99 is Short.
        /// </summary>
        public static ModerAmmoVerdict Judge(int effective, int needed, ModerPolicy policy)
        {
            if (effective <= 0) return ModerAmmoVerdict.Empty;
            if (needed == int.MaxValue) return ModerAmmoVerdict.Short;
            if (needed <= 0) return ModerAmmoVerdict.Enough;
            if (effective >= needed * (double)policy.TightShare) return ModerAmmoVerdict.Enough;
            return effective >= needed ? ModerAmmoVerdict.Tight : ModerAmmoVerdict.Short;
        }
    }

    /// <summary>Airborne and grounded timing, with the mean time the boss stays on the ground.</summary>
    public sealed class BossFlightClock
    {
        private readonly ModerPolicy policy;
        public BossAirPhase Phase { get; private set; }
        public int Landings { get; private set; }
        public int Takeoffs { get; private set; }
        /// <summary>
        /// Start time of the current phase. It stays NaN until the first phase change, which keeps
        /// PhaseSeconds at zero.
        /// </summary>
        private double since = double.NaN;
        /// <summary>
        /// Sum and count of finished ground stays that lasted at least one second; they feed
        /// MeanGroundSeconds.
        /// </summary>
        private double groundSum; private int groundStays;
        public BossFlightClock(ModerPolicy policy) { this.policy = policy ?? new ModerPolicy(); }

        /// <summary>
        /// Returns the policy default until a ground stay has finished.
        /// </summary>
        public double MeanGroundSeconds { get { return groundStays > 0 ? groundSum / groundStays : policy.DefaultGroundSeconds; } }

        public BossAirPhase Update(double now, in BossAirFacts air)
        {
            // Ticks without air facts keep the previous phase and timer.
            if (!air.Known) return Phase;
            // A NaN altitude counts as low, so a non-flying boss with no altitude reading is
            // grounded.
            bool low = float.IsNaN(air.Altitude) || air.Altitude <= policy.LandedAltitude;
            BossAirPhase next = !air.Flying && low ? BossAirPhase.Grounded : BossAirPhase.Airborne;
            if (next != Phase)
            {
                // Leaving the ground closes a stay. A stay under one second is left out of the
                // mean but still counts as a takeoff.
                if (Phase == BossAirPhase.Grounded && !double.IsNaN(since))
                {
                    double stay = now - since;
                    if (stay >= 1d) { groundSum += stay; groundStays++; }
                    Takeoffs++;
                }
                // A landing counts only when coming from Airborne, so a first grounded reading
                // after Unknown starts the timer without counting a landing.
                if (next == BossAirPhase.Grounded && Phase == BossAirPhase.Airborne) Landings++;
                Phase = next; since = now;
            }
            return Phase;
        }
        public double PhaseSeconds(double now) { return double.IsNaN(since) ? 0d : Math.Max(0d, now - since); }
        public double GroundLeft(double now)
        {
            // This is an estimate of the grounded time left: the mean stay minus the time already
            // spent on the ground, never negative. For example, a mean of 8 s after 5 s grounded
            // leaves 3 s.
            return Phase != BossAirPhase.Grounded ? 0d : Math.Max(0d, MeanGroundSeconds - PhaseSeconds(now));
        }
        /// <summary>
        /// Clearing the history sends MeanGroundSeconds back to the policy default.
        /// </summary>
        public void Reset() { since = double.NaN; groundSum = 0d; groundStays = 0; Phase = BossAirPhase.Unknown; Landings = Takeoffs = 0; }
    }

    /// <summary>
    /// Candidates proposes ground points around the NPC, and Pick scores already-probed spots to
    /// find a raised place to stand.
    /// </summary>
    public static class ModerStand
    {
        /// <summary>Ground points around the NPC: two rings, <see cref="ModerPolicy.StandHeadings"/> directions.</summary>
        public static int Candidates(CampaignPoint npc, ModerPolicy policy, System.Collections.Generic.List<CampaignPoint> output)
        {
            if (!npc.Known || policy == null || output == null) return 0;
            // Appends to output without clearing it; the returned count is only this call's
            // additions, two times StandHeadings.
            int n = 0;
            for (int ring = 0; ring < 2; ring++)
            {
                float d = ring == 0 ? policy.StandRingNear : policy.StandRingFar;
                for (int i = 0; i < policy.StandHeadings; i++)
                {
                    // The far ring is rotated by half a heading step so its points fall between
                    // the near ring's. With 8 headings, the near ring sits at 0, 45, 90… degrees
                    // and the far ring at 22.5, 67.5….
                    double a = 2 * Math.PI * i / policy.StandHeadings + (ring == 0 ? 0 : Math.PI / policy.StandHeadings);
                    output.Add(new CampaignPoint(npc.X + (float)Math.Cos(a) * d, npc.Y, npc.Z + (float)Math.Sin(a) * d));
                    n++;
                }
            }
            return n;
        }
        /// <summary>Best probed spot by height gain minus walk cost, that beats the ground by the margin, within walk range, near the altar and away from the boss.</summary>
        public static bool Pick(CampaignPoint npc, CampaignPoint altar, CampaignPoint boss,
            System.Collections.Generic.IReadOnlyList<ModerStandSpot> spots, ModerPolicy policy, out CampaignPoint best)
        {
            best = CampaignPoint.Unknown;
            if (!npc.Known || spots == null || policy == null) return false;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < spots.Count; i++)
            {
                ModerStandSpot s = spots[i];
                if (!s.Usable || !s.Point.Known) continue;
                // Gain is measured from the NPC's own height, so lower spots fail StandMinGain.
                float gain = s.Point.Y - npc.Y;
                float walk = npc.DistanceTo(s.Point);
                if (gain < policy.StandMinGain || walk > policy.StandWalkMax) continue;
                // An unknown altar or boss skips its distance filter rather than rejecting the
                // spot.
                if (altar.Known && altar.DistanceTo(s.Point) > policy.StandAltarMax) continue;
                if (boss.Known && boss.DistanceTo(s.Point) < policy.StandBossMin) continue;
                // The score trades height against walking. For example, gain 3, walk 10 and a walk
                // cost of 0.2 give 1. Only a strictly higher score replaces the current best, so
                // ties keep the earlier spot.
                float score = gain - policy.StandWalkCost * walk;
                if (score > bestScore) { bestScore = score; best = s.Point; }
            }
            return best.Known;
        }
    }

    /// <summary>
    /// The fight state machine. <see cref="Step"/> is called once per tick and returns one order.
    /// </summary>
    public sealed class ModerFight
    {
        private readonly ModerPolicy policy;
        private readonly BossFlightClock clock;
        // memory
        private CampaignPoint lastNpc;
        /// <summary>
        /// The last active cone, replayed until coneUntil after the attack reading stops.
        /// </summary>
        private ModerCone heldCone;
        private BossAirAttack lastAttack;
        private float aimX, aimZ;            // volley ray, locked at cast start
        /// <summary>
        /// The last dodge side (+1, -1, or 0 for none), passed back to SideStep as the preferred
        /// side near the axis.
        /// </summary>
        private int dodgeSide;
        /// <summary>
        /// True while consecutive ticks stay inside the cone, so Dodges counts each entry once.
        /// </summary>
        private bool dodging;
        /// <summary>
        /// Melee hysteresis: while set, Step uses the keep thresholds instead of the entry
        /// thresholds.
        /// </summary>
        private bool meleeHeld;
        /// <summary>
        /// Harasser hysteresis: while set, HarasserLeave replaces HarasserReach as the allowed
        /// distance.
        /// </summary>
        private bool harasserHeld;
        /// <summary>
        /// Set while the cold path is using a fire; it keeps the NPC at the fire for
        /// WarmHoldSeconds after the cold clears.
        /// </summary>
        private bool warming;
        /// <summary>
        /// The last tick that was cold; ColdBlame compares against it.
        /// </summary>
        private double lastColdAt = double.NaN;
        private double warmSince = double.NaN;
        /// <summary>
        /// Time of the previous valid tick, used for dt and by FreezingSeconds.
        /// </summary>
        private double lastNow = double.NaN;
        /// <summary>
        /// The held cone is replayed while now is before this time.
        /// </summary>
        private double coneUntil = double.NegativeInfinity;
        /// <summary>
        /// Start of the current freezing run; NaN when not freezing.
        /// </summary>
        private double freezingSince = double.NaN;
        /// <summary>
        /// Start of the current run without ranged ammo; NaN while arrows exist.
        /// </summary>
        private double outSince = double.NaN;
        /// <summary>
        /// Start of the current harasser stay, and the end of its cooldown.
        /// </summary>
        private double harasserSince = double.NaN;
        private double harasserBlockedUntil = double.NegativeInfinity;
        // telemetry
        public int ArrowsNeeded { get; private set; } = int.MaxValue;
        /// <summary>
        /// The Why of the last order that went through Done.
        /// </summary>
        public string LastWhy { get; private set; } = "";

        public ModerFight(ModerPolicy policy = null)
        {
            this.policy = policy ?? new ModerPolicy();
            // An invalid policy throws. A null policy becomes the defaults, which are validated
            // too.
            if (!this.policy.Valid) throw new ArgumentException("Invalid Moder policy.", "policy");
            clock = new BossFlightClock(this.policy);
        }

        public ModerPolicy Policy { get { return policy; } }
        public BossFlightClock Clock { get { return clock; } }
        public BossAirPhase Phase { get { return clock.Phase; } }
        public int Dodges { get; private set; }
        public int MeleeWindows { get; private set; }
        public int HarasserStays { get; private set; }
        public int WarmUps { get; private set; }
        public int ConeWaits { get; private set; }
        /// <summary>
        /// These accumulate the per-tick dt, which is capped at one second.
        /// </summary>
        public double AirSeconds { get; private set; }
        public double GroundSeconds { get; private set; }
        public double NoArrowsAirSeconds { get; private set; }
        /// <summary>
        /// Measured up to the last tick's time rather than the caller's clock; zero when not
        /// freezing.
        /// </summary>
        public double FreezingSeconds { get { return !double.IsNaN(freezingSince) && !double.IsNaN(lastNow) ? Math.Max(0d, lastNow - freezingSince) : 0d; } }
        public int EffectiveAmmo { get; private set; }
        public ModerAmmoVerdict AmmoVerdict { get; private set; }

        /// <summary>Pure step. The hunt maps the returned order onto its existing setters.</summary>
        public ModerOrder Step(in ModerTickFacts f)
        {
            double now = f.Now;
            // Stored before any return so that Done tests this tick's move from this tick's
            // position.
            lastNpc = f.Npc;
            // A NaN or infinite clock returns an unshaped pass without touching the timers.
            if (double.IsNaN(now) || double.IsInfinity(now)) return Pass(f, "bad_clock");
            // Clock health: each elapsed-time accumulator caps one tick so a jump cannot convert the whole wait into one phase.
            double dt = double.IsNaN(lastNow) ? 0d : Math.Max(0d, Math.Min(1d, now - lastNow));
            // lastNow is updated before the phase and mode checks, so even pass ticks advance dt's
            // baseline.
            lastNow = now;
            BossAirPhase phase = clock.Update(now, f.Air);
            if (phase == BossAirPhase.Airborne) AirSeconds += dt;
            else if (phase == BossAirPhase.Grounded) GroundSeconds += dt;

            // The ammo figures are recomputed every tick and published as telemetry, even when the
            // order turns out to be a pass.
            EffectiveAmmo = ModerAmmo.Effective(f.Self.Ammo, f.Self.RefillOn, f.Self.RefillLeft);
            ArrowsNeeded = ModerAmmo.Needed(f.BossHp, f.BossMaxHealth, f.Self.ArrowDamage, policy.HitRate);
            AmmoVerdict = ModerAmmo.Judge(EffectiveAmmo, ArrowsNeeded, policy);
            // Ranged needs a bow and at least one effective arrow, counting the refill.
            bool ranged = f.HasBow && EffectiveAmmo > 0;

            // The default order is unshaped, keeps the hunt's AllowAttack, and names the weapon by
            // ammo.
            var o = Pass(f, "");
            o.Weapon = ranged ? BossAirWeapon.Ranged : BossAirWeapon.Any;
            BossMode mode = f.Order.Mode;
            if (mode == BossMode.Abort || mode == BossMode.Victory) { o.Weapon = BossAirWeapon.Any; return Done(o); } // the hunt's own stop wins

            // Attacks are read only while the boss is seen.
            BossAirAttack attack = f.BossSeen && f.Air.Known ? f.Air.Attack : BossAirAttack.None;
            // A volley's aim is taken on the first tick it appears and is kept while the attack
            // stays Volley. Build then aims the cone along this locked ray rather than at the
            // NPC's current spot.
            if (attack == BossAirAttack.Volley && lastAttack != BossAirAttack.Volley && f.Npc.Known && f.Boss.Known)
            {
                aimX = f.Npc.X - f.Boss.X; aimZ = f.Npc.Z - f.Boss.Z; // the cast locks one ray, as the boss does
            }
            lastAttack = attack;
            ModerCone cone = ModerConeRules.Build(attack, f.Boss, f.Npc, f.Air, aimX, aimZ, policy);
            // A fresh cone restarts the hold window, and while the window runs the last cone
            // stands in. After it ends, the cone and dodge side are cleared so the next dodge
            // picks its side anew.
            if (cone.Active) { heldCone = cone; coneUntil = now + policy.DodgeHoldSeconds; }
            else if (now < coneUntil) cone = heldCone;
            else { heldCone = default(ModerCone); dodgeSide = 0; }
            o.Cone = cone;

            // --- Cold: freezing in a frost biome with no protection and no frost meads. ---
            bool cold = f.Self.InFrostBiome && f.Self.Freezing && !f.Self.FrostProtected && !(f.Self.FrostMeads > 0);
            // freezingSince starts on the first cold tick and clears as soon as a tick is not
            // cold.
            if (cold) { if (double.IsNaN(freezingSince)) freezingSince = now; }
            else freezingSince = double.NaN;

            // --- The boss's active attack must win over every other movement order. ---
            if (cone.Active && ModerConeRules.Contains(cone, f.Npc, policy.DodgeMargin))
            {
                // Dodging comes before the cold, ammo and harasser checks, so even a freezing NPC
                // leaves the cone first. It runs only with at least DodgeRunStamina, and Done
                // never cancels a SideStep.
                if (!dodging) Dodges++;
                dodging = true;
                int side; var step = ModerConeRules.SideStep(cone, f.Npc, dodgeSide, 0, policy, out side);
                dodgeSide = side;
                return Done(Shape(o, false, ModerMove.SideStep, step, 0.5f, f.Sp >= policy.DodgeRunStamina,
                    cone.Kind == BossAirAttack.Volley ? "sidestep_volley" : "sidestep_breath"));
            }
            dodging = false;

            if (cold)
            {
                lastColdAt = now;
                // Already at the fire: stand and hold fire. warming is set so the hold continues
                // after the cold clears; no warm-up is counted here.
                if (f.Self.NearFire) { warming = true; return Done(Shape(o, false, ModerMove.StandAtFire, CampaignPoint.Unknown, 0f, false, "warm_at_fire")); }
                if (f.FireKnown && f.Fire.Known)
                {
                    // A warm-up is counted once, when the walk to a fire starts, not on every tick
                    // of the walk. After MaxWarmUps walks, the next one aborts the fight instead.
                    if (!warming)
                    {
                        if (WarmUps >= policy.MaxWarmUps) return Done(AbortOrder(o, ModerAbort.Freezing, "freezing_again")); // too many warm-ups: refuse the fight
                        WarmUps++; warming = true;
                    }
                    return Done(Shape(o, false, ModerMove.ToFire, f.Fire, 1f, f.Sp >= policy.DodgeRunStamina, "walk_to_fire_frost"));
                }
                // Without a known fire, freezing is tolerated for FreezeGiveUpSeconds from its
                // first tick and then aborts. Until then, the step falls through to normal
                // fighting.
                if (now - freezingSince >= policy.FreezeGiveUpSeconds) return Done(AbortOrder(o, ModerAbort.Freezing, "freezing_no_fire"));
                // No fire: fight on until the give-up time.
            }
            else if (warming)
            {
                // Stay by the fire a while after the cold clears.
                if (double.IsNaN(warmSince)) warmSince = now;
                // After the cold clears, the NPC stays for WarmHoldSeconds. It may attack only
                // with a bow, stands at the fire if there, walks to a known fire otherwise, or
                // makes no move.
                if (now - warmSince < policy.WarmHoldSeconds)
                    return Done(Shape(o, f.Order.AllowAttack && ranged, f.Self.NearFire ? ModerMove.StandAtFire : f.FireKnown && f.Fire.Known ? ModerMove.ToFire : ModerMove.None, f.Self.NearFire ? CampaignPoint.Unknown : f.Fire, 1f, false, "hold_at_fire"));
                // Clearing warmSince lets a later warming period start its own hold.
                warming = false; warmSince = double.NaN;
            }

            // --- No-arrow give-up: both clocks restart whenever arrows exist; a dead ranged weapon is a give-up. ---
            if (mode != BossMode.Engage && mode != BossMode.Approach) return Done(o);

            // Only Engage and Approach reach this point; other modes have already left with the
            // pass order, after the dodge and cold checks.
            if (!ranged)
            {
                if (double.IsNaN(outSince)) outSince = now;
                if (phase != BossAirPhase.Grounded) NoArrowsAirSeconds += dt;
                // Without melee, the abort counts total time without ranged ammo. With melee, only
                // airborne time accrues, and grounded time pauses that count. For example, with
                // NoArrowsAirSeconds of 20, the NPC aborts after 20 airborne seconds without
                // arrows.
                bool zeroKit = !f.HasMelee ? now - outSince >= policy.NoArrowsNoMeleeSeconds : NoArrowsAirSeconds >= policy.NoArrowsAirSeconds;
                // A bow with no arrows reports out_of_arrows, and no bow at all reports
                // no_ranged_weapon.
                if (zeroKit) return Done(AbortOrder(o, ModerAbort.OutOfArrows, f.HasBow ? "out_of_arrows" : "no_ranged_weapon"));
            }
            else { outSince = double.NaN; NoArrowsAirSeconds = 0d; } // arrows return

            // --- Third parties: shoot a close aggressive humanoid for a limited time, then ignore it for a cooldown. ---
            if (HarasserStep(f, now, ranged))
            {
                // Shooting a harasser allows the attack whatever the hunt's order says, makes no
                // move, and forces the ranged weapon.
                o = Shape(o, true, ModerMove.None, CampaignPoint.Unknown, 0f, false, "shoot_harasser");
                o.HarasserTarget = true; o.Weapon = BossAirWeapon.Ranged;
                return Done(o);
            }

            // This branch also covers Unknown, since only Grounded is excluded.
            if (phase != BossAirPhase.Grounded)
            {
                // Airborne: ranged keeps firing below; otherwise keep the distance and wait for the landing.
                meleeHeld = false;
                if (!ranged)
                {
                    // Without arrows, the NPC backs to KeepAwayDistance plus 2 only when the boss
                    // is closer than KeepAwayDistance, then waits.
                    bool close = f.BossSeen && f.BossDistance < policy.KeepAwayDistance;
                    return Done(Shape(o, false, close ? ModerMove.KeepAway : ModerMove.None,
                        close ? Away(f.Boss, f.Npc, policy.KeepAwayDistance + 2f) : CampaignPoint.Unknown, 2f, false, "no_arrows_wait_landing"));
                }
                o.Weapon = BossAirWeapon.Ranged;
                // When too close under the flying boss, the NPC backs out to UnderRadius plus
                // OutFromUnderStep, shooting if the hunt allows.
                if (f.BossSeen && f.BossDistance < policy.UnderRadius)
                    return Done(Shape(o, f.Order.AllowAttack, ModerMove.OutFromUnder, Away(f.Boss, f.Npc, policy.UnderRadius + policy.OutFromUnderStep), 1f, f.Sp >= policy.DodgeRunStamina, "out_from_under"));
                // High ground is taken only in Engage, when the NPC is more than 1.5 from the
                // spot, the boss is at least StandLullDistance away and stamina allows; there is
                // no attack while walking.
                if (mode == BossMode.Engage && f.HighGround.Known && f.Npc.Known && f.Npc.DistanceTo(f.HighGround) > 1.5f
                    && f.BossSeen && f.BossDistance >= policy.StandLullDistance
                    && f.Sp >= policy.StandStamina)
                    return Done(Shape(o, false, ModerMove.HighGround, f.HighGround, 1f, false, "take_high_ground"));
                return Done(Shape(o, f.Order.AllowAttack, ModerMove.None, CampaignPoint.Unknown, 0f, false, "air_shoot"));
            }

            if (phase == BossAirPhase.Grounded)
            {
                double left = clock.GroundLeft(now);
                // Entry thresholds (MeleeHealth, MeleeStamina, MeleeMinWindow) start a window;
                // once it is held, the keep thresholds and TakeoffWarnSeconds apply, so values
                // hovering at a single limit do not flicker. For example, with MeleeMinWindow 4
                // and TakeoffWarnSeconds 1.5, a window needs 4 s of expected ground time to start
                // and ends under 1.5 s.
                bool takeWindow = f.HasMelee && f.Hp >= (meleeHeld ? policy.MeleeKeepHealth : policy.MeleeHealth)
                    && f.Sp >= (meleeHeld ? policy.MeleeKeepStamina : policy.MeleeStamina)
                    && left >= (meleeHeld ? policy.TakeoffWarnSeconds : policy.MeleeMinWindow);
                if (takeWindow && !meleeHeld) MeleeWindows++;
                meleeHeld = takeWindow;

                if (takeWindow)
                {
                    o.Weapon = BossAirWeapon.Melee;
                    // An order whose Why is rest_for_shot also permits the strike.
                    bool allow = f.Order.AllowAttack || f.Order.Why == "rest_for_shot";
                    CampaignPoint flank = Flank(f.Boss, f.Air, f.Npc, policy.FlankDistance);
                    bool safeFront = InFront(f.Boss, f.Air, f.Npc, policy.FrontHalfAngle);
                    // The NPC walks to the flank when it is more than FlankTolerance from it, and
                    // either stands in the claw arc or the boss is farther than MeleeWalkFrom. It
                    // strikes on the way only when outside the arc.
                    if (flank.Known && f.Npc.Known && f.Npc.DistanceTo(flank) > policy.FlankTolerance
                        && (safeFront || f.BossDistance > policy.MeleeWalkFrom)) // too late at point-blank: finish from where he stands
                        return Done(Shape(o, allow && !safeFront, ModerMove.Flank, flank, 1f, f.Sp >= policy.MeleeKeepStamina, safeFront ? "flank_out_of_front" : "flank_close_in"));
                    // Already at the flank, or too close to walk: strike from where the NPC
                    // stands.
                    return Done(Shape(o, allow, ModerMove.None, CampaignPoint.Unknown, 0f, false, "ground_melee"));
                }
                if (ranged)
                {
                    o.Weapon = BossAirWeapon.Ranged;
                    // The bow user keeps beyond claw range plus margin, backing off to one unit
                    // past that.
                    float safe = policy.ClawRange + policy.GroundBowMargin;
                    if (f.BossSeen && f.BossDistance < safe) return Done(Shape(o, false, ModerMove.KeepAway, Away(f.Boss, f.Npc, safe + 1f), 1f, f.Sp >= policy.DodgeRunStamina, "bow_out_of_claws"));
                    return Done(Shape(o, f.Order.AllowAttack, ModerMove.None, CampaignPoint.Unknown, 0f, false, "ground_shoot"));
                }
                bool tooClose = f.BossSeen && f.BossDistance < policy.ClawRange + policy.GroundBowMargin;
                // With neither melee nor arrows on the ground, the NPC only backs out of claw
                // range plus 2 and waits.
                return Done(Shape(o, false, tooClose ? ModerMove.KeepAway : ModerMove.None, tooClose ? Away(f.Boss, f.Npc, policy.ClawRange + policy.GroundBowMargin + 2f) : CampaignPoint.Unknown, 1f, false, "ground_wait"));
            }
            return Done(o);
        }

        /// <summary>True while a close, aggressive humanoid takes the raised weapon ahead of the boss.</summary>
        private bool HarasserStep(in ModerTickFacts f, double now, bool ranged)
        {
            // Eligibility needs a bow, the boss beyond BossCloseDistance, a nonzero aimed id at a
            // finite distance within reach, and no active cooldown.
            bool bossClose = f.BossSeen && f.BossDistance < policy.BossCloseDistance;
            float reach = harasserHeld ? policy.HarasserLeave : policy.HarasserReach; // hysteresis
            bool eligible = ranged && !bossClose && f.HarasserAimedId != 0
                && BossAirRead.Finite(f.HarasserAimedDistance) && f.HarasserAimedDistance <= reach
                && now >= harasserBlockedUntil;
            if (!eligible) { harasserHeld = false; harasserSince = double.NaN; return false; }
            // HarasserStays counts each new stay once, on its first tick.
            if (double.IsNaN(harasserSince)) { harasserSince = now; HarasserStays++; }
            else if (now - harasserSince >= policy.HarasserMaxSeconds)
            {
                // After HarasserMaxSeconds of one stay, that harasser is ignored for
                // HarasserCooldownSeconds and the boss takes over again.
                harasserBlockedUntil = now + policy.HarasserCooldownSeconds;
                harasserHeld = false; harasserSince = double.NaN;
                return false;
            }
            harasserHeld = true;
            return true;
        }

        /// <summary>Whether a recent cold meter can be blamed in the spectator text.</summary>
        public bool ColdBlame(double now) { return !double.IsNaN(lastColdAt) && !double.IsNaN(now) && now - lastColdAt <= policy.ColdBlameSeconds; }
        /// <summary>Count of other fighters for the damage share, with harassers discounted while the boss is healthy.</summary>
        public int CreditedOthers(int others, int harassers, float hp)
        {
            // Zero or negative others gives zero.
            if (others <= 0) return Math.Max(0, others);
            // While hp is at or above HarasserCreditHealth, up to HarasserCredit harassers are
            // subtracted. For example, 4 others, 3 harassers and a credit of 2 give 2.
            return hp >= policy.HarasserCreditHealth ? Math.Max(0, others - Math.Min(Math.Max(0, harassers), policy.HarasserCredit)) : others;
        }

        public void Reset()
        {
            // Clears every per-fight timer, flag and counter, including the flight clock; the
            // policy stays.
            clock.Reset();
            lastNow = lastColdAt = warmSince = double.NaN;
            coneUntil = double.NegativeInfinity;
            freezingSince = outSince = harasserSince = double.NaN;
            harasserBlockedUntil = double.NegativeInfinity;
            heldCone = default(ModerCone);
            lastAttack = BossAirAttack.None;
            aimX = aimZ = 0f;
            dodgeSide = 0;
            dodging = meleeHeld = harasserHeld = warming = false;
            WarmUps = ConeWaits = HarasserStays = MeleeWindows = Dodges = 0;
            lastNpc = CampaignPoint.Unknown;
            AirSeconds = GroundSeconds = NoArrowsAirSeconds = 0d;
            // AmmoVerdict goes to Enough, not Empty, until the next Step recomputes it.
            EffectiveAmmo = 0; ArrowsNeeded = int.MaxValue; AmmoVerdict = ModerAmmoVerdict.Enough;
            LastWhy = "";
        }

        /// <summary>Spectator string for the arrow budget.</summary>
        public string BudgetNote()
        {
            // The invariant culture keeps the digits the same in every locale, giving for example
            // "arrows 150, need ~143 (Tight)".
            return "arrows " + EffectiveAmmo.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (ArrowsNeeded == int.MaxValue ? ", need unknown" : ", need ~" + ArrowsNeeded.ToString(System.Globalization.CultureInfo.InvariantCulture))
                + " (" + AmmoVerdict.ToString() + ")";
        }

        /// <summary>Further from the boss along the boss→NPC line; when the two coincide the +X direction is used.</summary>
        public static CampaignPoint Away(CampaignPoint boss, CampaignPoint npc, float distance)
        {
            if (!boss.Known || !npc.Known) return CampaignPoint.Unknown;
            float dx, dz;
            // The result is measured from the boss, so it lies exactly distance away from it
            // horizontally, at the NPC's height.
            if (!ModerConeRules.Unit(npc.X - boss.X, npc.Z - boss.Z, out dx, out dz)) { dx = 1f; dz = 0f; }
            return new CampaignPoint(boss.X + dx * distance, npc.Y, boss.Z + dz * distance);
        }
        /// <summary>A point beside the boss's flank on the side the NPC stands on.</summary>
        public static CampaignPoint Flank(CampaignPoint boss, in BossAirFacts air, CampaignPoint npc, float distance)
        {
            if (!boss.Known || !npc.Known) return CampaignPoint.Unknown;
            float fx, fz;
            // With no usable facing, this falls back to Away.
            if (!ModerConeRules.Unit(air.FacingX, air.FacingZ, out fx, out fz)) return Away(boss, npc, distance);
            float lx = -fz, lz = fx; // the body's left
            float cross = (npc.X - boss.X) * lx + (npc.Z - boss.Z) * lz;
            // An NPC exactly on the facing line gets the left flank.
            float sign = cross >= 0f ? 1f : -1f;
            return new CampaignPoint(boss.X + lx * sign * distance, npc.Y, boss.Z + lz * sign * distance);
        }
        /// <summary>True when the NPC sits inside the body's claw arc (half-angle either way of facing).</summary>
        public static bool InFront(CampaignPoint boss, in BossAirFacts air, CampaignPoint npc, float halfAngle)
        {
            float fx, fz, dx, dz;
            if (!boss.Known || !npc.Known || !ModerConeRules.Unit(air.FacingX, air.FacingZ, out fx, out fz)
                || !ModerConeRules.Unit(npc.X - boss.X, npc.Z - boss.Z, out dx, out dz)) return false;
            // Compares the dot product of unit facing and the unit boss-to-NPC vector against
            // cos(halfAngle). For example, 60 degrees gives 0.5, so directions within 60 degrees
            // of facing count. An unknown position or facing gives false.
            return fx * dx + fz * dz >= (float)Math.Cos(Math.Max(0f, Math.Min(180f, halfAngle)) * Math.PI / 180d);
        }

        // --- finish helpers ---

        private static ModerOrder Pass(in ModerTickFacts f, string why)
        {
            // The unshaped default keeps the hunt's own AllowAttack.
            return new ModerOrder { Shaped = false, AllowAttack = f.Order.AllowAttack, Weapon = BossAirWeapon.Any, Move = ModerMove.None, Target = CampaignPoint.Unknown, Why = why };
        }
        private static ModerOrder Shape(ModerOrder o, bool allow, ModerMove move, CampaignPoint target, float stop, bool run, string why)
        {
            o.Shaped = true;
            o.AllowAttack = allow;
            // A move with no known target becomes None, except StandAtFire, which needs no target.
            o.Move = target.Known || move == ModerMove.StandAtFire ? move : ModerMove.None;
            o.Target = target;
            o.Stop = stop;
            o.Run = run;
            o.Why = why;
            return o;
        }
        private static ModerOrder AbortOrder(ModerOrder o, ModerAbort cause, string why)
        {
            // An abort clears any move and attack, but keeps the cone already set on the order.
            o.Shaped = true;
            o.AllowAttack = false;
            o.Move = ModerMove.None;
            o.Target = CampaignPoint.Unknown;
            o.Abort = cause;
            o.Why = why;
            o.Weapon = BossAirWeapon.Any;
            return o;
        }
        /// <summary>A move into the active cone is refused; the NPC keeps his ground until the order turns safe.</summary>
        private ModerOrder Done(ModerOrder o)
        {
            // SideStep and StandAtFire are exempt. Any other move whose straight path from the NPC
            // fails RollSafe is cancelled in place and tagged _wait_cone.
            if (o.Move != ModerMove.None && o.Move != ModerMove.SideStep && o.Move != ModerMove.StandAtFire && o.Cone.Active && o.Target.Known && lastNpc.Known)
            {
                float mx = o.Target.X - lastNpc.X, mz = o.Target.Z - lastNpc.Z;
                float len = (float)Math.Sqrt(mx * mx + mz * mz);
                // A target within 0.1 counts as reached and is not checked.
                if (len > 0.1f && !ModerConeRules.RollSafe(o.Cone, lastNpc, mx, mz, len, policy.DodgeMargin))
                    { o.Move = ModerMove.None; o.Target = CampaignPoint.Unknown; o.Why = o.Why + "_wait_cone"; ConeWaits++; }
            }
            // Every returned order passes here, so LastWhy always matches the order Step returned.
            LastWhy = o.Why ?? "";
            return o;
        }
    }
}
