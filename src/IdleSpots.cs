using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The places around an idle companion's post worth a look or a sit: crafting stations,
    /// chests, fires and garden crops of the built pieces within the idle radius. The scan is
    /// kept for a few seconds and redone when the post moves or the radius changes. A looked-at
    /// spot is left alone for the hold its visit set.
    /// </summary>
    internal sealed class IdleSpots
    {
        /// <summary>Seconds a scan stays good while the post stays put.</summary>
        private const double RescanSeconds = 5.0;
        /// <summary>Metres the post may move before the scan is redone.</summary>
        private const float MovedMeters = 4f;
        private const float Reach = 2.5f;
        private const float SightUp = 0.3f;
        private const int MaximumSpots = 64;

        private readonly CompanionHumanoid body;
        private readonly List<IdleLookTarget> spots = new List<IdleLookTarget>();
        private readonly Dictionary<ZDOID, double> visitedUntil = new Dictionary<ZDOID, double>();
        private readonly List<Piece> pieces = new List<Piece>();
        private Vector3 scannedAt;
        private float scannedRadius = -1f;
        private double scannedTime = double.NegativeInfinity;

        internal IdleSpots(CompanionHumanoid body)
        {
            this.body = body;
        }

        internal void Refresh(Vector3 reference, float radius, double now)
        {
            if (scannedRadius == radius && now - scannedTime < RescanSeconds && now >= scannedTime
                && Vector3.Distance(scannedAt, reference) <= MovedMeters)
                return;
            scannedAt = reference;
            scannedRadius = radius;
            scannedTime = now;
            spots.Clear();
            pieces.Clear();
            Piece.GetAllPiecesInRadius(reference, radius, pieces);
            for (int i = 0; i < pieces.Count && spots.Count < MaximumSpots; i++)
            {
                Piece piece = pieces[i];
                if (piece == null || !piece.gameObject.activeInHierarchy) continue;
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                if (!TryKind(piece, out IdleLookKind kind, out WorkTargetKind approach, out bool burning)) continue;
                spots.Add(new IdleLookTarget(view.GetZDO().m_uid, view.transform, piece.transform.position,
                    Reach, SightUp, approach, kind, burning));
            }
            pieces.Clear();
            // Visits that ran out are forgotten, so the book stays as small as the spots.
            var expired = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, double> pair in visitedUntil)
                if (pair.Value <= now) expired.Add(pair.Key);
            foreach (ZDOID id in expired) visitedUntil.Remove(id);
        }

        private static bool TryKind(Piece piece, out IdleLookKind kind, out WorkTargetKind approach, out bool burning)
        {
            burning = false;
            Fireplace fire = piece.GetComponent<Fireplace>();
            if (fire != null) { kind = IdleLookKind.Fire; approach = WorkTargetKind.Fire; burning = fire.IsBurning(); return true; }
            if (piece.GetComponent<Container>() != null) { kind = IdleLookKind.Chest; approach = WorkTargetKind.Chest; return true; }
            if (piece.GetComponent<CraftingStation>() != null) { kind = IdleLookKind.Station; approach = WorkTargetKind.Machine; return true; }
            if (piece.GetComponent<Plant>() != null) { kind = IdleLookKind.Garden; approach = WorkTargetKind.Machine; return true; }
            kind = IdleLookKind.Station; approach = WorkTargetKind.Machine;
            return false;
        }

        private bool Visited(in IdleLookTarget spot, double now)
            => visitedUntil.TryGetValue(spot.Id, out double until) && until > now;

        /// <summary>Whether any spot still standing is free to be looked at.</summary>
        internal bool HasLook(Vector3 self, double now)
        {
            for (int i = 0; i < spots.Count; i++)
                if (spots[i].Root != null && !Visited(spots[i], now)) return true;
            return false;
        }

        /// <summary>
        /// Picks a free spot: the free ones are ordered nearest first and pick (0 to 1) chooses
        /// among them, so a low roll walks to a near spot.
        /// </summary>
        internal bool TryPickLook(Vector3 self, double now, double pick, out IdleLookTarget target)
        {
            var free = new List<IdleLookTarget>();
            for (int i = 0; i < spots.Count; i++)
                if (spots[i].Root != null && !Visited(spots[i], now)) free.Add(spots[i]);
            if (free.Count == 0) { target = default; return false; }
            free.Sort((a, b) => (a.Position - self).sqrMagnitude.CompareTo((b.Position - self).sqrMagnitude));
            int index = (int)(Mathf.Clamp01((float)pick) * free.Count);
            target = free[Mathf.Clamp(index, 0, free.Count - 1)];
            return true;
        }

        /// <summary>The nearest burning fire to the reference, marked as a place to sit by.</summary>
        internal bool TryNearestBurning(Vector3 reference, out IdleLookTarget target)
        {
            target = default;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < spots.Count; i++)
            {
                IdleLookTarget spot = spots[i];
                if (!spot.Burning || spot.Root == null) continue;
                float d = (spot.Position - reference).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                target = new IdleLookTarget(spot.Id, spot.Root, spot.Position, spot.Reach, spot.SightUp,
                    spot.Approach, spot.Kind, true, true);
                found = true;
            }
            return found;
        }

        /// <summary>The spot is left alone for hold seconds from now.</summary>
        internal void NoteVisited(in IdleLookTarget target, double now, double hold)
        {
            if (double.IsNaN(hold) || hold <= 0d) return;
            visitedUntil[target.Id] = now + hold;
        }

        internal string Summary
        {
            get
            {
                int fires = 0, chests = 0, stations = 0, gardens = 0;
                foreach (IdleLookTarget spot in spots)
                {
                    switch (spot.Kind)
                    {
                        case IdleLookKind.Fire: fires++; break;
                        case IdleLookKind.Chest: chests++; break;
                        case IdleLookKind.Garden: gardens++; break;
                        default: stations++; break;
                    }
                }
                return spots.Count.ToString(CultureInfo.InvariantCulture) + " (stations " + stations + ", chests " + chests
                    + ", fires " + fires + ", gardens " + gardens + "), visited " + visitedUntil.Count;
            }
        }
    }
}
