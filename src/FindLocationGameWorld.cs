/*
 * Connects the find-location executor to the running game. Observe fills an observation from the
 * companion's body, AI, map and world state. Walk, Hold, Look and ResetNavigation turn the
 * executor's decisions into AI calls. ReadRecord, WriteRecord and BackupRecord keep the executor's
 * byte record on the companion's ZDO. Instances come only from TryCreate, which requires all four
 * companion components. Writes are limited to the ZDO owner, and Ready also requires no peer
 * connections, sound persistence on body and map, and a living companion.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Game side of the find-location executor: observes the companion, walks it with its own directed walk, and keeps the
    /// find-location record (and a one-time backup) on the companion's ZDO.
    /// </summary>
    internal sealed class FindLocationGameWorld : IFindLocationWorld
    {
        private readonly CompanionHumanoid body;
        private readonly CompanionAI ai;
        private readonly ZNetView view;
        private readonly CompanionMap map;
        private readonly NpcKnownMap known;
        /// <summary>
        /// Zone-loaded test handed to the executor through each observation. It reports false
        /// instead of failing while ZoneSystem is missing, and it probes at y = 0 so height plays
        /// no part.
        /// </summary>
        private readonly Func<float, float, bool> loaded = (x, z) => ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(new Vector3(x, 0f, z));

        private FindLocationGameWorld(CompanionHumanoid body, CompanionAI ai, ZNetView view, CompanionMap map)
        {
            this.body = body;
            this.ai = ai;
            this.view = view;
            this.map = map;
            // One known-map view is built per instance over the companion's map and is reused by
            // every Observe call.
            known = new NpcKnownMap(map);
        }

        internal static FindLocationGameWorld TryCreate(GameObject companion)
        {
            if (companion == null) return null;
            var body = companion.GetComponent<CompanionHumanoid>();
            var ai = companion.GetComponent<CompanionAI>();
            var view = companion.GetComponent<ZNetView>();
            var map = companion.GetComponent<CompanionMap>();
            // A missing component yields null, so callers must handle a companion that cannot run
            // the find-location executor.
            if (body == null || ai == null || view == null || map == null) return null;
            return new FindLocationGameWorld(body, ai, view, map);
        }

        public long WorldId => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
        public string NpcId => view != null && view.IsValid() ? view.GetZDO().GetString("lc_id", "") : "";
        public long Owner => body != null ? body.Commander : 0L;
        public bool Ready => body != null && view != null && view.IsValid() && view.IsOwner() && body.StateReady && !body.PersistenceError && !body.Survival.Failed && map != null && !map.PersistenceError && map.Places != null && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0 && !body.IsDead();

        private static long WorldTicks()
        {
            // Returns -1 whenever the time cannot be read or falls outside the accepted range,
            // giving the executor a single value for no valid time. Otherwise seconds become units
            // of 1e-7 s, so 2.5 s becomes 25,000,000.
            if (ZNet.instance == null) return -1;
            double seconds = ZNet.instance.GetTimeSeconds();
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d || seconds > 9e10) return -1;
            return (long)(seconds * 1e7);
        }

        public void Observe(FindLocationObservation into, float dt, double now)
        {
            // An invalid view clears only Executor. The rest of the reused observation keeps its
            // values from the previous call.
            if (body == null || view == null || !view.IsValid()) { into.Executor = false; return; }
            Vector3 position = body.transform.position;
            into.X = position.x; into.Y = position.y; into.Z = position.z;
            into.Dt = dt; into.Now = now;
            into.Dead = body.IsDead();
            into.InInterior = Character.InInterior(position);
            // Max health is floored at 1 so a zero maximum cannot divide by zero. Stamina instead
            // reports full when its maximum is zero.
            float max = Mathf.Max(1f, body.GetMaxHealth());
            into.Health = Mathf.Clamp01(body.GetHealth() / max);
            into.Stamina = body.GetMaxStamina() > 0f ? Mathf.Clamp01(body.Stamina / body.GetMaxStamina()) : 1f;
            into.InCombat = ai.DungeonInCombat;
            into.Danger = ai.DungeonThreatNear;
            into.Executor = Ready;
            into.PathBlocked = ai.DungeonPathBlocked;
            // The keep-alive lookup is skipped when no leases exist at all. LongTravel is true
            // only for a lease that keeps the world loaded.
            ActiveWorldLease lease = ActiveWorldKeepAlive.AllLeases.Count > 0 ? ActiveWorldKeepAlive.Find(body) : null;
            into.LongTravel = lease != null && lease.KeepLoaded;
            into.Loaded = loaded;
            into.Book = map.Places;
            into.NowTicks = WorldTicks();
            into.Map = known;
            into.Biomes = GameBiomeSource.Instance;
            into.ObserverPasses = map.PlacePasses;
            // Biome stays 0 indoors or when there is no world generator.
            into.BiomeHere = WorldGenerator.instance != null && !into.InInterior ? (uint)WorldGenerator.instance.GetBiome(position.x, position.z, 0.02f, false) : 0U;
        }

        public void Walk(in FindLocationDecision decision, float dt)
        {
            float y = body.transform.position.y;
            // The target height comes from the ground only when the target's zone is loaded and a
            // height is found. Otherwise the companion's own height is kept, so targets in
            // unloaded zones can still be walked toward.
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(new Vector3(decision.X, 0f, decision.Z)) && ZoneSystem.instance.GetGroundHeight(new Vector3(decision.X, 0f, decision.Z), out var ground)) { y = ground; }
            // The final flag tells the directed walk that the companion is heading back.
            ai.DungeonWalk(dt, new Vector3(decision.X, y, decision.Z), decision.StopDistance, decision.Run, decision.Status == FindStatus.Returning);
        }

        public void Hold() => ai.DungeonHold();
        /// <summary>
        /// Looking stands still and asks the map for a place pass, which Observe later passes on as
        /// PlacePasses.
        /// </summary>
        public void Look() { ai.DungeonHold(); map.RequestPlacePass(); }
        public void ResetNavigation() => ai.DungeonResetNavigation();

        public byte[] ReadRecord()
            => view != null && view.IsValid() ? view.GetZDO().GetByteArray("lc_findloc_v1", null) : null;

        public bool WriteRecord(byte[] bytes)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || bytes == null || bytes.Length == 0) return false;
            var zdo = view.GetZDO();
            zdo.Set("lc_findloc_v1", bytes);
            // Success is confirmed by reading the value back and comparing it, not by the Set
            // call. Null, empty or non-owner writes return false without touching the ZDO.
            return FindLocationCodec.Same(bytes, zdo.GetByteArray("lc_findloc_v1", null));
        }

        public void BackupRecord(byte[] bytes)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || bytes == null) return;
            var zdo = view.GetZDO();
            // The backup is written only when none exists, so it keeps the first record handed in.
            // An empty array still counts as a record here.
            if (zdo.GetByteArray("lc_findloc_backup_v1", null) == null) zdo.Set("lc_findloc_backup_v1", bytes);
        }

        public void Status(string text)
        {
            // Empty text leaves the previous status in place.
            if (body != null && !string.IsNullOrEmpty(text)) body.Status = text;
        }

        public void Hint(CampaignHint hint, string detail)
        {
            // Campaign hints are mapped to status kinds with the dungeon world's mapping.
            if (body != null) CompanionStatusReporter.Note(body, DungeonGameWorld.ToKind(hint), detail);
        }
    }
}
