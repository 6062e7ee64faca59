/*
 * Declares an internal struct that bundles one probe's hit flag, an ObstacleFacts value, and Unity
 * references to the hit collider, component and root object. It also carries landing, run-up,
 * headroom, ground-shape and way measurements.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal struct ObstacleProbeResult
    {
        public bool Hit;
        public ObstacleFacts Facts;
        /// <summary>
        /// These are Unity object references, and a default result has all three set to null. A
        /// destroyed object also compares equal to null through Unity's overloaded equality.
        /// </summary>
        public Collider Collider;
        public Component Source;
        public GameObject Root;
        public Vector3 NearPoint;
        public Vector3 FarPoint;
        public Vector3 LandingPoint;
        public bool LandingKnown;
        public bool LandingSupported;
        public bool LandingHazard;
        public float LandingHeightDelta;
        public float LandingEdgeDrop;
        public float LandingLiquidDepth;
        public float LandingSlopeDegrees;
        public bool RunUpClear;
        public bool HeadroomClear;
        public GroundShape Shape;
        public float ShapeMetres;
        public float ShapeLength;
        public bool HaveWay;
        public Vector3 WayLip;
        public Vector3 WayDir;
    }
}
