/*
 * Holds the camp's gathering loop and its ground checks. CampGatherRunner is ticked repeatedly:
 * each tick rebuilds an inventory count, takes the next unmet shopping item, runs one
 * CampaignWorkExecutor for it, and turns the executor's progress into a walk target, a pause
 * reason or a finished state. NativeCampGround answers terrain, water, obstacle, tree and
 * build-permission queries per coarse grid cell, caching every answer and scanning nearby pieces
 * once. CampLand ties those piece scans to the game's ward access check.
 */
using System;


using System.Collections.Generic;


using System.Linq;




using BepInEx;

using BepInEx.Configuration;

using BepInEx.Bootstrap;

using HarmonyLib;

using UnityEngine;


using Altarex.Valheim.LivingCompanion.Core;



using Object = UnityEngine.Object;



namespace Altarex.Valheim.LivingCompanion {
	/// <summary>
	/// Only one executor exists at a time. Its portions are folded into the running total when it
	/// finishes or stops, and Cancel also ends the campaign mission.
	/// </summary>
	internal sealed class CampGatherRunner {
		private readonly CompanionHumanoid body;
		private readonly CampaignWorkWorld world;
		private readonly CampShopping shopping;
		private readonly CampaignPoint anchor;
		private readonly Func<string, string> name;
		private CampaignWorkExecutor executor;
		private CampGatherItem current;
		private int portions;
		private readonly CampaignContext context = new CampaignContext();

		internal string Detail { get; private set; } = "";
		internal float StopDistance { get; private set; } = 1.5f;

		internal CampGatherRunner(CompanionHumanoid body, CampShopping shopping, Vector3 anchor, Func<string, string> name, float radius = 0f, bool handOnly = false) {
			this.body = body;
			this.shopping = shopping;
			this.name = name;
			this.anchor = new CampaignPoint(anchor.x, anchor.y, anchor.z);
			// A radius is honoured only between 12 and 64. For example, 8 or 0 falls back to
			// CampSettings.GatherRadius, while 30 is kept.
			world = new CampaignWorkWorld(body) { RadiusOverride = radius >= 12f && radius <= 64f ? radius : CampSettings.GatherRadius, HandOnly = handOnly };
		}

		internal long OwnNonce => world.OwnNonce;
		internal CampaignGatherStop WorkerStop => world.GatherStop();
		internal string Item => current == null ? "" : current.Item;
		internal int Target => current == null ? 0 : current.Target;
		internal int Held => current == null ? 0 : current.Held;
		/// <summary>
		/// Finished executors' portions plus those of the one still running.
		/// </summary>
		internal int Portions => portions + (executor != null ? executor.Portions : 0);
		internal CampPause Pause { get; private set; }
		internal Vector3 Destination { get; private set; }
		internal bool Run { get; private set; }

		internal static bool CanGather(CompanionHumanoid body, string item) {
			try {
				return new CampaignWorkWorld(body).CanGather(item);
			}
			catch (Exception) {
				return false;
			}
		}

		private static CampPause PauseOf(CampaignBlock block) {
			switch (block) {
			case CampaignBlock.MissingTool:
				return CampPause.NoTool;
			case CampaignBlock.NoKnownLocation:
				return CampPause.NothingFound;
			case CampaignBlock.NotReady:
				return CampPause.NoRoom;
			case CampaignBlock.ExecutorBusy:
				return CampPause.Busy;
			default:
				return CampPause.Blocked;
			}
		}

		private void Refresh(float dt) {
			context.NowSeconds += dt;
			// The context position is always the fixed camp anchor, never the body's current
			// position.
			context.Position = anchor;
			context.ExecutorLeaseHeld = true;
			context.Inventory.Clear();
			foreach (var it in body.GetInventory().GetAllItems()) {
				if (it?.m_shared == null || !EconomyInventory.Eligible(it)) {
					continue;
				}
				var prefab = EconomyInventory.Prefab(it);
				if (prefab.Length > 0) {
					context.Inventory.TryGetValue(prefab, out var v);
					// Counts are rebuilt from scratch every tick, summed per prefab, with negative
					// stacks counted as 0.
					context.Inventory[prefab] = v + Math.Max(0, it.m_stack);
				}
			}
		}

