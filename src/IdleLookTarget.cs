using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// A piece an idle companion may walk over to look at or sit by, with the approach data that
    /// turns it into a work target.
    /// </summary>
    internal readonly struct IdleLookTarget
    {
        internal readonly ZDOID Id;
        internal readonly Transform Root;
        internal readonly Vector3 Position;
        internal readonly float GroundY;
        internal readonly float Reach, LegacyStop, SightUp;
        internal readonly WorkTargetKind Approach;
        internal readonly IdleLookKind Kind;
        internal readonly bool Burning;
        // Marks a fire used as a place to sit; ToWorkTarget drops it.
        internal readonly bool SitFire;

        internal IdleLookTarget(ZDOID id, Transform root, Vector3 position, float reach, float sightUp,
            WorkTargetKind approach, IdleLookKind kind, bool burning, bool sitFire = false)
        {
            Id = id;
            Root = root;
            Position = position;
            // The ground height is fixed at construction from the position's y.
            GroundY = position.y;
            Reach = reach;
            // Half a metre short of reach, but never under 1.5 m. For example, reach 3 gives 2.5,
            // and reach 1.8 gives 1.5.
            LegacyStop = Mathf.Max(1.5f, reach - 0.5f);
            SightUp = sightUp;
            Approach = approach;
            Kind = kind;
            Burning = burning;
            SitFire = sitFire;
        }

        // Approach plumbing only: the look-over is still marked with its own kind in the diagnostics.
        internal WorkTarget ToWorkTarget()
        {
            // Kind, Burning and SitFire are not carried into the work target.
            return new WorkTarget(Id, Root, Position, GroundY, Reach, LegacyStop, SightUp, Approach);
        }

        public override string ToString()
        {
            // Invariant culture with one decimal, so the position prints with a decimal point
            // whatever the host locale.
            return Kind.ToString() + "@" + Position.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
