using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>A chosen work site: its point, the trees counted there and its distance.</summary>
    internal readonly struct FarSite
    {
        /// <summary>
        /// Y is the mean height of the wood sources within 20 m of the point, or the search
        /// origin's height when there are none.
        /// </summary>
        internal Vector3 Point { get; }

        internal int Trees { get; }

        internal float Distance { get; }

        internal FarSite(Vector3 point, int trees, float distance)
        {
            Point = point;
            Trees = trees;
            Distance = distance;
        }
    }
}