		private int Pack(string item) { return context.Inventory.TryGetValue(item, out var n) ? n : 0; }

		/// <summary>
		/// Clears the executor even if cancelling throws, so the next Tick starts a new item.
		/// </summary>
		internal void Drop(string reason) {
			try {
				if (executor != null && executor.Active) {
					executor.Cancel(reason);
				}
			}
			catch (Exception) {
			}
			executor = null;
		}

		internal void Cancel(string reason) {
			Drop(reason);
			EndOrder(body, world.OwnNonce, reason);
		}

		/// <summary>
		/// A nonce of 0 means no mission was opened, so there is nothing to end and it counts as
		/// success. A failure is recorded for diagnostics and reported as false.
		/// </summary>
		internal static bool EndOrder(CompanionHumanoid body, long nonce, string reason) {
			if (nonce == 0L) {
				return true;
			}
			try {
				return body.CampaignEndMission(nonce, reason);
			}
			catch (Exception ex) {
				CompanionDiagnostics.Record(body, "campaign-release-error", ex.GetType().Name + ": " + ex.Message);
				return false;
			}
		}

		internal CampGatherState Tick(float dt) {
			// Pause, Detail and Run are reset so they reflect only this tick, while Destination
			// and StopDistance keep their last walk values.
			Pause = CampPause.None;
			Detail = "";
			Run = false;
			Refresh(dt);
			if (executor == null) {
				// A new executor is started only after the previous one has been cleared, and no
				// remaining item means the whole gather is finished.
				current = CampGather.Next(shopping, Pack);
				if (current == null) {
					Detail = "";
					return CampGatherState.Finished;
				}
				executor = new CampaignWorkExecutor(CampaignPhaseKind.ChainItem, world, null, name);
				var phase = new CampaignPhase { Kind = CampaignPhaseKind.ChainItem, Item = current.Item, Amount = CampGather.Target(current) };
				phase.Subjects.Add(current.Item);
				return Map(executor.Begin(phase, context));
			}
			current.Held = Pack(current.Item);
			return Map(executor.Tick(dt));
		}

