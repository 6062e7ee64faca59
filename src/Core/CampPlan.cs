using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // A ground with a fixed or given height, and optional water, blocked and buildable checks.

    public sealed class CampFlatGround : ICampGround, IFieldShelterGround
    {
        private readonly FieldShelterFuncGround inner;
        private readonly Func<float, float, bool> buildable;

        public CampFlatGround(float height = 0f, Func<float, float, bool> buildable = null,
            Func<float, float, bool> water = null, Func<float, float, bool> blocked = null,
            Func<float, float, float> heights = null)
        {
            // A height function, when given, replaces the fixed height.
            this.inner = new FieldShelterFuncGround(heights ?? ((x, z) => height), water, blocked);
            this.buildable = buildable;
        }

        public bool TryHeight(float x, float z, out float height) => inner.TryHeight(x, z, out height);
        public bool IsWater(float x, float z) => inner.IsWater(x, z);
        public bool IsBlocked(float x, float z) => inner.IsBlocked(x, z);

        public bool Buildable(float x, float z, out string reason)
        {
            // Without a buildable check, every spot is buildable.
            bool ok = buildable == null || buildable(x, z);
            reason = ok ? "" : "not buildable";
            return ok;
        }
    }

    // The site a camp is laid out on.
    public sealed class CampSite
    {
        public float X, Y, Z;
        public float YawDegrees;
        public float Score;
        public float ReliefMetres;
        public float DistanceToAnchor;
        public bool Existing;
        public float NearestDanger = float.PositiveInfinity;

        /// <summary>
        /// Whole metres, without height. For example, X 12.6 and Z -3.2 give "(13, -3)".
        /// </summary>
        public string Describe()
            => "(" + X.ToString("0", CultureInfo.InvariantCulture) + ", "
                + Z.ToString("0", CultureInfo.InvariantCulture) + ")";
    }

    // One stage of a camp, built in order.
    public sealed class CampPhase
    {
        public CampPhaseKind Kind;
        // The set to build, or null for a handoff stage.
        public ArchBlueprint Blueprint;
        // The footprint under the blueprint (null for a handoff stage).
        public ArchSiteFrame Frame;
        public int Pieces;      // how many the camp wants; 0 = not this time
        public int Standing;    // how many are actually put down
        public float X, Y, Z, YawDegrees;   // the corner the blueprint is laid to
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);
        public string Prefab = "";

        /// <summary>
        /// A stage wanting 0 pieces is never needed.
        /// </summary>
        public bool Needed => Pieces > Standing;

        // A stage without a blueprint of its own.
        public bool Handoff => Blueprint == null;

        public int CostTotal
        {
            // Adds up unit counts across all materials, whatever the material.
            get { int n = 0; foreach (var kv in Cost) n += kv.Value; return n; }
        }
    }

    // What a camp campaign wants to put down where, and what it costs.
    public sealed class CampPlan
    {
        public CampOutcome Outcome;

        public CampSite Site;
        public CampRecord Reused;
        public FieldShelterPlan Shelter;
        public CampParts Standing;
        public CampParts Planned;
        public int CandidatesTried;
        public string ShelterShape = "";
        public string ForgeRoofing = "";   // how the forge is roofed
        public string FireRoofWhy = "";    // why the fire has no roof
        public readonly List<CampPhase> Phases = new List<CampPhase>();
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<ArchMissing> Missing = new List<ArchMissing>();

        /// <summary>
        /// Only a built outcome with at least one stage still short can run.
        /// </summary>
        public bool Executable => Outcome == CampOutcome.Built && Phases.Any(p => p.Needed);

        public int CostTotal
        {
            get { int n = 0; foreach (var kv in Cost) n += kv.Value; return n; }
        }

        /// <summary>
        /// The first stage, in list order, still short of pieces. Null when every stage is done.
        /// </summary>
        public CampPhase NextPhase => Phases.FirstOrDefault(p => p.Needed);
        public IReadOnlyList<ArchMissing> GatherGoals => Missing;

        public string Detail = "";   // the CampMemory description of what this camp stands as
        public CampOptions Options = new CampOptions();   // what this camp is set for

        public bool FireRoofed;
        public FieldShelterPlan FireShelter;
        public bool HaveRest;
        public float RestX, RestY, RestZ;
        public bool Staged;
        public bool PackFull;
        public float BillKg;
        public float LimitKg;
        public float PackKg;
        public float FirstStageKg;
    }

    // What the night decision reads.

    public sealed class CampNightFacts
    {
        public bool Enabled = true;
        public bool AutoBuild;            // the camp is set to build by night
        public bool CommanderPresent;
        public float CommanderStillSeconds;
        public bool Idle;
        public float DayFraction = float.NaN;   // the day's clock, 0..1
        public float HomeDistance = float.PositiveInfinity;   // distance to home
        public float NearestCampDistance = float.PositiveInfinity;   // distance to the nearest known camp
        public float CommanderDistance = float.PositiveInfinity;   // distance to the commander
        public float Leash = 30f;                       // how near the commander must be
        public bool Threat;               // an enemy is near
        public bool LongTrip;             // a long trip is under way; its executor decides
        public bool CampJobOpen;          // a camp job is already open
        public long NowTicks;
        public long LastTicks;            // when this was last decided
    }

    public sealed class CampNightDecision
    {
        public CampNightAction Action;
        public string Reason = "";
        public CampNightDecision(CampNightAction action, string reason) { Action = action; Reason = reason; }
    }

    // Whether to offer or build a camp at nightfall, far from home.

    public static class CampNightRules
    {
        public const float DuskFrom = 0.74f;
        public const float DawnUntil = 0.21f;
        public const float FarFromHomeMetres = 150f;
        public const float StillMetres = 3f;
        public const float StillSeconds = 20f;
        public const long OncePerTicks = 12000000000L;

        /// <summary>
        /// The night wraps past midnight. For example, 0.8 and 0.1 count, 0.5 does not. NaN,
        /// infinity or anything outside 0..1 is not dusk.
        /// </summary>
        public static bool Dusk(float dayFraction)
            => !float.IsNaN(dayFraction) && !float.IsInfinity(dayFraction)
                && dayFraction >= 0f && dayFraction <= 1f
                && (dayFraction >= DuskFrom || dayFraction <= DawnUntil);

        /// <summary>
        /// The checks run in order and the first that fails gives the reason. A long trip or an
        /// open job wins over a threat.
        /// </summary>
        public static CampNightDecision Decide(CampNightFacts f)
        {
            if (f == null || !f.Enabled)
                return new CampNightDecision(CampNightAction.Nothing, "off");
            if (f.LongTrip)
                return new CampNightDecision(CampNightAction.Nothing, "long trip: its executor decides");
            if (f.CampJobOpen)
                return new CampNightDecision(CampNightAction.Nothing, "a camp job is open");
            if (f.Threat)
                return new CampNightDecision(CampNightAction.Nothing, "threat");
            if (!Dusk(f.DayFraction))
                return new CampNightDecision(CampNightAction.Nothing, "day");
            // A NaN or infinite home distance counts as far from home.
            if (!float.IsNaN(f.HomeDistance) && f.HomeDistance < FarFromHomeMetres)
                return new CampNightDecision(CampNightAction.Nothing, "home is near");
            // A NaN distance counts as not near. Exactly at the leash still counts as near.
            if (!f.CommanderPresent || float.IsNaN(f.CommanderDistance) || f.CommanderDistance > f.Leash)
                return new CampNightDecision(CampNightAction.Nothing, "the commander is not near");
            if (float.IsNaN(f.CommanderStillSeconds) || f.CommanderStillSeconds < StillSeconds)
                return new CampNightDecision(CampNightAction.Nothing, "the commander is moving on");
            if (!f.Idle)
                return new CampNightDecision(CampNightAction.Nothing, "busy");
            // Zero means never decided. A clock that went backwards does not block.
            if (f.LastTicks > 0 && f.NowTicks >= f.LastTicks && f.NowTicks - f.LastTicks < OncePerTicks)
                return new CampNightDecision(CampNightAction.Nothing, "already decided tonight");
            // 60 is written out here. It is not tied to CampMemory.DefaultReuseRadius.
            bool campNear = !float.IsNaN(f.NearestCampDistance) && f.NearestCampDistance <= 60f;
            if (f.AutoBuild)
                return new CampNightDecision(CampNightAction.Build,
                    campNear ? "back to the camp near" : "night, far from home");
            return new CampNightDecision(CampNightAction.Suggest,
                campNear ? "a camp is near" : "night, far from home");
        }
    }
}
