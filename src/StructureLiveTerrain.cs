/*
 * Supplies ground height to the structure model from the game's ZoneSystem, returning -10000 when
 * no zone system exists, the query finds no height, or it throws.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal sealed class StructureLiveTerrain : IStructureTerrain
    {
        public float HeightAt(float x, float z)
        {
            try
            {
                float terrain;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out terrain))
                {
                    return terrain;
                }
            }
            catch (Exception)
            {
            }
            return -10000f;
        }
    }
}