		private CampGatherState Map(CampaignPhaseProgress progress) {
			if (current != null) {
				current.Held = Pack(current.Item);
			}
			Detail = progress.Detail;
			switch (progress.State) {
			case CampaignPhaseState.Done:
			case CampaignPhaseState.Skipped:
				portions += executor != null ? executor.Portions : 0;
				executor = null;
				// Finishing one item returns Working while another item is still short, so the
				// next Tick starts it.
				return CampGather.Next(shopping, Pack) != null ? CampGatherState.Working : CampGatherState.Finished;
			case CampaignPhaseState.Blocked:
			case CampaignPhaseState.Failed:
				portions += executor != null ? executor.Portions : 0;
				// NeedHelp and any unlisted block both become the generic Blocked pause.
				Pause = progress.Block == CampaignBlock.NeedHelp ? CampPause.Blocked : PauseOf(progress.Block);
				executor = null;
				return CampGatherState.Blocked;
			default:
				// A walk is reported only for a known point. Stop distance has a floor of 0.5, and
				// the height is snapped to the ground when the zone system can give it.
				if (executor != null && executor.WantsWalk(out var walkTo, out var walkStop, out var walkRun) && walkTo.Known) {
					Destination = new Vector3(walkTo.X, walkTo.Y, walkTo.Z);
					StopDistance = Mathf.Max(0.5f, walkStop);
					Run = walkRun;
					if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(Destination, out var ground)) {
						Destination = new Vector3(Destination.x, ground, Destination.z);
					}
					return CampGatherState.Walking;
				}
				return CampGatherState.Working;
			}
		}
	}

	/// <summary>Valheim land and structure inquiries for an exact footprint.</summary>
	internal sealed class NativeCampGround : ICampGround, IFieldShelterGround, ICampTreeGround {
		internal const float WardMargin = 3f;
		internal const float ForeignPieceMargin = 10f;
		internal const float WardScan = 120f;
		internal const float OwnPieceMargin = 3f;
		private static readonly int TreeMask = LayerMask.GetMask("Default", "static_solid");
		private static readonly Collider[] treeBuffer = new Collider[32];
		private static readonly int ObstacleMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
		private static readonly Collider[] buffer = new Collider[16];
		/// <summary>
		/// Player id whose pieces count as own rather than foreign.
		/// </summary>
		private readonly long commander;
		private List<Vector3> wards;
		private List<float> wardRadius;
		private List<Vector3> foreign;
		private List<Vector3> own;
		private readonly Dictionary<long, bool> trees = new Dictionary<long, bool>();
		private readonly Dictionary<long, float> heights = new Dictionary<long, float>();
		private readonly Dictionary<long, bool> water = new Dictionary<long, bool>();
		private readonly Dictionary<long, bool> blocked = new Dictionary<long, bool>();
		private readonly Dictionary<long, bool> buildable = new Dictionary<long, bool>();

		internal NativeCampGround(long commander) { this.commander = commander; }
		internal bool TolerateOwn { get; set; }

		/// <summary>
		/// Rounds both coordinates to tenths, using the value 10 as the scale, with x in the high
		/// 32 bits. For example, x=1.23 and z=4.56 give (12 &lt;&lt; 32) ^ 46, so points within
		/// about 0.05 share cached answers.
		/// </summary>
		private static long Key(float x, float z) {
			return ((long)Mathf.RoundToInt(x * ForeignPieceMargin) << 32) ^ (uint)Mathf.RoundToInt(z * ForeignPieceMargin);
		}

		public bool TryHeight(float x, float z, out float height) {
			var key = Key(x, z);
			if (heights.TryGetValue(key, out height)) {
				// A cached NaN means the height was unavailable, and that stays the answer for
				// this instance even if the zone loads later.
				return !float.IsNaN(height);
			}
			var point = new Vector3(x, 0f, z);
			height = float.NaN;
			if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point) && ZoneSystem.instance.GetGroundHeight(point, out var stock) && BuildingPlan.Finite(stock)) {
				height = stock;
			}
			heights[key] = height;
			return !float.IsNaN(height);
		}

		public bool IsWater(float x, float z) {
			var key = Key(x, z);
			if (water.TryGetValue(key, out var known)) {
				return known;
			}
			// Wet when liquid sits above ground level minus 0.05. A cell with no known height
			// counts as dry.
			var wet = TryHeight(x, z, out var h) && Floating.GetLiquidLevel(new Vector3(x, h, z), 0f, LiquidType.All) > h - 0.05f;
			water[key] = wet;
			return wet;
		}

		public bool IsBlocked(float x, float z) {
			var key = Key(x, z);
			if (blocked.TryGetValue(key, out var known)) {
				return known;
			}
			var obstructed = false;
			if (TryHeight(x, z, out var h)) {
				var count = Physics.OverlapSphereNonAlloc(new Vector3(x, h + 1.1f, z), 0.9f, buffer, ObstacleMask, QueryTriggerInteraction.Ignore);
				for (var i = 0; i < count && !obstructed; i++) {
					var piece = buffer[i].GetComponentInParent<Piece>();
					// Any collider blocks, except parts of engine-built pieces while TolerateOwn
					// is set. A cell with no known height counts as unblocked.
					if (piece == null || !TolerateOwn || !CompanionBuilding.IsEnginePiece(piece)) {
						obstructed = true;
					}
				}
			}
			blocked[key] = obstructed;
			return obstructed;
		}

		public bool Buildable(float x, float z, out string reason) {
			reason = "";
			var key = Key(x, z);
			if (buildable.TryGetValue(key, out var known)) {
				// A cached refusal always reports the generic forbidden reason, even if it was
				// first refused because the zone was not loaded.
				if (!known) {
					reason = "Участок запрещён: dungeon/no-build/ward";
				}
				return known;
			}
			var point = new Vector3(x, TryHeight(x, z, out var height) ? height : 0f, z);
			if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point)) {
				reason = "Preview недоступен: текущий участок не загружен";
				buildable[key] = false;
				return false;
			}
			// Checks interiors, no-build locations and ward access at the exact point before the
			// margin checks in CampLand.
			if (Character.InInterior(point) || Location.IsInsideNoBuildLocation(point) || !PrivateArea.CheckAccess(point, 0f, false, false)) {
				reason = "Участок запрещён: dungeon/no-build/ward";
			}
			else if (!CampLand.Clear(point, this)) {
				reason = "Участок запрещён: dungeon/no-build/ward";
			}
			buildable[key] = reason.Length == 0;
			return reason.Length == 0;
		}

		/// <summary>
		/// Runs once per instance: the first caller's point becomes the centre for every later
		/// query. If collecting pieces throws, the lists stay empty and no rescan happens.
		/// </summary>
		internal void Scan(Vector3 around) {
			if (wards != null) {
				return;
			}
			wards = new List<Vector3>();
			wardRadius = new List<float>();
			foreign = new List<Vector3>();
			own = new List<Vector3>();
			var nearby = new List<Piece>(256);
			try {
				Piece.GetAllPiecesInRadius(around, WardScan, nearby);
			}
			catch (Exception) {
				return;
			}
			foreach (var piece in nearby) {
				if (!piece) {
					continue;
				}
				var area = piece.GetComponent<PrivateArea>();
				if (area != null) {
					wards.Add(piece.transform.position);
					// Ward pieces are recorded only as wards, with a radius of at least 1, and
					// never as foreign or own pieces.
					wardRadius.Add(Mathf.Max(1f, area.m_radius));
					continue;
				}
				var creator = piece.GetCreator();
				// Pieces with creator 0 fall into neither list, and engine-built pieces of the
				// commander are not treated as own.
				if (creator != 0L && creator != commander) {
					foreign.Add(piece.transform.position);
				}
				else if (creator == commander && !CompanionBuilding.IsEnginePiece(piece)) {
					own.Add(piece.transform.position);
				}
			}
		}

		internal bool NearOwnPiece(Vector3 point) {
			Scan(point);
			foreach (var pieceAt in own) {
				var dx = pieceAt.x - point.x;
				var dz = pieceAt.z - point.z;
				if (dx * dx + dz * dz < OwnPieceMargin * OwnPieceMargin) {
					return true;
				}
			}
			return false;
		}

		public bool TreeNear(float x, float z, float radius) {
			// The radius is folded into the key so the same cell can cache different answers for
			// different radii.
			var key = Key(x, z) ^ ((long)Mathf.RoundToInt(radius * ForeignPieceMargin) << 52);
			if (trees.TryGetValue(key, out var known)) {
				return known;
			}
			var treed = false;
			if (TryHeight(x, z, out var height)) {
				var count = Physics.OverlapSphereNonAlloc(new Vector3(x, height + 1.5f, z), radius, treeBuffer, TreeMask, QueryTriggerInteraction.Ignore);
				for (var i = 0; i < count && !treed; i++) {
					if (treeBuffer[i] != null && treeBuffer[i].GetComponentInParent<TreeBase>() != null) {
						treed = true;
					}
				}
			}
			trees[key] = treed;
			return treed;
		}

		internal bool NearWard(Vector3 point) {
			Scan(point);
			for (var i = 0; i < wards.Count; i++) {
				var dx = wards[i].x - point.x;
				var dz = wards[i].z - point.z;
				// Uses horizontal distance only. For example, a ward of radius 10 at the origin
				// makes a point at (12, 0) near, since 12 < 10 + 3.
				if (Mathf.Sqrt(dx * dx + dz * dz) < wardRadius[i] + WardMargin) {
					return true;
				}
			}
			return false;
		}

		internal bool NearForeignPiece(Vector3 point) {
			Scan(point);
			foreach (var pieceAt in foreign) {
				var dx = pieceAt.x - point.x;
				var dz = pieceAt.z - point.z;
				// Horizontal distance under 10 units, compared squared. Own pieces use 3 units in
				// the same way.
				if (dx * dx + dz * dz < ForeignPieceMargin * ForeignPieceMargin) {
					return true;
				}
			}
			return false;
		}
	}

	internal static class CampLand {
		/// <summary>
		/// False if the point is near a ward, a foreign piece or an own piece, or if the widened
		/// ward access check fails or anything throws.
		/// </summary>
		internal static bool Clear(Vector3 point, NativeCampGround ground) {
			try {
				if (ground.NearWard(point) || ground.NearForeignPiece(point) || ground.NearOwnPiece(point)) {
					return false;
				}
				return PrivateArea.CheckAccess(point, NativeCampGround.WardMargin, false, true);
			}
			catch (Exception) {
				return false;
			}
		}
	}
}
