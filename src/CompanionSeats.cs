using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
  // The seat contract: a bench or chair that is built, reachable and free,
  // chosen along SitSeatRules and leased exclusively before the companion
  // moves towards it.
  internal sealed class CompanionSeats {
    internal readonly struct SeatChoice {
      internal readonly long Id;
      internal readonly Vector3 Attach;
      internal readonly Vector3 Approach;
      internal readonly float FaceYaw;
      internal readonly SitSeatKind Kind;
      internal readonly string Name;
      internal readonly Chair Chair;
      internal SeatChoice(long id, Vector3 attach, Vector3 approach, float yaw, SitSeatKind kind, string name, Chair chair = null) {
        this.Id = id; this.Attach = attach; this.Approach = approach; this.FaceYaw = yaw; this.Kind = kind; this.Name = name; this.Chair = chair;
      }
      internal Vector3 FaceDirection {
        get {
          SitSeatRules.Forward(this.FaceYaw, out var x, out var z);
          return new Vector3(x, 0f, z);
        }
      }
    }

    // One lease table shared by every companion.
    private static readonly SitSeatLeases Leases = new SitSeatLeases();
    private readonly CompanionHumanoid body;
    private readonly Collider[] colliders = new Collider[48];
    private readonly List<Chair> chairs = new List<Chair>(8);
    private readonly List<SitSeatCandidate> candidates = new List<SitSeatCandidate>(8);
    private readonly List<Fireplace> fires = new List<Fireplace>(4);
    private readonly Dictionary<long, float> unreachable = new Dictionary<long, float>(8);
    /// <summary>
    /// nextScan starts at negative infinity so the first call always scans.
    /// </summary>
    private SeatChoice? current; private long stickyId = 0; private float nextScan = float.NegativeInfinity;
    private readonly int scanMask = LayerMask.GetMask("piece", "Default", "static_solid");
    internal string Diagnostics { get; private set; } = "";

    internal CompanionSeats(CompanionHumanoid body) { this.body = body; }
    internal SeatChoice? Current => this.current;
    /// <summary>
    /// Releases the lease held under this body's instance id and forces a full scan on the next
    /// call.
    /// </summary>
    internal void Forget() { this.current = null; this.stickyId = 0; this.nextScan = float.NegativeInfinity; Leases.Release(this.body.GetInstanceID()); }
    internal void MarkUnreachable() {
      if (!this.current.HasValue) return;
      // When eight seats are marked, the whole table is cleared rather than one entry evicted, so
      // older marks can end early.
      if (this.unreachable.Count >= 8) this.unreachable.Clear();
      // Choose skips the seat for 90 s. Expired entries stay in the table, but Failed no longer
      // counts them.
      this.unreachable[this.current.Value.Id] = Time.time + 90f;
      this.current = null; this.stickyId = 0; this.nextScan = float.NegativeInfinity;
      Leases.Release(this.body.GetInstanceID());
    }
    private bool Failed(long id) { return this.unreachable.TryGetValue(id, out var until) && until > Time.time; }

    // A sticky choice that still fits is reused without rescanning. Otherwise
    // the built pieces around the companion are counted exactly once: many
    // attachment points of the same chair are one seat, a fire counts once no
    // matter how large, and a taken seat is read only with two cheap checks
    // (a player inside 0.6 m, another living character inside 0.9 m). The
    // chosen seat is leased before any movement begins.
    internal bool TryChoose(Vector3 reference, out SeatChoice choice) {
      choice = default;
      if (this.current.HasValue && Time.time < this.nextScan) {
        // Reusing the choice takes the lease again with the current time between rescans. Its
        // result is ignored and the cached choice is returned unchanged.
        Leases.TryLease(this.current.Value.Id, this.body.GetInstanceID(), Time.timeAsDouble);
        choice = this.current.Value; return true;
      }
      // Set before any early return, so a failed or empty scan is not repeated for 3 s.
      this.nextScan = Time.time + 3f;
      if (ZNetScene.instance == null || Pathfinding.instance == null || !SitSeatRules.Finite(reference.x) || !SitSeatRules.Finite(reference.z)) { this.current = null; return false; }
      this.chairs.Clear(); this.candidates.Clear(); this.fires.Clear();
      // Fires are collected in their own pass before the chairs because the chair pass clears each
      // collider slot as it reads it.
      int found = Physics.OverlapSphereNonAlloc(reference, 14f, this.colliders, this.scanMask, QueryTriggerInteraction.Ignore);
      // At 48 hits the buffer is full and further colliders are dropped; the flag records that.
      this.Diagnostics = "colliders=" + found + (found >= this.colliders.Length ? "(saturated)" : "");
      for (int i = 0; i < found && this.fires.Count < 4; i++) {
        var fire = this.colliders[i] == null ? null : this.colliders[i].GetComponentInParent<Fireplace>();
        if (fire != null && fire.gameObject.activeInHierarchy && fire.IsBurning() && !this.fires.Contains(fire)) this.fires.Add(fire);
      }
      for (int i = 0; i < found && this.chairs.Count < 8; i++) {
        var chair = this.colliders[i] == null ? null : this.colliders[i].GetComponentInParent<Chair>();
        this.colliders[i] = null;
        if (chair == null || chair.m_attachPoint == null || this.chairs.Contains(chair) || !chair.gameObject.activeInHierarchy) continue;
        var znet0 = chair.GetComponentInParent<ZNetView>();
        if (znet0 == null || !znet0.IsValid() || znet0.GetZDO() == null) continue;
        var uid = znet0.GetZDO().m_uid;
        if (uid.UserID == 0 && uid.ID == 0) continue;
        // Puts the low 31 bits of UserID above the 32-bit ID, which gives a non-negative key:
        // UserID 5 and ID 7 give 5 × 2^32 + 7 = 21474836487.
        long id = ((uid.UserID & 0x7fffffffL) << 32) | uid.ID;
        var attach = chair.m_attachPoint; float yaw = attach.rotation.eulerAngles.y;
        float fire0 = float.NaN;
        // Keeps the nearest burning fire by horizontal distance, or stays NaN when no fire was
        // found.
        foreach (var fire in this.fires) { float d = SitSeatRules.Horizontal(attach.position.x, attach.position.z, fire.transform.position.x, fire.transform.position.z); if (float.IsNaN(fire0) || d < fire0) fire0 = d; }
        candidates.Add(new SitSeatCandidate(id, attach.position.x, attach.position.y, attach.position.z, yaw, chair.m_useDistance, (this.Occupied(chair, attach) || Leases.HeldByOther(id, this.body.GetInstanceID(), Time.timeAsDouble)), chair.GetComponentInParent<Piece>()?.GetComfort() ?? 0, SitSeatRules.KindOf(chair.gameObject.name), fire0));
        // Added right after its candidate, so chairs[i] and candidates[i] always describe the same
        // chair and the index returned by Choose addresses both lists.
        this.chairs.Add(chair);
      }
      var pos = this.body.transform.position;
      int at = SitSeatRules.Choose(candidates, reference.x, reference.z, true, pos.x, pos.z, this.stickyId, this.Failed);
      // Each scan runs at most two path queries. The budget is spent only when a usable stand
      // point was found, because the && stops before the decrement otherwise.
      int budget = 2;
      var refused = new HashSet<long>();
      while (at >= 0) {
        var c = candidates[at];
        Vector3 stand = default; bool ok = false;
        foreach (var side in SitSeatRules.SidesInOrder) {
          SitSeatRules.ApproachPoint(c, side, out float x, out float z, out _);
          if (ValidApproach(new Vector3(x, c.Y, z), out stand)) { ok = true; break; }
        }
        if (ok && budget-- > 0 && Pathfinding.instance.HavePath(this.body.transform.position, stand, Pathfinding.AgentType.HumanoidNoSwim)) {
          choice = new SeatChoice(c.Id, new Vector3(c.X, c.Y, c.Z), stand, c.YawDegrees, c.Kind, chairs[at].gameObject.name, chairs[at]);
          // If another companion wins the lease, this seat is excluded and Choose runs again. The
          // path query already spent still counts against the budget.
          if (!Leases.TryLease(c.Id, this.body.GetInstanceID(), Time.timeAsDouble)) { refused.Add(c.Id); at = SitSeatRules.Choose(candidates, reference.x, reference.z, true, pos.x, pos.z, this.stickyId, id => this.Failed(id) || refused.Contains(id)); continue; }
          this.current = choice; this.stickyId = c.Id; return true;
        }
        refused.Add(c.Id);
        if (budget <= 0) break;
        at = SitSeatRules.Choose(candidates, reference.x, reference.z, true, pos.x, pos.z, this.stickyId, id => this.Failed(id) || refused.Contains(id));
      }
      // stickyId is cleared so a failed scan does not favour the old seat next time.
      this.current = null; this.stickyId = 0; return false;
    }

    // Tries the stand points of SitMountRules.StandOrder around the chair in
    // turn; without a chair only the approach point itself is checked.
    internal static bool TryStandPoint(Chair chair, Vector3 approach, out Vector3 point) {
      point = approach;
      // Without a live chair, only the approach point itself is tested.
      if (chair == null || !chair || chair.m_attachPoint == null) return ValidApproach(approach, out point);
      var attach = chair.m_attachPoint; float yaw = attach.rotation.eulerAngles.y;
      var detach = chair.m_detachOffset;
      foreach (var kind in SitMountRules.StandOrder) {
        SitMountRules.StandPoint(kind, attach.position.x, attach.position.y, attach.position.z, yaw, detach.x, detach.y, detach.z, approach.x, approach.y, approach.z, out float x, out float y, out float z);
        if (ValidApproach(new Vector3(x, y, z), out var ground)) { point = ground; return true; }
      }
      // When no stand point is valid, point stays the approach.
      return false;
    }

    // A seat is taken when a player stands within 0.6 m of the attach point
    // or another living character is within 0.9 m of it.
    private bool Occupied(Chair chair, Transform attach) {
      return Taken(chair, this.body);
    }

    internal static bool Taken(Chair chair, Character self) {
      var attach = chair.m_attachPoint;
      // A chair without an attach point counts as taken.
      if (attach == null) return true;
      if (Player.GetClosestPlayer(attach.position, 0.6f) != null) return true;
      // takenBuffer is static and shared by every caller, so two calls of Taken must not overlap.
      takenBuffer.Clear();
      Character.GetCharactersInRange(attach.position, 0.9f, takenBuffer);
      foreach (var other in takenBuffer) if (other != null && other != self && !other.IsDead()) return true;
      return false;
    }

    // A stand point is usable only on ground found by a ray from 1 m above
    // it, no steeper than 25 degrees, within 1.2 m of the point's height, not
    // lava, not at or below a liquid surface, not inside a fire or burning
    // area, and free of collision at companion standing height.
    internal static bool ValidApproach(Vector3 point, out Vector3 ground) {
      ground = point;
      // Starting 1 m above, the 3 m ray finds ground up to 2 m below the point. The height check
      // below narrows this to 1.2 m.
      if (!Physics.Raycast(point + Vector3.up * 1f, Vector3.down, out var hit, 3f, groundMask, QueryTriggerInteraction.Ignore)) return false;
      // The ground point sits 0.05 m above the hit. The liquid check subtracts this again, so with
      // ground hit at 10.00 m, water at 10.00 m rejects the point.
      ground = new Vector3(point.x, hit.point.y + 0.05f, point.z);
      if (Vector3.Angle(hit.normal, Vector3.up) > 25f) return false;
      if (Mathf.Abs(ground.y - point.y) > 1.2f) return false;
      if (ZoneSystem.instance == null || ZoneSystem.instance.IsLava(ground)) return false;
      float liquid = Floating.GetLiquidLevel(ground, 0f, LiquidType.All);
      if (!SurvivalRules.Finite(liquid) || liquid >= ground.y - 0.05f) return false;
      if (EffectArea.IsPointInsideArea(ground, EffectArea.Type.Fire | EffectArea.Type.Burning, 0f)) return false;
      // The capsule spheres have radius 0.3 and sit at 0.45 m and 1.6 m, covering 0.15 m to 1.9 m
      // above ground, so the floor itself never counts as an obstacle.
      return !Physics.CheckCapsule(ground + Vector3.up * 0.45f, ground + Vector3.up * 1.6f, 0.3f, obstacleMask, QueryTriggerInteraction.Ignore);
    }
    private static readonly int obstacleMask = LayerMask.GetMask("Default", "piece", "static_solid", "terrain");
    private static readonly int groundMask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
    private static readonly List<Character> takenBuffer = new List<Character>(8);
  }
}
