/*
 * Bundles one work target as an immutable value: its identifier, transform, position, ground
 * height, three distance values and kind.
 */
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal readonly struct WorkTarget
    {
        internal readonly ZDOID Id;
        internal readonly Transform Root;
        internal readonly Vector3 Position;
        internal readonly float GroundY;
        internal readonly float Reach;
        internal readonly float LegacyStop;
        internal readonly float SightUp;
        internal readonly WorkTargetKind Kind;

        internal WorkTarget(ZDOID id, Transform root, Vector3 position, float groundY, float reach, float legacyStop, float sightUp, WorkTargetKind kind)
        {
            // Each argument is copied straight into the field of the same name, with no check, so
            // a null root is stored as given.
            Id = id; Root = root; Position = position; GroundY = groundY; Reach = reach;
            LegacyStop = legacyStop; SightUp = sightUp; Kind = kind;
        }
    }
}
