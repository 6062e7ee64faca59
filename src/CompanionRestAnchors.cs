/*
 * Keeps a remembered list of rest anchor records, saved to a ZDO through RestAnchorCodec, together
 * with the currently selected anchor. TryDestination rescans through ICompanionRestWorld at most
 * every 2 s. It keeps the previous selection if the same source is still found, and otherwise
 * picks the best-ranked record. MarkSelectedUnreachable excludes a source for 60 s, with at most 8
 * exclusions. Tick must run for the scan, heat and exclusion timers to advance. Loading happens in
 * two steps: PrepareLoad decodes, and CommitLoad replaces the state.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>Bounded physical rest anchors for companions.</summary>
internal sealed class CompanionRestAnchors
{
    internal const string StateKey = "lc_rest_anchors_v1";
    readonly CompanionHumanoid body;
    readonly ICompanionRestWorld world;
    /// <summary>
    /// Only remembered is saved; current holds the result of the latest scan.
    /// </summary>
    readonly List<RestAnchorRecord> remembered = new(8);
    readonly List<RestAnchorRecord> current = new(8);
    RestAnchorRecord selected;
    /// <summary>
    /// refresh and heatRefresh count down to the next scan and the next heat probe. clock is the
    /// running time that unreachable entries are compared against; CommitLoad does not reset it.
    /// </summary>
    float refresh, heatRefresh, clock;
    bool overlapHeat;
    /// <summary>
    /// Identifies a source by its user and id, with an expiry time measured on clock.
    /// </summary>
    readonly struct UnreachableSource
    {
        internal readonly long User; internal readonly uint Id; internal readonly float Until;
        internal UnreachableSource(long user, uint id, float until) { User = user; Id = id; Until = until; }
    }
    readonly List<UnreachableSource> unreachable = new(MaximumUnreachable);
    internal const float UnreachableSeconds = 60f;
    const int MaximumUnreachable = 8;
    internal string Summary { get; private set; } = PluginText.T("survival.a_functional_resting_place_has_not_been_observed");
    internal string ScanDiagnostics => world.Diagnostics;

    internal CompanionRestAnchors(CompanionHumanoid body) : this(body, new NativeCompanionRestWorld(body)) { }

    internal CompanionRestAnchors(CompanionHumanoid body, ICompanionRestWorld world)
    {
        this.body = body;
        this.world = world;
    }

    /// <summary>
    /// Decodes against the world, NPC and commander identities without touching the current state.
    /// </summary>
    internal bool PrepareLoad(ZDO zdo, out List<RestAnchorRecord> loaded) =>
        RestAnchorCodec.TryDecode(
            zdo.GetByteArray(StateKey), world.World,
            world.Npc, world.Commander, out loaded);

    internal void CommitLoad(List<RestAnchorRecord> loaded)
    {
        remembered.Clear();
        remembered.AddRange(loaded);
        current.Clear();
        selected = null;
        // Zeroed timers make the next TryDestination and HasPhysicalHeat calls probe at once.
        refresh = heatRefresh = 0f;
        overlapHeat = false;
        unreachable.Clear();
        Summary = remembered.Count == 0 ? PluginText.T("survival.there_are_no_resting_places_in_memory") : PluginText.T("survival.the_saved_places_need_a_current_physical_check");
    }

    internal byte[] Capture() =>
        RestAnchorCodec.Encode(world.World, world.Npc, world.Commander, remembered);
    internal void Save(ZDO zdo, byte[] bytes) => zdo.Set(StateKey, bytes);

    internal void Tick(float dt)
    {
        // The floor of -1 stops a long gap from piling up; any value at or below zero triggers the
        // probe.
        refresh = Math.Max(-1f, refresh - dt);
        heatRefresh = Math.Max(-1f, heatRefresh - dt);
        clock += dt;
    }

    internal bool HasUnreachable =>
        unreachable.Exists(entry => entry.Until > clock);

    bool IsUnreachable(RestAnchorRecord record)
    {
        foreach (UnreachableSource source in unreachable)
        {
            if (source.Until > clock && source.User == record.SourceUser &&
                source.Id == record.SourceId) { return true; }
        }
        return false;
    }

    internal void MarkSelectedUnreachable()
    {
        if (selected == null) { return; }
        unreachable.RemoveAll(entry => entry.Until <= clock);
        // Expired entries are pruned first; if 8 are still active, the oldest is dropped. For
        // example, marking at clock 100 excludes the source until 160.
        if (unreachable.Count >= MaximumUnreachable) { unreachable.RemoveAt(0); }
        unreachable.Add(new UnreachableSource(
            selected.SourceUser, selected.SourceId, clock + UnreachableSeconds));
        selected = null;
        // Zeroing refresh makes the next TryDestination call rescan without this source.
        refresh = 0f;
        Summary = PluginText.T("survival.the_known_resting_place_is_unreachable_the_path");
    }
    internal bool HasPhysicalHeat
    {
        get
        {
            // The world is probed at most every 0.2 s; between probes the cached result is
            // returned.
            if (heatRefresh <= 0f) { overlapHeat = world.ObserveHeatOverlap(); heatRefresh = .2f; }
            return overlapHeat;
        }
    }

    internal bool TryDestination(out Vector3 destination, out string reason)
    {
        destination = body.transform.position;
        if (refresh <= 0f)
        {
            current.Clear();
            world.Collect(current, remembered, selected, out bool boundsCapped, out string diagnostics);
            // Every scanned record is merged into memory before the unreachable filter runs, so
            // blocked places are still remembered.
            foreach (RestAnchorRecord record in current) { RestAnchorRules.Remember(remembered, record); }
            // True when at least one record was dropped. Summary reports unreachability only when
            // nothing usable remained.
            bool hadOnlyUnreachable = current.RemoveAll(IsUnreachable) > 0;
            RestAnchorRecord next = null;
            foreach (RestAnchorRecord record in current)
            {
                // If the previous source is still present, it is kept, even when another record
                // would score higher.
                if (selected != null && selected.SameSource(record)) { next = record; break; }
            }
            if (next == null)
            {
                float best = float.NegativeInfinity;
                foreach (RestAnchorRecord record in current)
                {
                    double distanceSq = RestAnchorRules.DistanceSquared(body.transform.position.x, body.transform.position.y,
                        body.transform.position.z, record.X, record.Y, record.Z);
                    // The score comes from the shelter flag, distance and comfort, with comfort
                    // fixed at 1 for open fires. Because only a strictly higher score wins, ties
                    // keep the earlier record.
                    float score = RestAnchorRules.Rank(record.Sheltered, (float)Math.Sqrt(distanceSq),
                        record.Sheltered ? world.ComfortLevel(record) : 1);
                    if (next == null || score > best) { best = score; next = record; }
                }
            }
            selected = next;
            // Until the next scan, repeated calls return the same selection and Summary.
            refresh = 2f;
            Summary = next != null
                ? next.Sheltered
                    ? PluginText.T("survival.a_local_warm_shelter_is_confirmed_a_physical")
                    : PluginText.T("survival.a_burning_campfire_under_the_open_sky_is")
                : hadOnlyUnreachable
                    ? PluginText.T("survival.the_known_resting_place_is_unreachable_the_path")
                    : boundsCapped ? PluginText.T("survival.the_local_rest_survey_is_limited_a_safe_place_is")
                    : diagnostics;
        }
        reason = Summary;
        if (selected == null) { return false; }
        // On a false return, the destination stays the companion's own position.
        destination = new Vector3(selected.X, selected.Y, selected.Z);
        return true;
    }

    internal bool SelectedSheltered => selected != null && selected.Sheltered;
    internal bool HasSelection => selected != null;

    internal bool TryFirePosition(out Vector3 position)
    {
        position = default;
        return selected != null && world.TryFirePosition(selected, out position);
    }

    /// <summary>
    /// Arrival means being on the ground, not swimming, and within 0.75 m (squared distance at most
    /// 0.5625).
    /// </summary>
    internal bool PhysicallyArrived =>
        selected != null && body.IsOnGround() && !body.IsSwimming() &&
        RestAnchorRules.DistanceSquared(body.transform.position.x, body.transform.position.y, body.transform.position.z,
            selected.X, selected.Y, selected.Z) <= .75f * .75f;
}
