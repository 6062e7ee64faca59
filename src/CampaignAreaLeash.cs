/*
 * Frames the local simulation area around the network reference position and measures how far
 * inside it a point lies. TryFrame reads the reference x/z and the synced near distance; Clearance
 * passes them to ActiveAreaLeash, giving NaN without a frame. KeepAliveHolds separately reports a
 * body's keep-loaded lease.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CampaignAreaLeash
    {
        internal static bool TryFrame(out float refX, out float refZ, out int near, out bool classic)
        {
            // Out values are set before any early return; a failed frame reports near 2 and
            // non-classic.
            refX = refZ = 0f; near = 2; classic = false;
            ZNet net = ZNet.instance;
            if (net == null || ZNetScene.instance == null) return false;
            Vector3 reference = net.GetReferencePosition();
            // A non-finite reference refuses the frame rather than feeding it on.
            if (float.IsNaN(reference.x) || float.IsInfinity(reference.x)
                || float.IsNaN(reference.z) || float.IsInfinity(reference.z)) return false;
            SimulationDistance distance = net.GetSyncedSimulationDistance();
            refX = reference.x; refZ = reference.z;
            near = distance.NearSimulationDistance; classic = distance.IsClassic;
            return true;
        }
        internal static float Clearance(float x, float z)
        {
            return TryFrame(out float refX, out float refZ, out int near, out bool classic)
                ? ActiveAreaLeash.Clearance(refX, refZ, near, classic, x, z)
                : float.NaN;
        }
        internal static bool Reachable(float x, float z)
        {
            float clearance = Clearance(x, z);
            // No frame means unreachable; otherwise clearance must be at least 14, e.g. 10 gives
            // false.
            return !float.IsNaN(clearance) && clearance >= 14f;
        }
        internal static bool KeepAliveHolds(CompanionHumanoid body)
        {
            // No body, no leases, or a faulted or killed keep-alive gives false without a lookup.
            if (body == null || ActiveWorldKeepAlive.AllLeases.Count == 0
                || ActiveWorldKeepAlive.Faulted || ActiveWorldKeepAlive.Killed) return false;
            ActiveWorldLease lease = ActiveWorldKeepAlive.Find(body);
            return lease != null && lease.KeepLoaded;
        }
    }
}
