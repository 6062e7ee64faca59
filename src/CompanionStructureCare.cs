/*
 * Keeps building pieces near a companion mended. A registry of the pieces the companion built is
 * loaded once from its network object and written back when it changes. Each Update either takes a
 * look or works the current plan. A look gathers registered pieces and, inside a player base,
 * other worn pieces the scope admits, then hands them to StructureCarePlanner. Working the plan
 * swings the right-hand hammer at one step at a time, paying stamina and durability, and rereads
 * health later to count real repairs. A base round, started by BeginBaseRound, pins a home and
 * radius and steers each look to the nearest workable piece there, until RoundWatch or a look ends
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
namespace Altarex.Valheim.LivingCompanion
{
    public sealed class CompanionStructureCare : MonoBehaviour
    {
        /// <summary>
        /// Seconds until the next look after a look that produced steps, after a finished plan
        /// outside a round, and after RepairStep drops the plan for danger.
        /// </summary>
        internal const float InspectSeconds = 10f;
        /// <summary>
        /// Seconds until the next look after a look that found nothing to do, after an error, and
        /// after a base round ends.
        /// </summary>
        internal const float IdleSeconds = 60f;
        /// <summary>
        /// Reach for counting registered pieces as near, the default look radius, the walk limit
        /// while guarding, and a bound passed to StructureCareWalk.Decide.
        /// </summary>
        internal const float ObserveRadius = 24f;
        /// <summary>
        /// Any living enemy closer than this to the companion makes Dangerous true.
        /// </summary>
        internal const float DangerRadius = 25f;
        /// <summary>
        /// Least number of seconds between two hammer swings, enforced through nextRepair.
        /// </summary>
        internal const float RepairGap = 1.1f;
        /// <summary>
        /// Health is reread this long after the latest swing. With RepairGap at 1.1 s, steady
        /// swinging keeps pushing the reread back, so it runs once the swings pause.
        /// </summary>
        internal const float VerifyAfter = 1.6f;
        /// <summary>
        /// Longest time one plan step may be walked toward before it is passed.
        /// </summary>
        internal const float WalkSeconds = 25f;
        /// <summary>
        /// Cap on pieces outside the registry that one look may add.
        /// </summary>
        internal const int MaximumBaseItems = 160;
        /// <summary>
        /// walkStep holds the id of the step being walked toward, and walkSince holds when that
        /// walk began. Both reset whenever the step changes, so each piece gets its own
        /// WalkSeconds.
        /// </summary>
        float walkSince;
        string walkStep = "";
        CompanionHumanoid body;
        ZNetView view;
        /// <summary>
        /// Replaced by Load. It stays empty until a load succeeds and after a failed decode.
        /// </summary>
        StructureRegistry registry = new StructureRegistry();
        /// <summary>
        /// Set on the first load attempt that gets past Owned, so a failed decode is not retried.
        /// </summary>
        bool loaded;
        /// <summary>
        /// Once set, Load reports failure and Flush never writes again.
        /// </summary>
        bool persistenceError;
        float nextInspect;
        float nextRepair;
        /// <summary>
        /// Infinity while no swing awaits verification.
        /// </summary>
        float verifyAt = float.PositiveInfinity;
        /// <summary>
        /// Swings taken since the last Verify, each with the health ratio it had before.
        /// </summary>
        readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// The current plan. Update works it while it has steps and otherwise takes a look.
        /// </summary>
        StructureCarePlan plan;
        int round;
        int repairedTotal;
        /// <summary>
        /// Swings taken since the last look. RepairStep stops at 8.
        /// </summary>
        int repairedThisRound;
        /// <summary>
        /// The counts from the last plan, shown in StatusText.
        /// </summary>
        int damaged;
        int weak;
        int rotting;
        int outOfReach;
        /// <summary>
        /// The key and its format argument for StatusText. Many paths overwrite them.
        /// </summary>
        string statusKey = "structure.care.nothing";
        string statusArg = "";
        /// <summary>
        /// Piece id to WearNTear for every item taken in by the last look. RepairStep and WantsWalk
        /// act only on steps found here, and a step missing from it is dropped.
        /// </summary>
        readonly Dictionary<string, WearNTear> reach = new Dictionary<string, WearNTear>(StringComparer.Ordinal);
        // ---------------------------------------------------------------- the base round
        // The home, the radius, the commander and the last command are pinned at its start.
        bool roundOn;
        Vector3 roundHome;
        float roundRadius;
        float roundStarted;
        /// <summary>
        /// Set 15 s ahead at the start and on each WantsWalk call. It is handed to
        /// StructureCareRound.EndOf with the current time.
        /// </summary>
        float roundLease;
        /// <summary>
        /// Throttles the Dangerous check in RoundWatch to once every 0.5 s.
        /// </summary>
        float roundNextDanger;
        /// <summary>
        /// The companion's lc_last_command value at the start. A different value later counts as a
        /// new command for RoundWatch.
        /// </summary>
        long roundCommand;
        long roundAuthor;
        /// <summary>
        /// repairedTotal at the start. The difference from it is the round's count.
        /// </summary>
        int roundBase;
        /// <summary>
        /// The round's count, frozen when the round ends.
        /// </summary>
        int roundDone;
        int roundSkipped;
        /// <summary>
        /// The end kind and reason of the last round, as "Kind: why".
        /// </summary>
        string roundEnd = "";
        public bool PersistenceError => persistenceError;
        public int RegisteredCount => registry.Entries.Count;
        public int RepairedTotal => repairedTotal;
        /// <summary>
        /// Both components are fetched once here. Owned treats either missing as not owned.
        /// </summary>
        void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }
        /// <summary>
        /// Work needs all of these: a valid owned view, a living companion with no persistence or
        /// survival failure, a ZNet with no peer connections, and the local player being the
        /// companion's commander.
        /// </summary>
        bool Owned => body != null && view != null && view.IsValid() && view.IsOwner() && !body.IsDead() && !body.PersistenceError && !body.Survival.Failed && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0 && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == body.Commander;
        /// <summary>
        /// Lazy load on first use. The stored bytes are decoded against the world uid, the
        /// companion's lc_id string and the commander. No stored bytes means an empty registry and
        /// success. A failed decode leaves an empty registry, sets persistenceError and returns
        /// false, now and on every later call.
        /// </summary>
        bool Load()
        {
            if (loaded) return !persistenceError;
            if (!Owned) return false;
            var bytes = view.GetZDO().GetByteArray("lc_structs_v1", null);
            loaded = true;
            if (bytes == null)
            {
                registry = new StructureRegistry();
                return true;
            }
            if (!StructureRegistryCodec.TryDecode(bytes, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander, out registry, out _))
            {
                persistenceError = true;
                registry = new StructureRegistry();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the registry only after a successful load, with no earlier error, when it is
        /// dirty and the companion is owned. The readback compares only that the stored array is
        /// present and of equal length. Any exception, including a readback mismatch, sets
        /// persistenceError and leaves Dirty set.
        /// </summary>
        void Flush()
        {
            if (!loaded || persistenceError || !registry.Dirty || !Owned) return;
            try
            {
                var bytes = StructureRegistryCodec.Encode(registry, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander);
                view.GetZDO().Set("lc_structs_v1", bytes);
                var verify = view.GetZDO().GetByteArray("lc_structs_v1", null);
                if (verify == null || verify.Length != bytes.Length) throw new InvalidOperationException("Structure registry readback differs");
                registry.Dirty = false;
            }
            catch (Exception)
            {
                persistenceError = true;
            }
        }
        /// <summary>
        /// Adds one built piece with the current UTC ticks and writes at once. It does nothing when
        /// the registry cannot be loaded.
        /// </summary>
        internal void Register(string objectId, string prefab, Vector3 position, string planId)
        {
            if (!Load()) return;
            registry.Add(new StructureRegistryEntry
            {
                ObjectId = objectId,
                Prefab = prefab,
                PlanId = planId,
                X = position.x,
                Y = position.y,
                Z = position.z,
                BuiltUtcTicks = DateTime.UtcNow.Ticks
            });
            Flush();
        }
        /// <summary>
        /// True only when the companion's CompanionRepair component holds the Standing permission.
        /// A missing component counts as no permission.
        /// </summary>
        bool Permitted
        {
            get
            {
                var behaviours = GetComponent<CompanionRepair>();
                return behaviours != null && behaviours.StandingPermission == RepairPermission.Standing;
            }
        }
        /// <summary>
        /// True when survival needs call for recovery or shelter, the surroundings are unsafe, the
        /// companion attacks or swims, the AI holds repairs for a raid, or any living enemy is
        /// within DangerRadius. Every character is walked on each call.
        /// </summary>
        bool Dangerous()
        {
            var needs = body.Survival.Needs;
            if (needs.RequiresRecovery || needs.RequiresShelter || needs.UnsafeEnvironment || body.InAttack() || body.IsSwimming()) return true;
            var ai = GetComponent<CompanionAI>();
            if (ai?.RaidHoldsRepair == true) return true;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == body || character.IsDead() || !BaseAI.IsEnemy(body, character)) continue;
                if (Vector3.Distance(character.transform.position, transform.position) < DangerRadius) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first equipped item that has build pieces and is held in the companion's own
        /// right hand. If that item can no longer swing, the result is null rather than a search
        /// for another.
        /// </summary>
        ItemDrop.ItemData HammerInHand()
        {
            foreach (var item in body.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null) continue;
                if (item.m_shared.m_buildPieces == null) continue;
                if (!item.m_equipped || !body.HoldsOwnRightHandItem(item)) continue;
                return CanStillSwing(item) ? item : null;
            }
            return null;
        }
        /// <summary>
        /// RoundWatch runs before the Owned check, so a round can still end after ownership is
        /// lost. After that, due verification comes first. Then a plan with steps is worked on
        /// every frame, since RepairStep does its own pacing, or a look is taken once nextInspect
        /// has passed. Any exception clears the plan, shows the danger status, puts off the next
        /// look by IdleSeconds and ends a running round.
        /// </summary>
        void Update()
        {
            if (roundOn) RoundWatch();
            if (!Owned || !body.StateReady) return;
            if (pending.Count > 0 && Time.time >= verifyAt) Verify();
            bool haveWork = plan != null && plan.Steps.Count > 0;
            if (!haveWork && Time.time < nextInspect) return;
            try
            {
                if (!Load()) return;
                if (haveWork) Repair();
                else Inspect();
                Flush();
            }
            catch (Exception)
            {
                nextInspect = Time.time + IdleSeconds;
                plan = null;
                statusKey = "structure.care.danger";
                if (roundOn) EndRound(StructureCareRoundEnd.Done, "an error in the look");
            }
        }
        /// <summary>
        /// Takes one look. It builds care items from registered pieces, and in a base from other
        /// worn pieces, then sets a plan, the status counts and the time of the next look. In a
        /// round it also decides whether the round goes on.
        /// </summary>
        void Inspect()
        {
            // A new look starts a new repair budget and clears the reach map, so stale pieces from
            // the last look cannot be acted on.
            round++;
            repairedThisRound = 0;
            var watch = Stopwatch.StartNew();
            var items = new List<StructureCareItem>();
            reach.Clear();
            damaged = weak = rotting = outOfReach = 0;
            // Inside a player base the pieces of the base are looked at too, not only the registered ones.
            bool inBase = roundOn || InPlayerBase(transform.position);
            // Outside a base with an empty registry there is nothing to look at.
            if (!inBase && registry.Entries.Count == 0)
            {
                statusKey = "structure.care.nothing";
                plan = null;
                nextInspect = Time.time + IdleSeconds;
                return;
            }
            var catalog = new StructureLiveCatalog(null);
            // Outside a base, at least one registered piece must be in a loaded zone within
            // ObserveRadius.
            if (!inBase && CountNear() == 0)
            {
                statusKey = "structure.care.nothing";
                plan = null;
                nextInspect = Time.time + IdleSeconds;
                return;
            }
            // In a base round the look is centred on the nearest workable piece of the home.
            var anchor = transform.position;
            float radius = ObserveRadius;
            Piece basePiece = null;
            string baseId = "";
            // A round looks only at the nearest workable piece of the home. When none is found the
            // round's end is decided as for NothingToRepair.
            if (roundOn)
            {
                var read = default(BaseRead);
                if (!ScanHome(roundHome, roundRadius, ref read, out basePiece) || basePiece == null)
                {
                    statusKey = "structure.care.nothing";
                    plan = null;
                    nextInspect = Time.time + IdleSeconds;
                    RoundEndOfLook(StructureCareRefusal.NothingToRepair);
                    return;
                }
                anchor = basePiece.transform.position;
                // The look around the chosen piece is narrowed to 10 m.
                radius = 10f;
                var nview = basePiece.GetComponent<ZNetView>();
                // The ZDO uid in text form, the same form used for ids in the reach map.
                baseId = nview != null && nview.IsValid() ? nview.GetZDO().m_uid.ToString() : "";
            }
            var snapshot = StructureLiveWorld.Capture(anchor, radius, catalog, null);
            var options = new StructureOptions
            {
                SafetyMargin = StructureGuard.SafetyMargin,
                Suggest = false,
                IncludeRainModel = true,
                IncludeFunctionalFacts = false
            };
            var report = new StructureValidator().Validate(snapshot, options);
            // Dependents come from StructureAnalysis only for snapshots of at most 80 pieces and
            // only if the look has taken under 25 ms so far. Otherwise every piece gets 0. For
            // example, a 120-piece snapshot gets all zeros.
            var criticality = snapshot.Pieces.Count <= 80 && watch.ElapsedMilliseconds < 25 ? StructureAnalysis.Criticality(snapshot) : new int[snapshot.Pieces.Count];
            var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
            // Snapshot ids map to their index, and report.Pieces and the criticality array are
            // read at that same index.
            for (int q = 0; q < snapshot.Pieces.Count; q++) indexById[snapshot.Pieces[q].Id] = q;
            foreach (var entry in registry.Entries)
            {
                // Registered pieces outside this snapshot are left out.
                if (!indexById.TryGetValue(entry.ObjectId, out var idx)) continue;
                var piece = FindPiece(entry);
                var wearNTear = piece != null ? piece.GetComponent<WearNTear>() : null;
                if (piece == null || wearNTear == null) continue;
                // In a round, a piece resting after being passed is not offered again.
                if (RoundResting(piece)) continue;
                var pieceResult = report.Pieces[idx];
                // A template, and with it the role, is looked up only for pieces whose report
                // shows a positive MaxSupport. Otherwise the role is Other.
                var template = pieceResult.MaxSupport > 0f && catalog.TryGet(pieceResult.Prefab, out var found) ? found : null;
                // The live support read from the game is preferred. The report's computed support
                // stands in when it cannot be read.
                if (!StructureLiveWorld.TryReadSupport(wearNTear, out float liveSupport)) liveSupport = pieceResult.Support;
                items.Add(new StructureCareItem
                {
                    Id = entry.ObjectId,
                    Prefab = entry.Prefab,
                    Role = template != null ? template.Role : StructureRole.Other,
                    Material = pieceResult.Material,
                    HealthRatio = wearNTear.GetHealthPercentage(),
                    Support = liveSupport,
                    MinSupport = pieceResult.MinSupport,
                    MaxSupport = pieceResult.MaxSupport,
                    Dependents = criticality[idx],
                    Grounded = pieceResult.Grounded,
                    RainExposed = pieceResult.RainExposed,
                    Distance = Vector3.Distance(transform.position, piece.transform.position),
                    Present = true,
                    CanBeRemoved = piece.CanBeRemoved(),
                    Source = StructureCareSource.Own
                });
                reach[entry.ObjectId] = wearNTear;
            }
            // Worn pieces of the base that this companion's registry does not hold, up to
            // <see cref="MaximumBaseItems"/>, as far as the scope admits them.
            if (inBase)
            {
                var own = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in registry.Entries) own.Add(entry.ObjectId);
                int baseCount = 0;
                // The loop stops after MaximumBaseItems added pieces, not after that many scanned.
                for (int i = 0; i < snapshot.Pieces.Count && baseCount < MaximumBaseItems; i++)
                {
                    var spiece = snapshot.Pieces[i];
                    if (own.Contains(spiece.Id)) continue;
                    // Pieces at or above 0.999 health are treated as whole.
                    if (spiece.HealthRatio >= 0.999f) continue;
                    var at = new Vector3(spiece.Position.X, spiece.Position.Y, spiece.Position.Z);
                    var piece = FindPieceAt(at, spiece.Id);
                    var wear = piece != null ? piece.GetComponent<WearNTear>() : null;
                    if (piece == null || wear == null) continue;
                    // These pieces are offered to the scope as not owned, along with whether the
                    // commander created them and whether they stand in a player base.
                    if (!StructureCareScope.Admit(false, piece.GetCreator() == body.Commander, InPlayerBase(at))) continue;
                    if (RoundResting(piece)) continue;
                    var pieceResult = report.Pieces[i];
                    var template = pieceResult.MaxSupport > 0f && catalog.TryGet(pieceResult.Prefab, out var found) ? found : null;
                    if (!StructureLiveWorld.TryReadSupport(wear, out float liveSupport)) liveSupport = pieceResult.Support;
                    items.Add(new StructureCareItem
                    {
                        Id = spiece.Id,
                        Prefab = spiece.Prefab,
                        Role = template != null ? template.Role : StructureRole.Other,
                        Material = pieceResult.Material,
                        HealthRatio = wear.GetHealthPercentage(),
                        Support = liveSupport,
                        MinSupport = pieceResult.MinSupport,
                        MaxSupport = pieceResult.MaxSupport,
                        Dependents = criticality[i],
                        Grounded = pieceResult.Grounded,
                        RainExposed = pieceResult.RainExposed,
                        Distance = Vector3.Distance(transform.position, at),
                        Present = true,
                        CanBeRemoved = piece.CanBeRemoved(),
                        Source = StructureCareSource.Commander
                    });
                    reach[spiece.Id] = wear;
                    baseCount++;
                }
            }
            // MaxWalk works out as follows. A round of radius 20 gives 40. Guarding gives
            // ObserveRadius, 24. Otherwise it is 3, the same as MaxReach.
            var careOptions = new StructureCareOptions
            {
                PermissionGranted = Permitted,
                HaveHammer = HammerInHand() != null,
                Danger = Dangerous(),
                SafetyMargin = StructureGuard.SafetyMargin,
                MaxReach = 3f,
                MaximumPerRound = 8,
                StaminaForRepairs = StaminaForRepairs(),
                // A base round walks up to twice its radius.
                MaxWalk = roundOn ? roundRadius * 2f : (Guarding ? ObserveRadius : 3f)
            };
            // The planner decides the steps, their order and any refusal. The four counts below
            // come from it as well.
            plan = StructureCarePlanner.Plan(items, careOptions);
            damaged = plan.Damaged;
            weak = plan.WeakStructural;
            rotting = plan.RotExposed;
            outOfReach = plan.OutOfReach;
            statusArg = "";
            switch (plan.Refusal)
            {
                case StructureCareRefusal.NoPermission:
                    statusKey = "structure.care.no_permission";
                    break;
                case StructureCareRefusal.NoHammer:
                    statusKey = "structure.care.no_hammer";
                    break;
                case StructureCareRefusal.Danger:
                    statusKey = "structure.care.danger";
                    break;
                case StructureCareRefusal.NothingToRepair:
                    // NothingToRepair reads as out of reach when the planner counted pieces it
                    // could not reach. The count is the format argument either way.
                    statusKey = outOfReach > 0 ? "structure.care.out_of_reach" : "structure.care.nothing";
                    statusArg = outOfReach.ToString(CultureInfo.InvariantCulture);
                    break;
                case StructureCareRefusal.NoStamina:
                    statusKey = "structure.care.danger";
                    break;
                default:
                    statusKey = "structure.care.start";
                    statusArg = plan.Steps.Count.ToString(CultureInfo.InvariantCulture);
                    break;
            }
            // Looks again in 10 s when there is work, and in 60 s when there is none.
            nextInspect = Time.time + (plan.Steps.Count > 0 ? InspectSeconds : IdleSeconds);
            if (!roundOn || plan.Steps.Count > 0) return;
            // The chosen piece was not taken in by the look: it is passed for a while and the
            // round looks again soon instead of ending.
            if (basePiece != null && (baseId.Length == 0 || !reach.ContainsKey(baseId)) && plan.Refusal != StructureCareRefusal.NoPermission && plan.Refusal != StructureCareRefusal.Danger)
            {
                RoundSkip(basePiece, "the look could not take it in");
                nextInspect = Time.time + 2.5f;
                return;
            }
            // Any other empty look in a round lets StructureCareRound decide whether the round
            // ends.
            RoundEndOfLook(plan.Refusal);
        }
        /// <summary>
        /// Counts registered pieces in loaded zones within ObserveRadius of the companion.
        /// </summary>
        int CountNear()
        {
            int count = 0;
            foreach (var entry in registry.Entries)
            {
                var position = new Vector3(entry.X, entry.Y, entry.Z);
                if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position) && Vector3.Distance(position, transform.position) <= ObserveRadius) count++;
            }
            return count;
        }
        Piece FindPiece(StructureRegistryEntry entry) => FindPieceAt(new Vector3(entry.X, entry.Y, entry.Z), entry.ObjectId);
        /// <summary>
        /// Finds a piece within 1 m of the given point whose ZDO uid text equals the id. A piece
        /// that moved further away, or one without a valid view, is not found.
        /// </summary>
        static Piece FindPieceAt(Vector3 at, string objectId)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, 1f, pieces);
            foreach (var candidate in pieces)
            {
                var view = candidate != null ? candidate.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && view.GetZDO().m_uid.ToString() == objectId) return candidate;
            }
            return null;
        }
        /// <summary>
        /// True when the point lies inside any player-base effect area.
        /// </summary>
        static bool InPlayerBase(Vector3 at) => EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase, 0f) != null;
        bool Guarding => body.Mode == CompanionMode.Guard;
        /// <summary>
        /// The guard post stored as lc_anchor, or the current position when none is stored.
        /// </summary>
        Vector3 Post => view.GetZDO().GetVec3("lc_anchor", transform.position);
        // Whether a piece is mended from here or walked to, measured from the round's home or
        // from the guard post.
        StructureCareMove MoveFor(WearNTear wear)
        {
            var anyPosition = wear.transform.position;
            var anchor = roundOn ? roundHome : Post;
            float fromHome = new Vector2(anyPosition.x - anchor.x, anyPosition.z - anchor.z).magnitude;
            return StructureCareWalk.Decide(Guarding || roundOn, Vector3.Distance(transform.position, anyPosition), fromHome, 3f, ObserveRadius);
        }
        /// <summary>
        /// Tells the caller whether to walk toward the first plan step, and gives the destination
        /// and status text. It refuses unless the companion is owned and ready, has steps, is
        /// guarding or in a round, is permitted, is out of danger and holds a hammer. The step must
        /// also need a walk.
        /// </summary>
        internal bool WantsWalk(out Vector3 destination, out float stop, out string status)
        {
            destination = transform.position;
            stop = 0.4f;
            status = "";
            // Asking for a walk keeps the round's lease alive.
            if (roundOn) roundLease = Time.time + 15f;
            if (!Owned || !body.StateReady || plan == null || plan.Steps.Count == 0 || (!Guarding && !roundOn) || !Permitted || Dangerous() || HammerInHand() == null) return false;
            var next = plan.Steps[0];
            // Only pieces taken in by the last look can be walked to, and only when MoveFor says
            // Walk.
            if (!reach.TryGetValue(next.Item.Id, out var wear) || wear == null || MoveFor(wear) != StructureCareMove.Walk) return false;
            if (walkStep != next.Item.Id)
            {
                walkStep = next.Item.Id;
                walkSince = Time.time;
            }
            // After WalkSeconds on the same step this stops asking for a walk. RepairStep then
            // passes the step.
            if (Time.time - walkSince > WalkSeconds) return false;
            var target = wear.transform.position;
            // StandPoint works from the companion's and the target's ground coordinates with a 3 m
            // reach to pick where to stand.
            StructureCareWalk.StandPoint(transform.position.x, transform.position.z, target.x, target.z, 3f, out float standX, out float standZ);
            // Uses the ground height at the stand point, or the target's height when no ground
            // height is available.
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(standX, target.y, standZ), out float height) ? height : target.y;
            destination = new Vector3(standX, ground, standZ);
            statusKey = "structure.care.walking";
            statusArg = next.Item.Prefab;
            status = StatusText();
            return true;
        }
        /// <summary>
        /// Returns how many swings the current stamina covers after a reserve of 5. For example, 50
        /// percent of 100 max stamina leaves 45, and swings of 8 each give floor(5.6) = 5. A free
        /// swing gives int.MaxValue, the count is capped at 1000, and no hammer or quote gives 0.
        /// </summary>
        int StaminaForRepairs()
        {
            // How many swings the current stamina pays for, priced like the swing itself.
            var item = HammerInHand();
            if (item == null || !NativeStaminaPricing.TryBuildRaw(body, item, out var raw) || !body.TryStaminaQuote(raw, out var quote)) return 0;
            float each = quote.Final.Value;
            if (each <= 0f) return int.MaxValue;
            float available = body.GetStaminaPercentage() * body.GetMaxStamina() - 5f;
            return available <= 0f ? 0 : (int)Mathf.Min(1000f, Mathf.Floor(available / each));
        }
        /// <summary>
        /// Works one step. The finally block schedules the next look even if the step threw.
        /// </summary>
        void Repair()
        {
            try
            {
                RepairStep();
            }
            finally
            {
                // Once the plan is done, a base round looks again soon.
                if (plan == null || plan.Steps.Count == 0) nextInspect = roundOn ? Time.time + 2.5f : Math.Max(nextInspect, Time.time + InspectSeconds);
            }
        }
        /// <summary>
        /// The order matters. Pacing comes first, then permission and danger, then the hammer, the
        /// per-look budget and reach or walking. Only after that are the station, ward and stamina
        /// checked, right before the swing.
        /// </summary>
        void RepairStep()
        {
            if (plan == null || plan.Steps.Count == 0 || Time.time < nextRepair) return;
            if (!Permitted || Dangerous())
            {
                plan = null;
                nextInspect = Time.time + InspectSeconds;
                statusKey = "structure.care.danger";
                EndRound(StructureCareRoundEnd.Danger, "danger, or the permission is gone");
                return;
            }
            var item = HammerInHand();
            if (item == null)
            {
                plan = null;
                statusKey = "structure.care.no_hammer";
                nextInspect = Time.time + IdleSeconds;
                EndRound(StructureCareRoundEnd.Done, "no working hammer in the right hand");
                return;
            }
            var step = plan.Steps[0];
            // The same 8 as the planner's MaximumPerRound. Clearing the steps makes Update take a
            // fresh look when it is due.
            if (repairedThisRound >= 8)
            {
                // 8 pieces per look and no more.
                plan.Steps.Clear();
                statusKey = "structure.care.budget";
                statusArg = "8";
                return;
            }
            // A step whose piece was not taken in by the look is dropped silently.
            if (!reach.TryGetValue(step.Item.Id, out var wear) || wear == null)
            {
                plan.Steps.RemoveAt(0);
                return;
            }
            var piece = wear.GetComponent<Piece>();
            // More than 3 m away, or not a Piece. The step stays first while a walk is still under
            // way and within its time. Otherwise it is passed and dropped.
            if (piece == null || Vector3.Distance(transform.position, wear.transform.position) > 3f)
            {
                // A piece that can be walked to is waited for; one not reached in time is passed.
                if (walkStep != step.Item.Id)
                {
                    walkStep = step.Item.Id;
                    walkSince = Time.time;
                }
                if (piece != null && MoveFor(wear) == StructureCareMove.Walk && Time.time - walkSince <= WalkSeconds) return;
                if (piece != null) RoundSkip(piece, "no way there in " + WalkSeconds.ToString("0", CultureInfo.InvariantCulture) + " s");
                plan.Steps.RemoveAt(0);
                statusKey = "structure.care.too_far";
                statusArg = step.Item.Prefab;
                return;
            }
            // The step is removed before the last checks, so a piece refused below is not tried
            // again in this plan.
            plan.Steps.RemoveAt(0);
            // Checked again at the moment of the swing: the crafting station the piece needs
            // has to be in range, and a ward must not cover the piece.
            if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            {
                RoundSkip(piece, "no crafting station in range");
                return;
            }
            if (!PrivateArea.CheckAccess(wear.transform.position, 0f, false, false))
            {
                RoundSkip(piece, "a ward covers it");
                return;
            }
            // Too little stamina for a swing with a reserve of 5 clears the whole plan, not just
            // this step.
            if (!NativeStaminaPricing.TryBuildRaw(body, item, out var raw) || !body.TryStaminaQuote(raw, out var quote) || !body.HaveQuotedStamina(quote, 5f))
            {
                plan.Steps.Clear();
                return;
            }
            // The health before the swing is what Verify compares against.
            float before = wear.GetHealthPercentage();
            // A refused repair still waits RepairGap before the next step.
            if (!wear.Repair())
            {
                RoundSkip(piece, "the game refused the repair");
                nextRepair = Time.time + RepairGap;
                return;
            }
            // Stamina and hammer durability are taken for the swing.
            if (!body.TrySpendStaminaQuote(quote)) return;
            // Each swing removes the item's drain scaled by the game's durability rate, floored at
            // 0. For example, a drain of 1 at rate 1 takes durability from 50 to 49.
            if (item.m_shared.m_useDurability) item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            // The hammer's own attack animation and the piece's place effect.
            var anim = body.GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetTrigger(item.m_shared.m_attack.m_attackAnimation);
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, body.GetZDOID());
            // Each step is counted as a swing here, while repairedTotal rises only in Verify after
            // health is seen to grow.
            pending.Add(new Pending { Id = step.Item.Id, Wear = wear, Before = before });
            verifyAt = Time.time + VerifyAfter;
            nextRepair = Time.time + RepairGap;
            repairedThisRound++;
            RoundReached(piece);
        }
        /// <summary>
        /// Counts pending pieces whose health rose more than 0.0001 above their value before the
        /// swing. Destroyed pieces count as not repaired. The pending list is emptied either way,
        /// and the status changes only when something was repaired.
        /// </summary>
        void Verify()
        {
            int repaired = 0;
            foreach (var item in pending)
            {
                if (item.Wear != null && item.Wear.GetHealthPercentage() > item.Before + 0.0001f) repaired++;
            }
            pending.Clear();
            verifyAt = float.PositiveInfinity;
            if (repaired > 0)
            {
                repairedTotal += repaired;
                statusKey = "structure.care.repaired";
                statusArg = repaired.ToString(CultureInfo.InvariantCulture);
            }
        }
        // ---------------------------------------------------------------- the base round
        internal bool BaseRoundActive => roundOn;
        /// <summary>
        /// A running count while the round lasts, and the frozen count after it ends.
        /// </summary>
        internal int BaseRoundRepaired => roundOn ? Math.Max(0, repairedTotal - roundBase) : roundDone;
        internal int BaseRoundSkipped => roundSkipped;
        internal string BaseRoundEnd => roundEnd;
        /// <summary>
        /// Asks ToolWear whether the item may still be used, given its durability, whether it uses
        /// durability, and its per-use drain at the game's rate.
        /// </summary>
        internal static bool CanStillSwing(ItemDrop.ItemData item) => item.m_shared != null && ToolWear.Usable(item.m_shared.m_useDurability, item.m_durability, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
        /// <summary>
        /// Only items whose build pieces allow removing pieces count as hammers here.
        /// </summary>
        internal ItemDrop.ItemData PackHammer()
        {
            // The equipped usable hammer, otherwise the first usable one in the pack.
            ItemDrop.ItemData spare = null;
            foreach (var item in body.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_shared.m_buildPieces == null || !item.m_shared.m_buildPieces.m_canRemovePieces) continue;
                if (!CanStillSwing(item)) continue;
                if (item.m_equipped) return item;
                if (spare == null) spare = item;
            }
            return spare;
        }
        // The read of one whole base around a chosen home: what is there and what comes of it.
        internal bool ReadBaseRound(Vector3 home, float radius, out BaseRead read)
        {
            read = default;
            read.Note = "";
            // The radius is normalised by StructureCareRound.Radius before use.
            radius = StructureCareRound.Radius(radius);
            if (!Owned || !body.StateReady) { read.Note = "the companion is not ready"; return false; }
            if (!Permitted) { read.Note = "the standing repair permission is not saved"; return false; }
            if (Dangerous()) { read.Note = "danger or a raid"; return false; }
            if (!Load()) { read.Note = "the building memory could not be read"; return false; }
            Piece _;
            if (!ScanHome(home, radius, ref read, out _)) { read.Note = "the pieces could not be listed"; return false; }
            return true;
        }
        // Every worn piece in reach of the home, and what each one amounts to.
        bool ScanHome(Vector3 home, float radius, ref BaseRead read, out Piece nearest)
        {
            nearest = null;
            var own = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in registry.Entries) own.Add(entry.ObjectId);
            // Cleared before and after use because the buffer is shared by every instance.
            readBuffer.Clear();
            try { PieceScanShare.InRadius(home, radius, readBuffer); }
            catch (Exception) { readBuffer.Clear(); return false; }
            float best = float.MaxValue;
            int read2 = 0;
            foreach (var piece in readBuffer)
            {
                if (piece == null) continue;
                if (++read2 > 2500) break;
                var wear = piece.GetComponent<WearNTear>();
                if (wear == null) continue;
                float health = wear.GetHealthPercentage();
                if (health >= 0.999f) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var id = view.GetZDO().m_uid;
                bool own_piece = own.Contains(id.ToString());
                var at = piece.transform.position;
                if (!StructureCareScope.Admit(own_piece, piece.GetCreator() == body.Commander, InPlayerBase(at))) continue;
                var station = piece.m_craftingStation;
                // The fate is decided from the health, whether the piece can be removed, whether
                // it is resting, whether it needs a station and has one in range, and ward access
                // at its position.
                switch (StructureCareRound.Fate(true, health, piece.CanBeRemoved(), WorkApproachBook.TargetSkipped(body, id), station != null, station == null || CraftingStation.HaveBuildStationInRange(station.m_name, at) != null, PrivateArea.CheckAccess(at, 0f, false, false)))
                {
                    case StructureCareFate.Workable:
                        read.Workable++;
                        float distance = (at - transform.position).sqrMagnitude;
                        if (distance < best) { best = distance; nearest = piece; }
                        break;
                    case StructureCareFate.NoStation:
                        read.NoStation++;
                        break;
                    case StructureCareFate.NoAccess:
                        read.NoAccess++;
                        break;
                    case StructureCareFate.Resting:
                        read.Resting++;
                        break;
                }
            }
            readBuffer.Clear();
            return true;
        }
        /// <summary>
        /// Starts a round after the same checks as ReadBaseRound plus a working hammer. The home,
        /// the normalised radius, the commander, the last command and the repair count are pinned.
        /// Setting nextInspect to 0 makes the next Update look at once.
        /// </summary>
        internal bool BeginBaseRound(Vector3 home, float radius, out string reason)
        {
            reason = "";
            if (roundOn) { reason = "a base round is already running"; return false; }
            if (!Owned || !body.StateReady) { reason = "the companion is not ready"; return false; }
            if (!Permitted) { reason = "the standing repair permission is not saved"; return false; }
            if (Dangerous()) { reason = "danger or a raid"; return false; }
            if (HammerInHand() == null) { reason = "no working hammer in the right hand"; return false; }
            if (!Load()) { reason = "the building memory could not be read"; return false; }
            roundOn = true;
            roundHome = home;
            roundRadius = StructureCareRound.Radius(radius);
            roundStarted = Time.time;
            roundLease = Time.time + 15f;
            roundNextDanger = 0f;
            roundAuthor = body.Commander;
            roundCommand = view.GetZDO().GetLong("lc_last_command", 0L);
            roundBase = repairedTotal;
            roundDone = 0;
            roundSkipped = 0;
            roundEnd = "";
            plan = null;
            walkStep = "";
            nextInspect = 0f;
            return true;
        }
        internal void EndBaseRound(string why)
        {
            EndRound(StructureCareRoundEnd.Done, why);
        }
        /// <summary>
        /// Does nothing when no round runs, so more than one end path can call it. The round's
        /// count is frozen, the plan is cleared, the next look waits IdleSeconds, and a diagnostic
        /// is recorded.
        /// </summary>
        void EndRound(StructureCareRoundEnd end, string why)
        {
            if (!roundOn) return;
            roundDone = Math.Max(0, repairedTotal - roundBase);
            roundOn = false;
            roundEnd = end.ToString() + ": " + why;
            plan = null;
            walkStep = "";
            nextInspect = Time.time + IdleSeconds;
            CompanionDiagnostics.Record(body, "structure-care", "base round ended (" + roundEnd + "): " + roundDone + " pieces mended, " + roundSkipped + " passed");
        }
        /// <summary>
        /// Runs every frame of a round. Danger is checked at most every 0.5 s, and only while owned
        /// and ready. A changed lc_last_command counts as a new command. StructureCareRound.EndOf
        /// weighs all of this with the lease and the round's count.
        /// </summary>
        void RoundWatch()
        {
            bool danger = false;
            if (Time.time >= roundNextDanger)
            {
                roundNextDanger = Time.time + 0.5f;
                danger = Owned && body.StateReady && Dangerous();
            }
            bool commanded = view != null && view.IsValid() && view.GetZDO().GetLong("lc_last_command", 0L) != roundCommand;
            var end = StructureCareRound.EndOf(Owned, Permitted, body != null && body.Commander == roundAuthor, commanded, Time.time, roundStarted, roundLease, repairedTotal - roundBase, danger);
            if (end != StructureCareRoundEnd.Running) EndRound(end, "the scope of the round ended");
        }
        /// <summary>
        /// A look's refusal ends the round only when StructureCareRound maps it to an end.
        /// </summary>
        void RoundEndOfLook(StructureCareRefusal refusal)
        {
            var end = StructureCareRound.EndOfLook(refusal);
            if (end != StructureCareRoundEnd.Running) EndRound(end, refusal == StructureCareRefusal.NothingToRepair ? "nothing left to mend" : "the look refused: " + refusal.ToString());
        }
        // A piece put away for a while after it could not be reached is not chosen again.
        bool RoundResting(Piece piece)
        {
            if (!roundOn) return false;
            var view = piece.GetComponent<ZNetView>();
            return view != null && view.IsValid() && WorkApproachBook.TargetSkipped(body, view.GetZDO().m_uid);
        }
        /// <summary>
        /// Only in a round: the piece is noted as unreachable for the number of seconds
        /// WorkApproachBook returns and counted as passed.
        /// </summary>
        void RoundSkip(Piece piece, string why)
        {
            if (!roundOn) return;
            var view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            double seconds = WorkApproachBook.NoteUnreachable(body, view.GetZDO().m_uid);
            roundSkipped++;
            CompanionDiagnostics.Record(body, "structure-care", "base round: " + StructureLiveWorld.PrefabName(piece.gameObject) + " passed (" + why + "), it rests " + seconds.ToString("0", CultureInfo.InvariantCulture) + " s");
        }
        // A piece that was mended is noted as reached.
        void RoundReached(Piece piece)
        {
            if (!roundOn) return;
            var view = piece.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) WorkApproachBook.NoteReached(body, view.GetZDO().m_uid);
        }
        /// <summary>
        /// The headline is built from the status key. start, too_far, budget, walking and
        /// out_of_reach take statusArg. repaired takes statusArg and the damaged count. For
        /// example, 3 repaired of 5 damaged. Rot and weakness counts from the last plan are
        /// appended when above zero.
        /// </summary>
        public string StatusText()
        {
            var parts = new List<string>();
            var headline = StructureGuard.Say(statusKey);
            parts.Add(statusKey == "structure.care.start"
                ? string.Format(CultureInfo.InvariantCulture, headline, statusArg)
                : statusKey == "structure.care.repaired"
                    ? string.Format(CultureInfo.InvariantCulture, headline, statusArg, damaged)
                    : statusKey == "structure.care.too_far" || statusKey == "structure.care.budget" || statusKey == "structure.care.walking" || statusKey == "structure.care.out_of_reach"
                        ? string.Format(CultureInfo.InvariantCulture, headline, statusArg)
                        : headline);
            if (rotting > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, StructureGuard.Say("structure.care.rotting"), rotting));
            if (weak > 0) parts.Add(string.Format(CultureInfo.InvariantCulture, StructureGuard.Say("structure.care.weak"), weak));
            return string.Join(" ", parts);
        }
        /// <summary>
        /// One swing awaiting Verify: the piece and its health ratio before the swing.
        /// </summary>
        sealed class Pending
        {
            public string Id = "";
            public WearNTear Wear;
            public float Before;
        }
        // Reused buffer for the pieces of a base scan.
        static readonly List<Piece> readBuffer = new List<Piece>(256);
        /// <summary>
        /// Counts for a base read, with Note explaining why a read failed.
        /// </summary>
        internal struct BaseRead { internal int Workable, NoStation, NoAccess, Resting; internal string Note; }
    }
}
