/*
 * Pure rules for how a companion answers a raid on its base, plus a small timer class and the
 * raid's text lines. Profile turns a raid event name into a profile with a tactic line, and
 * RaidCoversBase checks whether the raid circle reaches the base. Urgency, ScoreBonus and
 * MayEngage rate and gate fights over player structures. Decide picks a move from a RaidFacts
 * snapshot, and Response sorts the same facts into the reason that StartReport words. RaidEpisode
 * is the only stateful piece: it turns repeated per-tick "wants" calls into one bounded episode
 * with a cooldown between episodes.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class RaidDefenseRules
{
    /// <summary>
    /// NaN and both infinities are rejected here, so a bad distance, health or time value fails the
    /// checks below instead of slipping past a comparison.
    /// </summary>
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    private static bool FiniteNonNegative(float v) => Finite(v) && v >= 0f;

    /// <summary>
    /// Radius in which the companion counts as near its base; Decide and Response both treat this
    /// as "already home".
    /// </summary>
    public const float BaseRadius = 40f;
    /// <summary>
    /// Outer limit for going home: beyond BaseRadius but within this, Decide may pick GoHome;
    /// beyond it, Response reports TooFar.
    /// </summary>
    public const float HomeReach = 90f;
    /// <summary>
    /// How close an attacker must be to a Stay post before the companion leaves it to fight.
    /// </summary>
    public const float StayDefendRadius = 25f;
    /// <summary>
    /// How close an attacker must be to an active commander before a following companion engages
    /// it.
    /// </summary>
    public const float FollowDefendRadius = 20f;
    /// <summary>
    /// MayEngage only considers structure attackers within this distance of the companion itself.
    /// </summary>
    public const float OwnSphereMeters = 14f;
    /// <summary>
    /// Urgency treats a piece-targeting creature this close as Closing.
    /// </summary>
    public const float ClosingMeters = 6f;
    /// <summary>
    /// An attacking creature this close to the piece counts as Hitting in Urgency.
    /// </summary>
    public const float HitMeters = 3.5f;
    public const float ScanSeconds = 0.5f;

    // Сколько секунд без рейдеров у базы, прежде чем ремонт снова разрешён.
    public const float RepairQuietSeconds = 20f;

    /// <summary>
    /// Health fraction floor shared by Decide and Response: at 0.39 Decide returns None and
    /// Response reports Weak; at 0.4 both go on to the next checks.
    /// </summary>
    public const float MinHealthFraction = 0.4f;
    /// <summary>
    /// Keep-away distances chosen by StandOff: 10 only with a ranged weapon and a ranged
    /// preference, otherwise 2.5.
    /// </summary>
    public const float MeleeStandOff = 2.5f;
    public const float RangedStandOff = 10f;
    public const float HomeArrivedMeters = 6f;
    /// <summary>
    /// Added to a target's score by ScoreBonus, ordered Hitting &gt; Closing &gt; Targeting.
    /// </summary>
    public const float HitBonus = 2f;
    public const float ClosingBonus = 1f;
    public const float TargetingBonus = 0.5f;

    /// <summary>
    /// The name is trimmed and lowercased first, so " Army_Eikthyr " matches the army_eikthyr case;
    /// a null name becomes empty and ends at the Unknown profile. Exact names are tried before any
    /// substring rule.
    /// </summary>
    public static RaidProfile Profile(string eventName)
    {
        string e = (eventName ?? "").Trim().ToLowerInvariant();
        switch (e)
        {
            case "army_eikthyr": return new RaidProfile(RaidKind.Boars, RaidStrike.Any, false, false, false, CoreText.Text(RaidTexts.TacticBoars));
            case "army_theelder": return new RaidProfile(RaidKind.Greydwarfs, RaidStrike.Fire, false, false, false, CoreText.Text(RaidTexts.TacticGreydwarfs));
            case "foresttrolls": return new RaidProfile(RaidKind.Trolls, RaidStrike.Pierce, false, true, true, CoreText.Text(RaidTexts.TacticTrolls));
            case "skeletons": return new RaidProfile(RaidKind.Skeletons, RaidStrike.Blunt, false, false, false, CoreText.Text(RaidTexts.TacticSkeletons));
            case "blobs": return new RaidProfile(RaidKind.Blobs, RaidStrike.Ranged, false, true, false, CoreText.Text(RaidTexts.TacticBlobs));
            case "wolves": return new RaidProfile(RaidKind.Wolves, RaidStrike.Any, false, false, true, CoreText.Text(RaidTexts.TacticWolves));
            case "surtlings": return new RaidProfile(RaidKind.Surtlings, RaidStrike.Ranged, false, true, false, CoreText.Text(RaidTexts.TacticSurtlings));
            case "army_bonemass": return new RaidProfile(RaidKind.Draugr, RaidStrike.Blunt, false, false, true, CoreText.Text(RaidTexts.TacticDraugr));
            case "army_moder": return new RaidProfile(RaidKind.Drakes, RaidStrike.Ranged, true, true, true, CoreText.Text(RaidTexts.TacticDrakes));
            case "army_goblin": return new RaidProfile(RaidKind.Fulings, RaidStrike.Any, false, false, true, CoreText.Text(RaidTexts.TacticFulings));
            case "bats": return new RaidProfile(RaidKind.Bats, RaidStrike.Any, false, false, false, CoreText.Text(RaidTexts.TacticBats));
            case "army_gjall": return new RaidProfile(RaidKind.Gjall, RaidStrike.Ranged, true, true, true, CoreText.Text(RaidTexts.TacticGjall));
            case "army_seekers": return new RaidProfile(RaidKind.Seekers, RaidStrike.Any, false, false, true, CoreText.Text(RaidTexts.TacticSeekers));
            case "army_charred": return new RaidProfile(RaidKind.Charred, RaidStrike.Blunt, false, false, true, CoreText.Text(RaidTexts.TacticCharred));
        }
        // Substring fallbacks run in this order, so a name containing both "hildir" and "charred"
        // gets the Hildir profile.
        if (e.Contains("hildir"))
        {
            return new RaidProfile(RaidKind.Hildir, RaidStrike.Any, false, false, true, CoreText.Text(RaidTexts.TacticHildir));
        }
        // Ashlands-like names map to the Charred kind but with RaidStrike.Any and the Ashlands
        // tactic. This differs from the exact army_charred case, which uses Blunt.
        if (e.Contains("charred") || e.Contains("ashlands") || e.Contains("morgen") || e.Contains("fallen") || e.Contains("asksvin") || e.Contains("volture"))
        {
            return new RaidProfile(RaidKind.Charred, RaidStrike.Any, false, false, true, CoreText.Text(RaidTexts.TacticAshlands));
        }
        // Recursing with an exact name always hits a switch case, so this goes only one level
        // deep.
        if (e.Contains("troll")) return Profile("foresttrolls");
        if (e.Contains("skeleton")) return Profile("skeletons");
        // An Unknown kind makes StartReport leave out the tactic sentence.
        return new RaidProfile(RaidKind.Unknown, RaidStrike.Any, false, false, false, CoreText.Text(RaidTexts.TacticOrdinary));
    }

    /// <summary>
    /// A flat circle test on X and Z using squared distances. For example, an event at (10, 0) with
    /// range 12 and a base at (0, 5) gives 100 + 25 = 125 ≤ 144, so the raid covers the base.
    /// </summary>
    public static bool RaidCoversBase(float eventX, float eventZ, float eventRange, float baseX, float baseZ)
    {
        if (!Finite(eventX) || !Finite(eventZ) || !Finite(baseX) || !Finite(baseZ)) return false;
        // A non-finite or negative range becomes 0, so only a base at the exact event point would
        // count.
        float r = Math.Max(0f, Finite(eventRange) ? eventRange : 0f);
        float dx = eventX - baseX, dz = eventZ - baseZ;
        return dx * dx + dz * dz <= r * r;
    }

    /// <summary>
    /// Checks run in order and the first match wins. Lost piece health means Hitting at any
    /// distance. An unusable distance falls back to Targeting. For example, inAttack at 5 m is
    /// Closing, not Hitting, because 5 &gt; 3.5.
    /// </summary>
    public static StructureUrgency Urgency(bool targetsPlayerPiece, bool inAttack, float distanceToPiece, bool pieceLostHealth)
    {
        if (!targetsPlayerPiece) return StructureUrgency.None;
        if (pieceLostHealth) return StructureUrgency.Hitting;
        if (!FiniteNonNegative(distanceToPiece)) return StructureUrgency.Targeting;
        if (inAttack && distanceToPiece <= HitMeters) return StructureUrgency.Hitting;
        return distanceToPiece <= ClosingMeters ? StructureUrgency.Closing : StructureUrgency.Targeting;
    }

    /// <summary>
    /// Maps urgency to a score bonus of 2, 1 or 0.5; None and any other value add 0.
    /// </summary>
    public static float ScoreBonus(StructureUrgency urgency) => urgency switch
    {
        StructureUrgency.Hitting => HitBonus,
        StructureUrgency.Closing => ClosingBonus,
        StructureUrgency.Targeting => TargetingBonus,
        _ => 0f,
    };

    /// <summary>
    /// Shared gate for Decide and MayEngage. The stance must allow joining a fight per
    /// CombatStanceRules.MayJoinFight, no campaign may own the fight, and the post must not be
    /// Retreat.
    /// </summary>
    public static bool MayDefend(CombatStance stance, bool campaignOwnsFight, RaidPost post) =>
        CombatStanceRules.MayJoinFight(stance) && !campaignOwnsFight && post != RaidPost.Retreat;
    /// <summary>
    /// The boundary is inclusive. NaN, infinite or negative distances never count as inside.
    /// </summary>
    public static bool InRadius(float distance, float radius) => FiniteNonNegative(distance) && distance <= radius;
    /// <summary>
    /// Any failed early gate returns false: no urgency, a boss, an unwinnable fight, a failed
    /// MayDefend, or a target beyond 14 m of the companion. After that the post decides. Follow
    /// accepts a target at the base. Otherwise, with an active commander, the target must be within
    /// 20 m of the commander; with none, only when there is no base. Stay needs a base and both
    /// post and target inside it. Other posts accept a target at the base, or any target when there
    /// is no base.
    /// </summary>
    public static bool MayEngage(StructureEngageFacts f)
    {
        if (f.Urgency == StructureUrgency.None || f.IsBoss || f.Unwinnable || !MayDefend(f.Stance, f.CampaignOwnsFight, f.Post) || !InRadius(f.Distance, OwnSphereMeters)) return false;
        bool targetAtBase = f.HasBase && f.TargetInBase;
        return f.Post switch
        {
            RaidPost.Follow => targetAtBase || (f.CommanderActive ? InRadius(f.CommanderToTarget, FollowDefendRadius) : !f.HasBase),
            RaidPost.Stay => f.HasBase && f.PostInBase && f.TargetInBase,
            _ => targetAtBase || !f.HasBase,
        };
    }
    /// <summary>
    /// Counts the threats on the companion plus the target if it was not already among them, with
    /// at least 1. For example, 2 threats with an uncounted target gives 3, and -5 with a counted
    /// target gives 1.
    /// </summary>
    public static int RaidOpponents(int threateningMe, bool targetAlreadyCounted) =>
        Math.Max(1, Math.Max(0, threateningMe) + (!targetAlreadyCounted ? 1 : 0));
    /// <summary>
    /// A null fact set is not unwinnable. Otherwise any FightAvoidRules verdict other than Fight
    /// counts as unwinnable.
    /// </summary>
    public static bool Unwinnable(DangerFacts facts) => facts != null && FightAvoidRules.Decide(facts) != FightVerdict.Fight;
    /// <summary>
    /// Outside structure defence, or with no observed enemies, the observed count is returned,
    /// clamped at 0. While defending, it is capped by RaidOpponents: 5 observed, 1 threatening and
    /// a target that threatens gives min(5, 1) = 1. targetThreatensMe is passed as "already
    /// counted".
    /// </summary>
    public static int Crowd(int observed, bool defendingStructure, int threateningMe, bool targetThreatensMe) =>
        !defendingStructure || observed <= 0 ? Math.Max(0, observed) : Math.Min(observed, RaidOpponents(threateningMe, targetThreatensMe));

    /// <summary>
    /// The MayDefend, Dry and health gates come first. engage then needs a known attacker inside
    /// the base that was not declined, a finite distance, and a ranged weapon when the raid needs
    /// one. A Stay post only ever attacks, and only near the post. Following an active commander
    /// only attacks near the commander and never goes home alone. Otherwise the companion attacks
    /// when near base. If it is 40–90 m out, the raid is at the base and travel is allowed, it goes
    /// home: 55 m gives GoHome, 95 m gives None.
    /// </summary>
    public static RaidMove Decide(RaidFacts f)
    {
        if (!MayDefend(f.Stance, f.CampaignOwnsFight, f.Post) || !f.Dry || !Finite(f.HealthFraction) || f.HealthFraction < MinHealthFraction) return RaidMove.None;
        bool nearBase = f.HasBase && InRadius(f.BaseDistance, BaseRadius);
        bool engage = f.AttackerKnown && f.AttackerInBase && !f.Declined && (!f.NeedsRanged || f.HasRanged) && FiniteNonNegative(f.AttackerDistance);
        switch (f.Post)
        {
            case RaidPost.Stay:
                return engage && f.PostInBase && InRadius(f.PostToAttacker, StayDefendRadius) ? RaidMove.GoToAttacker : RaidMove.None;
            default:
                if (f.Post == RaidPost.Follow && f.CommanderActive)
                    return engage && f.CommanderInBase && InRadius(f.CommanderToAttacker, FollowDefendRadius) ? RaidMove.GoToAttacker : RaidMove.None;
                if (engage && nearBase) return RaidMove.GoToAttacker;
                return f.RaidAtBase && f.HasBase && !nearBase && InRadius(f.BaseDistance, HomeReach) && f.MayTravel ? RaidMove.GoHome : RaidMove.None;
        }
    }

    /// <summary>
    /// Reasons are checked in priority order: Passive, then Busy, Weak, HoldingPost, the commander
    /// cases, Defending, TooFar and NoRight. The last step returns GoingHome only when Dry,
    /// otherwise Busy. A Stay post inside the base falls through to the base-distance checks. A
    /// non-finite base distance ends at TooFar unless the companion is near the base.
    /// </summary>
    public static RaidResponse Response(RaidFacts f)
    {
        if (!CombatStanceRules.MayJoinFight(f.Stance)) return RaidResponse.Passive;
        if (f.CampaignOwnsFight || f.Post == RaidPost.Retreat) return RaidResponse.Busy;
        if (!Finite(f.HealthFraction) || f.HealthFraction < MinHealthFraction) return RaidResponse.Weak;
        bool nearBase = f.HasBase && InRadius(f.BaseDistance, BaseRadius);
        if (f.Post == RaidPost.Stay && !f.PostInBase) return RaidResponse.HoldingPost;
        if (f.Post == RaidPost.Follow && f.CommanderActive) return f.CommanderInBase ? RaidResponse.Defending : RaidResponse.WithCommander;
        if (nearBase) return RaidResponse.Defending;
        if (!InRadius(f.BaseDistance, HomeReach)) return RaidResponse.TooFar;
        if (!f.MayTravel) return RaidResponse.NoRight;
        return f.Dry ? RaidResponse.GoingHome : RaidResponse.Busy;
    }

    /// <summary>
    /// A ranged preference without a ranged weapon still gives the melee distance.
    /// </summary>
    public static float StandOff(bool preferRanged, bool hasRanged) => preferRanged && hasRanged ? RangedStandOff : MeleeStandOff;

    // Ремонт стоит, пока подходит враг, недавно проходил рейд (стена ещё может
    // лопнуть) или есть конкретно подтверждённый атакующий.
    public static bool HoldRepair(bool raidAtBase, float secondsSinceRaider, bool structureAttackerKnown)
    {
        // A confirmed attacker holds repair even with no raid at the base. During a raid, repair
        // waits until 20 quiet seconds have passed: 19.9 holds and 20 releases. A non-finite timer
        // keeps holding.
        if (structureAttackerKnown) return true;
        if (!raidAtBase) return false;
        return !Finite(secondsSinceRaider) || secondsSinceRaider < RepairQuietSeconds;
    }

    public static string StartReport(string eventText, RaidProfile profile, RaidResponse response, float baseDistance)
    {
        // A null or empty event text gives the unnamed head. The trailing space separates it from
        // the body.
        string head = (string.IsNullOrEmpty(eventText) ? CoreText.Text(RaidTexts.Head) : CoreText.Format(RaidTexts.HeadNamed, eventText)) + " ";
        // Each response maps to one line. Busy and any unlisted value share the last arm.
        // Distances are rounded through Whole, and Whole gives "?" for non-finite values.
        string body = response switch
        {
            RaidResponse.Defending => CoreText.Text(RaidTexts.Defending),
            RaidResponse.GoingHome => CoreText.Format(RaidTexts.GoingHome, Whole(baseDistance)),
            RaidResponse.WithCommander => CoreText.Text(RaidTexts.WithCommander),
            RaidResponse.HoldingPost => CoreText.Text(RaidTexts.HoldingPost),
            RaidResponse.TooFar => CoreText.Format(RaidTexts.TooFar, Whole(baseDistance)),
            RaidResponse.NoRight => CoreText.Text(RaidTexts.NoRight),
            RaidResponse.Passive => CoreText.Text(RaidTexts.Passive),
            RaidResponse.Weak => CoreText.Text(RaidTexts.Weak),
            _ => CoreText.Text(RaidTexts.Busy),
        };
        // The tactic is left out for Unknown raids and for a Passive stance, so no fighting advice
        // goes with a refusal to fight.
        string tactic = profile.Kind == RaidKind.Unknown || response == RaidResponse.Passive ? "" : " " + CoreText.Format(RaidTexts.Tactic, profile.Tactic);
        return head + body + tactic;
    }

    /// <summary>
    /// The Over line, a fought/no-fight part and a damage/no-damage part always appear. Retreats,
    /// declines and enemies at the walls are added only when positive, so zero or negative counts
    /// stay silent. TrimEnd removes the last trailing space.
    /// </summary>
    public static string EndReport(int engaged, int damagedPieces, int retreats, int declined, int stillAtWalls)
    {
        string line = CoreText.Text(RaidTexts.Over) + " ";
        line += (engaged > 0 ? CoreText.Format(RaidTexts.Fought, engaged) : CoreText.Text(RaidTexts.NoFight)) + " ";
        line += (damagedPieces > 0 ? CoreText.Format(RaidTexts.SawDamage, damagedPieces) : CoreText.Text(RaidTexts.NoDamage)) + " ";
        if (retreats > 0) line += CoreText.Format(RaidTexts.Retreated, retreats) + " ";
        if (declined > 0) line += CoreText.Format(RaidTexts.Declined, declined) + " ";
        if (stillAtWalls > 0) line += CoreText.Format(RaidTexts.AtWalls, stillAtWalls);
        return line.TrimEnd();
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so 12.5 prints as 12 and 13.5 as 14. The invariant
    /// culture keeps the digits free of locale formatting.
    /// </summary>
    private static string Whole(float v) => Finite(v) ? ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture) : "?";
}

/// <summary>
/// Turns per-tick "wants to defend" signals into bounded episodes. An episode starts on a wanting
/// call at least 10 s after the last one ended. It stays active while wants comes at least every 2
/// s, and ends after 60 s in any case. For example, starting at 100 s with the last want at 130 s,
/// the first call after 132 s ends it, and the next episode may start 10 s after that call's time.
/// </summary>
public sealed class RaidEpisode
{
    public const float MaxSeconds = 60f;
    public const float CooldownSeconds = 10f;
    public const float GraceSeconds = 2f;
    /// <summary>
    /// since is negative while idle, which is what Active reads. The -1000 starting values keep a
    /// fresh instance from seeing a recent want or a cooldown.
    /// </summary>
    private float since = -1f;
    private float lastWanted = -1000f;
    private float endedAt = -1000f;
    public bool Active => since >= 0f;

    public void Reset() { since = -1f; lastWanted = -1000f; endedAt = -1000f; }

    public bool Observe(bool wants, float now)
    {
        // A non-finite clock clears all state rather than keeping an episode with broken times.
        if (float.IsNaN(now) || float.IsInfinity(now)) { Reset(); return false; }
        // lastWanted is refreshed before the end checks, so a wanting call always passes the grace
        // test.
        if (wants) lastWanted = now;
        if (since >= 0f)
        {
            // A clock that moves backwards clears the episode and its cooldown.
            if (now < since) { Reset(); return false; }
            // Ending records endedAt, which starts the cooldown checked below for the next start.
            if (now - since >= MaxSeconds || now - lastWanted > GraceSeconds) { since = -1f; endedAt = now; return false; }
            return true;
        }
        // Перерыв меряем от конца прошлой схватки.
        if (!wants || now - endedAt < CooldownSeconds) return false;
        // The episode is timed from this first wanting call; later wanting calls do not extend the
        // 60 s limit.
        since = now;
        return true;
    }
}

/// <summary>
/// Each CoreLine pairs a key with Russian and English text. A {0} is filled by CoreText.Format with
/// the event name, a rounded distance or a count.
/// </summary>
public static class RaidTexts
{
    public static readonly CoreLine TacticBoars = new("core.raid.tactic.boars", "кабаны и шеи: бью в ближнем бою, они слабые", "boars and their kin: I fight in melee, they are weak");
    public static readonly CoreLine TacticGreydwarfs = new("core.raid.tactic.greydwarfs", "серые карлики: сначала шаман, он лечит остальных; огонь по ним хорош", "greydwarves: the shaman first, he heals the others; fire is good against them");
    public static readonly CoreLine TacticTrolls = new("core.raid.tactic.trolls", "тролли: держу дистанцию, лук и копьё (колющий урон), под удар дубиной не встаю", "trolls: I keep my distance, bow and spear (piercing damage), and I do not stand under a club");
    public static readonly CoreLine TacticSkeletons = new("core.raid.tactic.skeletons", "скелеты: дробящим оружием, лучников первыми", "skeletons: blunt weapons, archers first");
    public static readonly CoreLine TacticBlobs = new("core.raid.tactic.blobs", "слизни: бью издалека, в ядовитое облако не встаю", "blobs: I strike from afar and do not stand in the poison cloud");
    public static readonly CoreLine TacticWolves = new("core.raid.tactic.wolves", "волки: быстрые, бью со щитом, спиной к стене", "wolves: they are fast, I fight with a shield, back to a wall");
    public static readonly CoreLine TacticSurtlings = new("core.raid.tactic.surtlings", "суртлинги: огонь им не вредит, бью издалека и не стою в огне", "surtlings: fire does not hurt them, I strike from afar and do not stand in fire");
    public static readonly CoreLine TacticDraugr = new("core.raid.tactic.draugr", "драугры и скелеты: дробящим по скелетам, лучников первыми", "draugr and skeletons: blunt weapons against skeletons, archers first");
    public static readonly CoreLine TacticDrakes = new("core.raid.tactic.drakes", "драконы летают: только лук или арбалет, лучше огнём; мороз им не вредит", "drakes fly: only a bow or a crossbow, preferably fire; frost does not hurt them");
    public static readonly CoreLine TacticFulings = new("core.raid.tactic.fulings", "фулинги: сначала шаман, берсеркер бьёт очень больно", "fulings: the shaman first, the berserker hits very hard");
    public static readonly CoreLine TacticBats = new("core.raid.tactic.bats", "летучие мыши: слабые, но быстрые, сбиваю в ближнем бою", "bats: weak but fast, I knock them down in melee");
    public static readonly CoreLine TacticGjall = new("core.raid.tactic.gjall", "гьялль летает: только лук или арбалет; клещей снимаю сразу", "the gjall flies: only a bow or a crossbow; I take down the ticks at once");
    public static readonly CoreLine TacticSeekers = new("core.raid.tactic.seekers", "искатели: бьют больно, сначала мелкие, солдата не подпускаю вплотную", "seekers: they hit hard, the small ones first, I do not let the soldier get close");
    public static readonly CoreLine TacticCharred = new("core.raid.tactic.charred", "обугленные: лучников первыми, держу щит", "the charred: archers first, I keep my shield up");
    public static readonly CoreLine TacticHildir = new("core.raid.tactic.hildir", "противники Хильдир: опасно, без запаса здоровья не лезу", "Hildir's opponents: dangerous, I do not rush in without a health reserve");
    public static readonly CoreLine TacticAshlands = new("core.raid.tactic.ashlands", "враги Пепельных земель: опасно, лучников первыми, держу щит", "Ashlands enemies: dangerous, archers first, I keep my shield up");
    public static readonly CoreLine TacticOrdinary = new("core.raid.tactic.ordinary", "обычный бой", "an ordinary fight");
    public static readonly CoreLine Head = new("core.raid.head", "Набег на базу.", "A raid on the base.");
    public static readonly CoreLine HeadNamed = new("core.raid.headnamed", "Набег на базу («{0}»).", "A raid on the base (\"{0}\").");
    public static readonly CoreLine Defending = new("core.raid.defending", "Защищаю постройки, командир важнее стен.", "I defend the buildings, the commander matters more than the walls.");
    public static readonly CoreLine GoingHome = new("core.raid.goinghome", "Иду домой защищать постройки ({0} м).", "I am going home to defend the buildings ({0} m).");
    public static readonly CoreLine WithCommander = new("core.raid.withcommander", "Остаюсь с тобой: без тебя к дому не иду.", "I stay with you: I do not go to the house without you.");
    public static readonly CoreLine HoldingPost = new("core.raid.holdingpost", "Стою на посту: пост не на базе, его не бросаю.", "I stand at my post: the post is not at the base, I do not abandon it.");
    public static readonly CoreLine TooFar = new("core.raid.toofar", "Я слишком далеко от дома ({0} м), не успею.", "I am too far from home ({0} m), I will not make it.");
    public static readonly CoreLine NoRight = new("core.raid.noright", "Права на самостоятельные походы нет: к дому сам не иду.", "I have no right to go out on my own: I do not go to the house by myself.");
    public static readonly CoreLine Passive = new("core.raid.passive", "Стойка «пассивная»: в бой за постройки не вступаю, только самооборона.", "My stance is passive: I do not fight for the buildings, only for self-defence.");
    public static readonly CoreLine Weak = new("core.raid.weak", "Я ранен: сначала восстановлюсь, в бой за стены не лезу.", "I am wounded: I will recover first and not rush into a fight for the walls.");
    public static readonly CoreLine Busy = new("core.raid.busy", "Я занят другим приказом: в бой за постройки сейчас не вступаю.", "I am busy with another order: I am not joining a fight for the buildings now.");
    public static readonly CoreLine Tactic = new("core.raid.tactic", "Тактика: {0}.", "Tactics: {0}.");
    public static readonly CoreLine Over = new("core.raid.over", "Набег закончился.", "The raid is over.");
    public static readonly CoreLine Fought = new("core.raid.fought", "Дрался с напавшими на постройки: {0}.", "I fought those who attacked the buildings: {0}.");
    public static readonly CoreLine NoFight = new("core.raid.nofight", "До боя за постройки у меня не дошло.", "I did not get to fight for the buildings.");
    public static readonly CoreLine SawDamage = new("core.raid.sawdamage", "Видел повреждённые постройки: {0}.", "I saw damaged buildings: {0}.");
    public static readonly CoreLine NoDamage = new("core.raid.nodamage", "Повреждений построек не видел.", "I saw no damage to the buildings.");
    public static readonly CoreLine Retreated = new("core.raid.retreated", "Отступал: {0}.", "I retreated: {0}.");
    public static readonly CoreLine Declined = new("core.raid.declined", "Не полез в бой, который не вытяну: {0}.", "I stayed out of a fight I could not win: {0}.");
    public static readonly CoreLine AtWalls = new("core.raid.atwalls", "У стен ещё остаются враги: {0}.", "Enemies still remain at the walls: {0}.");
    /// <summary>
    /// Static field initializers run in textual order, so when Collect runs every line declared
    /// above is already assigned.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(RaidTexts));
}
