/*
 * Adapts the companion builder to engine-facing interfaces through nested types that read and
 * change state on the owning CompanionBuilding. FortTerrain answers terrain, water,
 * build-permission and obstruction queries at an x,z point, each one first resolving ground
 * height. StructureDriver starts, ticks, reports and cancels a structure order through the owner's
 * session and plan. DeathWorld lets a passive build check see whether plan parts are loaded and
 * confirm placed pieces by their ZDO id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using BepInEx;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionBuilding : MonoBehaviour
    {
        /// <summary>
        /// The TryGet result is ignored, and x is passed straight to CompanionLocalization.Text as
        /// its Russian and English pair.
        /// </summary>
        internal static string FarmManagementText(string key) { FarmTexts.Entry x; FarmManagementTexts.TryGet(key, out x); return CompanionLocalization.Text(key, x.Ru, x.En); }
        private sealed class FortTerrain : IBaseFortTerrain
        {
            public bool TryGround(float x, float z, out float y) { return Ground(new Vector3(x, 0f, z), out y); }
            /// <summary>
            /// A point with no ground is never water; otherwise it is water when liquid stands
            /// above ground minus a 0.05 tolerance, or when it is lava.
            /// </summary>
            public bool IsWater(float x, float z) { float y; return Ground(new Vector3(x, 0f, z), out y) && (Floating.GetLiquidLevel(new Vector3(x, y, z), 0f, LiquidType.All) > y - 0.05f || ZoneSystem.instance.IsLava(new Vector3(x, y, z), false)); }
            /// <summary>
            /// Building needs ground, private-area access, a position outside no-build locations,
            /// and a position that is not in an interior.
            /// </summary>
            public bool CanBuild(float x, float z) { float y; if (!Ground(new Vector3(x, 0f, z), out y)) return false; Vector3 v = new Vector3(x, y, z); return PrivateArea.CheckAccess(v, 0f, false, false) && !Location.IsInsideNoBuildLocation(v) && !Character.InInterior(v); }
            /// <summary>
            /// One buffer is shared by every instance, so overlaps beyond 16 colliders are not
            /// examined.
            /// </summary>
            private static readonly Collider[] hits = new Collider[16];
            /// <summary>
            /// No ground counts as blocked. The probe is a 0.7 radius sphere centred 1.2 above
            /// ground, and it ignores triggers, colliders with a rigidbody and anything inside a
            /// Character.
            /// </summary>
            public bool IsBlocked(float x, float z) { float y; if (!Ground(new Vector3(x, 0f, z), out y)) return true; int n = Physics.OverlapSphereNonAlloc(new Vector3(x, y + 1.2f, z), .7f, hits, LayerMask.GetMask("Default", "static_solid")); for (int i = 0; i < n; i++) { var c = hits[i]; if (c != null && !c.isTrigger && c.attachedRigidbody == null && c.GetComponentInParent<Character>() == null) return true; } return false; }
        }
        private sealed class OwnDesign { internal string PlanId = "", PlannedPrefab = ""; internal int PartIndex = -1; internal readonly List<StructureObstacleOwnPart> Batch = new List<StructureObstacleOwnPart>(), Design = new List<StructureObstacleOwnPart>(); }
        private sealed class StructureDriver : IBuildStructureDriver
        {
            readonly CompanionBuilding owner;
            public StructureDriver(CompanionBuilding owner) { this.owner = owner; }
            public BuildStructureProgress Begin(BuildStructureRequest request)
            {
                var p = Player.m_localPlayer;
                // While a session is open, a request with the same non-empty campaign id
                // re-attaches and gets its progress; any other request, including an empty id, is
                // refused as Busy.
                if (owner.session != null && !owner.session.IsTerminal) return owner.session.CampaignId == (request.CampaignId ?? "") && request.CampaignId != "" ? owner.Progress() : BuildStructureProgress.Of(BuildStructureState.Blocked, BuildStructureBlock.Busy, "another structure is open", 0, 0);
                if (p == null) return BuildStructureProgress.Of(BuildStructureState.Blocked, BuildStructureBlock.Interrupted, "no commander", 0, 0);
                owner.OrderStructure(p, request);
                return owner.Progress();
            }
            public BuildStructureProgress Tick(float dt)
            {
                var p = owner.Progress();
                // Each tick puts the body back into Build mode if it has drifted, but only where
                // it can interact locally.
                if (owner.StructureActive && owner.body != null && owner.body.Mode != CompanionMode.Build && owner.body.CanInteractLocally()) owner.body.Command(CompanionMode.Build);
                return p;
            }
            public BuildStructureProgress Status() { return owner.Progress(); }
            public void Cancel(string reason) { owner.Cancel(); }
            public bool IsSafeToLeave { get { return owner.plan == null || !owner.plan.HasUnresolvedOperations; } }
        }
        private sealed class DeathWorld : IPassiveBuildWorld
        {
            readonly CompanionBuilding owner;
            internal DeathWorld(CompanionBuilding owner) { this.owner = owner; }
            public string InventoryHash() { return owner.InventoryHash(); }
            /// <summary>
            /// The index must be valid in owner.plan.Parts; a part is observable only while its
            /// zone is loaded.
            /// </summary>
            public bool Observable(int index) { return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(Position(owner.plan.Parts[index])); }
            /// <summary>
            /// Reports at most one piece, returning 1 with its ZDO uid string, or 0 with an empty
            /// id.
            /// </summary>
            public int CountMarkedPieces(int index, out string objectId)
            {
                objectId = "";
                Piece p = owner.FindPiece(index);
                if (p == null) return 0;
                objectId = p.GetComponent<ZNetView>().GetZDO().m_uid.ToString();
                return 1;
            }
            public bool VerifyPiece(int index, string objectId)
            {
                Piece p = owner.FindPiece(index);
                string reason;
                // Succeeds only if the piece has the same uid and passes VerifyExisting; the
                // failure reason is discarded.
                return p != null && p.GetComponent<ZNetView>().GetZDO().m_uid.ToString() == objectId && owner.VerifyExisting(owner.plan.Parts[index], p, out reason);
            }
        }
        private enum PreviewOutcome { Admitted, Refused, Rejected, AuthorityLost }
    }
}
