/*
 * Runs one companion's silver-dowsing order from start to finish. `Order` checks the commander,
 * the mode, the biome, the home base and the trip gear, then builds a `SilverDowsingRun` and
 * stores the command nonce. While the run exists, `FixedUpdate` polls the finder sensor every
 * physics step and feeds distance readings to `run.Hear`. The movement driver calls `Drive` each
 * tick: it watches for interruption, a pending deposit, an unfinished swing and being stuck, then
 * gathers `Facts` and turns the action from `run.Tick` into a walk, a strike, a pickup, a map mark
 * or a haul trip. `Finish` and `Update` end the run, and `TakeNavigationReset` hands out a
 * one-shot flag that tells the driver to drop its current path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

using UnityEngine;

using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// One run is the dialogue -> decision -> native result of a person taking the
    /// rod off the wall: hear how far the vein wants, walk the ring to where it
    /// wants it, strike the ground, walk to the ore, strike the vein, pick the lump
    /// up, and carry it home.
    public sealed class CompanionSilverDowsing : MonoBehaviour
    {
        /// <summary>
        /// After a swing triggers, the strike result stays in Settling for this long before it is
        /// reported. `Facts` only measures ground height at the strike point once the swing is back
        /// to Idle.
        /// </summary>
        private const float SettleSeconds = 0.5f;
        /// <summary>
        /// `WatchStuck` raises stuck when a walk stays within `StuckMeters` of its last checkpoint
        /// for this many seconds.
        /// </summary>
        private const float StuckWindowSeconds = 8f;
        private const float StuckMeters = 0.6f;
        /// <summary>
        /// The Swinging state ends after this time even if the body still reports `InAttack`.
        /// </summary>
        private const float SwingTimeoutSeconds = 4f;
        /// <summary>
        /// Straight-line (3D) distance from the companion to a drop at which `Pickup` stops walking
        /// and takes the drop.
        /// </summary>
        private const float PickupReach = 2.2f;
        /// <summary>
        /// Radius around the mark that `OreOnGround` searches for dropped silver ore.
        /// </summary>
        private const float OreRadius = 8f;
        /// <summary>
        /// Radius around a point that `VeinParts` searches for vein colliders; `StrikeVein` uses it
        /// to find its target.
        /// </summary>
        private const float VeinRadius = 5f;
        private const float AtHomeMeters = 6f;
        /// <summary>
        /// Number of refused swing attempts in a row that `Strike` allows before it reports the
        /// strike to the logic as Refused.
        /// </summary>
        private const int SwingRefusalsPerStrike = 4;

        /// <summary>
        /// Reflection handle for MineRock5's non-public hit-area list. If the field is not found it
        /// is null, and `LiveAreas` then returns -1.
        /// </summary>
        private static readonly FieldInfo Rock5Areas = typeof(MineRock5)
            .GetField("m_hitAreas", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The nested HitArea type. If it is null, the `?.` on the next field leaves `Rock5Health`
        /// null as well.
        /// </summary>
        private static readonly Type Rock5Area = typeof(MineRock5).GetNestedType("HitArea", BindingFlags.NonPublic);

        private static readonly FieldInfo Rock5Health = Rock5Area?.GetField("m_health", BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// One overlap buffer shared by every instance. Each scan nulls the entries it reads, and
        /// hits beyond 256 are not returned by the NonAlloc query.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[256];

        /// <summary>
        /// Tracks the finder's readings between physics steps. It is reset at order time and
        /// whenever the finder is equipped.
        /// </summary>
        private readonly SilverDowsingSensor sensor = new SilverDowsingSensor();

        /// <summary>
        /// Set in `Awake`. Nearly every path reads it without a null check; only `FixedUpdate` and
        /// `Update` test it.
        /// </summary>
        private CompanionHumanoid body;
        private string lastSummary = "";
        private ZNetView view;
        /// <summary>
        /// Taken in `ResetRunState` and again in `StartDeposit` if missing; deposits are delegated
        /// to it.
        /// </summary>
        private CompanionHaul haul;

        /// <summary>
        /// Non-null exactly while an order runs. `Active`, `OwnsHands`, `Drive`, `FixedUpdate` and
        /// `Update` all key off it.
        /// </summary>
        private SilverDowsingRun run;
        /// <summary>
        /// Snapshot of the ZDO's "lc_last_command" at order time. Any later change to that value
        /// makes `Interrupted` true.
        /// </summary>
        private long runNonce;
        /// <summary>
        /// Base position written by `Order`; it is the deposit target and the reference for
        /// `AtHome`.
        /// </summary>
        private Vector3 home;
        /// <summary>
        /// One-shot flag, read and cleared by `TakeNavigationReset`. It is set on a new walk, a new
        /// run, a deposit start and a finish.
        /// </summary>
        private bool navigationReset;

        // ---- one trip at a time ----
        private bool depositPending;
        /// <summary>
        /// Last spoken text key. The same key is not told to the commander twice in a row.
        /// </summary>
        private string lastKey = "";
        /// <summary>
        /// Status from the last full tick; reused while a swing is in progress and `run.Tick` is
        /// skipped.
        /// </summary>
        private string phaseText = "";
        /// <summary>
        /// Set only when the mark lies in a warded or no-build area; appears in the finish
        /// diagnostics.
        /// </summary>
        private bool ward;

        // ---- walking ----
        private bool walking;
        private Vector3 walkTarget;
        private float walkStop;
        /// <summary>
        /// Start of the current stuck window; -1 means no window is open.
        /// </summary>
        private float stuckSince = -1f;
        private Vector3 stuckFrom;
        /// <summary>
        /// Latched by `WatchStuck` and consumed (cleared) by the next `Facts` call.
        /// </summary>
        private bool stuckOnce;

        // ---- the strike: detect, don't assume ----
        private SwingState swing = SwingState.Idle;
        /// <summary>
        /// Body swing counters copied just before a swing. Comparing them afterwards tells a swing
        /// that landed from one that was refused.
        /// </summary>
        private int triggersBefore;
        private int refusedBefore;
        private int refusals;
        private float swingAt;
        private float settleAt;
        /// <summary>
        /// Strike outcome handed to the logic exactly once: `Facts` copies it, then resets it to
        /// None.
        /// </summary>
        private StrikeResult pendingStrike = StrikeResult.None;
        /// <summary>
        /// Last ground-strike point. It stays NaN until the first StrikeGround, and
        /// `GroundAtTarget` is NaN until then.
        /// </summary>
        private double strikeX = double.NaN, strikeZ = double.NaN;
        private int strikesMade;

        private enum SwingState : byte
        {
            Idle = 0,
            Swinging = 1,
            Settling = 2,
        }

        /// <summary>
        /// Trip facts refreshed at most once a second. A `tripAt` of -100 forces a refresh on first
        /// use.
        /// </summary>
        private MountainTripFacts tripCache;
        private float tripAt = -100f;
        /// <summary>
        /// Result of a triggered swing, held during Settling and moved to `pendingStrike` when
        /// Settling ends.
        /// </summary>
        private StrikeResult pendingStrikeResult;

        public bool Active => run != null;

        /// True while this run holds the humanoid's hands: while it digs or mines.
        internal bool OwnsHands => run != null && (run.Phase == DowsingPhase.Dig || run.Phase == DowsingPhase.Mine);

        public string LastSummary => lastSummary;

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Only the ZDO owner drives the run; loss of ownership makes `Interrupted` true, and
        /// `Update` drops the run.
        /// </summary>
        private bool Owned => view != null && view.IsValid() && view.IsOwner();

        /// <summary>
        /// Resolves a text key and its format arguments through `CompanionLocalization`.
        /// </summary>
        private static string Say(string key, params object[] args)
        {
            return SilverDowsingTexts.Say(key,
                (candidate, fallback, language) => CompanionLocalization.Text(candidate, fallback, language),
                args);
        }

        // ------------------------------------------------------------ ordering

        private static bool ModeAllowsOrder(CompanionMode mode)
        {
            // Modes in which an order may start. Leaving these modes later interrupts the run.
            return mode == CompanionMode.Follow || mode == CompanionMode.Stay ||
                mode == CompanionMode.Guard || mode == CompanionMode.Collect ||
                mode == CompanionMode.Forage;
        }

        private bool OtherOrderActive()
        {
            // Any of these activities being active blocks a new order. Once running, this run
            // starts its own haul trips.
            return GetComponent<CompanionTerraform>()?.Active == true
                || GetComponent<CompanionFarm>()?.Active == true
                || GetComponent<CompanionFishing>()?.Active == true
                || GetComponent<CompanionChestSort>()?.Active == true
                || GetComponent<CompanionHaul>()?.Active == true;
        }

        /// The dialogue verb for the found item. Every refusal says what is
        /// missing.
        internal DialogueExecutionResult Order(Player player)
        {
            // Checks run from general readiness to specific needs, so the first failure picks the
            // reply: not ready, busy, wrong biome, no home, then gear and load.
            if (player == null || player != Player.m_localPlayer
                || player.IsDead()
                || player.GetPlayerID() != body.Commander
                || !body.CanInteractLocally() || !Owned
                || !body.StateReady || body.PersistenceError || body.Survival.Failed
                || ZNet.instance == null || body.IsDead())
            {
                return DialogueExecutionResult.Rejected(Say("dowse.refuse.notready"));
            }
            if (run != null || OtherOrderActive() || !ModeAllowsOrder(body.Mode))
            {
                return DialogueExecutionResult.Rejected(Say("dowse.refuse.busy"));
            }
            if (CompanionAI.BiomeAt(transform.position) != SurvivalBiome.Mountain)
            {
                return DialogueExecutionResult.Rejected(Say("dowse.refuse.notmountain"));
            }
            // The out parameter writes straight into `home`, which becomes the run's deposit
            // point.
            if (!CampaignBaseAccess.TryGet(view.GetZDO(), out home, out _)
                || !CompanionAI.MovementTargetFinite(home))
            {
                return DialogueExecutionResult.Rejected(Say("dowse.refuse.nohome"));
            }
            var trip = TripFacts();
            // Tests the trip against the requirements of the best-known silver ore source; any
            // result other than None becomes a refusal line through `RefusalKey`.
            var blocked = MountainResources.Check(MountainResources.Best("SilverOre"), trip);
            if (blocked != MountainRefusal.None)
            {
                return DialogueExecutionResult.Rejected(Say(RefusalKey(blocked)));
            }
            var item = FindItem("Wishbone");
            // The finder's status effect shapes the sensor spec. If no Wishbone is carried, `Spec`
            // receives null.
            var spec = SilverDowsingSensor.Spec(item != null ? item.m_shared.m_equipStatusEffect as SE_Finder : null);
            // Step length of the best pickaxe's dig. NaN (for example, no pickaxe) falls back to
            // 0.5.
            double stepLength = CompanionHumanoid.DigStepOf(BestPickaxe());
            run = new SilverDowsingRun(spec, home.x, home.z, Time.timeAsDouble,
                double.IsNaN(stepLength) ? 0.5 : stepLength,
                4.0);
            // Taken after all checks pass, so a refused order stores no nonce.
            runNonce = view.GetZDO().GetLong("lc_last_command", 0);
            ResetRunState();
            CompanionDiagnostics.Record(body, "dowse",
                "order: range=" + spec.Range.ToString("0.#", CultureInfo.InvariantCulture) +
                " close=" + spec.CloseSeconds.ToString("0.##", CultureInfo.InvariantCulture) +
                " distant=" + spec.DistantSeconds.ToString("0.##", CultureInfo.InvariantCulture) +
                " digStep=" + (double.IsNaN(stepLength)
                    ? "default" : stepLength.ToString("0.##", CultureInfo.InvariantCulture)));
            return DialogueExecutionResult.Accepted(Say("dowse.order"));
        }

        /// <summary>
        /// Maps each trip refusal to its dialogue key; any other value gets the unknown key.
        /// </summary>
        private static string RefusalKey(MountainRefusal r)
        {
            switch (r)
            {
                case MountainRefusal.Cold: return "dowse.refuse.cold";
                case MountainRefusal.Wait: return "dowse.refuse.wait";
                case MountainRefusal.NoPickaxe: return "dowse.refuse.pickaxe";
                case MountainRefusal.NoFinder: return "dowse.refuse.finder";
                case MountainRefusal.Overweight: return "dowse.refuse.full";
                default: return "dowse.refuse.unknown";
            }
        }

        /// <summary>
        /// The phase enum name is lowercased into a key, e.g. phase Dig reads "dowse.phase.dig",
        /// shown with rings heard, strikes made and ore delivered.
        /// </summary>
        internal string StatusText()
        {
            if (run == null)
            {
                return lastSummary.Length > 0 ? lastSummary : Say("dowse.status.idle");
            }
            return Say("dowse.status.active",
                Say("dowse.phase." + run.Phase.ToString().ToLowerInvariant()),
                run.Rings, strikesMade, run.Delivered);
        }

        /// <summary>
        /// Clears all per-run state before a new run. It also discards any old haul goal result, so
        /// a previous trip's count is never credited to this run.
        /// </summary>
        private void ResetRunState()
        {
            navigationReset = true;
            depositPending = false;
            ward = false;
            lastKey = "";
            walking = false;
            stuckSince = -1f;
            stuckOnce = false;
            swing = SwingState.Idle;
            refusals = 0;
            pendingStrike = StrikeResult.None;
            strikeX = strikeZ = double.NaN;
            strikesMade = 0;
            tripAt = -100f;
            sensor.Reset();
            haul = GetComponent<CompanionHaul>();
            haul?.DropGoalResult();
        }

        // ----------------------------------------------------------- inventory

        private ItemDrop.ItemData FindItem(string prefab)
        {
            // Returns the first non-quest item whose drop prefab has the given name, or null.
            foreach (var item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab
                    && !item.m_shared.m_questItem)
                {
                    return item;
                }
            }
            return null;
        }

        private static bool Pickaxe(ItemDrop.ItemData item)
        {
            // A usable pickaxe: pickaxe skill, positive pickaxe damage, and durability left when
            // the item uses durability.
            return item?.m_shared != null && item.m_dropPrefab != null
                && item.m_shared.m_skillType == Skills.SkillType.Pickaxes
                && item.GetDamage().m_pickaxe > 0f
                && (!item.m_shared.m_useDurability || item.m_durability > 0f);
        }

        private ItemDrop.ItemData BestPickaxe()
        {
            // Keeps the highest tool tier and breaks ties by pickaxe damage. For example, tier 2 /
            // 30 loses to tier 2 / 35; on a full tie the first item found stays.
            ItemDrop.ItemData best = null;
            foreach (var item in body.GetInventory().GetAllItems())
            {
                if (!Pickaxe(item))
                {
                    continue;
                }
                if (best == null || item.m_shared.m_toolTier > best.m_shared.m_toolTier
                    || (item.m_shared.m_toolTier == best.m_shared.m_toolTier
                        && item.GetDamage().m_pickaxe > best.GetDamage().m_pickaxe))
                {
                    best = item;
                }
            }
            return best;
        }

        private MountainTripFacts TripFacts()
        {
            var pick = BestPickaxe();
            var inventory = body.GetInventory();
            // Tier -1 means no pickaxe. `FreeKilograms` goes negative when the companion is over
            // its carry limit.
            return new MountainTripFacts
            {
                BestPickaxeTier = pick != null ? pick.m_shared.m_toolTier : -1,
                HasFinder = FindItem("Wishbone") != null,
                Readiness = BiomeReadinessRules.Evaluate(SurvivalBiome.Mountain, body.ReadBiomeGear(0.0)),
                FreeKilograms = body.MaxCarryWeight() - inventory.GetTotalWeight(),
            };
        }

        private MountainTripFacts CachedTrip()
        {
            // Recomputes only when at least a second has passed. Between refreshes, callers see
            // the cached value.
            if (Time.time - tripAt >= 1f)
            {
                tripCache = TripFacts();
                tripAt = Time.time;
            }
            return tripCache;
        }

        private int Carried()
        {
            // Silver ore units in the companion's own inventory, used for pickup logging and
            // deposit sizing.
            return EconomyInventory.Count(body.GetInventory(), "SilverOre");
        }

        // ----------------------------------------------------------- the world

        private static double GroundAt(double x, double z)
        {
            // Height at the x/z point, or NaN when the zone is not loaded or the heightmap lookup
            // fails. Callers keep their own y on NaN.
            var point = new Vector3((float)x, 0f, (float)z);
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point)
                && Heightmap.GetHeight(point, out float height))
            {
                return height;
            }
            return double.NaN;
        }

        /// <summary>
        /// Sums the stack sizes of dropped SilverOre near the mark; for example, drops of 3 and 5
        /// give 8. The nearest drop is measured from the companion, not from the mark.
        /// </summary>
        private int OreOnGround(Vector3 mark, out ItemDrop nearest)
        {
            nearest = null;
            int ore = 0;
            float best = float.MaxValue;
            // The layer mask is filled once, on first use, and then shared by every instance.
            if (itemMask == 0)
            {
                itemMask = LayerMask.GetMask("item");
            }
            int found = Physics.OverlapSphereNonAlloc(mark, OreRadius, Buffer, itemMask, QueryTriggerInteraction.Collide);
            var seen = new HashSet<int>();
            for (int i = 0; i < Math.Min(found, Buffer.Length); i++)
            {
                var collider = Buffer[i];
                // The entry is nulled as it is read, so the shared buffer holds no references
                // after a scan.
                Buffer[i] = null;
                var drop = collider != null ? collider.GetComponentInParent<ItemDrop>() : null;
                // One drop can own several colliders; the instance-id set counts each drop's stack
                // only once.
                if (drop == null || !seen.Add(drop.GetInstanceID())
                    || drop.m_itemData == null || drop.m_itemData.m_dropPrefab == null
                    || drop.m_itemData.m_dropPrefab.name != "SilverOre")
                {
                    continue;
                }
                ore += Math.Max(0, drop.m_itemData.m_stack);
                float d = Vector3.Distance(transform.position, drop.transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = drop;
                }
            }
            return ore;
        }

        /// Living vein parts around the named point, or -1 when none was counted
        /// and the native areas of some rock could not be read.
        private int VeinParts(Vector3 mark, out Collider nearest)
        {
            nearest = null;
            int parts = 0;
            float best = float.MaxValue;
            bool crossSectionCut = false;
            // The solid-layer mask is filled once, on first use, and shared like `itemMask`.
            if (solidMask == 0)
            {
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            }
            int found = Physics.OverlapSphereNonAlloc(mark, VeinRadius, Buffer, solidMask, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<int>();
            for (int i = 0; i < Math.Min(found, Buffer.Length); i++)
            {
                var collider = Buffer[i];
                Buffer[i] = null;
                if (collider == null || !collider.enabled || collider.isTrigger
                    || !collider.gameObject.activeInHierarchy
                    || !CompanionHumanoid.IsSilverVein(collider))
                {
                    continue;
                }
                var owner = Projectile.FindHitObject(collider);
                var rock = owner != null ? owner.GetComponent<MineRock5>() : null;
                // `seen.Add` runs only for a non-null owner, so a collider with no hit object adds
                // no parts but can still become `nearest`.
                if (owner != null && seen.Add(owner.GetInstanceID()))
                {
                    if (rock == null)
                    {
                        parts++;
                    }
                    else
                    {
                        int area = LiveAreas(rock);
                        if (area < 0)
                        {
                            crossSectionCut = true;
                        }
                        else
                        {
                            parts += area;
                        }
                    }
                }
                // Nearest is the closest point on any vein collider to the companion, including
                // colliders of rocks already counted.
                float d = Vector3.Distance(transform.position, collider.ClosestPoint(transform.position));
                if (d < best)
                {
                    best = d;
                    nearest = collider;
                }
            }
            return parts == 0 && crossSectionCut ? -1 : parts;
        }

        /// Living areas of one MineRock5, or -1 when the native list is not there
        /// to be read.
        private static int LiveAreas(MineRock5 rock)
        {
            try
            {
                if (Rock5Areas == null || Rock5Health == null
                    || !(Rock5Areas.GetValue(rock) is System.Collections.IList areas) || areas.Count == 0)
                {
                    return -1;
                }
                int living = 0;
                foreach (var area in areas)
                {
                    if (area == null)
                    {
                        continue;
                    }
                    // The type pattern also skips an area whose health value is not a float.
                    if (Rock5Health.GetValue(area) is float health && health > 0f)
                    {
                        living++;
                    }
                }
                return living;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// Everything the pure logic needs, read raw at this instant.
        private DowsingFacts Facts(SurvivalNeeds needs)
        {
            var pos = transform.position;
            var heading = transform.forward;
            // Without a mark the probe point is the companion itself. The mark's height comes from
            // the ground when the ground can be read.
            var mark = run != null && !double.IsNaN(run.MarkX)
                ? new Vector3((float)run.MarkX, pos.y, (float)run.MarkZ) : pos;
            if (run != null && !double.IsNaN(run.MarkX))
            {
                double g = GroundAt(run.MarkX, run.MarkZ);
                if (!double.IsNaN(g))
                {
                    mark.y = (float)g;
                }
            }
            bool markReal = run != null && !double.IsNaN(run.MarkX);
            // Arrival allows 0.35 m beyond the stop distance; for example, with `walkStop` 1.1 a
            // flat distance of 1.45 m counts as arrived.
            bool arrived = walking && Flat(pos, walkTarget) <= walkStop + 0.35f;
            bool stuck = stuckOnce;
            stuckOnce = false;

            // An arrived walk never reports stuck. The vein and ore scans run only once a mark
            // exists; before that they report -1 and 0.
            var facts = new DowsingFacts
            {
                Now = Time.timeAsDouble,
                X = pos.x, Y = pos.y, Z = pos.z,
                HeadingX = heading.x, HeadingZ = heading.z,
                Arrived = arrived,
                Stuck = stuck && !arrived,
                FinderEquipped = SilverDowsingSensor.Finder(body) != null,
                Trip = CachedTrip(),
                InDanger = needs.UnsafeEnvironment || needs.RequiresRecovery
                    || needs.RequiresShelter || body.IsDead(),
                Strike = pendingStrike,
                GroundX = strikeX, GroundZ = strikeZ,
                GroundAtTarget = swing == SwingState.Idle && !double.IsNaN(strikeX) ? GroundAt(strikeX, strikeZ) : double.NaN,
                VeinParts = markReal ? VeinParts(mark, out _) : -1,
                OreOnGround = markReal ? OreOnGround(mark, out _) : 0,
                OreCarried = Carried(),
                AtHome = Flat(pos, home) <= AtHomeMeters,
            };
            pendingStrike = StrikeResult.None;
            return facts;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ------------------------------------------------------------- hearing

        private void FixedUpdate()
        {
            if (run == null || !Owned || body == null || body.IsDead())
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            // `Poll` reports whether a new remaining-distance reading exists. `Hear` may turn it
            // into a ring, and the ring's distance and error are logged.
            if (sensor.Poll(SilverDowsingSensor.Finder(body), dt, out double remaining))
            {
                var pos = transform.position;
                if (run.Hear(Time.timeAsDouble, pos.x, pos.z, remaining, dt))
                {
                    var ring = run.LastRing;
                    if (ring.HasValue)
                    {
                        var r = ring.Value;
                        CompanionDiagnostics.Record(body, "dowse",
                            "ring d=" + r.Distance.ToString("0.0", CultureInfo.InvariantCulture) +
                            " err=" + r.Error.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        // --------------------------------------------------------- the result

        private void WatchSwing()
        {
            if (swing == SwingState.Swinging)
            {
                if (body.InAttack() && Time.time - swingAt <= SwingTimeoutSeconds)
                {
                    return;
                }

                // A changed trigger counter means the swing landed; a changed refused counter
                // means the body declined it softly.
                bool triggered = body.GroundSwingTriggers != triggersBefore;
                bool soft = body.GroundSwingTriggersRefused != refusedBefore;
                // Clears a harvest attack left active after the animation ended, so the hands are
                // free again.
                if (body.GroundSwingActive && !body.InAttack())
                {
                    body.ClearHarvestAttack();
                }

                if (triggered)
                {
                    strikesMade++;
                    // The body reports whether the landed swing met a vein; the logic gets Vein or
                    // Ground after settling.
                    pendingStrikeResult = body.GroundSwingLastSawVein ? StrikeResult.Vein : StrikeResult.Ground;
                    swing = SwingState.Settling;
                    settleAt = Time.time;
                }
                else
                {
                    swing = SwingState.Idle;
                    // No trigger at all: reported at once as Refused, or as Other when the refused
                    // counter did not move either.
                    pendingStrike = soft ? StrikeResult.Refused : StrikeResult.Other;
                }
            }
            else if (swing == SwingState.Settling && Time.time - settleAt >= SettleSeconds)
            {
                swing = SwingState.Idle;
                pendingStrike = pendingStrikeResult;
            }
        }

        /// One swing at a point. Four refusals in a row, or a forbidden swing,
        /// report the strike as refused; a swing held back for stamina is tried
        /// again without counting.
        private void Strike(Vector3 point, bool vein, out string status)
        {
            status = "";
            // A sitting body turns toward the point first; until the turn has
            // landed, no swing.
            var flat = point - transform.position;
            flat.y = 0f;
            float sitError = body.SitFacingError(flat);
            // NaN means the body is not sitting; a sitting body with a facing error above 12 only
            // turns this tick.
            if (!float.IsNaN(sitError) && sitError > 12f)
            {
                body.SitLookToward(flat);
                return;
            }
            body.SetLookDir(point - body.m_eye.position, 0f);

            // Snapshots taken just before the attempt, so `WatchSwing` only sees changes caused by
            // this swing.
            triggersBefore = body.GroundSwingTriggers;
            refusedBefore = body.GroundSwingTriggersRefused;
            bool fired = body.TryGroundStrikeSwing(point, vein, out var refusal);
            if (fired)
            {
                swing = SwingState.Swinging;
                swingAt = Time.time;
                refusals = 0;
                return;
            }

            status = refusal;
            // Held for stamina: no count and no result. The next tick tries again.
            if (body.StaminaHeldTheSwing)
            {
                return;
            }
            // A forbidden swing cannot succeed by retrying, so the strike is reported as Refused
            // at once.
            if (body.GroundSwingForbidden)
            {
                refusals = 0;
                pendingStrike = StrikeResult.Refused;
                return;
            }

            // Ordinary refusals count up. The fourth in a row reports Refused, and any fired swing
            // resets the count to zero.
            refusals++;
            if (refusals >= SwingRefusalsPerStrike)
            {
                refusals = 0;
                pendingStrike = StrikeResult.Refused;
            }
        }

        // ---------------------------------------------------------- locomotion

        internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination,
            out float stopDistance, out string status, out bool moves, out float speedCap)
        {
            destination = transform.position;
            stopDistance = 1f;
            status = "";
            moves = false;
            speedCap = 0f;
            if (run == null || !Owned)
            {
                return false;
            }
            // Checked first so that no walk, strike or pickup starts after the command or mode
            // changed.
            if (Interrupted())
            {
                Finish(Say("dowse.stopped"), ActivityHintKind.Finished);
                return false;
            }
            if (depositPending && haul != null)
            {
                // While the haul trip runs, haul steers the body, so this returns false.
                if (haul.GoalTripRunning)
                {
                    return false;
                }
                depositPending = false;
                // The trip's moved count is credited once, and `depositPending` is already
                // cleared, so the same result is not applied again.
                if (haul.TryTakeGoalResult(out var result) && result != null)
                {
                    run.Deposited(result.Moved);
                    CompanionDiagnostics.Record(body, "dowse",
                        "deposit moved=" + result.Moved + " outcome=" + result.Outcome);
                }
            }

            WatchSwing();
            // While swinging or settling, `run.Tick` is not called, so the logic never sees a
            // half-finished strike.
            if (swing != SwingState.Idle)
            {
                status = phaseText;
                return true;
            }
            WatchStuck();

            var facts = Facts(needs);
            var action = run.Tick(in facts);
            // Finish lines are told by `Finish` itself, and mark lines by `DoMark` with the pin
            // result. Both are skipped here, but a Mark key still updates `lastKey`.
            if (action.TextKey != null && action.TextKey.Length > 0 && action.Kind != DowsingActionKind.Finish
                && action.TextKey != lastKey)
            {
                lastKey = action.TextKey;
                if (action.Kind != DowsingActionKind.Mark)
                {
                    body.TellCommander(Say(action.TextKey, action.Args ?? new object[0]));
                }
            }
            phaseText = StatusText();
            status = phaseText;

            switch (action.Kind)
            {
                case DowsingActionKind.Yield:
                    walking = false;
                    return false;

                case DowsingActionKind.Finish:
                    // The run's outcome picks the hint kind reported with the final line.
                    Finish(Say(action.TextKey ?? "", action.Args ?? new object[0]), Hint(run.Outcome));
                    return false;

                case DowsingActionKind.EquipFinder:
                    // Equipping takes the tick without moving; the sensor restarts from this
                    // point.
                    EquipFinder();
                    return true;

                case DowsingActionKind.Walk:
                    return WalkTo(new Vector3((float)action.X, transform.position.y, (float)action.Z),
                        (float)action.Stop, (float)action.Speed,
                        out destination, out stopDistance, out moves, out speedCap);

                case DowsingActionKind.Mark:
                    DoMark(action);
                    // `DoMark` may finish the run on warded ground, which leaves `run` null and
                    // returns false.
                    return run != null;

                case DowsingActionKind.StrikeGround:
                {
                    var stand = new Vector3((float)action.StandX, transform.position.y, (float)action.StandZ);
                    // Walks to the stand point until within max(0.4, stop) + 0.35; for example,
                    // stop 0.5 walks while more than 0.85 m away.
                    if (Flat(transform.position, stand) > Math.Max(0.4f, (float)action.Stop) + 0.35f)
                    {
                        return WalkTo(stand, (float)action.Stop, 0f,
                            out destination, out stopDistance, out moves, out speedCap);
                    }
                    walking = false;
                    // Stored so that, once the swing is Idle, `Facts` can report the ground height
                    // at the struck point.
                    strikeX = action.X;
                    strikeZ = action.Z;
                    var point = new Vector3((float)action.X, transform.position.y, (float)action.Z);
                    double g = GroundAt(action.X, action.Z);
                    if (!double.IsNaN(g))
                    {
                        point.y = (float)g;
                    }
                    // The logic asked for a ground strike, so vein is false here.
                    Strike(point, false, out var note);
                    if (note.Length > 0)
                    {
                        status = phaseText + " (" + note + ")";
                    }
                    return true;
                }

                case DowsingActionKind.StrikeVein:
                {
                    var point = new Vector3((float)action.X, transform.position.y, (float)action.Z);
                    // The nearest vein collider within `VeinRadius` of the requested point is the
                    // target.
                    VeinParts(point, out var vein);
                    if (vein == null)
                    {
                        // The vein is gone: nothing to strike.
                        walking = false;
                        // Reported as Other so the logic decides what happens next.
                        pendingStrike = StrikeResult.Other;
                        return true;
                    }
                    // The reach is to the collider's face nearest the eye.
                    var eye = body.m_eye != null ? body.m_eye.position : transform.position + Vector3.up * 1.5f;
                    var star = vein.ClosestPoint(eye);
                    // Beyond about 1.5 m of flat distance the body walks closer, stopping at 1.1
                    // m.
                    if (Flat(transform.position, star) > 1.499999988079071)
                    {
                        return WalkTo(star, 1.1f, 0f,
                            out destination, out stopDistance, out moves, out speedCap);
                    }
                    walking = false;
                    Strike(star, true, out var note);
                    if (note.Length > 0)
                    {
                        status = phaseText + " (" + note + ")";
                    }
                    return true;
                }

                case DowsingActionKind.Pickup:
                    // Pickup returns true even when nothing was taken, so the logic keeps control
                    // and checks the ground again next tick.
                    return Pickup(out destination, out stopDistance, out moves);

                case DowsingActionKind.Deposit:
                    StartDeposit(action.Units);
                    return true;
            }
            // Any action kind not handled above keeps control without moving.
            walking = false;
            return true;
        }

        /// <summary>
        /// Snaps the target to the ground when it can be read. The stop distance is never below
        /// 0.3, and a speed of zero or less yields a cap of 0.
        /// </summary>
        private bool WalkTo(Vector3 target, float stop, float speed,
            out Vector3 destination, out float stopDistance, out bool moves, out float speedCap)
        {
            double g = GroundAt(target.x, target.z);
            if (!double.IsNaN(g))
            {
                target.y = (float)g;
            }
            // A new destination is a new walk: the stuck clock starts over there.
            if (!walking || Flat(walkTarget, target) > 0.2f)
            {
                navigationReset = true;
                stuckSince = Time.time;
                stuckFrom = transform.position;
            }
            walking = true;
            walkTarget = target;
            walkStop = stop;
            destination = target;
            stopDistance = Mathf.Max(0.3f, stop);
            moves = true;
            speedCap = speed > 0f ? speed : 0f;
            return true;
        }

        /// <summary>
        /// Each movement of 0.6 m restarts the window. For example, 8 s of walking that covers less
        /// than 0.6 m latches `stuckOnce` and opens a fresh window.
        /// </summary>
        private void WatchStuck()
        {
            if (!walking)
            {
                stuckSince = -1f;
                return;
            }
            if (stuckSince < 0f)
            {
                stuckSince = Time.time;
                stuckFrom = transform.position;
                return;
            }
            if (Flat(transform.position, stuckFrom) >= StuckMeters)
            {
                stuckSince = Time.time;
                stuckFrom = transform.position;
                return;
            }
            if (Time.time - stuckSince >= StuckWindowSeconds)
            {
                stuckOnce = true;
                stuckSince = Time.time;
                stuckFrom = transform.position;
            }
        }

        /// <summary>
        /// Does nothing while the inventory is locked, the body attacks or the body is dead;
        /// `Drive` asks again on later ticks.
        /// </summary>
        private void EquipFinder()
        {
            walking = false;
            var item = FindItem("Wishbone");
            if (item == null || body.InventoryMutationLocked || body.InAttack() || body.IsDead())
            {
                return;
            }
            if (!item.m_equipped)
            {
                body.EquipItem(item);
                // State is saved only when equipping changed something.
                body.SaveState();
            }
            sensor.Reset();
        }

        /// The ore point, pinned once on the map and told to the commander; a
        /// point inside a ward or a no-build location ends the run.
        private void DoMark(in DowsingAction action)
        {
            walking = false;
            var mark = new Vector3((float)action.X, transform.position.y, (float)action.Z);
            double g = GroundAt(action.X, action.Z);
            if (!double.IsNaN(g))
            {
                mark.y = (float)g;
            }
            bool placed = false;
            try
            {
                var map = Minimap.instance;
                if (map != null)
                {
                    var text = Say("dowse.pin");
                    bool duplicate = false;
                    var pins = MapMarkerProbe.RawPins();
                    if (pins != null)
                    {
                        foreach (var pin in pins)
                        {
                            if (pin != null && pin.m_name == text && Flat(pin.m_pos, mark) < 4f)
                            {
                                duplicate = true;
                                break;
                            }
                        }
                    }
                    if (!duplicate)
                    {
                        map.AddPin(mark, Minimap.PinType.Icon3, text, save: true, isChecked: false);
                    }
                    placed = true;
                }
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "dowse", "pin failed: " + e.GetType().Name);
            }
            body.TellCommander(placed ? Say("dowse.mark", action.Args ?? new object[0]) : Say("dowse.mark.nomap", action.Args ?? new object[0]));

            // Hands the ground-height reader to the run for its survey.
            run.SurveyGround(GroundAt);
            // The access check uses a 4 m radius at the mark; failing it, or a no-build location,
            // finishes with NothingFound.
            if (!PrivateArea.CheckAccess(mark, 4f, false, false) || Location.IsInsideNoBuildLocation(mark))
            {
                ward = true;
                Finish(Say("dowse.ward"), ActivityHintKind.NothingFound);
            }
        }

        /// Walks to the nearest ore lump at the mark and picks it up, on the
        /// owner, the way the pickup verb does it.
        private bool Pickup(out Vector3 destination, out float stopDistance, out bool moves)
        {
            destination = transform.position;
            stopDistance = 0.8f;
            moves = false;
            var mark = new Vector3((float)run.MarkX, transform.position.y, (float)run.MarkZ);
            // The nearest ore drop around the mark; with none left, the tick just stops walking.
            OreOnGround(mark, out var drop);
            if (drop == null)
            {
                walking = false;
                return true;
            }
            if (Vector3.Distance(transform.position, drop.transform.position) > PickupReach)
            {
                return WalkTo(drop.transform.position, 0.8f, 0f,
                    out destination, out stopDistance, out moves, out _);
            }
            walking = false;
            var item = drop.m_itemData;
            var haulZ = drop.GetComponent<ZNetView>();
            if (item == null || haulZ == null || !haulZ.IsValid() || !NativePickupCapacity.ValidItem(item))
            {
                return true;
            }
            if (body.InventoryMutationLocked || body.InAttack() || body.IsDead())
            {
                return true;
            }
            // Only the drop's ZDO owner can take it, so ownership is requested and taken on a
            // later tick.
            if (!haulZ.IsOwner())
            {
                // Not ours to take. Ask, and the next cadence takes it.
                drop.RequestOwn();
                return true;
            }
            drop.Load();
            var inventory = body.GetInventory();
            // Projected weight is the current total plus the whole stack. NaN, infinity or more
            // than the carry limit all refuse the pickup.
            float weightAfterTransferAttempt = inventory.GetTotalWeight() + item.GetWeight(item.m_stack);
            if (float.IsNaN(weightAfterTransferAttempt) || float.IsInfinity(weightAfterTransferAttempt)
                || weightAfterTransferAttempt > body.MaxCarryWeight()
                || !NativePickupCapacity.CanAccept(inventory, item, item.m_stack))
            {
                return true;
            }
            if (!drop.CanPickup())
            {
                return true;
            }
            int before = Carried();
            bool got = body.Pickup(drop.gameObject, false, true);
            if (got)
            {
                body.SaveState();
            }
            CompanionDiagnostics.Record(body, "dowse",
                "pickup accepted=" + got + " ore " + before + "->" + Carried());
            return true;
        }

        /// <summary>
        /// Sends carried ore home through haul. Units are clamped to between 1 and what is carried;
        /// for example, 10 asked with 6 carried sends 6, and 0 asked sends 1.
        /// </summary>
        private void StartDeposit(int units)
        {
            walking = false;
            if (depositPending)
            {
                return;
            }
            if (haul == null)
            {
                haul = GetComponent<CompanionHaul>();
            }
            int have = Carried();
            if (haul == null || have < 1)
            {
                return;
            }
            // Any old goal result is discarded first, so the result collected later belongs to
            // this trip.
            haul.DropGoalResult();
            if (haul.TryStartGoalTrip("SilverOre", Math.Min(Math.Max(1, units), have),
                "", home, out var refusal, out _, out _, out _))
            {
                depositPending = true;
                navigationReset = true;
                return;
            }
            // A refused trip only logs; `depositPending` stays false, so the logic can ask again.
            CompanionDiagnostics.Record(body, "dowse", "deposit refused: " + refusal);
        }

        /// <summary>
        /// Maps the run's outcome to the hint shown when it finishes; any other outcome reads as
        /// NothingFound.
        /// </summary>
        private static ActivityHintKind Hint(DowsingOutcome outcome)
        {
            switch (outcome)
            {
                case DowsingOutcome.Interrupted: return ActivityHintKind.NoPath;
                case DowsingOutcome.Delivered: return ActivityHintKind.Finished;
                case DowsingOutcome.Refused: return ActivityHintKind.NoTool;
                default: return ActivityHintKind.NothingFound;
            }
        }

        // ---------------------------------------------------------- its own end

        private bool Interrupted()
        {
            // A different last-command value means a newer command was given after this order.
            return body.IsDead() || !Owned || view.GetZDO().GetLong("lc_last_command", 0) != runNonce
                || !ModeAllowsOrder(body.Mode);
        }

        /// <summary>
        /// `run` is cleared before anything else, so a second call returns at once. It aborts a
        /// running haul trip, frees the hands, reports the text and re-equips gear if any swing
        /// landed.
        /// </summary>
        private void Finish(string text, ActivityHintKind kind)
        {
            var finished = run;
            run = null;
            if (finished == null)
            {
                return;
            }
            navigationReset = true;
            walking = false;
            if (depositPending && haul != null && haul.GoalTripRunning)
            {
                haul.AbortGoalTrip();
            }
            depositPending = false;
            if (body.GroundSwingActive && !body.InAttack())
            {
                body.ClearHarvestAttack();
            }
            swing = SwingState.Idle;

            lastSummary = text;
            if (text.Length > 0)
            {
                body.TellCommander(text);
            }
            CompanionStatusReporter.Note(this, kind, text);
            CompanionDiagnostics.Record(body, "dowse",
                "finished outcome=" + finished.Outcome + " reason=" + finished.ReasonKey +
                " rings=" + finished.Rings + " strikes=" + strikesMade +
                " delivered=" + finished.Delivered + " trips=" + finished.Trips + (ward ? " ward" : ""));
            if (strikesMade > 0 && !body.IsDead() && body.CanControlLocally())
            {
                body.EquipAvailable();
            }
        }

        /// <summary>
        /// Returns the flag and clears it, so each reset is reported once.
        /// </summary>
        internal bool TakeNavigationReset()
        {
            bool value = navigationReset;
            navigationReset = false;
            return value;
        }

        /// <summary>
        /// Catches interruption even on frames where `Drive` is not called. Loss of ownership drops
        /// the run without a finish message.
        /// </summary>
        private void Update()
        {
            if (run == null)
            {
                return;
            }
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                run = null;
                return;
            }
            if (body == null || body.IsDead() || !body.StateReady)
            {
                return;
            }
            if (Interrupted())
            {
                Finish(Say("dowse.stopped"), ActivityHintKind.Finished);
                return;
            }
        }

        /// <summary>
        /// Lazily filled layer masks, shared by all instances; zero means not read yet.
        /// </summary>
        private static int solidMask;
        private static int itemMask;
    }
}
