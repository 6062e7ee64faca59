/*
 * Gathers the decision rules for sitting, waiting and warming; every type takes times, distances
 * and flags from the caller and reads no clock itself. SitMountRules checks whether an NPC can
 * mount a seat, explains a refusal and computes stand-up points. SitSeatLeases keeps a bounded
 * table of timed leases so that a seat held by one owner is refused to others. WaitSeatTracker is
 * a per-companion state machine that turns each WaitInput into a WaitDecision from idle time,
 * seated time and cooldowns. PoliteRules and WarmRules map distances and weather flags to stand-up
 * and warming actions, and SitSeatTexts maps phases and warm actions to text keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{

    /// <summary>
    /// Единый профиль посадки: досягаемость, проверка возможности сесть, причина отказа и точки
    /// вставания. Профиль только оценивает, выполняет вызывающий.
    /// </summary>
    public static class SitMountRules
    {
        public const float MinimumReach = 1f;
        public const float MaximumReach = 2.5f;
        public const float MaximumHeight = 1.2f;
        public const float PinToleranceMetres = 0.5f;
        public const float FlagConfirmSeconds = 1.5f;
        public const float StandStep = 1f;

        public const string DefaultAnimation = "attach_chair";

        /// <summary>
        /// Clamps the seat's use distance into 1 to 2.5 m, and a non-finite value falls back to 2.
        /// Example: 0.4 gives 1, 3 gives 2.5, NaN gives 2.
        /// </summary>
        public static float Reach(float useDistance)
        {
            if (!SitSeatRules.Finite(useDistance)) { return 2f; }
            return Math.Max(MinimumReach, Math.Min(MaximumReach, useDistance));
        }

        /// <summary>
        /// Tests the same conditions as RefusalOf, so CanMount is true exactly when RefusalOf
        /// returns an empty string; change both together.
        /// </summary>
        public static bool CanMount(float horizontal, float vertical, float useDistance,
            bool animatorReady, bool occupied, bool seatIntact, bool singlePlayer)
        {
            return animatorReady && !occupied && seatIntact && singlePlayer
                && SitSeatRules.Finite(horizontal) && SitSeatRules.Finite(vertical)
                && horizontal <= Reach(useDistance)
                && Math.Abs(vertical) <= MaximumHeight;
        }

        /// <summary>
        /// Reports only the first failing condition, in a fixed order: animator, occupancy, seat
        /// state, player count, readable position, reach, then height. Numbers use invariant
        /// culture with one decimal, so 3.14 m prints as 3.1. Returns an empty string when mounting
        /// is possible.
        /// </summary>
        public static string RefusalOf(float horizontal, float vertical, float useDistance,
            bool animatorReady, bool occupied, bool seatIntact, bool singlePlayer)
        {
            if (!animatorReady) { return "the animator has no attach animation bool"; }
            if (occupied) { return "the seat is taken"; }
            if (!seatIntact) { return "the seat is destroyed or inactive"; }
            if (!singlePlayer) { return "other players are connected (the pose is not synchronised)"; }
            if (!SitSeatRules.Finite(horizontal) || !SitSeatRules.Finite(vertical))
            {
                return "the seat position is unreadable";
            }
            if (horizontal > Reach(useDistance))
            {
                return "the NPC stands " + horizontal.ToString("0.0", CultureInfo.InvariantCulture) + " m from the seat (reach " +
                    Reach(useDistance).ToString("0.0", CultureInfo.InvariantCulture) + " m)";
            }
            if (Math.Abs(vertical) > MaximumHeight)
            {
                return "the seat is " + vertical.ToString("0.0", CultureInfo.InvariantCulture) + " m above or below the NPC";
            }
            return "";
        }

        /// <summary>
        /// A null or empty configured name yields attach_chair.
        /// </summary>
        public static string Animation(string configured)
        {
            return string.IsNullOrEmpty(configured) ? DefaultAnimation : configured;
        }

        /// <summary>
        /// Сиденье неподвижно: перевод - только поворот смещения вокруг вертикальной оси и сдвиг.
        /// </summary>
        public static void TransformPoint(float px, float py, float pz, float yawDegrees,
            float ox, float oy, float oz, out float x, out float y, out float z)
        {
            // Rotating the local offset by yaw maps local +Z onto the direction
            // SitSeatRules.Forward returns and local +X onto the right vector StandPoint uses.
            // Example: yaw 90 gives sin 1 and cos 0, so x = px + oz and z = pz - ox.
            double a = yawDegrees * Math.PI / 180.0;
            double s = Math.Sin(a);
            double c = Math.Cos(a);
            x = px + (float)(ox * c + oz * s);
            y = py + oy;
            z = pz + (float)(-ox * s + oz * c);
        }

        /// <summary>
        /// Lists the six stand kinds: approach and detach first, then the four sides of the seat.
        /// </summary>
        public static readonly SitStandKind[] StandOrder = new SitStandKind[]
        {
            SitStandKind.Approach, SitStandKind.Detach,
            SitStandKind.Front, SitStandKind.Left, SitStandKind.Right, SitStandKind.Back,
        };

        /// <summary>
        /// Approach returns the given approach point unchanged, and Detach maps the detach offset
        /// through the seat's yaw. Every other kind steps StandStep (1 m) from the attach point at
        /// attach height. Any kind not matched as Front, Back or Left lands on the right.
        /// </summary>
        public static void StandPoint(SitStandKind kind, float attachX, float attachY, float attachZ,
            float yawDegrees,
            float detachX, float detachY, float detachZ,
            float approachX, float approachY, float approachZ,
            out float x, out float y, out float z)
        {
            if (kind == SitStandKind.Approach) { x = approachX; y = approachY; z = approachZ; return; }
            if (kind == SitStandKind.Detach)
            {
                TransformPoint(attachX, attachY, attachZ, yawDegrees, detachX, detachY, detachZ, out x, out y, out z);
                return;
            }
            float forwardX; float forwardZ;
            SitSeatRules.Forward(yawDegrees, out forwardX, out forwardZ);
            // Right is forward turned a quarter turn: yaw 0 gives forward (0, 1) and right (1, 0),
            // so Left at yaw 0 is the attach point minus 1 on X.
            float rightX = forwardZ;
            float rightZ = -forwardX;
            float offsetX = kind == SitStandKind.Front ? forwardX
                : kind == SitStandKind.Back ? -forwardX
                : kind == SitStandKind.Left ? -rightX : rightX;
            float offsetZ = kind == SitStandKind.Front ? forwardZ
                : kind == SitStandKind.Back ? -forwardZ
                : kind == SitStandKind.Left ? -rightZ : rightZ;
            x = attachX + offsetX * StandStep;
            y = attachY;
            z = attachZ + offsetZ * StandStep;
        }

        /// <summary>
        /// Посадка подтверждена тегом или флагом, продержавшимся не меньше FlagConfirmSeconds.
        /// </summary>
        public static bool SeatedConfirmed(bool tag, bool flagRaised, float flagSeconds)
        {
            // A tag alone confirms the sit. A raised flag counts only once its duration is finite
            // and at least 1.5 s, so a flag held for 1.4 s does not.
            return tag || (flagRaised && SitSeatRules.Finite(flagSeconds) && flagSeconds >= FlagConfirmSeconds);
        }

        public static bool Drifted(float distanceToAttach)
        {
            // An unreadable distance counts as drift, as does anything beyond 0.5 m from the
            // attach point.
            return !SitSeatRules.Finite(distanceToAttach) || distanceToAttach > PinToleranceMetres;
        }
    }

    /// <summary>
    /// Аренда сидений с пределом времени: сиденье держит один хозяин, истёкшая аренда
    /// освобождается при нехватке места.
    /// </summary>
    public sealed class SitSeatLeases
    {
        /// <summary>
        /// Each successful TryLease sets the expiry to now plus 6 s, so an owner must lease again
        /// to keep the seat.
        /// </summary>
        public const float LeaseSeconds = 6f;
        /// <summary>
        /// Caps the table size: a new seat arriving at the cap first triggers a purge of expired
        /// leases and is refused if the table is still full.
        /// </summary>
        public const int MaximumLeases = 32;

        /// <summary>
        /// Maps a seat id to its owner and expiry time, in the same time units the caller passes as
        /// now.
        /// </summary>
        private readonly Dictionary<long, KeyValuePair<int, double>> leases =
            new Dictionary<long, KeyValuePair<int, double>>();

        public int Count { get { return leases.Count; } }

        /// <summary>True, если у сиденья нет другого хозяина. Истёкшая аренда не занимает место.</summary>
        public bool TryLease(long seat, int owner, double now)
        {
            // A lease held by another owner blocks only while its expiry is later than now; the
            // same owner, or anyone after expiry, overwrites it with a fresh expiry. Example:
            // owner 1 leases seat 5 at now 10 (expiry 16); owner 2 is refused at 15 but succeeds
            // at 16. A non-finite now is refused.
            if (double.IsNaN(now) || double.IsInfinity(now)) { return false; }
            KeyValuePair<int, double> current;
            if (leases.TryGetValue(seat, out current) && current.Value > now && current.Key != owner)
            {
                return false;
            }
            // Only a seat not yet in the table can grow it; an existing seat's entry is
            // overwritten in place, so renewals never hit the cap.
            if (!leases.ContainsKey(seat) && leases.Count >= MaximumLeases) { Purge(now); }
            if (!leases.ContainsKey(seat) && leases.Count >= MaximumLeases) { return false; }
            leases[seat] = new KeyValuePair<int, double>(owner, now + LeaseSeconds);
            return true;
        }

        public bool HeldByOther(long seat, int owner, double now)
        {
            KeyValuePair<int, double> current;
            // Applies the same test TryLease uses to refuse, without writing anything. With a NaN
            // now the expiry comparison is false, so the seat reports as not held.
            return leases.TryGetValue(seat, out current) && current.Value > now && current.Key != owner;
        }

        public void Release(int owner)
        {
            // Collects the keys first because removing entries while enumerating a Dictionary
            // throws. Expired leases of the owner are dropped as well.
            List<long> remove = new List<long>();
            foreach (KeyValuePair<long, KeyValuePair<int, double>> item in leases)
            {
                if (item.Value.Key == owner) { remove.Add(item.Key); }
            }
            foreach (long seat in remove) { leases.Remove(seat); }
        }

        private void Purge(double now)
        {
            List<long> expired = new List<long>();
            foreach (KeyValuePair<long, KeyValuePair<int, double>> item in leases)
            {
                // An expiry equal to now counts as expired, matching the strict "later than now"
                // test used for holding.
                if (item.Value.Value <= now) { expired.Add(item.Key); }
            }
            foreach (long seat in expired) { leases.Remove(seat); }
        }
    }

    /// <summary>
    /// Ожидание на месте: стоячий компаньон, долго ждущий дирижёра, идёт к известному сиденью.
    /// Сброс - уход из режима ожидания, дождь, ночь, подход дирижёра или разговор.
    /// </summary>
    public sealed class WaitSeatTracker
    {
        /// <summary>Сколько дирижёр должен простоять без дела, прежде чем компаньон пойдёт сесть.</summary>
        public const float IdleSeconds = 45f;
        /// <summary>После долгого сидения компаньон не ищет сиденье заново столько секунд.</summary>
        public const float CooldownSeconds = 60f;
        /// <summary>
        /// After 900 s of continuous sitting, Update asks the companion to stand and starts the 60
        /// s cooldown.
        /// </summary>
        public const float MaximumSeatedSeconds = 900f;
        /// <summary>Дирижёр подошёл или заговорил: пауза перед новой посадкой.</summary>
        public const float PoliteCooldownSeconds = 20f;

        /// <summary>
        /// NaN means the companion is not currently counting idle time.
        /// </summary>
        private double idleSince = double.NaN;
        /// <summary>
        /// Negative infinity means no cooldown. Cooldown raises it with Max, so a shorter cooldown
        /// never cuts a longer one short.
        /// </summary>
        private double cooldownUntil = double.NegativeInfinity;
        /// <summary>
        /// NaN means no sitting is being timed.
        /// </summary>
        private double seatedSince = double.NaN;

        /// <summary>
        /// Every return path of Update stores its result here.
        /// </summary>
        public WaitDecision Last { get; private set; }

        public double IdleFor(double now)
        {
            // Returns 0 when not idling and never goes negative if now is earlier than the stored
            // start.
            return double.IsNaN(idleSince) ? 0d : Math.Max(0d, now - idleSince);
        }

        public double CooldownRemaining(double now)
        {
            return Math.Max(0d, cooldownUntil - now);
        }

        public void Reset()
        {
            // Clears the idle and seated clocks but keeps any pending cooldown.
            idleSince = seatedSince = double.NaN;
            Last = WaitDecision.None;
        }

        public void Cooldown(double now, double seconds)
        {
            cooldownUntil = Math.Max(cooldownUntil, now + seconds);
            // Also restarts both clocks, so idle time is counted afresh once the cooldown ends.
            idleSince = seatedSince = double.NaN;
        }

        public WaitDecision Update(in WaitInput input)
        {
            double now = input.Now;
            // A non-finite time returns None without touching any clock.
            if (double.IsNaN(now) || double.IsInfinity(now)) { return Last = WaitDecision.None; }
            // Leaving stay mode, being busy, rain or night all clear both clocks, so waiting
            // starts over.
            if (!input.StayMode || !input.Free || input.Raining || input.Night)
            {
                idleSince = seatedSince = double.NaN;
                return Last = WaitDecision.None;
            }
            // During a cooldown the idle clock is held cleared, so the idle wait only starts after
            // the cooldown ends.
            if (now < cooldownUntil)
            {
                idleSince = double.NaN;
                return Last = WaitDecision.PoliteStand;
            }
            if (input.Seated)
            {
                // The commander coming near or speaking ends the sit with a 20 s cooldown.
                // Example: seated from 0, the update at 900 returns PoliteStand and blocks seeking
                // until 960.
                if (double.IsNaN(seatedSince)) { seatedSince = now; }
                if (input.CommanderNear || input.Speaking)
                {
                    Cooldown(now, PoliteCooldownSeconds);
                    return Last = WaitDecision.PoliteStand;
                }
                if (now - seatedSince >= MaximumSeatedSeconds)
                {
                    Cooldown(now, CooldownSeconds);
                    return Last = WaitDecision.PoliteStand;
                }
                return Last = WaitDecision.Seated;
            }
            // Standing clears the seated clock, so the 900 s limit applies to one continuous sit.
            seatedSince = double.NaN;
            if (input.CommanderNear || input.Speaking)
            {
                idleSince = double.NaN;
                return Last = WaitDecision.Idle;
            }
            if (double.IsNaN(idleSince)) { idleSince = now; }
            // A caller value of zero, less or NaN falls back to 45 s. Example: idle from 100, the
            // update at 144 is Idle and the one at 145 is SeekSeat. Without a known seat it stays
            // Idle, and idleSince is kept, so SeekSeat follows as soon as a seat becomes known.
            float idle = input.IdleSeconds > 0f ? input.IdleSeconds : IdleSeconds;
            if (now - idleSince < idle) { return Last = WaitDecision.Idle; }
            return Last = input.SeatKnown ? WaitDecision.SeekSeat : WaitDecision.Idle;
        }
    }

    /// <summary>
    /// Вежливое вставание: компаньон встаёт, когда дирижёр подошёл или заговорил.
    /// </summary>
    public static class PoliteRules
    {
        /// <summary>Дирижёр ближе этого - компаньон, ждущий его, встаёт.</summary>
        public const float ApproachMetres = 3.5f;
        /// <summary>Дирижёр не ближе этого считается ушедшим.</summary>
        public const float LeaveMetres = 6f;

        public static bool Stand(bool waitPurpose, float commanderMetres, bool speaking, bool recoveryNeeded)
        {
            // A non-finite distance never counts as near. A waiting companion stands for nearness
            // or speech; otherwise only speech makes it stand, and not while recovery is needed.
            bool near = SitSeatRules.Finite(commanderMetres) && commanderMetres <= ApproachMetres;
            if (waitPurpose) { return near || speaking; }
            return speaking && !recoveryNeeded;
        }

        public static bool Away(float commanderMetres)
        {
            // An unreadable distance counts as away. Distances between 3.5 and 6 m count as
            // neither near nor away.
            return !SitSeatRules.Finite(commanderMetres) || commanderMetres >= LeaveMetres;
        }
    }

    /// <summary>
    /// Выбор действия при холоде или сырости: греться или сохнуть у огня сидя или стоя,
    /// либо идти к известному костру или под крышу.
    /// </summary>
    public static class WarmRules
    {
        /// <summary>Множитель высыхания у костра.</summary>
        public const float DryFactorNearFire = 11f;
        /// <summary>Множитель высыхания в огне.</summary>
        public const float DryFactorBurning = 51f;

        public static WarmAction Plan(bool cold, bool freezing, bool wet, bool raining, bool nearFire,
            bool shelter, bool fireKnown, bool roofKnown, bool seated, bool sitPossible, bool restNeeded)
        {
            // Warmth wins over drying when both are needed.
            bool warmNeed = cold || freezing;
            bool dryNeed = wet;
            if (!warmNeed && !dryNeed) { return WarmAction.None; }
            // Freezing without shelter prefers a known roof even beside a fire, and wet in rain
            // without shelter also goes to a known roof. Sitting is chosen when already seated, or
            // when rest is needed and a sit is possible. Example: wet only, no rain, near fire,
            // standing, rest needed and sitting possible gives DrySeated.
            if (nearFire)
            {
                if (freezing && !shelter)
                {
                    return roofKnown ? WarmAction.SeekRoof : (seated ? WarmAction.WarmSeated : WarmAction.WarmStanding);
                }
                if (dryNeed && raining && !shelter && roofKnown) { return WarmAction.SeekRoof; }
                bool sit = seated || (restNeeded && sitPossible);
                if (warmNeed || !dryNeed)
                {
                    return sit ? WarmAction.WarmSeated : WarmAction.WarmStanding;
                }
                return sit ? WarmAction.DrySeated : WarmAction.DryStanding;
            }
            // Away from a fire, the wet-only case also seeks a known fire first, then a roof; None
            // means there is nowhere to go.
            if (fireKnown) { return WarmAction.SeekFire; }
            return roofKnown ? WarmAction.SeekRoof : WarmAction.None;
        }

        /// <summary>Расчётное время высыхания.</summary>
        public static float DrySeconds(float wetRemaining, bool nearFire, bool burning)
        {
            if (!SitSeatRules.Finite(wetRemaining) || wetRemaining <= 0f) { return 0f; }
            // Burning takes precedence over nearFire. Example: 110 units of wetness near a fire
            // take 110 / 11 = 10 s; a non-finite or non-positive amount gives 0.
            return wetRemaining / (burning ? DryFactorBurning : (nearFire ? DryFactorNearFire : 1f));
        }
    }

    /// <summary>
    /// Ключи и тексты службы посадки и согрева.
    /// </summary>
    public static class SitSeatTexts
    {
        /// <summary>
        /// Each entry pairs a key with its Russian and English text.
        /// </summary>
        public static readonly SitTexts.Entry[] All =
        {
            new SitTexts.Entry("survival.seat.onseat", "Сижу на месте, жду тебя…", "Sitting on the seat, waiting for you…"),
            new SitTexts.Entry("survival.seat.going", "Иду присесть на место рядом…", "Walking over to sit by the seat…"),
            new SitTexts.Entry("survival.seat.waiting", "Присел рядом с местом, жду тебя…", "Sitting by the seat, waiting for you…"),
            new SitTexts.Entry("survival.seat.polite", "Встаю: ты подошёл", "Standing up: you came over"),
            new SitTexts.Entry("survival.seat.facing", "Поворачиваюсь к месту ожидания, чтобы присесть…", "Turning to my waiting spot to sit down…"),
            new SitTexts.Entry("survival.seat.sitting", "Сажусь на сиденье…", "Sitting down on the seat…"),
            new SitTexts.Entry("survival.warm.standing", "Грею руки у костра…", "Warming my hands by the fire…"),
            new SitTexts.Entry("survival.warm.seated", "Сижу у костра, грею руки…", "Sitting by the fire, warming up…"),
            new SitTexts.Entry("survival.dry.standing", "Сохну у костра…", "Drying off by the fire…"),
            new SitTexts.Entry("survival.dry.seated", "Сижу у костра, сохну…", "Sitting by the fire, drying off…"),
            new SitTexts.Entry("survival.warm.seek_fire", "Иду к костру погреться…", "Heading to the fire to warm up…"),
            new SitTexts.Entry("survival.warm.seek_roof", "Иду под крышу: костра мало, нужна ещё крыша", "Heading under a roof: the fire alone is not enough"),
        };

        public static string WaitStatusKey(SitPhase phase, bool fire)
        {
            // Facing and SittingDown pick fire-specific or seat-specific keys; every other phase
            // defers to SitTexts.StatusKey with no posture.
            switch (phase)
            {
                case SitPhase.Facing: return fire ? "survival.sit.facing" : "survival.seat.facing";
                case SitPhase.SittingDown: return fire ? "survival.sit.going" : "survival.seat.sitting";
                default: return SitTexts.StatusKey(phase, SitPosture.None);
            }
        }

        /// <summary>Ключ текста для действия согрева; для None - пустая строка.</summary>
        public static string Key(WarmAction action)
        {
            switch (action)
            {
                case WarmAction.WarmStanding: return "survival.warm.standing";
                case WarmAction.WarmSeated: return "survival.warm.seated";
                case WarmAction.DryStanding: return "survival.dry.standing";
                case WarmAction.DrySeated: return "survival.dry.seated";
                case WarmAction.SeekFire: return "survival.warm.seek_fire";
                case WarmAction.SeekRoof: return "survival.warm.seek_roof";
                default: return "";
            }
        }
    }
}
