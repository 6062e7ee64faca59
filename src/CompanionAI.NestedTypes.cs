/*
 * Declares the static look-up tables, layer masks and small private state holders used by the
 * CompanionAI partial class, plus ShoreProbe, the world-backed IShoreProbe. The masks built with
 * LayerMask.GetMask are computed once, when the class loads. The others start at -1. ShoreProbe
 * keeps its owning CompanionAI so it can use the owner's height and call its MvDepthAt.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
public sealed partial class CompanionAI : BaseAI {
  private static int solidsMask = -1;
  private static readonly float[] OrdinarySteps = new float[] { 2f, 1.5f };

  private static int characterLayers = -1;

  /// <summary>
  /// Being static, this one 16-slot hit buffer is shared by every CompanionAI instance.
  /// </summary>
  private static readonly RaycastHit[] sightHits = new RaycastHit[16];

  private static readonly float[] GroupSideDegrees = new float[] { 45f, -45f, 80f, -80f };

  private static readonly AutoWorkKind[] AdvisorKinds = new[] {
      AutoWorkKind.Rest, AutoWorkKind.Deposit,
      AutoWorkKind.GatherWood, AutoWorkKind.GatherStone, AutoWorkKind.CookStock, AutoWorkKind.Fish,
      AutoWorkKind.Refuel, AutoWorkKind.TendSmelter, AutoWorkKind.Collect,
      AutoWorkKind.RepairBase,
      AutoWorkKind.KeepStock };

  /// <summary>
  /// Covers the same four layers as RockSolidMask, plus terrain.
  /// </summary>
  private static readonly int TerrainGaitMask = LayerMask.GetMask("Default",
      "static_solid", "Default_small", "piece", "terrain");

  /// <summary>
  /// Holds one advisor scan's working data between uses: the sources read, the facts gathered, the
  /// scan centre, and its index, count and pieces-read markers.
  /// </summary>
  private sealed class AdvisorScanState {
    internal WorkSources Read;
    internal WorkAdvisorFacts Facts = new WorkAdvisorFacts();
    internal Vector3 Center;
    internal int Index;
    internal int Count;
    internal bool PiecesRead;
  }


  private sealed class ForestrySlot {
    internal ForestryTree Tree;
    internal ForestrySpecies Species;
    internal FarmSeedDef Def;
    internal int Attempts;
  }

  private struct BossBlockLatch {
    internal bool Active, Launched;
    internal Attack Attack;
    internal Character Attacker;
    internal float StartAt, EndAt;
    internal float Uncertainty, RaisedAt;
    internal int Hits;
  }

  private struct GuardView {
    internal GuardUrgency Urgency;
    internal bool Peril;
  }

  private enum LadPhase : byte { None, Approach }

  internal enum MvJumpResult : int { Jumped, Refused, NotOnGround, Tired }

  private enum ObsPhase : byte {
    None, RunUp, Charge, Flight, BreakWait, WayBuild, RockBreak, Fill, Drop
  }

  private struct SwimReachEntry {
    internal Vector3 Target;
    internal float At;
    internal SwimReach Reach;
  }

  /// <summary>
  /// Offsets start at zero and then widen alternately to each side: +20, -20, +40, -40.
  /// </summary>
  private static readonly float[] FollowWatchFan = new float[] { 0f, 20f, -20f, 40f, -40f };

  private static int nearLineMask = -1;

  private static readonly float[] JumpLinkBackOffsets = new float[] { 0f, 1f, -1f };

  private sealed class NoRouteLook {
    internal float First, Last;
    internal int Count;
  }

  private static readonly int RockSolidMask = LayerMask.GetMask("Default",
      "static_solid", "Default_small", "piece");

  private sealed class ShoreProbe : IShoreProbe {
    private readonly CompanionAI owner;
    internal ShoreProbe(CompanionAI owner) { this.owner = owner; }

    /// <summary>
    /// The owner's current height is used only to build the query point. The method reports false
    /// with height 0 when the zone system is missing, the zone is not loaded, the point is lava, or
    /// no solid height is found.
    /// </summary>
    public bool SolidShoreHeight(float x, float z, out float height) {
      height = 0f;
      ZoneSystem zones = ZoneSystem.instance;
      Vector3 at = new Vector3(x, owner.transform.position.y, z);
      return zones != null && zones.IsZoneLoaded(at) && !zones.IsLava(at, false)
          && zones.GetSolidHeight(at, out height, 1000);
    }

    public bool OnRigidBody(float x, float z, float height) {
      // The ray starts 40 m above the given height and runs down for 80 m.
      // True only when the first collider hit belongs to a rigidbody.
      return Physics.Raycast(new Vector3(x, height + 40f, z),
          Vector3.down, out RaycastHit hit, 80f,
          CompanionAI.ShipGroundMask, QueryTriggerInteraction.Ignore)
          && hit.collider.attachedRigidbody != null;
    }

    /// <summary>
    /// The line runs half a unit below the given surface height. It is true only when the first hit
    /// belongs to a rigidbody that has a Ship among its parents.
    /// </summary>
    public bool HullInLine(float fromX, float fromZ, float toX, float toZ,
        float surface) {
      return Physics.Linecast(new Vector3(fromX, surface - 0.5f, fromZ),
          new Vector3(toX, surface - 0.5f, toZ), out RaycastHit hit,
          CompanionAI.ShipGroundMask, QueryTriggerInteraction.Ignore)
          && hit.collider.attachedRigidbody != null
          && hit.collider.GetComponentInParent<Ship>() != null;
    }

    /// <summary>
    /// Forwards to the owner's MvDepthAt, discarding its third output and passing false as the last
    /// argument.
    /// </summary>
    public bool DepthAt(float x, float z, out float ground, out float depth) {
      return owner.MvDepthAt(x, z, out ground, out _, out depth, false);
    }
  }
}
}
