/*
 * Finds nearby places for one companion body and reports them as sightings. TryObserve spaces
 * passes about six seconds apart, scaled by PerfProbe and with random jitter, and checks that the
 * body and its zone are usable. It then passes itself to PlaceObserverEngine.Scan as the sight
 * source. Gather resets the per-pass state (eye, stopwatch, seen sets, camp probe count), then
 * runs a near collider ring, a wider ring, a character pass and water probes, filling the caller's
 * list. CanInspectSpot and the visibility checks use the eye captured by the latest Gather, so
 * they depend on Gather having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // The incoming place detector: rings of the native collider query around the body rather than a
    // scan of every loaded object. Doors are triggers, so the query includes triggers and routes them
    // to the Teleport check.
    internal sealed class CompanionPlaceObserver : IPlaceSightSource
    {
        /// <summary>
        /// Base seconds between passes before PerfProbe scaling; TryObserve adds up to 0.5 s of
        /// jitter on top.
        /// </summary>
        internal const float Interval = 6f;
        /// <summary>
        /// The first ring is capped at this radius, so nearby objects are listed before a wider
        /// query can fill the 512-slot buffer with distant ones.
        /// </summary>
        private const float NearRing = 12f;
        /// <summary>
        /// Size of the shared collider buffer; a query that fills every slot is treated as possibly
        /// truncated.
        /// </summary>
        private const int ColliderBudget = 512;
        /// <summary>
        /// Wall-clock limit for the collider rings, measured from the start of Gather; only the
        /// ring loop checks it, not the creature or water passes.
        /// </summary>
        private const double TimeBudgetMilliseconds = 1d;
        // Upper bound on drop-table rows copied per rock; stays off the heap.
        private const int DropBudget = 64;
        /// <summary>
        /// Shared by every instance; Ring nulls each slot it reads so the array holds no collider
        /// references between queries.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[ColliderBudget];
        /// <summary>
        /// Scratch space refilled per rock by CopyDropNames; only the first count entries are
        /// current.
        /// </summary>
        private static readonly string[] dropNames = new string[DropBudget];
        private readonly CompanionHumanoid body;
        /// <summary>
        /// At most this many Location lookups per pass; TryCamp counts a lookup even when it finds
        /// no camp.
        /// </summary>
        private const int CampProbeBudget = 8;
        private int campProbes;
        private System.Diagnostics.Stopwatch watch;
        /// <summary>
        /// Set at the start of Gather from the eye transform, or the body's centre point; every
        /// line-of-sight test casts from here.
        /// </summary>
        private Vector3 eye;
        /// <summary>
        /// Only replaced after a scan that succeeds; failed or skipped passes leave the previous
        /// report.
        /// </summary>
        internal PlaceScanReport LastReport;
        internal int Passes;
        /// <summary>
        /// The nowTicks of the current pass, kept so Creatures can timestamp RealThreats entries
        /// without another parameter.
        /// </summary>
        private long passTicks;
        /// <summary>
        /// Instance IDs of net views, Teleports and altars already handled this pass, so an object
        /// with several colliders, or one hit by both rings, gives one sighting.
        /// </summary>
        private readonly HashSet<int> seen = new HashSet<int>();
        /// <summary>
        /// Location IDs already reported as camps this pass, so several pieces inside one camp give
        /// one marker.
        /// </summary>
        private readonly HashSet<int> campSeen = new HashSet<int>();
        /// <summary>
        /// Starting at -1 makes Due true on the first check, so a new observer scans right away.
        /// </summary>
        private float nextPass = -1f;
        /// <summary>
        /// Exception type and message from the last failed scan; cleared to empty after each
        /// successful one.
        /// </summary>
        internal string LastNote = "";
        internal readonly RealThreatMemory RealThreats = new RealThreatMemory();

        internal CompanionPlaceObserver(CompanionHumanoid body)
        {
            this.body = body;
        }

        internal bool Due => Time.time >= nextPass;

        // Clears the clock so the next polling frame runs a pass.
        internal void RequestPass()
        {
            nextPass = -1f;
        }

        /// <summary>
        /// Returns true only when a scan ran; on every false path report stays an empty
        /// PlaceScanReport. The clock moves forward before the guard checks, so a dead body or
        /// unloaded zone waits a full interval instead of retrying every frame.
        /// </summary>
        internal bool TryObserve(ObservedPlaceBook book, long nowTicks, out PlaceScanReport report)
        {
            report = new PlaceScanReport();
            if (!Due)
            {
                return false;
            }
            // Random.value keeps multiple bodies from firing on one frame.
            nextPass = Time.time + PerfProbe.ScaleInterval(PerfCategory.PlaceObserver, Interval) + UnityEngine.Random.value * 0.5f;
            if (body == null || body.IsDead() || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return false;
            }
            var pos = body.transform.position;
            // Scans are skipped inside interiors and where the body's own zone is not loaded.
            if (Character.InInterior(pos) || !ZoneSystem.instance.IsZoneLoaded(pos))
            {
                return false;
            }
            try
            {
                long perf = PerfProbe.Begin(PerfCategory.PlaceObserver);
                passTicks = nowTicks;
                report = PlaceObserverEngine.Scan(this, book, pos.x, pos.y, pos.z, nowTicks);
                PerfProbe.End(PerfCategory.PlaceObserver, perf, 0);
                LastReport = report;
                Passes++;
                LastNote = "";
                return true;
            }
            catch (Exception e)
            {
                // The static buffer must not carry stale colliders into the next query.
                Array.Clear(buffer, 0, buffer.Length);
                LastNote = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only if both rings and the creature pass listed everything in range. The
        /// second ring runs only when the first finished, and it returns the inner colliders again,
        /// which seen filters out. Example: radius 30 queries 12 then 30; radius 8 queries only 8.
        /// Water probes do not affect the result.
        /// </summary>
        public bool Gather(float x, float y, float z, float radius, int maxCandidates, List<PlaceSighting> output)
        {
            var center = new Vector3(x, y, z);
            eye = body.m_eye != null ? body.m_eye.position : body.GetCenterPoint();
            watch = System.Diagnostics.Stopwatch.StartNew();
            seen.Clear();
            campSeen.Clear();
            campProbes = 0;
            bool complete = Ring(center, System.Math.Min(NearRing, radius), maxCandidates, output);
            if (complete && radius > NearRing)
            {
                complete = Ring(center, radius, maxCandidates, output);
            }
            // The creature pass runs even after an incomplete ring, because it walks the character
            // list rather than the collider buffer.
            if (!Creatures(center, radius, maxCandidates, output))
            {
                complete = false;
            }
            Water(center, radius, maxCandidates, output);
            return complete;
        }

        /// <summary>
        /// Spots within 2.5 m of the eye count as inspectable. Farther away, a blocking hit within
        /// 0.8 m of the target still counts. Example: range 10 with a hit at 9.3 gives true; a hit
        /// at 9.1 gives false.
        /// </summary>
        public bool CanInspectSpot(float x, float y, float z)
        {
            var point = new Vector3(x, y, z);
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point))
            {
                return false;
            }
            // Sampling Y is the floor; chest heights vary with the container.
            var target = point + Vector3.up * 0.5f;
            float range = Vector3.Distance(eye, target);
            if (range <= 2.5f)
            {
                return true;
            }
            return !Physics.Linecast(eye, target, out var hit, SightMask, QueryTriggerInteraction.Ignore)
                || hit.distance >= range - 0.8f;
        }

        /// <summary>
        /// Layers that block sight; GetMask is called again on each access.
        /// </summary>
        private static int SightMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// Stops on either the candidate cap or the time budget; before the first Gather the watch
        /// is null, so only the cap applies.
        /// </summary>
        private bool OutOfBudget(int outputCount, int maxCandidates)
        {
            return outputCount >= maxCandidates || (watch != null && watch.Elapsed.TotalMilliseconds > TimeBudgetMilliseconds);
        }

        // Returns false when the collider buffer saturated or the budget ran out, so enumeration is known incomplete.
        private bool Ring(Vector3 origin, float radius, int maxCandidates, List<PlaceSighting> output)
        {
            // The mask ~0 covers every layer, and QueryTriggerInteraction.Collide keeps trigger
            // colliders, which Classify needs for entrances.
            int found = Physics.OverlapSphereNonAlloc(origin, radius, buffer, ~0, QueryTriggerInteraction.Collide);
            bool complete = found < buffer.Length;
            for (int i = 0; i < found; i++)
            {
                var collider = buffer[i];
                // Each slot is cleared as it is read, so the shared buffer keeps no references
                // once the loop ends.
                buffer[i] = null;
                if (collider == null)
                {
                    continue;
                }
                if (OutOfBudget(output.Count, maxCandidates))
                {
                    complete = false;
                    // On an early exit the unread slots are cleared as well, keeping the buffer
                    // empty for the next query.
                    for (int rest = i + 1; rest < found; rest++)
                    {
                        buffer[rest] = null;
                    }
                    break;
                }
                Classify(collider, output);
            }
            return complete;
        }

        /// <summary>
        /// Check order decides the result: triggers, objects without a valid net view, duplicates,
        /// characters and plants, player-built objects, then pieces, spawners, pickables, ore
        /// rocks, trees and boss altars. Anything left over gets a camp probe. Each branch returns,
        /// so an object gives at most one sighting here.
        /// </summary>
        private void Classify(Collider collider, List<PlaceSighting> output)
        {
            // Triggers carry no usable ZNet linkage; only dungeon doors are of interest among them.
            if (collider.isTrigger)
            {
                var entrance = collider.GetComponentInParent<Teleport>();
                if (entrance != null && seen.Add(entrance.GetInstanceID()))
                {
                    AddEntrance(entrance, output);
                }
                return;
            }
            var netView = collider.GetComponentInParent<ZNetView>();
            if (netView == null || !netView.IsValid())
            {
                // Entrance colliders may live on a child or helper root without a network view.
                var entrance = collider.GetComponentInParent<Teleport>();
                if (entrance != null && seen.Add(entrance.GetInstanceID()))
                {
                    AddEntrance(entrance, output);
                }
                return;
            }
            // Keyed on the net view, so every collider under one networked object goes through
            // classification once.
            if (!seen.Add(netView.GetInstanceID()))
            {
                return;
            }
            var gameObject = netView.gameObject;
            // Characters are left to the Creatures pass, which reads them from the character list.
            if (gameObject.GetComponent<Character>() != null || gameObject.GetComponentInParent<Plant>() != null)
            {
                return;
            }
            // Player-built objects carry a creator; only natural ones count.
            var zdo = netView.GetZDO();
            if (zdo == null || zdo.GetLong(ZDOVars.s_creator) != 0L)
            {
                return;
            }
            if (gameObject.GetComponentInParent<Piece>() != null)
            {
                // Pieces can sit inside a camp location; they only serve as a camp probe.
                TryCamp(gameObject.transform, gameObject.transform.position, output);
                return;
            }
            var position = gameObject.transform.position;
            // Inspect specialised structures before family pickables.
            var spawnArea = gameObject.GetComponent<SpawnArea>();
            // A CreatureSpawner is looked up only when there is no SpawnArea, so a SpawnArea takes
            // precedence.
            var spawner = spawnArea == null ? gameObject.GetComponent<CreatureSpawner>() : null;
            if (spawnArea != null || spawner != null)
            {
                string creature = spawnArea != null ? FirstSpawnName(spawnArea)
                    : spawner.m_creaturePrefab != null ? spawner.m_creaturePrefab.name : "";
                if (MapMarkerRules.TrySpawnerDetail(Utils.GetPrefabName(gameObject), creature, out var detail))
                {
                    Add(output, ObservedPlaceKind.Danger, detail, position, zdo, 1, ObservedPlaceCondition.Present, gameObject.transform,
                        ObservedPlacePersistence.Permanent);
                }
                return;
            }
            var pickable = gameObject.GetComponent<Pickable>();
            if (pickable != null)
            {
                var item = pickable.m_itemPrefab;
                if (item == null || !ObservedPlaceRules.TryClassifyPickable(item.name, out var kind))
                {
                    return;
                }
                // A pickable is listed as Depleted when it is picked or cannot be picked now, so
                // the spot is still remembered.
                bool depleted = pickable.GetPicked() || !pickable.CanBePicked();
                Add(output, kind, item.name, position, zdo, 1,
                    depleted ? ObservedPlaceCondition.Depleted : ObservedPlaceCondition.Present, gameObject.transform, null);
                return;
            }
            var mine = gameObject.GetComponent<MineRock>();
            var mineFive = mine == null ? gameObject.GetComponent<MineRock5>() : null;
            if (mine != null || mineFive != null)
            {
                // Both rock types are read the same way; only the drop-table names in list order
                // decide the classification.
                int count = CopyDropNames(mine != null ? mine.m_dropItems : mineFive.m_dropItems);
                if (count > 0 && ObservedPlaceRules.TryClassifyDropTable(
                        new ArraySegmentView(dropNames, count), out var kind, out var detail))
                {
                    Add(output, kind, detail, position, zdo, 1, ObservedPlaceCondition.Present, gameObject.transform, null);
                }
                return;
            }
            Component tree = gameObject.GetComponent<TreeBase>();
            if (tree == null)
            {
                var destructible = gameObject.GetComponent<Destructible>();
                if (destructible != null && destructible.m_destructibleType == DestructibleType.Tree)
                {
                    tree = destructible;
                }
            }
            if (tree != null)
            {
                // Trees are added without a ZDO, so their sightings carry no object IDs. The
                // detail is the prefab name with trailing digits removed.
                Add(output, ObservedPlaceKind.Wood, TreeSpecies(gameObject.name), position, null, 1, ObservedPlaceCondition.Present, gameObject.transform, null);
                return;
            }
            var altar = gameObject.GetComponentInChildren<OfferingBowl>();
            // The altar's own ID goes into seen because it is found through children and may
            // belong to a different object than the net view checked above.
            if (altar != null && altar.m_bossPrefab != null && seen.Add(altar.GetInstanceID()))
            {
                Add(output, ObservedPlaceKind.Danger, "BossAltar", position, zdo, 1, ObservedPlaceCondition.Present, gameObject.transform,
                    ObservedPlacePersistence.Permanent);
                return;
            }
            TryCamp(gameObject.transform, position, output);
        }

        /// <summary>
        /// Adds at most one Danger marker per camp location, placed at the probing object's
        /// position. The probe budget is spent before the lookup, so failed lookups count toward
        /// the limit of 8.
        /// </summary>
        private void TryCamp(Transform target, Vector3 position, List<PlaceSighting> output)
        {
            if (campProbes >= CampProbeBudget)
            {
                return;
            }
            campProbes++;
            var location = Location.GetLocation(position, false);
            if (location == null)
            {
                return;
            }
            string locationPrefab = Utils.GetPrefabName(location.gameObject);
            if (!MapMarkerRules.IsCampLocation(locationPrefab) || !campSeen.Add(location.GetInstanceID()))
            {
                return;
            }
            Add(output, ObservedPlaceKind.Danger, MapMarkerRules.CampDetail(locationPrefab), position, null, 1,
                ObservedPlaceCondition.Present, target, ObservedPlacePersistence.Permanent);
        }

        // Name of the first configured spawn prefab, or empty.
        private static string FirstSpawnName(SpawnArea area)
        {
            var prefabs = area.m_prefabs;
            if (prefabs == null)
            {
                return "";
            }
            foreach (var data in prefabs)
            {
                if (data != null && data.m_prefab != null)
                {
                    return data.m_prefab.name;
                }
            }
            return "";
        }

        private void AddEntrance(Teleport entrance, List<PlaceSighting> output)
        {
            // Teleports without a target point, or standing inside an interior, are skipped, so
            // only outside entrances are listed.
            if (entrance.m_targetPoint == null || Character.InInterior(entrance.transform.position))
            {
                return;
            }
            var location = Location.GetLocation(entrance.transform.position, false);
            // Detail is the enclosing location's prefab name, or "Dungeon" when no location covers
            // the entrance.
            string dungeon = location != null ? Utils.GetPrefabName(location.gameObject) : "Dungeon";
            Add(output, ObservedPlaceKind.DungeonEntrance, dungeon, entrance.transform.position, null, 1,
                ObservedPlaceCondition.Present, entrance.transform, ObservedPlacePersistence.Permanent);
        }

        // True if the enumeration ran to completion.
        private bool Creatures(Vector3 origin, float radius, int maxCandidates, List<PlaceSighting> output)
        {
            // Characters go through three filters: range, danger rules, then the threat verdict. A
            // real threat is noted in RealThreats before the candidate cap is checked, so the
            // character that meets the cap is still remembered even though this returns false.
            var all = Character.GetAllCharacters();
            if (all == null)
            {
                return true;
            }
            for (int i = 0; i < all.Count; i++)
            {
                var character = all[i];
                if (character == null || character == body)
                {
                    continue;
                }
                var position = character.transform.position;
                // Compares squared distances; example: radius 20 accepts a squared distance up to
                // 400.
                if ((position - origin).sqrMagnitude > radius * radius)
                {
                    continue;
                }
                bool enemy = BaseAI.IsEnemy(body, character);
                if (!ObservedPlaceRules.IsPlaceDanger(character.IsPlayer(), character.IsTamed(), character.IsDead(), enemy,
                        character.GetFaction().ToString()))
                {
                    continue;
                }
                // Visibility is worked out before threat reading because ThreatReader takes it as
                // input.
                bool visible = CanSeeCharacter(character);
                var characterSighting = ThreatReader.Read(
                    body, character, visible, body.Commander, null, -1f);
                var characterVerdict = RealThreatRules.Assess(in characterSighting);
                if (!characterVerdict.CanHarm)
                {
                    continue;
                }
                string kind = ObservedPlaceRules.SanitizeDetail(Utils.GetPrefabName(character.gameObject));
                if (characterVerdict.Real)
                {
                    RealThreats.Note(passTicks, position.x, position.z, kind, characterVerdict.Reason,
                        characterSighting.Distance);
                }
                if (output.Count >= maxCandidates)
                {
                    return false;
                }
                output.Add(new PlaceSighting
                {
                    Kind = ObservedPlaceKind.Danger,
                    Detail = kind,
                    X = position.x, Y = position.y, Z = position.z,
                    Quantity = 1,
                    Condition = ObservedPlaceCondition.Present,
                    Loaded = true,
                    Visible = visible
                });
            }
            return true;
        }

        /// <summary>
        /// Probes up to 24 points: eight directions 45 degrees apart on three rings. Example:
        /// radius 30 gives rings at 8, 16 and 27 m. A point counts as water when the ground there
        /// is more than 0.2 m below sea level.
        /// </summary>
        private void Water(Vector3 origin, float radius, int maxCandidates, List<PlaceSighting> output)
        {
            if (ZoneSystem.instance == null)
            {
                return;
            }
            float level = ZoneSystem.instance.m_waterLevel;
            foreach (float distance in new[] { 8f, 16f, System.Math.Max(8f, radius - 3f) })
            {
                for (int i = 0; i < 8; i++)
                {
                    if (output.Count >= maxCandidates)
                    {
                        return;
                    }
                    // i = 0 points along +z and i = 2 along +x, since sine drives x and cosine
                    // drives z.
                    float angle = i * Mathf.PI / 4f;
                    var probe = new Vector3(origin.x + Mathf.Sin(angle) * distance, level, origin.z + Mathf.Cos(angle) * distance);
                    // GetHeight fails where no heightmap is loaded - do not invent water there.
                    if (!Heightmap.GetHeight(probe, out float ground) || ground >= level - 0.2f)
                    {
                        continue;
                    }
                    var peek = probe + Vector3.up * 0.2f;
                    // Aims 0.2 m above the water surface; any hit at all counts as blocked, unlike
                    // CanSee, which accepts hits on the target.
                    bool visible = !Physics.Linecast(eye, peek, SightMask, QueryTriggerInteraction.Ignore);
                    output.Add(new PlaceSighting
                    {
                        Kind = ObservedPlaceKind.Water,
                        Detail = "",
                        X = probe.x, Y = level, Z = probe.z,
                        Quantity = 1,
                        Condition = ObservedPlaceCondition.Present,
                        Loaded = true,
                        Visible = visible
                    });
                }
            }
        }

        /// <summary>
        /// Loaded is worked out from the sighting's own position, which may lie in another zone
        /// than the body. The object IDs are set only when a ZDO is given.
        /// </summary>
        private void Add(List<PlaceSighting> output, ObservedPlaceKind kind, string detail, Vector3 position,
            ZDO zdo, int quantity, ObservedPlaceCondition condition, Transform target, ObservedPlacePersistence? persistence)
        {
            var sighting = new PlaceSighting
            {
                Kind = kind,
                Detail = ObservedPlaceRules.SanitizeDetail(detail),
                X = position.x, Y = position.y, Z = position.z,
                Quantity = quantity,
                Condition = condition,
                Persistence = persistence,
                Loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position),
                Visible = CanSee(target, position)
            };
            if (zdo != null)
            {
                sighting.ObjectUser = zdo.m_uid.UserID;
                sighting.ObjectId = zdo.m_uid.ID;
            }
            output.Add(sighting);
        }

        /// <summary>
        /// Points within 2.5 m of the eye (6.25 squared) are always visible. Otherwise the ray aims
        /// 0.4 m above the point, and a blocking hit still counts as seen when the hit collider and
        /// the target share a transform hierarchy, either way up.
        /// </summary>
        private bool CanSee(Transform target, Vector3 point)
        {
            var peek = point + Vector3.up * 0.4f;
            if ((peek - eye).sqrMagnitude <= 6.25f)
            {
                return true;
            }
            if (!Physics.Linecast(eye, peek, out var hit, SightMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            return hit.collider != null && (hit.collider.transform.IsChildOf(target) || target.IsChildOf(hit.collider.transform));
        }

        // Aims at the centre point; a hit on the character's own collider still counts as seen.
        private bool CanSeeCharacter(Character character)
        {
            // No close-range shortcut here, unlike CanSee; only the ray result decides.
            var target = character.GetCenterPoint();
            if (!Physics.Linecast(eye, target, out var hit, SightMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            return hit.collider != null && hit.collider.transform.IsChildOf(character.transform);
        }

        // LIST ORDER, not SelectItem() - the latter rolls for entries the game does not drop right now.
        private static int CopyDropNames(DropTable table)
        {
            if (table == null || table.m_drops == null)
            {
                return 0;
            }
            int count = 0;
            foreach (var drop in table.m_drops)
            {
                if (count >= DropBudget)
                {
                    break;
                }
                if (drop.m_item != null)
                {
                    dropNames[count++] = drop.m_item.name;
                }
            }
            return count;
        }

        /// <summary>
        /// Removes trailing digits from the prefab name so numbered variants share one species.
        /// Example: "Beech1" gives "Beech"; a name made only of digits, such as "123", is returned
        /// whole.
        /// </summary>
        private static string TreeSpecies(string objectName)
        {
            string prefab = Utils.GetPrefabName(objectName);
            int end = prefab.Length;
            while (end > 0 && char.IsDigit(prefab[end - 1]))
            {
                end--;
            }
            return end > 0 ? prefab.Substring(0, end) : prefab;
        }

        // IEnumerable<string> over a reused static array, so MineRock strings are not copied per pass.
        private readonly struct ArraySegmentView : IEnumerable<string>
        {
            private readonly string[] source;
            private readonly int count;
            internal ArraySegmentView(string[] source, int count) { this.source = source; this.count = count; }
            /// <summary>
            /// The iterator runs lazily over the shared array, so it has to be used up before the
            /// next CopyDropNames call overwrites dropNames.
            /// </summary>
            public IEnumerator<string> GetEnumerator()
            {
                for (int i = 0; i < count; i++)
                {
                    yield return source[i];
                }
            }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}
