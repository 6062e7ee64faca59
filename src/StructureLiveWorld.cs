/*
 * Reads the live game world around a point into a StructureModel, and reads structural support
 * from placed pieces. Capture gathers up to MaximumPieces networked pieces with id, prefab name,
 * pose, health and support; AddSolids then adds up to MaximumSolids static non-piece colliders as
 * world boxes. Support comes from WearNTear's non-public GetSupport through reflection, looked up
 * once; when that method is missing or does not return float, every support read fails. The
 * collider and piece buffers are static and reused by each call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class StructureLiveWorld
    {
        private static readonly MethodInfo GetSupportMethod = typeof(WearNTear).GetMethod("GetSupport", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// OverlapSphereNonAlloc fills at most these 256 slots, so further colliders in range are
        /// not seen.
        /// </summary>
        private static readonly Collider[] solidBuffer = new Collider[256];
        private static readonly List<Piece> pieceBuffer = new List<Piece>(168);
        internal const int MaximumPieces = 160;
        internal const int MaximumSolids = 64;

        internal static bool SupportApiPresent
        {
            get
            {
                return GetSupportMethod != null && GetSupportMethod.ReturnType == typeof(float);
            }
        }

        /// <summary>
        /// On a NaN or infinite result this returns false, but support still holds the raw value.
        /// </summary>
        internal static bool TryReadSupport(WearNTear wear, out float support)
        {
            support = 0f;
            if (wear == null || !SupportApiPresent)
            {
                return false;
            }
            try
            {
                support = (float)GetSupportMethod.Invoke(wear, null);
                return !float.IsNaN(support) && !float.IsInfinity(support);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Present is set false only for a null wear. An unreadable support returns false with just
        /// Id filled in.
        /// </summary>
        internal static bool TryObserve(WearNTear wear, string id, out StructureObservation observation)
        {
            observation = new StructureObservation { Id = id };
            if (wear == null)
            {
                observation.Present = false;
                return false;
            }
            float support;
            if (!TryReadSupport(wear, out support))
            {
                return false;
            }
            StructureMaterialProperties material = StructureMaterialTable.Get(wear.m_materialType);
            observation.Support = support;
            observation.MinSupport = material.MinSupport;
            observation.MaxSupport = material.MaxSupport;
            // Written as not-less-than, so support exactly at MinSupport counts as supported:
            // minimum 5 and support 5 give true.
            observation.HaveSupport = !(support < material.MinSupport);
            observation.HealthRatio = wear.GetHealthPercentage();
            return true;
        }

        internal static string PrefabName(GameObject go)
        {
            // Strips the (Clone) suffix Unity adds to instantiated objects, so wood_wall(Clone)
            // matches the catalog key wood_wall.
            return go.name.Replace("(Clone)", string.Empty).Trim();
        }

        /// <summary>
        /// A model is returned in every case; if gathering pieces throws, it comes back empty and
        /// without solids. Pieces beyond MaximumPieces, pieces without a valid ZNetView, and pieces
        /// whose id is in ignore are left out.
        /// </summary>
        internal static StructureModel Capture(Vector3 center, float radius, IStructureCatalog catalog, ICollection<string> ignore = null)
        {
            StructureModel model = new StructureModel(catalog, new StructureLiveTerrain());
            pieceBuffer.Clear();
            try
            {
                Piece.GetAllPiecesInRadius(center, radius, pieceBuffer);
            }
            catch (Exception)
            {
                return model;
            }
            int count = 0;
            foreach (Piece piece in pieceBuffer)
            {
                if (piece == null || count >= MaximumPieces)
                {
                    continue;
                }
                ZNetView view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // The ZDO uid string serves as the piece id and is what ignore is checked against.
                string id = view.GetZDO().m_uid.ToString();
                if (ignore != null && ignore.Contains(id))
                {
                    continue;
                }
                StructurePiece item = new StructurePiece(id, PrefabName(piece.gameObject), new StructureVec3(piece.transform.position.x, piece.transform.position.y, piece.transform.position.z), new StructureQuat(piece.transform.rotation.x, piece.transform.rotation.y, piece.transform.rotation.z, piece.transform.rotation.w)) { Existing = true };
                WearNTear wear = piece.GetComponent<WearNTear>();
                if (wear != null)
                {
                    // Support is set only when it can be read, so a piece without WearNTear or
                    // with an unreadable support keeps the default ObservedSupport.
                    item.HealthRatio = wear.GetHealthPercentage();
                    float support;
                    if (TryReadSupport(wear, out support))
                    {
                        item.ObservedSupport = support;
                    }
                }
                model.Pieces.Add(item);
                count++;
            }
            AddSolids(model, center, radius);
            return model;
        }

        private static void AddSolids(StructureModel model, Vector3 center, float radius)
        {
            int found;
            try
            {
                found = Physics.OverlapSphereNonAlloc(center, radius, solidBuffer, LayerMask.GetMask("Default", "static_solid", "Default_small"));
            }
            catch (Exception)
            {
                return;
            }
            int added = 0;
            for (int index = 0; index < found && added < MaximumSolids; index++)
            {
                Collider collider = solidBuffer[index];
                // Triggers, rigidbody parts and anything under a building piece or character are
                // excluded, leaving static world geometry.
                if (collider == null || collider.isTrigger || collider.attachedRigidbody != null || collider.GetComponentInParent<WearNTear>() != null || collider.GetComponentInParent<Piece>() != null || collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                // collider.bounds is a world axis-aligned box, so solids carry no rotation.
                Bounds bounds = collider.bounds;
                if (bounds.size.x <= 0f || bounds.size.y <= 0f || bounds.size.z <= 0f)
                {
                    continue;
                }
                // Ids come from the added count, as solid0, solid1 and so on, and are stable only
                // within one capture.
                model.Solids.Add(new StructureSolid { Id = "solid" + added.ToString(), Center = new StructureVec3(bounds.center.x, bounds.center.y, bounds.center.z), Size = new StructureVec3(bounds.size.x, bounds.size.y, bounds.size.z) });
                added++;
            }
        }
    }
}
