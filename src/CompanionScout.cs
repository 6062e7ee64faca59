/*
 * Runs a companion's scouting jobs and keeps each one on the companion's ZDO so it survives
 * reloads. There are three jobs: a short fixed-waypoint route, a waypoint survey driven by a
 * stepper, and an island-wide exploration mission driven by a state machine. Each job is stored as
 * bytes under its own key, decoded against the world UID, the companion id and the commander, and
 * written back with a read-back check; any decode or save failure sets PersistenceError, which
 * stops all further saving and starting. Entry points give the mission first claim, then the
 * survey, then the route. A finished job is turned into a dialogue memory, and until that memory
 * is recorded the companion is reported as one whose death must be retained.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Exploration;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Core.Sources;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
	public sealed class CompanionScout : MonoBehaviour
	{
		/// <summary>
		/// ZDO key for the short route's encoded bytes; the survey and the exploration mission use
		/// their own keys, declared further down.
		/// </summary>
		public const string ZdoKey = "lc_scout_v1";
		private CompanionHumanoid body;
		private ZNetView view;
		/// <summary>
		/// The short route job, or null when none is stored; Load and Start assign it and the
		/// Evaluate, Suspend, MarkBlocked and Cancel paths change its status.
		/// </summary>
		private ExplorationRoute route;
		/// <summary>
		/// Set only after the route key has decoded, or was absent, during Load; Flush and the
		/// update hooks do nothing until it is set, and EnsureLoaded uses it to load lazily.
		/// </summary>
		private bool loaded;
		/// <summary>
		/// Countdown for the route's periodic path-safety check and save; StartScout sets it to
		/// zero so the first Evaluate checks at once.
		/// </summary>
		private float checkTimer;
		/// <summary>
		/// Countdown between retries of delivering the route's memory, two seconds apart, from
		/// Update.
		/// </summary>
		private float memoryRetryTimer;
		/// <summary>
		/// Set by any failed decode or save of the three jobs and cleared only at the start of
		/// Load; while set, every start, resume, flush and evaluate path refuses to act.
		/// </summary>
		public bool PersistenceError { get; private set; }
		/// <summary>
		/// True while a job holds an outcome not yet recorded as a memory, or its stored state
		/// cannot be trusted; once the jobs are loaded the in-memory state decides, otherwise the
		/// stored bytes are decoded and checked directly.
		/// </summary>
		public bool RequiresRetainedDeath
		{
			get
			{
				if (PersistenceError || (route?.HasPendingMemory ?? false) || (survey?.HasPendingMemory ?? false))
					return true;
				// After loading, pending memory has already been tested above, so a loaded
				// companion with none pending needs no retention; without a valid view nothing can
				// be read.
				if (loaded || view == null || !view.IsValid())
					return false;
				// The survey key is checked before the route key, and either one can require
				// retention.
				if (SurveyUnloadedRequiresRetention())
					return true;
				try
				{
					byte[] data = view.GetZDO().GetByteArray(ZdoKey);
					if (data == null)
						return false;
					// Stored route bytes exist but cannot be decoded without the body's commander
					// or the world UID, so they are kept.
					if (body == null || ZNet.instance == null)
						return true;
					// Bytes that fail to decode count the same as a decoded route still waiting to
					// record its memory.
					return !ExplorationRouteCodec.TryDecode(data, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander, out ExplorationRoute unloaded, out string reason) || unloaded.HasPendingMemory;
				}
				catch
				{
					// Any exception while reading the ZDO also means retention.
					return true;
				}
			}
		}
		/// <summary>
		/// A route counts as active until it is Completed or Cancelled, so Blocked and Suspended
		/// routes still occupy the companion and block new jobs.
		/// </summary>
		public bool HasActiveTask => (route != null && route.Status != ExplorationStatus.Completed && route.Status != ExplorationStatus.Cancelled) || SurveyActive || ExplorationActive;
		public bool IsTerminal => !HasActiveTask;
		/// <summary>
		/// A route is resumable only if it is suspended or blocked and its return clock has not
		/// passed 120 seconds; Evaluate caps that clock at 121, so a timed-out return stays
		/// unresumable. Any of the three jobs can make this true, but never while PersistenceError
		/// is set.
		/// </summary>
		public bool CanResume => ((route != null && (route.Status == ExplorationStatus.Suspended || route.Status == ExplorationStatus.Blocked) && route.ReturnElapsed <= 120f && !PersistenceError)
			|| (SurveyResumable && !PersistenceError)) || (ExplorationResumable && !PersistenceError);
		/// <summary>
		/// Picks one summary, checked in order: a damage notice, then the exploration mission if it
		/// is the latest job, then the survey if it is the latest, then the route or a no-route
		/// line.
		/// </summary>
		public string Summary
		{
			get
			{
				if (PersistenceError)
					return ExplorationLiveText.Get("sct.route.damaged");
				if (ExplorationIsLatest)
					return ExplorationSummary;
				if (SurveyIsLatest)
					return SurveySummary;
				// The waypoint count shown is capped at 4 and the radius is printed with no
				// decimals; a non-empty route reason is followed by a period before the closing
				// note.
				return route == null ? ExplorationLiveText.Get("sct.route.none") : ExplorationLiveText.Format("sct.route.summary", Math.Min(4, route.Next), route.Status, route.Radius.ToString("0")) + " " + (route.Reason.Length == 0 ? "" : route.Reason + ". ") + ExplorationLiveText.Get("sct.route.map_stays");
			}
		}
		/// <summary>
		/// Both components are looked up once; Owned then treats a missing one as not owned.
		/// </summary>
		private void Awake() { body = GetComponent<CompanionHumanoid>(); view = GetComponent<ZNetView>(); }
		/// <summary>
		/// Every action needs all of these: a live companion with a valid view owned here, no body
		/// or survival failure, a session with no peer connections, and a local player who is this
		/// companion's commander.
		/// </summary>
		private bool Owned => body != null && view != null && view.IsValid() && view.IsOwner()
			&& !body.IsDead() && !body.PersistenceError && !body.Survival.Failed
			&& ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0 && Player.m_localPlayer != null
			&& Player.m_localPlayer.GetPlayerID() == body.Commander;
		/// <summary>
		/// Clears all three jobs and the error flag, then decodes the route, the survey and the
		/// mission in that order. It returns true only if all three load; the &amp;&amp; chain
		/// means a failed survey load skips the mission load.
		/// </summary>
		public bool Load()
		{
			loaded = false;
			route = null;
			survey = null;
			mission = null;
			PersistenceError = false;
			// Nothing is read unless Owned holds, so a non-owner stays unloaded and EnsureLoaded
			// retries on each call.
			if (!Owned)
				return false;
			byte[] data = view.GetZDO().GetByteArray(ZdoKey);
			// No stored route is a valid empty state, so the companion is marked loaded and goes
			// on to the other two jobs.
			if (data == null)
			{
				loaded = true;
				return LoadSurvey() && LoadExploration();
			}
			// Decoding ties the bytes to this world, this companion id and this commander; a
			// mismatch or corrupt data sets the error and leaves the companion unloaded.
			if (!ExplorationRouteCodec.TryDecode(data, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander, out route, out string reason))
			{
				PersistenceError = true;
				body.Status = ExplorationLiveText.Format("sct.route.restore_failed", reason);
				return false;
			}
			loaded = true;
			return LoadSurvey() && LoadExploration();
		}
		/// <summary>
		/// Lets public entry points load on first use; if Load fails, the caller's own
		/// PersistenceError check then refuses.
		/// </summary>
		private bool EnsureLoaded() => loaded || Load();
		/// <summary>
		/// Writes the route, then the survey, then the mission; each later save runs only if the
		/// earlier ones succeed. It returns false without writing when the companion is not owned,
		/// is damaged, or was never loaded.
		/// </summary>
		public bool Flush()
		{
			if (!Owned || PersistenceError || !loaded)
				return false;
			// With no route, the route key is not written and only the other two jobs are saved.
			if (route == null)
				return FlushSurvey() && FlushExploration();
			try
			{
				byte[] encoded = ExplorationRouteCodec.Encode(route);
				view.GetZDO().Set(ZdoKey, encoded);
				// The saved bytes are read back and compared with what was encoded; a lost view,
				// lost ownership or a mismatch becomes an exception so it takes the same failure
				// path as an encode error.
				if (!view.IsValid() || !view.IsOwner() || !(view.GetZDO().GetByteArray(ZdoKey) is byte[] readback) || !EconomyRules.Same(readback, encoded))
					throw new InvalidOperationException("Scout ZDO readback does not match the saved journal");
				return FlushSurvey() && FlushExploration();
			}
			catch (Exception ex)
			{
				// A failed save sets PersistenceError, which blocks every later Flush and job
				// start until Load runs again.
				PersistenceError = true;
				body.Status = ExplorationLiveText.Format("sct.route.save_failed", ex.Message);
				return false;
			}
		}
		/// <summary>
		/// Starts the short route around the companion's current position. It refuses when another
		/// job is active, a memory is pending, the companion is not ready, or any planned segment
		/// fails SegmentSafe; the result is whether the new route was saved.
		/// </summary>
		public bool StartScout(Player commander, float radius = 24f)
		{
			if (!Owned || !body.CanInteractLocally() || commander != Player.m_localPlayer || !EnsureLoaded() || PersistenceError)
				return false;
			// A finished job's memory must be recorded before a new route can replace it;
			// otherwise the pending outcome would be lost.
			if (!TryDeliverMemory())
			{
				body.Status = ExplorationLiveText.Get("sct.route.memory_pending");
				return false;
			}
			if ((route != null && route.Status != ExplorationStatus.Completed && route.Status != ExplorationStatus.Cancelled) || SurveyActive || ExplorationActive)
			{
				body.Status = ExplorationLiveText.Get("sct.route.already");
				return false;
			}
			// Readiness thresholds: at least 60% health, at least 20 stamina, dry ground, and a
			// pack no heavier than the carry limit.
			if (body.GetHealthPercentage() < 0.6f || body.Stamina < 20f || !IsOnDryGround() || body.GetInventory().GetTotalWeight() > body.MaxCarryWeight())
			{
				body.Status = ExplorationLiveText.Get("sct.route.not_ready");
				return false;
			}
			Vector3 origin = transform.position;
			try
			{
				// ExplorationRoute.Create throws ArgumentException for input it rejects, and that
				// message is shown as the status.
				route = ExplorationRoute.Create(origin.x, origin.y, origin.z, radius, ZNet.instance.GetWorldUID(), body.Commander, view.GetZDO().GetString("lc_id", ""));
			}
			catch (ArgumentException ex)
			{
				body.Status = ex.Message;
				return false;
			}
			Vector3 from = origin;
			// Each segment is checked in order from the origin; the first four waypoints are also
			// snapped to ground height, which must lie within 4 m of the origin's height.
			for (int i = 0; i < route.Waypoints.Count; i++)
			{
				ExplorationWaypoint waypoint = route.Waypoints[i];
				Vector3 target = new Vector3(waypoint.X, waypoint.Y, waypoint.Z);
				if (i < 4)
				{
					if (!Ground(target, out float height) || Math.Abs(height - origin.y) > 4f)
					{
						// The route is dropped before anything was saved, so a refused start
						// leaves no stored route.
						route = null;
						body.Status = ExplorationLiveText.Get("sct.route.ground_unavailable");
						return false;
					}
					waypoint.Y = height;
					target.y = height;
				}
				if (!SegmentSafe(from, target, out string reason))
				{
					route = null;
					body.Status = ExplorationLiveText.Format("sct.route.not_started", reason);
					return false;
				}
				from = target;
			}
			checkTimer = 0;
			body.Status = Summary;
			// The route exists only in memory until this Flush succeeds; the caller sees the save
			// result as the start result.
			return Flush();
		}
		/// <summary>
		/// Advances whichever job is active by one tick. It returns true when the caller should
		/// walk to destination, and status always receives text to show; the mission and the survey
		/// take priority over the route.
		/// </summary>
		public bool Evaluate(float dt, out Vector3 destination, out string status)
		{
			destination = transform.position;
			status = Summary;
			if (Owned && !PersistenceError && EnsureLoaded() && ExplorationActive)
				return EvaluateExploration(dt, out destination, out status);
			if (Owned && !PersistenceError && EnsureLoaded() && SurveyActive)
				return EvaluateSurvey(dt, out destination, out status);
			// The route advances only while Scouting or Returning, and only for a finite dt
			// greater than zero and at most one second, so a stalled or huge frame does not
			// consume the time budget.
			if (!Owned || !EnsureLoaded() || PersistenceError || route == null || (route.Status != ExplorationStatus.Scouting && route.Status != ExplorationStatus.Returning) || !BuildingPlan.Finite(dt) || dt <= 0 || dt > 1)
				return false;
			Vector3 start = new Vector3(route.OriginX, route.OriginY, route.OriginZ);
			if (route.Status == ExplorationStatus.Scouting)
			{
				// Clamping at 181 makes the over-180 test trip and stay tripped without growing.
				// For example, 179.5 plus a dt of 0.8 gives 180.3, which turns the route back.
				route.Elapsed = Math.Min(181f, route.Elapsed + dt);
				// While scouting, a spent time budget, health below 50%, stamina below 12,
				// swimming, or standing more than 4 m outside the radius interrupts the route and
				// sends it home.
				if (route.Elapsed > 180f || body.GetHealthPercentage() < 0.5f || body.Stamina < 12f || body.IsSwimming() || Vector3.Distance(transform.position, start) > route.Radius + 4f)
				{
					route.Return(ExplorationLiveText.Get("sct.route.interrupted"));
					Flush();
				}
			}
			if (route.Status == ExplorationStatus.Returning)
			{
				// The return clock is clamped at 121 so the over-120 timeout matches the
				// 120-second limit in CanResume and Resume.
				route.ReturnElapsed = Math.Min(121f, route.ReturnElapsed + dt);
				destination = start;
				// On arrival at the start, the receipt is captured and the map is saved before the
				// route; the memory is delivered only if the route save succeeded.
				if (route.ObserveReturnArrival(transform.position.x, transform.position.y, transform.position.z, IsOnDryGround()))
				{
					route.Reason = Limit(route.Reason + ExplorationLiveText.Get("sct.route.back_at_start"));
					CaptureOutcomeReceipt();
					GetComponent<CompanionMap>()?.Flush();
					if (Flush()) TryDeliverMemory();
					status = Summary;
					return false;
				}
				if (route.ReturnElapsed > 120f) { MarkBlocked(ExplorationLiveText.Get("sct.route.return_timeout")); status = Summary; return false; }
			}
			else
			{
				// An index past the last waypoint while still scouting means the end was never
				// confirmed, so the route is blocked rather than completed.
				if (route.Next >= route.Waypoints.Count) { MarkBlocked(ExplorationLiveText.Get("sct.route.unconfirmed_end")); status = Summary; return false; }
				ExplorationWaypoint current = route.Waypoints[route.Next];
				destination = new Vector3(current.X, current.Y, current.Z);
				// ObserveArrival either moves Next to the following waypoint or completes the
				// route; the completed case returns before the new index is read.
				if (route.ObserveArrival(transform.position.x, transform.position.y, transform.position.z, IsOnDryGround()))
				{
					if (route.Status == ExplorationStatus.Completed) CaptureOutcomeReceipt();
					GetComponent<CompanionMap>()?.Flush();
					if (Flush()) TryDeliverMemory();
					if (route.Status == ExplorationStatus.Completed) { status = ExplorationLiveText.Get("sct.route.completed"); return false; }
					current = route.Waypoints[route.Next];
					destination = new Vector3(current.X, current.Y, current.Z);
				}
			}
			// Path safety is rechecked and the route saved every two seconds rather than every
			// tick, which keeps the elapsed clocks stored without writing each frame.
			checkTimer -= dt;
			if (checkTimer <= 0)
			{
				checkTimer = 2f;
				if (!SegmentSafe(transform.position, destination, out string reason))
				{
					// An unsafe path while scouting turns the route back to the start; while
					// returning there is no fallback, so the route is blocked.
					if (route.Status == ExplorationStatus.Scouting)
					{
						route.Return(reason + ExplorationLiveText.Get("sct.route.return_to_start"));
						destination = start;
						Flush();
					}
					else
					{
						MarkBlocked(ExplorationLiveText.Format("sct.route.return_blocked", reason));
						status = Summary;
						return false;
					}
				}
				Flush();
			}
			// Next is zero-based, so one is added for the waypoint number shown.
			status = route.Status == ExplorationStatus.Returning ? ExplorationLiveText.Format("sct.route.returning", route.Reason) : ExplorationLiveText.Format("sct.route.scouting", route.Next + 1);
			return true;
		}

		/// <summary>
		/// Samples the straight line every 3 m or so, with at least 1 and at most 16 intervals, and
		/// requires loaded ground near the line's height, no water, Meadows outside any interior,
		/// and a humanoid navmesh path. For example, 20 m gives ceil(6.67) = 7 intervals, so 8
		/// points are checked; 60 m gives 20, clamped to 16.
		/// </summary>
		private static bool SegmentSafe(Vector3 from, Vector3 to, out string reason)
		{
			reason = "";
			int samples = Math.Min(16, Math.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 3f)));
			for (int i = 0; i <= samples; i++)
			{
				Vector3 p = Vector3.Lerp(from, to, i / (float)samples);
				if (!Ground(p, out float g)) { reason = ExplorationLiveText.Get("sct.route.reason.unloaded"); return false; }
				// The line may sit no more than 2.5 m above or below the ground, and liquid
				// standing higher than 0.05 m below the ground counts as water.
				if (Math.Abs(g - p.y) > 2.5f || Floating.GetLiquidLevel(p, 0, LiquidType.All) > g - 0.05f) { reason = ExplorationLiveText.Get("sct.route.reason.water"); return false; }
				if (Heightmap.FindBiome(p) != Heightmap.Biome.Meadows || Character.InInterior(p)) { reason = ExplorationLiveText.Get("sct.route.reason.biome"); return false; }
			}
			// Terrain checks run first and the pathfinding query last, so it is made only for a
			// line that already passed the cheaper tests.
			if (Pathfinding.instance == null || !Pathfinding.instance.HavePath(from, to, Pathfinding.AgentType.Humanoid))
			{
				reason = ExplorationLiveText.Get("sct.route.reason.nopath");
				return false;
			}
			return true;
		}
		/// <summary>
		/// Reports no ground while the zone system is missing or the height is not yet available,
		/// and callers treat that as unloaded.
		/// </summary>
		private static bool Ground(Vector3 point, out float height) { height = 0; return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out height); }
		/// <summary>
		/// Dry means the body is grounded and not swimming, and any liquid at the spot stays at
		/// least 0.05 m below the ground height.
		/// </summary>
		private bool IsOnDryGround() { Vector3 p = transform.position; return body.IsOnGround() && !body.IsSwimming() && Ground(p, out float g) && Floating.GetLiquidLevel(p, 0, LiquidType.All) <= g - 0.05f; }
		/// <summary>
		/// Hands the blockage to the mission first, then the survey; each returns true once it has
		/// handled the call. Only if neither has an active job is the route marked, and a Completed
		/// or Cancelled route is left as it is.
		/// </summary>
		public void MarkBlocked(string reason)
		{
			if (ExplorationMarkBlocked(reason)) return;
			if (SurveyMarkBlocked(reason)) return;
			if (route == null || route.Status == ExplorationStatus.Completed || route.Status == ExplorationStatus.Cancelled)
				return;
			route.Status = ExplorationStatus.Blocked;
			route.Reason = Limit(reason);
			Flush();
		}
		/// <summary>
		/// Same order as MarkBlocked. A route is suspended only while it is moving; Aborted is set
		/// with it and the saved reason asks for a resume first.
		/// </summary>
		public void Suspend(string reason)
		{
			if (ExplorationSuspend(reason)) return;
			if (SurveySuspend(reason)) return;
			if (route == null || (route.Status != ExplorationStatus.Scouting && route.Status != ExplorationStatus.Returning))
				return;
			route.Aborted = true;
			route.Status = ExplorationStatus.Suspended;
			route.Reason = Limit(reason + ExplorationLiveText.Get("sct.route.resume_first"));
			Flush();
		}
		/// <summary>
		/// A resumed route does not go on scouting: it is sent back to its start, and only within
		/// the 120-second return limit.
		/// </summary>
		public bool Resume()
		{
			if (Owned && body.CanInteractLocally() && !PersistenceError && EnsureLoaded() && ExplorationActive) return ExplorationResumeByCommand();
			if (Owned && body.CanInteractLocally() && !PersistenceError && EnsureLoaded() && SurveyActive) return SurveyResumeByCommand();
			if (!Owned || !body.CanInteractLocally() || !EnsureLoaded() || PersistenceError || route == null || (route.Status != ExplorationStatus.Blocked && route.Status != ExplorationStatus.Suspended) || route.ReturnElapsed > 120f)
				return false;
			route.Return(ExplorationLiveText.Get("sct.route.continue_return"));
			return Flush();
		}
		/// <summary>
		/// An active exploration mission never resumes here, because its state machine handles
		/// interruptions itself; only a suspended survey or route is sent back.
		/// </summary>
		public bool ResumeAfterInterruption()
		{
			if (Owned && !PersistenceError && EnsureLoaded() && ExplorationActive) return false;
			if (Owned && !PersistenceError && EnsureLoaded() && survey?.Status == SurveyStatus.Suspended) return SurveyResumeAfterInterruption();
			if (!Owned || !EnsureLoaded() || PersistenceError || route?.Status != ExplorationStatus.Suspended || !CanResume)
				return false;
			route.Return(ExplorationLiveText.Get("sct.route.threat_gone"));
			return Flush();
		}
		/// <summary>
		/// Cancelling a route turns it back toward the start rather than dropping it, so the
		/// companion still walks home and the route completes there.
		/// </summary>
		public void Cancel()
		{
			if (Owned && body.CanInteractLocally() && ExplorationActive) { CancelExploration(); return; }
			if (Owned && body.CanInteractLocally() && SurveyActive) { StopSurveyByCommand(); return; }
			if (!Owned || !body.CanInteractLocally() || route == null || route.Status == ExplorationStatus.Completed || route.Status == ExplorationStatus.Cancelled)
				return;
			route.Return(ExplorationLiveText.Get("sct.route.cancelled"));
			Flush();
		}
		/// <summary>
		/// Caps stored reasons at 256 characters; shorter strings are returned unchanged.
		/// </summary>
		private static string Limit(string value) => value.Length <= 256 ? value : value.Substring(0, 256);
		/// <summary>
		/// Records the outcome only once, because a nonzero tick count means it is already
		/// captured. The UTC ticks are also what SurveyIsLatest compares against.
		/// </summary>
		private void CaptureOutcomeReceipt()
		{
			if (route.OutcomeVerifiedUtcTicks != 0)
				return;
			route.OutcomeVerifiedUtcTicks = DateTime.UtcNow.Ticks;
			route.MemoryDescription = ExplorationMemoryReceipt.Description(route);
		}
		/// <summary>
		/// Records a finished job's outcome as a verified dialogue memory, survey first and then
		/// route. It returns true when nothing is pending; false leaves the memory pending for the
		/// two-second retry in Update.
		/// </summary>
		private bool TryDeliverMemory()
		{
			if (!TryDeliverSurveyMemory()) return false;
			if (route == null || !route.HasPendingMemory) return true;
			if (!Owned || PersistenceError || !ExplorationMemoryReceipt.HasEvidence(route))
				return false;
			// The job is saved before the event is posted, so a posted memory always has a saved
			// outcome behind it.
			if (!Flush())
				return false;
			var dialogue = GetComponent<CompanionDialogue>();
			if (dialogue == null || !dialogue.EnsureVerifiedGameEvent(ExplorationMemoryReceipt.EventId(route), MemoryGameEvent.WorkCompleted, route.Commander, route.MemoryDescription))
				return false;
			// The recorded flag is saved again, so after a reload the same outcome is not offered
			// as pending.
			route.MemoryRecorded = true;
			return Flush();
		}
		/// <summary>
		/// Runs survey and mission housekeeping every frame, then retries the route memory every
		/// two seconds while it is pending and the body state is ready.
		/// </summary>
		private void Update()
		{
			SurveyUpdate();
			ExplorationUpdate();
			if (!Owned || !loaded || !body.StateReady || PersistenceError || route?.HasPendingMemory != true)
				return;
			memoryRetryTimer -= Time.deltaTime;
			if (memoryRetryTimer <= 0) { memoryRetryTimer = 2f; TryDeliverMemory(); }
		}
		/// <summary>
		/// On destroy, a loaded and undamaged companion saves once more; Flush still needs
		/// ownership.
		/// </summary>
		private void OnDestroy() { if (loaded && !PersistenceError) Flush(); }

		/// <summary>
		/// ZDO key for the encoded survey plan.
		/// </summary>
		public const string SurveyZdoKey = "lc_survey_v1";
		/// <summary>
		/// Observed-place findings are recounted at most every two seconds unless a caller forces a
		/// recount.
		/// </summary>
		private const float FindingsRefreshSeconds = 2f;
		/// <summary>
		/// A dirty survey is saved after five seconds, and progress is marked dirty at the same
		/// interval.
		/// </summary>
		private const float FlushSeconds = 5f;
		private SurveyPlan survey;
		/// <summary>
		/// Set whenever the survey changes in memory; FlushSurvey writes only when it is set and
		/// clears it after a verified save.
		/// </summary>
		private bool surveyDirty;
		private float findingsTimer;
		private float surveyFlushTimer;
		private float surveyMemoryRetry;
		/// <summary>
		/// Time of the latest EvaluateSurvey call; the stall guard uses it to notice when the AI
		/// has stopped driving the survey.
		/// </summary>
		private float lastEvaluate;
		private float progressMarkAt;
		/// <summary>
		/// Stepper for the current plan; it is dropped whenever the plan changes state and rebuilt
		/// on the next evaluation.
		/// </summary>
		private SurveyStepper stepper;

		public SurveyPlan CurrentSurvey => survey;
		public bool SurveyActive => survey != null && survey.IsActive;
		/// <summary>
		/// A survey counts as latest while active, when there is no route, or when its outcome
		/// ticks are no older than the route's.
		/// </summary>
		private bool SurveyIsLatest => survey != null && (survey.IsActive || route == null || survey.OutcomeVerifiedUtcTicks >= route.OutcomeVerifiedUtcTicks);
		/// <summary>
		/// A blocked survey stays resumable for up to three return attempts; a suspended one stays
		/// resumable until it changes state.
		/// </summary>
		private bool SurveyResumable => survey != null && (survey.Status == SurveyStatus.Suspended || (survey.Status == SurveyStatus.Blocked && survey.ReturnAttempts < 3));
		public string SurveySummary => survey == null ? "" : !survey.IsActive ? ExplorationLiveText.Format("sct.survey.done", survey.Visited, survey.Waypoints.Count, SurveyText.StopLabel(survey.Stop)) : SurveyText.Progress(survey) + (survey.Reason.Length == 0 ? "" : ". " + survey.Reason);
		/// <summary>
		/// A missing survey key is a valid empty state; corrupt or mismatched bytes set
		/// PersistenceError and leave no survey.
		/// </summary>
		private bool LoadSurvey()
		{
			survey = null;
			surveyDirty = false;
			stepper = null;
			byte[] data = view.GetZDO().GetByteArray(SurveyZdoKey);
			if (data == null)
				return true;
			if (!SurveyPlanCodec.TryDecode(data, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander, out survey, out string reason))
			{
				survey = null;
				PersistenceError = true;
				body.Status = ExplorationLiveText.Format("sct.survey.restore_failed", reason);
				return false;
			}
			return true;
		}
		/// <summary>
		/// A clean or missing survey returns true without writing, which lets Flush chain it with
		/// the route save.
		/// </summary>
		private bool FlushSurvey()
		{
			if (survey == null || !surveyDirty)
				return true;
			if (!Owned || PersistenceError || !loaded)
				return false;
			try
			{
				byte[] encoded = SurveyPlanCodec.Encode(survey);
				view.GetZDO().Set(SurveyZdoKey, encoded);
				// The read-back byte comparison works the same way as the route's check, and a
				// mismatch goes through the same catch.
				if (!view.IsValid() || !view.IsOwner() || !(view.GetZDO().GetByteArray(SurveyZdoKey) is byte[] readback) || !encoded.SequenceEqual(readback))
					throw new InvalidOperationException("Survey ZDO readback does not match the saved journal");
				surveyDirty = false;
				surveyFlushTimer = 0;
				return true;
			}
			catch (Exception ex) { PersistenceError = true; body.Status = ExplorationLiveText.Format("sct.survey.save_failed", ex.Message); return false; }
		}
		/// <summary>
		/// Survey half of RequiresRetainedDeath for a companion that is not yet loaded: bytes that
		/// cannot be decoded, or a decoded plan with pending memory, both require retention.
		/// </summary>
		private bool SurveyUnloadedRequiresRetention()
		{
			try
			{
				byte[] data = view.GetZDO().GetByteArray(SurveyZdoKey);
				if (data == null)
					return false;
				if (body == null || ZNet.instance == null)
					return true;
				return !SurveyPlanCodec.TryDecode(data, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander, out SurveyPlan unloaded, out string reason) || unloaded.HasPendingMemory;
			}
			catch { return true; }
		}
		/// <summary>
		/// Survey counterpart of TryDeliverMemory: it needs evidence, saves before posting the
		/// event, then marks the plan recorded, sets it dirty and saves again.
		/// </summary>
		private bool TryDeliverSurveyMemory()
		{
			SurveyPlan plan = survey;
			if (plan == null || !plan.HasPendingMemory) return true;
			if (!Owned || PersistenceError || !SurveyMemoryReceipt.HasEvidence(plan)) return false;
			if (!FlushSurvey()) return false;
			var dialogue = GetComponent<CompanionDialogue>();
			if (dialogue == null || !dialogue.EnsureVerifiedGameEvent(SurveyMemoryReceipt.EventId(plan), MemoryGameEvent.WorkCompleted, plan.Commander, plan.MemoryDescription)) return false;
			plan.MemoryRecorded = true; surveyDirty = true; return FlushSurvey();
		}
		/// <summary>
		/// Each frame it retries memory every two seconds, saves a dirty plan after five seconds,
		/// and lets the stall guard advance the plan when Evaluate is not being called.
		/// </summary>
		private void SurveyUpdate()
		{
			if (survey == null || !Owned || !loaded || PersistenceError) return;
			if (survey.HasPendingMemory)
			{ surveyMemoryRetry -= Time.deltaTime; if (surveyMemoryRetry <= 0) { surveyMemoryRetry = 2f; TryDeliverSurveyMemory(); } }
			if (surveyDirty) { surveyFlushTimer += Time.deltaTime; if (surveyFlushTimer >= FlushSeconds) FlushSurvey(); }
			SurveyStallGuard(Time.deltaTime);
		}
		/// <summary>
		/// When SurveyRules reports that EvaluateSurvey has not run for too long, the plan's clock
		/// is still ticked with the frame time, so its time budget and return timeout keep counting
		/// while the companion is held by something else.
		/// </summary>
		private void SurveyStallGuard(float dt)
		{
			SurveyPlan plan = survey;
			if (plan == null || (plan.Status != SurveyStatus.Scouting && plan.Status != SurveyStatus.Returning) || !SurveyRules.IsStalled(Time.time - lastEvaluate) || !BuildingPlan.Finite(dt) || dt <= 0 || dt > 1)
				return;
			plan.Tick(dt); surveyDirty = true;
			CompanionMap stallMap = GetComponent<CompanionMap>();
			SurveyVitals stallVitals = ReadVitals(stallMap, out Vector3 stallOwner);
			if (plan.Status == SurveyStatus.Scouting)
			{
				SurveyStop stop = SurveyRules.Evaluate(plan, stallVitals);
				// The time budget is applied here as well, so a stalled survey still turns back
				// once its seconds are used up.
				if (stop == SurveyStop.Running && plan.Elapsed >= plan.MaxSeconds) stop = SurveyStop.TimeBudget;
				if (stop != SurveyStop.Running) SurveyBeginReturn(plan, stallMap, stop, stallVitals, stallOwner);
			}
			else if (plan.ReturnTimedOut)
			{
				plan.MarkBlocked(ExplorationLiveText.Format("sct.survey.return_stalled", body.Status)); FlushSurvey();
			}
		}
		/// <summary>
		/// Converts the world clock in seconds to 100-nanosecond ticks, returning -1 when it is
		/// unavailable or out of range. The 90,000,000,000-second cap gives at most 9e17 ticks,
		/// well inside a long.
		/// </summary>
		private static long WorldNowTicks()
		{
			if (ZNet.instance == null) return -1;
			double seconds = ZNet.instance.GetTimeSeconds();
			return double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 90000000000d ? -1 : checked((long)(seconds * 10000000.0));
		}
		/// <summary>
		/// Gathers the health, stamina, load, cold, water and threat state that SurveyRules and the
		/// mission machine judge. The owner counts as present only when the local player is this
		/// companion's living commander; otherwise ownerPosition is the companion's own position
		/// and the distance is zero.
		/// </summary>
		private SurveyVitals ReadVitals(CompanionMap map, out Vector3 ownerPosition)
		{
			Vector3 position = transform.position;
			ownerPosition = position;
			Player owner = Player.m_localPlayer;
			bool owned = owner != null && owner.GetPlayerID() == body.Commander && !owner.IsDead();
			float distance = 0;
			if (owned)
			{
				ownerPosition = owner.transform.position;
				// The distance uses only x and z, so height differences do not count toward it.
				distance = SurveyPlan.Distance(position.x, position.z, ownerPosition.x, ownerPosition.z);
			}
			return new SurveyVitals
			{
				HealthFraction = body.GetHealthPercentage(),
				Stamina = body.Stamina,
				CarryWeight = body.GetInventory().GetTotalWeight(),
				MaxCarryWeight = body.MaxCarryWeight(),
				Freezing = body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing),
				Swimming = body.IsSwimming() || body.InWater(),
				ThreatNearby = ThreatNearby(map, position) || GetComponent<CompanionAI>() is { } ai && ai.RealThreatsNow > 0,
				OwnerPresent = owned, OwnerDistance = distance
			};
		}
		/// <summary>
		/// A threat needs a recent, active, transient danger place that the NPC itself observed. If
		/// real-threat memory exists, a recent creature within its range is also required; without
		/// that memory the place alone counts. Each new creature sighting is logged once, keyed by
		/// its ticks.
		/// </summary>
		private bool ThreatNearby(CompanionMap map, Vector3 position)
		{
			ObservedPlaceBook places = map?.Places; long now = WorldNowTicks(); if (places == null || now < 0) return false;
			bool place = false;
			foreach (ObservedPlace item in places.Places)
				if (item.Kind == ObservedPlaceKind.Danger && item.Condition == ObservedPlaceCondition.Active && item.Source == ObservedPlaceSource.ObservedByNpc && item.Persistence == ObservedPlacePersistence.Transient
					&& SurveyRules.IsRecentThreat(now, item.LastObservedTicks, SurveyPlan.Distance(position.x, position.z, item.X, item.Z))) { place = true; break; }
			if (!place) return false;
			RealThreatMemory memory = map.RealThreats;
			if (memory == null) return true;
			if (!memory.TryRecent(now, position.x, position.z, 12f, 28f, out RealThreatMemory.Entry creature)) return false;
			if (creature.Ticks != loggedThreatTicks) { loggedThreatTicks = creature.Ticks; CompanionDiagnostics.Record(body, "survey-threat", "creature=" + creature.Name + "; reason=" + creature.Reason + "; distance=" + creature.Distance.ToString("0.0", CultureInfo.InvariantCulture) + " m when seen"); }
			return true;
		}
		/// <summary>
		/// Recounts finds since the plan's start ticks and marks the plan dirty only when a count
		/// or the line changed, so unchanged findings cause no save.
		/// </summary>
		private void RefreshFindings(SurveyPlan plan, CompanionMap map, bool force, float dt = 0)
		{
			findingsTimer -= dt;
			if (!force && findingsTimer > 0)
				return;
			findingsTimer = FindingsRefreshSeconds;
			SurveyFindings findings = ObservedPlaceSurveyFindings.Collect(map?.Places, plan.StartWorldTicks, 0);
			if (findings.New != plan.FoundNew || findings.Seen != plan.FoundSeen || findings.Dangers != plan.FoundDangers || findings.Line != plan.FindingsLine)
			{
				plan.FoundNew = findings.New;
				plan.FoundSeen = findings.Seen;
				plan.FoundDangers = findings.Dangers;
				plan.FindingsLine = findings.Line;
				surveyDirty = true;
			}
		}
		/// <summary>
		/// Asks SurveyRules to choose between the commander's position, the stored home, and the
		/// plan's anchor. The home counts only when its flag is set and its position is finite.
		/// </summary>
		private Vector3 ReturnTarget(SurveyPlan plan, SurveyVitals vitals, Vector3 ownerPosition)
		{
			ZDO c = view.GetZDO();
			bool home = c.GetBool("lc_has_home", false);
			Vector3 v = home ? c.GetVec3("lc_home", Vector3.zero) : Vector3.zero; home &= BuildingPlan.FinitePosition(v.x, v.y, v.z);
			switch (SurveyRules.ChooseReturn(vitals.OwnerPresent, vitals.OwnerDistance, home, Vector3.Distance(transform.position, v)))
			{
			case SurveyReturnKind.Commander: return ownerPosition;
			case SurveyReturnKind.Home: return v;
			default: return new Vector3(plan.AnchorX, plan.AnchorY, plan.AnchorZ);
			}
		}
		/// <summary>
		/// About one waypoint per 4 m of radius, clamped to between 8 and 24. For example, a radius
		/// of 48 gives 12, 16 gives 4 raised to 8, and 128 gives 32 lowered to 24.
		/// </summary>
		private static int AutoWaypoints(float radius) => Math.Max(8, Math.Min(24, (int)Math.Ceiling(radius / 4f)));
		/// <summary>
		/// Starts a survey around the companion's position. Each refusal comes with a message for
		/// the player, and on success the message confirms the start.
		/// </summary>
		public bool StartSurvey(Player commander, float radius, int maxWaypoints, out string message)
		{
			message = "";
			if (!Owned || !body.CanInteractLocally() || commander != Player.m_localPlayer || !EnsureLoaded() || PersistenceError) { message = PersistenceError ? Summary : ExplorationLiveText.Get("sct.survey.unavailable"); return false; }
			if (!TryDeliverMemory()) { message = ExplorationLiveText.Get("sct.survey.memory_pending"); return false; }
			if (HasActiveTask) { message = ExplorationLiveText.Get("sct.survey.already"); return false; }
			CompanionMap map = GetComponent<CompanionMap>();
			if (map == null || map.PersistenceError || map.Places == null) { message = ExplorationLiveText.Get("sct.survey.journal_not_ready"); return false; }
			long nowTicks = WorldNowTicks(); if (nowTicks < 0) { message = ExplorationLiveText.Get("sct.survey.no_world_time"); return false; }
			// A radius of zero or less means the default of 48 m; any other value must be finite
			// and between 16 and 128 m.
			if (radius <= 0) radius = 48f;
			if (!BuildingPlan.Finite(radius) || radius < 16f || radius > 128f)
			{ message = ExplorationLiveText.Format("sct.survey.radius_range", 16f.ToString("0"), 128f.ToString("0")); return false; }
			SurveyVitals vitals = ReadVitals(map, out Vector3 ownerPosition);
			SurveyStop refusal = SurveyRules.CanStart(vitals);
			if (refusal != SurveyStop.Running) { message = ExplorationLiveText.Format("sct.survey.not_ready", SurveyText.StopLabel(refusal)); return false; }
			Vector3 start = transform.position;
			if (!IsOnDryGround() || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(start) || Character.InInterior(start))
			{ message = ExplorationLiveText.Get("sct.survey.no_ground"); return false; }
			// A non-positive waypoint count is replaced by the radius-based default.
			if (maxWaypoints <= 0) maxWaypoints = AutoWaypoints(radius);
			try { survey = SurveyPlan.Create(start.x, start.y, start.z, radius, maxWaypoints, Math.Min(28f, 24f), ZNet.instance.GetWorldUID(), body.Commander, view.GetZDO().GetString("lc_id", ""), nowTicks); }
			catch (ArgumentException ex) { survey = null; message = ex.Message; return false; }
			// lastEvaluate is reset here, so the stall guard does not treat the new plan as
			// already stalled.
			stepper = null; findingsTimer = 0; surveyDirty = true; lastEvaluate = Time.time;
			// If the first save fails, the plan is dropped, so the companion does not hold a
			// survey that exists only in memory.
			if (!FlushSurvey()) { survey = null; message = ExplorationLiveText.Get("sct.survey.save_blocked"); return false; }
			body.Status = SurveyText.Progress(survey); message = SurveyText.StartAccepted(survey); return true;
		}
		/// <summary>
		/// Closes a survey that never moved, with no visits and no elapsed time, as cancelled and
		/// done; any survey that has made progress is left alone.
		/// </summary>
		public void AbandonUnstartedSurvey()
		{
			SurveyPlan plan = survey;
			if (plan == null || plan.Status != SurveyStatus.Scouting || plan.Visited != 0 || plan.Elapsed > 0)
				return;
			plan.Stop = SurveyStop.Cancelled; plan.Status = SurveyStatus.Done; plan.Current = -1; plan.Reason = ExplorationLiveText.Get("sct.survey.mode_refused"); plan.ReportText = SurveyText.Report(plan); surveyDirty = true; FlushSurvey();
		}
		/// <summary>
		/// A returning survey is only reported back. A blocked one retries its return through
		/// ResumeByCommand, and a scouting or suspended one begins returning as cancelled; findings
		/// are then recounted and both the plan and the map are saved.
		/// </summary>
		public string StopSurveyByCommand()
		{
			SurveyPlan plan = survey;
			if (plan == null || !plan.IsActive || !Owned || !EnsureLoaded() || PersistenceError)
				return ExplorationLiveText.Get("sct.survey.none_active");
			CompanionMap map = GetComponent<CompanionMap>();
			SurveyVitals vitals = ReadVitals(map, out Vector3 owner);
			Vector3 target = ReturnTarget(plan, vitals, owner);
			float distance = SurveyPlan.Distance(transform.position.x, transform.position.z, target.x, target.z);
			string progress = ExplorationLiveText.Format("sct.survey.progress", plan.Visited, plan.Waypoints.Count, plan.FoundNew);
			if (plan.Status == SurveyStatus.Returning) return ExplorationLiveText.Format("sct.survey.already_returning", progress);
			if (plan.Status == SurveyStatus.Blocked)
			{
				if (!plan.ResumeByCommand(distance, WorldNowTicks())) return ExplorationLiveText.Format("sct.survey.return_failed", progress);
			}
			else
				plan.BeginReturn(SurveyStop.Cancelled, ExplorationLiveText.Get("sct.survey.stop_command"), distance, WorldNowTicks());
			RefreshFindings(plan, map, true); stepper = null; surveyDirty = true; FlushSurvey(); map?.Flush(); body.Status = SurveyText.Progress(plan);
			return ExplorationLiveText.Format("sct.survey.stopping", progress, ExplorationLiveText.Get(SurveyRules.ReturnToCommander(vitals.OwnerPresent, vitals.OwnerDistance) ? "sct.survey.to_you" : "sct.survey.to_start"));
		}
		/// <summary>
		/// Scouting and Returning already count as running; otherwise the plan is asked to resume
		/// with the distance to the chosen return target.
		/// </summary>
		private bool SurveyResumeByCommand()
		{
			SurveyPlan plan = survey;
			if (plan == null || !plan.IsActive) return false;
			if (plan.Status == SurveyStatus.Scouting || plan.Status == SurveyStatus.Returning) return true;
			CompanionMap map = GetComponent<CompanionMap>();
			SurveyVitals vitals = ReadVitals(map, out Vector3 owner);
			Vector3 target = ReturnTarget(plan, vitals, owner);
			bool resumed = plan.ResumeByCommand(SurveyPlan.Distance(transform.position.x, transform.position.z, target.x, target.z), WorldNowTicks());
			if (resumed) { stepper = null; surveyDirty = true; lastEvaluate = Time.time; FlushSurvey(); body.Status = SurveyText.Progress(plan); }
			return resumed;
		}
		/// <summary>
		/// Returns true for any active survey, including one that is already suspended, so Suspend
		/// does not go on to the route.
		/// </summary>
		private bool SurveySuspend(string reason) { SurveyPlan p = survey; if (p == null || !p.IsActive || p.Status == SurveyStatus.Suspended) return p != null && p.IsActive; p.Suspend(reason); stepper = null; surveyDirty = true; FlushSurvey(); return true; }
		/// <summary>
		/// Resumes only a suspended plan, passing the current distance to the return target and the
		/// world time, then refreshes findings and saves.
		/// </summary>
		private bool SurveyResumeAfterInterruption() { SurveyPlan p = survey; if (p == null || p.Status != SurveyStatus.Suspended) return false; var map = GetComponent<CompanionMap>(); var v = ReadVitals(map, out var owner); var target = ReturnTarget(p, v, owner); if (!p.ResumeAfterInterruption(SurveyPlan.Distance(transform.position.x, transform.position.z, target.x, target.z), WorldNowTicks())) return false; RefreshFindings(p, map, true); stepper = null; surveyDirty = true; lastEvaluate = Time.time; FlushSurvey(); return true; }
		/// <summary>
		/// While scouting, the current waypoint is marked blocked, and if the plan reports it must
		/// stop, it begins a PathBlocked return; the AI's running action is reset either way. A
		/// returning plan is blocked instead, and other active states are treated as handled
		/// without change.
		/// </summary>
		private bool SurveyMarkBlocked(string reason)
		{
			SurveyPlan plan = survey; if (plan == null || !plan.IsActive) return false;
			if (plan.Status == SurveyStatus.Scouting)
			{
				bool stopped = plan.MarkCurrentBlocked(); stepper = null; surveyDirty = true;
				if (stopped) { CompanionMap map = GetComponent<CompanionMap>(); SurveyVitals vitals = ReadVitals(map, out Vector3 owner); Vector3 target = ReturnTarget(plan, vitals, owner); plan.BeginReturn(SurveyStop.PathBlocked, ExplorationLiveText.Format("sct.survey.three_blocked", reason), SurveyPlan.Distance(transform.position.x, transform.position.z, target.x, target.z), WorldNowTicks()); }
				GetComponent<CompanionAI>()?.ResetExecution();
			}
			else if (plan.Status == SurveyStatus.Returning) plan.MarkBlocked(ExplorationLiveText.Format("sct.survey.return_blocked", reason));
			else return true;
			FlushSurvey(); return true;
		}
		/// <summary>
		/// Starts the plan's return toward the chosen target with the given stop reason, forces a
		/// findings recount, and saves at once.
		/// </summary>
		private void SurveyBeginReturn(SurveyPlan plan, CompanionMap map, SurveyStop stop, SurveyVitals vitals, Vector3 ownerPosition)
		{
			Vector3 target = ReturnTarget(plan, vitals, ownerPosition); Vector3 now = transform.position;
			plan.BeginReturn(stop, ExplorationLiveText.Format("sct.survey.stopped", SurveyText.StopLabel(stop)), SurveyPlan.Distance(now.x, now.z, target.x, target.z), WorldNowTicks());
			RefreshFindings(plan, map, true); stepper = null; surveyDirty = true; FlushSurvey();
		}
		/// <summary>
		/// Feeds one frame of position, vitals, owner and home data to the stepper and applies what
		/// comes back. It returns true while the companion should keep walking to destination.
		/// </summary>
		private bool EvaluateSurvey(float dt, out Vector3 destination, out string status)
		{
			SurveyPlan plan = survey; Vector3 now = transform.position; lastEvaluate = Time.time; destination = now; status = SurveyText.Progress(plan);
			if (!Owned || PersistenceError) return false;
			CompanionMap map = GetComponent<CompanionMap>(); RefreshFindings(plan, map, false, dt); SurveyVitals vitals = ReadVitals(map, out Vector3 owner);
			ZDO z = view.GetZDO(); bool home = z.GetBool("lc_has_home", false); Vector3 h = home ? z.GetVec3("lc_home", Vector3.zero) : Vector3.zero;
			SurveyFrame frame = new SurveyFrame { Dt = dt, X = now.x, Y = now.y, Z = now.z, Dry = IsOnDryGround(), Vitals = vitals, Time = Time.time, WorldTicks = WorldNowTicks(), OwnerX = owner.x, OwnerY = owner.y, OwnerZ = owner.z, HomeKnown = home && BuildingPlan.FinitePosition(h.x, h.y, h.z), HomeX = h.x, HomeY = h.y, HomeZ = h.z, HomeDistance = Vector3.Distance(now, h), PlacesAvailable = map != null, PlacePasses = map?.PlacePasses ?? 0 };
			// The stepper is rebuilt whenever the plan object differs, so a reloaded or replaced
			// plan never runs with an old stepper.
			if (stepper == null || !ReferenceEquals(stepper.Plan, plan)) stepper = new SurveyStepper(plan, terrainProbe);
			SurveyAction step = stepper.Step(frame);
			// A requested place pass goes to the map, and an arrival forces a findings recount
			// before the step is judged further.
			if (step.RequestPlacePass) map?.RequestPlacePass(); if (step.Arrived) RefreshFindings(plan, map, true);
			// Marking progress dirty every five seconds makes the periodic save in SurveyUpdate
			// store elapsed progress even without state changes.
			if (Time.time - progressMarkAt >= FlushSeconds) { progressMarkAt = Time.time; surveyDirty = true; }
			if (step.Finished) { FinishSurvey(plan, map); status = SurveySummary; return false; }
			if (step.Arrived) map?.Flush();
			// State changes and stop decisions are saved at once instead of waiting for the timer.
			if (step.Changed || !step.Continue) { surveyDirty = true; FlushSurvey(); }
			destination = new Vector3(step.DestX, step.DestY, step.DestZ); status = step.Continue ? step.Status : SurveySummary; return step.Continue;
		}
		/// <summary>
		/// Order matters: the findings and report are fixed first, then the receipt ticks and
		/// description, then the map and plan are saved, and the memory is delivered only after a
		/// successful save.
		/// </summary>
		private void FinishSurvey(SurveyPlan plan, CompanionMap map)
		{
			RefreshFindings(plan, map, true); plan.ReportText = SurveyText.Report(plan);
			plan.OutcomeVerifiedUtcTicks = DateTime.UtcNow.Ticks; plan.MemoryDescription = SurveyMemoryReceipt.Description(plan);
			stepper = null; surveyDirty = true; map?.Flush();
			if (FlushSurvey()) TryDeliverSurveyMemory(); body.Status = SurveySummary;
			GetComponent<CompanionReports>()?.NoteSurveyFinished(plan);
			SourceMemoryHooks.SurveyFinished(this, plan);
		}
		/// <summary>
		/// Reports, in order of priority: a damage notice, a loading notice, the latest mission
		/// report, or the survey report, followed by the map's resource and danger summaries. A
		/// finished survey shows its stored report text.
		/// </summary>
		public string SurveyReportText()
		{
			if (PersistenceError) return ExplorationLiveText.Get("sct.survey.damaged") + " " + Summary;
			if (!Owned || !EnsureLoaded()) return ExplorationLiveText.Get("sct.survey.loading");
			if (ExplorationReport(out string text)) return text;
			CompanionMap map = GetComponent<CompanionMap>(); string extra = map == null ? "" : "\n" + map.ShowResourceSummary() + "\n" + map.ShowDangerSummary();
			if (survey == null) return SurveyText.NoSurveyYet + extra;
			RefreshFindings(survey, map, true);
			return (survey.IsActive || survey.ReportText.Length == 0 ? SurveyText.Report(survey) : survey.ReportText) + extra;
		}

		// --- Island-wide exploration missions: resumable scouting.

		private ExplorationMission mission;
		/// <summary>
		/// Set when the mission changed in memory; FlushExploration clears it after a verified
		/// save.
		/// </summary>
		private bool missionDirty;
		/// <summary>
		/// Together with missionContinue and missionDestination, caches the last machine decision
		/// so it is repeated until the next half-second step.
		/// </summary>
		private bool missionHaveStep;
		private bool missionContinue;
		/// <summary>
		/// A stop order waiting to be passed to the machine in the next frame; it is cleared as
		/// soon as that frame is built.
		/// </summary>
		private bool missionStopRequested;
		/// <summary>
		/// Time gathered since the last machine step; it is set to the full step length when a
		/// decision is needed right away.
		/// </summary>
		private float missionAccumulator;
		private float missionFlushTimer;
		/// <summary>
		/// Counts time toward the periodic place pass requested while walking.
		/// </summary>
		private float missionPassTimer;
		private string missionStatus = "";
		private Vector3 missionDestination;
		private readonly ExplorationWorld explorationWorld = new ExplorationWorld();
		private readonly SurveyTerrainProbe terrainProbe = new SurveyTerrainProbe();
		private CampaignTripGate explorationGate;
		/// <summary>
		/// Ticks of the last logged threat creature, so the same sighting is logged once.
		/// </summary>
		private long loggedThreatTicks = -1;
		public const string ExplorationZdoKey = "lc_explore_v1";

		// Texts written by other companion subsystems after a foreign order interrupts us. These are not the mission's own reasons.
		private const string ForeignCommandPrefix = "Поручение прервано";
		private const string ForeignCommandPrefixEnglish = "Order interrupted";

		/// <summary>
		/// The exploration machine is stepped at most every half second, with eight-second periodic
		/// saves while active and a place pass every four seconds while walking.
		/// </summary>
		private const float ExplorationStepSeconds = 0.5f;
		private const float ExplorationFlushSeconds = 8f;
		private const float PlacePassSeconds = 4f;

		public ExplorationMission CurrentExploration => mission;
		public bool ExplorationActive => mission != null && mission.IsActive;
		private bool ExplorationResumable => mission != null && mission.Resumable;
		/// <summary>
		/// The mission is latest while active, when no other job exists, or when it started no
		/// earlier than the survey; with only a route stored, a finished mission is not the latest.
		/// </summary>
		private bool ExplorationIsLatest => mission != null && (mission.IsActive || ((survey == null && route == null) || (survey != null && mission.Island.StartTicks >= survey.StartWorldTicks)));
		/// <summary>
		/// Shows the last machine status when there is one, otherwise a paused or done line built
		/// from the mission.
		/// </summary>
		public string ExplorationSummary => mission == null ? "" : (missionStatus.Length > 0 ? missionStatus : ExplorationMissionTexts.Status(CompanionLocalization.Text, mission.IsActive ? ExplorationStatusCode.Paused : ExplorationStatusCode.Done, mission, 0, 32, ""));

		/// <summary>
		/// Tr looks up localized text with Russian and English fallbacks, and Pick chooses between
		/// the two by the current language.
		/// </summary>
		private static string Tr(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);
		private static string Pick(string ru, string en) => English ? en : ru;
		private static bool English => string.Equals(CompanionLocalization.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Clears the mission and its step cache, then decodes the mission key the same way as the
		/// other jobs; a missing key is a valid empty state.
		/// </summary>
		private bool LoadExploration()
		{
			mission = null;
			missionDirty = false;
			missionHaveStep = false;
			missionStatus = "";
			byte[] wire = view.GetZDO().GetByteArray(ExplorationZdoKey);
			if (wire == null)
				return true;
			if (!ExplorationMissionCodec.TryDecode(wire, ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""), body.Commander, out mission, out string reason))
			{
				mission = null;
				PersistenceError = true;
				body.Status = ExplorationLiveText.Format("sct.island.restore_failed", reason);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Writes a dirty mission and checks the read-back bytes; a failure sets PersistenceError
		/// like the other two saves.
		/// </summary>
		private bool FlushExploration()
		{
			if (mission == null || !missionDirty)
				return true;
			if (!Owned || PersistenceError || !loaded)
				return false;
			try
			{
				byte[] encoded = ExplorationMissionCodec.Encode(mission);
				view.GetZDO().Set(ExplorationZdoKey, encoded);
				if (!view.IsValid() || !view.IsOwner() || !(view.GetZDO().GetByteArray(ExplorationZdoKey) is byte[] readback) || !System.MemoryExtensions.SequenceEqual<byte>((ReadOnlySpan<byte>)readback, (ReadOnlySpan<byte>)encoded))
					throw new InvalidOperationException("Exploration ZDO readback does not match the saved journal");
				missionDirty = false;
				missionFlushTimer = 0f;
				return true;
			}
			catch (Exception ex)
			{
				PersistenceError = true;
				body.Status = ExplorationLiveText.Format("sct.island.save_failed", ex.Message);
				return false;
			}
		}
		/// <summary>
		/// While the mission is active, it is marked dirty every eight seconds; dirty state is
		/// saved only once a second has passed since the last save, which limits writes.
		/// </summary>
		private void ExplorationUpdate()
		{
			if (mission == null || !Owned || !loaded || PersistenceError)
				return;
			missionFlushTimer += Time.deltaTime;
			if (mission.IsActive && missionFlushTimer >= ExplorationFlushSeconds)
				missionDirty = true;
			if (missionDirty && missionFlushTimer >= 1f)
				FlushExploration();
		}
		/// <summary>
		/// The trip gate is created on first use and then kept for the life of the component.
		/// </summary>
		private ICampaignTripGate TripGate => explorationGate ?? (explorationGate = new CampaignTripGate(body));

		/// <summary>Start an island exploration on foot. The radius is capped by the exploration and far-trip settings.</summary>
		public bool StartExploration(Player commander, bool biome, float requestedRadius, out string message)
		{
			// Wraps each refusal reason in the shared not-ready text.
			string Refuse(string reason) => ExplorationMissionTexts.Format(Tr, "exp.notready", reason);
			message = "";
			if (!Owned || !body.CanInteractLocally() || commander != Player.m_localPlayer || !EnsureLoaded() || PersistenceError)
			{
				message = PersistenceError ? Summary : Refuse(Pick("нужны разрешённый живой командир рядом и исправное состояние", "I need my commander next to me and a sound state"));
				return false;
			}
			if (!ExplorationConfig.Enabled)
			{
				message = Refuse(Pick("разведка острова выключена в настройках ([Exploration] Enabled=false)", "island scouting is switched off in the settings ([Exploration] Enabled=false)"));
				return false;
			}
			if (!ActiveWorldConfig.Settings.Enabled)
			{
				message = Refuse(Pick("дальние выходы выключены в настройках ([ActiveWorld] Enabled=false)", "far trips are switched off in the settings ([ActiveWorld] Enabled=false)"));
				return false;
			}
			// Refusal for missing far-trip rights uses the ActiveWorld texts rather than the
			// scouting ones.
			if (!ActiveWorldRights.Granted(body))
			{
				var reason = ActiveWorldReason.NoPermission;
				message = Tr(ActiveWorldTexts.SayKey(reason), ActiveWorldTexts.SayDefault(reason, true), ActiveWorldTexts.SayDefault(reason, false));
				return false;
			}
			if (!TryDeliverMemory())
			{
				message = Refuse(Pick("результат прошлой разведки ещё не сохранён в памяти", "the result of the last scouting is not saved in memory yet"));
				return false;
			}
			if (HasActiveTask)
			{
				message = Pick("Уже есть маршрут: скажи «продолжай», «стоп» или «отмени задачу». Новая разведка не начата.", "There is already a route: say \"continue\", \"stop\" or \"cancel the task\". The new scouting did not start.");
				return false;
			}
			CompanionMap map = GetComponent<CompanionMap>();
			if (map == null || map.PersistenceError || map.Places == null)
			{
				message = Refuse(Pick("журнал наблюдений не готов, отмечать находки нельзя", "the observation journal is not ready, I cannot mark finds"));
				return false;
			}
			long nowTicks = WorldNowTicks();
			if (nowTicks < 0)
			{
				message = Refuse(Pick("время мира недоступно", "the world time is unavailable"));
				return false;
			}
			SurveyVitals vitals = ReadVitals(map, out Vector3 ownerPosition);
			SurveyStop refusal = SurveyRules.CanStart(vitals);
			if (refusal != SurveyStop.Running)
			{
				message = Refuse(SurveyText.StopLabel(refusal));
				return false;
			}
			// Exploration needs edible food in the pack at the start, a check the shorter jobs do
			// not make.
			if (body.Survival.Needs.EdibleUnits == 0)
			{
				message = Refuse(Pick("в рюкзаке нет съедобной еды: положи мне 2 порции через E (ягоды, грибы, мясо или рыбу), скажи «поешь» и заново закажи разведку", "the pack has no edible food: give me 2 portions with E (berries, mushrooms, meat or fish), say \"eat\", then order the scouting again"));
				return false;
			}
			Vector3 start = transform.position;
			// Besides dry loaded ground outside interiors, exploration also refuses while standing
			// on a ship.
			if (!IsOnDryGround() || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(start) || Character.InInterior(start) || body.GetStandingOnShip() != null)
			{
				message = Refuse(Pick("нужна сухая загруженная поверхность под ногами, не корабль и не подземелье", "I need dry loaded ground under my feet, not a ship or a dungeon"));
				return false;
			}
			// The usable radius combines the exploration cap, the far-trip distance limit and the
			// requested radius; zero or less means no exploration is possible.
			double limit = ExplorationMission.EffectiveRadius(ExplorationConfig.MaxRadius, ActiveWorldConfig.Settings.MaxDistanceMeters, requestedRadius);
			if (limit <= 0)
			{
				message = Refuse(Pick("допустимый радиус разведки слишком мал (проверь [Exploration] MaxRadius и [ActiveWorld] MaxDistanceMeters)", "the allowed scouting radius is too small (check [Exploration] MaxRadius and [ActiveWorld] MaxDistanceMeters)"));
				return false;
			}
			// The island base is placed at the commander when present within 40 m, otherwise at
			// the companion; its height falls back to that point's own y when the ground height is
			// unavailable.
			Vector3 groundVisual = vitals.OwnerPresent && vitals.OwnerDistance <= 40f ? ownerPosition : start;
			if (!ZoneSystem.instance.GetGroundHeight(groundVisual, out float baseY))
				baseY = groundVisual.y;
			bool continued = false;
			try
			{
				ExplorationIslandOptions options = ExplorationMission.Options(limit, 1800d, 6000d);
				long worldUid = ZNet.instance.GetWorldUID();
				string companionId = view.GetZDO().GetString("lc_id", "");
				string taskId = "explore-" + Guid.NewGuid().ToString("N");
				uint baseBiome = (uint)Heightmap.FindBiome(groundVisual);
				var previous = mission;
				// A finished mission in the same biome mode, for the same world, companion and
				// commander, and near enough to this base, is continued with its visited cells
				// kept; otherwise a new island state is built.
				var continuation = previous != null && previous.BiomeOnly == biome && ExplorationMission.CanContinue(previous, worldUid, companionId, body.Commander, groundVisual.x, groundVisual.z, 60d) ? ExplorationMission.Continue(previous, options, taskId, nowTicks, biome, baseBiome) : null;
				if (continuation != null)
				{
					mission = continuation;
					continued = true;
				}
				else
				{
					var island = new ExplorationIslandState(options, worldUid, companionId, body.Commander, taskId, groundVisual.x, baseY, groundVisual.z, nowTicks);
					mission = new ExplorationMission(island, biome, baseBiome);
				}
			}
			catch (ArgumentException ex)
			{
				mission = null;
				message = Refuse(ex.Message);
				return false;
			}
			missionHaveStep = false;
			// Filling the accumulator to a full step makes the first EvaluateExploration ask the
			// machine at once instead of waiting half a second.
			missionAccumulator = ExplorationStepSeconds;
			missionStopRequested = false;
			missionStatus = "";
			missionDirty = true;
			// The mission must be saved before the start is accepted; a failed save drops it.
			if (!FlushExploration())
			{
				mission = null;
				message = Refuse(Pick("журнал разведки не сохранён", "the scouting journal was not saved"));
				return false;
			}
			message = (continued ? ExplorationMissionTexts.Format(Tr, "exp.continue", mission.Island.VisitedCount) + " " : "") + ExplorationMissionTexts.Start(Tr, biome, limit);
			body.Status = message;
			return true;
		}
		/// <summary>Drops a just-recorded island task that no movement has progressed, so a refused start does not later kill the companion.</summary>
		public void AbandonUnstartedExploration()
		{
			ExplorationMission current = mission;
			// Any visit, elapsed time or position pass counts as progress and keeps the mission.
			if (current == null || !current.IsActive || current.Island.VisitedCount != 0 || current.Island.ElapsedSeconds > 0 || current.Island.PositionPasses != 0)
				return;
			current.Abandon();
			missionDirty = true;
			FlushExploration();
		}
		/// <summary>Order "stop": an outbound mission is asked to stop, a paused one is held.</summary>
		public string StopExplorationByCommand()
		{
			ExplorationMission current = mission;
			if (current == null || !current.IsActive || !Owned || !EnsureLoaded() || PersistenceError)
				return ExplorationMissionTexts.Format(Tr, "exp.none");
			// An outbound mission gets a stop request for the next machine step, and a paused one
			// is held by hand; other stages only have the command acknowledged.
			if (current.Stage == ExplorationMissionStage.Outbound)
				missionStopRequested = true;
			else if (current.Stage == ExplorationMissionStage.Paused)
				current.ManualHold = true;
			// Setting the accumulator forces the next evaluation to run a machine step now.
			missionAccumulator = ExplorationStepSeconds;
			missionDirty = true;
			return ExplorationMissionTexts.Format(Tr, "exp.stop", current.Island.VisitedCount);
		}
		private bool ExplorationResumeByCommand()
		{
			ExplorationMission current = mission;
			if (current == null || !current.IsActive)
				return false;
			// Moving stages only have a manual hold cleared; a paused mission must pass the hunger
			// check and the machine's own resume.
			if (current.Stage == ExplorationMissionStage.Outbound || current.Stage == ExplorationMissionStage.Returning)
			{
				current.ManualHold = false;
				return true;
			}
			if (ExplorationMissionMachine.HeldByHunger(current, HungryNow()))
			{
				body.Status = Pick("Пока не продолжаю: в рюкзаке нет еды. Положи 2 порции через E и скажи «поешь», дальше продолжу сам.", "Not continuing yet: the pack has no food. Put 2 portions in with E, say \"eat\", and I go on by myself.");
				return false;
			}
			if (!ExplorationMissionMachine.ResumeByCommand(current))
				return false;
			missionHaveStep = false;
			missionAccumulator = ExplorationStepSeconds;
			missionDirty = true;
			FlushExploration();
			body.Status = ExplorationMissionTexts.Format(Tr, "exp.resumed");
			return true;
		}
		/// <summary>
		/// Hungry means the food bar is below 90 with no edible food in the pack; a failure reading
		/// survival state counts as not hungry.
		/// </summary>
		private bool HungryNow()
		{
			try { body.Survival.FoodBar(out _, out float value); return value < 90 && body.Survival.Needs.EdibleUnits == 0; }
			catch (Exception) { return false; }
		}
		private void CancelExploration()
		{
			ExplorationMission current = mission;
			if (current == null || !current.IsActive)
				return;
			// Cancellation goes through the machine with the trip gate, and the forced step lets
			// the next evaluation act on it.
			ExplorationMissionMachine.Cancel(current, TripGate);
			missionAccumulator = ExplorationStepSeconds;
			missionDirty = true;
			FlushExploration();
		}
		private bool ExplorationSuspend(string reason)
		{
			ExplorationMission current = mission;
			if (current == null || !current.IsActive)
				return false;
			// Only a foreign order holds the mission; its own reasons do not.
			if (reason != null && (reason.StartsWith(ForeignCommandPrefix, StringComparison.Ordinal) || reason.StartsWith(ForeignCommandPrefixEnglish, StringComparison.Ordinal)))
			{
				// The machine is told this is a command hold; for any other reason the mission
				// keeps running but Suspend still stops here.
				ExplorationMissionMachine.HoldByCommand(current, TripGate);
				missionDirty = true;
				FlushExploration();
			}
			return true;
		}
		private bool ExplorationMarkBlocked(string reason)
		{
			ExplorationMission current = mission;
			if (current == null || !current.IsActive)
				return false;
			// An outbound walk to a target cell marks that cell; when the position rule holds for
			// the companion's spot, the cell is marked unreachable together with the companion's
			// own cell, otherwise just blocked. A failed relocation is marked separately.
			if (current.Stage == ExplorationMissionStage.Outbound && current.Island.HaveTarget)
			{
				Vector3 position = transform.position;
				ExplorationCell targetCell = current.Island.Target;
				if (ExplorationIslandRules.Position(position.x, 0, position.z))
					current.MarkUnreachable(targetCell, ExplorationCell.At(position.x, position.z, current.Island.Options.CellMeters));
				else
					current.MarkBlocked(targetCell);
				CompanionDiagnostics.RecordDecision(body, "exploration", "walk to cell " + targetCell.X + "/" + targetCell.Z + " failed (" + Limit(reason) + "): " + (current.Island.IsSkippedCell(targetCell) ? "skipped (the companion stood in it)" : "blocked") + ", " + current.BlockedInRow + " in a row");
			}
			else if (current.Stage == ExplorationMissionStage.Outbound && current.Relocating)
			{
				current.MarkRelocationBlocked();
			}
			// The step cache is dropped and the AI's action reset, so the next evaluation picks a
			// new target instead of repeating the failed walk.
			missionHaveStep = false;
			missionAccumulator = ExplorationStepSeconds;
			missionDirty = true;
			GetComponent<Altarex.Valheim.LivingCompanion.CompanionAI>()?.ResetExecution();
			return true;
		}
		/// <summary>
		/// Null when the mission is missing or not the latest job, so the caller falls back to the
		/// survey and the route.
		/// </summary>
		private MissionOutcome? ExplorationRoleOutcome(out string detail)
		{
			detail = "";
			if (mission == null || !ExplorationIsLatest)
				return null;
			if (mission.IsActive)
				return MissionOutcome.Running;
			detail = ExplorationSummary;
			return MissionOutcome.Completed;
		}
		/// <summary>
		/// Here body is the report text: a finished mission's stored report, or one built from the
		/// mission and the map's places.
		/// </summary>
		private bool ExplorationReport(out string text)
		{
			text = "";
			if (mission == null || !ExplorationIsLatest)
				return false;
			CompanionMap map = GetComponent<CompanionMap>();
			string body = mission.ReportText.Length > 0 && !mission.IsActive ? mission.ReportText : ExplorationMissionTexts.Report(Tr, mission, map?.Places, English);
			text = body + (map == null ? "" : "\n" + map.ShowResourceSummary() + "\n" + map.ShowDangerSummary());
			return true;
		}
		/// <summary>One tick of the exploration journey. Returns true when the companion should walk to a new destination.</summary>
		private bool EvaluateExploration(float dt, out Vector3 destination, out string status)
		{
			ExplorationMission current = mission;
			Vector3 now = transform.position;
			destination = now;
			status = missionStatus;
			if (!Owned || PersistenceError)
				return false;
			missionAccumulator += dt;
			missionPassTimer += dt;
			// Between machine steps, the cached decision is returned so the walker keeps its
			// target.
			if (missionHaveStep && missionAccumulator < ExplorationStepSeconds)
			{
				destination = missionDestination;
				status = missionStatus;
				return missionContinue;
			}
			// Elapsed time passed to the machine is capped at two seconds, so a long gap does not
			// count as one large step.
			double elapsed = Math.Min(2.0, missionAccumulator);
			missionAccumulator = 0f;
			long now1 = WorldNowTicks();
			// Without world time the machine is not stepped and the status shows waiting.
			if (now1 < 0)
			{
				status = missionStatus = ExplorationMissionTexts.Status(Tr, ExplorationStatusCode.Waiting, current, 0, 32, "");
				return false;
			}
			CompanionMap map = GetComponent<CompanionMap>();
			SurveyVitals vitals = ReadVitals(map, out Vector3 owner);
			// Same hunger test as HungryNow; a failed read leaves hungry false.
			bool hungry = false;
			try
			{
				body.Survival.FoodBar(out _, out float foodValue);
				hungry = foodValue < 90 && body.Survival.Needs.EdibleUnits == 0;
			}
			catch (Exception)
			{
			}
			// Overweight counts only when a carry limit exists, and low vitals means health below
			// 50%, stamina below 12, or freezing. A disabled exploration setting also counts as a
			// stop request.
			ExplorationFrame frame = new ExplorationFrame
			{
				NowTicks = now1, Dt = elapsed, X = now.x, Y = now.y, Z = now.z, Dry = IsOnDryGround(),
				Threat = vitals.ThreatNearby, Hungry = hungry, Overweight = vitals.MaxCarryWeight > 0 && vitals.CarryWeight > vitals.MaxCarryWeight,
				Night = EnvMan.instance != null && EnvMan.IsNight(), LowVitals = vitals.HealthFraction < 0.5f || vitals.Stamina < 12f || vitals.Freezing,
				Swimming = vitals.Swimming, OnShip = body.GetStandingOnShip() != null, Interior = Character.InInterior(now), StopRequested = missionStopRequested || !ExplorationConfig.Enabled,
				OwnerPresent = vitals.OwnerPresent, OwnerX = owner.x, OwnerY = owner.y, OwnerZ = owner.z,
				OwnerDistanceLimit = Math.Max(0, ActiveWorldConfig.Settings.MaxDistanceMeters - 25)
			};
			// The stop request is passed once and then cleared.
			missionStopRequested = false;
			ExplorationStep step = ExplorationMissionMachine.Step(current, frame, explorationWorld, TripGate, map?.Places);
			if (step.Changed)
				missionDirty = true;
			// A step that carries only detail text is logged as a decision.
			if (step.Detail.Length > 0 && step.Kind == default(ExplorationStepKind) && step.Status == default(ExplorationStatusCode))
				CompanionDiagnostics.RecordDecision(body, "exploration", step.Detail);
			// A place pass is requested when the machine asks for one, or every four seconds while
			// walking.
			if (step.RequestPlacePass || (missionPassTimer >= PlacePassSeconds && step.Kind == ExplorationStepKind.Walk))
			{
				missionPassTimer = 0f;
				map?.RequestPlacePass();
			}
			// The distance shown is to the commander when present, otherwise horizontal from the
			// island base.
			float distance = vitals.OwnerPresent ? vitals.OwnerDistance : Mathf.Sqrt((float)((now.x - current.Island.BaseX) * (now.x - current.Island.BaseX) + (now.z - current.Island.BaseZ) * (now.z - current.Island.BaseZ)));
			status = missionStatus = ExplorationMissionTexts.Status(Tr, step.Status, current, distance, 32, step.Detail);
			// When the machine reports the companion is home, the report is delivered before the
			// done check below.
			if (step.Home)
				ExplorationDeliverReport(current, map);
			if (current.Stage == ExplorationMissionStage.Done || step.Kind == ExplorationStepKind.Done)
			{
				missionHaveStep = false;
				missionContinue = false;
				FlushExploration();
				return false;
			}
			if (missionDirty && step.Changed)
				FlushExploration();
			if (step.Kind == ExplorationStepKind.Walk)
			{
				Vector3 target = new Vector3((float)step.X, (float)step.Y, (float)step.Z);
				// For a stop radius above 1.5 m, the target is pulled back toward the companion by
				// the radius minus 1.5 m. For example, with a radius of 5 and a companion 20 m
				// out, it moves 3.5 m closer; a companion already inside the radius stays where it
				// is.
				if (step.Stop > 1.5f)
				{
					Vector3 offset = now - target;
					offset.y = 0;
					if (offset.magnitude > step.Stop)
						target += offset.normalized * (step.Stop - 1.5f);
					else
						target = now;
				}
				missionDestination = target;
				missionContinue = true;
				missionHaveStep = true;
				destination = target;
				return true;
			}
			// Non-walk steps are cached as standing still until the next machine step.
			missionHaveStep = true;
			missionContinue = false;
			missionDestination = now;
			return false;
		}
		private void ExplorationDeliverReport(ExplorationMission m, CompanionMap map)
		{
			try
			{
				map?.Flush();
				// A refused mission that visited nothing reports its refusal reason; every other
				// end gets the full report.
				string body = m.End == ExplorationMissionEnd.Refused && m.RefusalText.Length > 0 && m.Island.VisitedCount == 0
					? ExplorationMissionTexts.Format(Tr, "exp.refused", m.RefusalText)
					: ExplorationMissionTexts.Report(Tr, m, map?.Places, English);
				m.NoteReport(body);
				missionDirty = true;
				// The local body holds the report text, so the field is reached through this.
				this.body.TellCommander(body);
				CompanionDiagnostics.Record(this.body, "exploration", "report: " + body);
				if (m.EndNote.Length > 0)
					CompanionDiagnostics.RecordDecision(this.body, "exploration", "end " + m.End + ": " + m.EndNote);
				FlushExploration();
			}
			catch (Exception ex)
			{
				CompanionDiagnostics.Record(this.body, "exploration-error", "report " + ex.GetType().Name);
			}
		}

		/// <summary>
		/// Gives the role system one outcome for the scout job. Pending memory and unusable state
		/// count as running, and an active mission or survey comes before the route; surveyMission
		/// says whether the outcome belongs to the survey or mission side.
		/// </summary>
		internal MissionOutcome ReadRoleOutcome(out string detail, out bool surveyMission)
		{
			detail = "";
			surveyMission = survey != null && (survey.IsActive || route == null);
			// Outside Scout mode, or without a loaded owned view, the job is reported as still
			// running rather than finished.
			if (view == null || !view.IsValid() || !view.IsOwner() || PersistenceError || !loaded || body == null || body.Mode != CompanionMode.Scout)
				return MissionOutcome.Running;
			if ((survey?.HasPendingMemory ?? false) || (route?.HasPendingMemory ?? false))
				return MissionOutcome.Running;
			if (ExplorationRoleOutcome(out string explorationDetail) is { } explorationOutcome && explorationOutcome == MissionOutcome.Running)
			{ surveyMission = true; return MissionOutcome.Running; }
			if (SurveyActive)
			{
				surveyMission = true;
				if (survey.Status == SurveyStatus.Blocked) { detail = survey.Reason; return MissionOutcome.Blocked; }
				return MissionOutcome.Running;
			}
			if (route != null)
			{
				if (route.Status == ExplorationStatus.Blocked) { detail = route.Reason; surveyMission = false; return MissionOutcome.Blocked; }
				if (route.Status == ExplorationStatus.Scouting || route.Status == ExplorationStatus.Returning || route.Status == ExplorationStatus.Suspended)
				{ surveyMission = false; return MissionOutcome.Running; }
				if (route.Status == ExplorationStatus.Cancelled) { detail = route.Reason; return MissionOutcome.Cancelled; }
			}
			detail = Summary;
			return MissionOutcome.Completed;
		}
		/// <summary>
		/// Starts a survey at a requested site instead of at the companion, with the request's
		/// path, time and risk limits. The plan is validated after those limits are applied, so an
		/// out-of-range request is refused before it is saved.
		/// </summary>
		internal bool StartSourceScout(Player commander, ScoutRequest request, out string planId, out string message)
		{
			planId = ""; message = "";
			if (request == null || !request.IsAction || !request.WithinSurveyBounds) { message = ExplorationLiveText.Get("sct.survey.bad_request"); return false; }
			if (!Owned || !body.CanInteractLocally() || commander != Player.m_localPlayer || !EnsureLoaded() || PersistenceError) { message = PersistenceError ? Summary : ExplorationLiveText.Get("sct.survey.unavailable"); return false; }
			if (!TryDeliverMemory()) { message = ExplorationLiveText.Get("sct.survey.memory_pending"); return false; }
			if (HasActiveTask) { message = ExplorationLiveText.Get("sct.survey.already_source"); return false; }
			CompanionMap map = GetComponent<CompanionMap>();
			if (map == null || map.PersistenceError || map.Places == null) { message = ExplorationLiveText.Get("sct.survey.journal_not_ready"); return false; }
			long nowTicks = WorldNowTicks(); if (nowTicks < 0) { message = ExplorationLiveText.Get("sct.survey.no_world_time"); return false; }
			SurveyVitals vitals = ReadVitals(map, out _);
			SurveyStop refusal = SurveyRules.CanStart(vitals);
			if (refusal != SurveyStop.Running) { message = ExplorationLiveText.Format("sct.survey.not_ready", SurveyText.StopLabel(refusal)); return false; }
			Vector3 start = transform.position;
			if (!IsOnDryGround() || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(start) || Character.InInterior(start)) { message = ExplorationLiveText.Get("sct.survey.no_ground"); return false; }
			var anchor = new Vector3(request.AnchorX, start.y, request.AnchorZ);
			// The site must be in a loaded zone with a finite ground height outside any interior;
			// the anchor then takes that height.
			if (!ZoneSystem.instance.IsZoneLoaded(anchor) || !ZoneSystem.instance.GetGroundHeight(anchor, out float groundHeight) || float.IsNaN(groundHeight) || float.IsInfinity(groundHeight) || Character.InInterior(new Vector3(anchor.x, groundHeight, anchor.z)))
			{ message = ExplorationLiveText.Get("sct.survey.site_unloaded"); return false; }
			anchor.y = groundHeight;
			try
			{
				survey = SurveyPlan.Create(anchor.x, anchor.y, anchor.z, request.Radius, request.MaxWaypoints, Math.Min(28f, 24f), ZNet.instance.GetWorldUID(), body.Commander, view.GetZDO().GetString("lc_id", ""), nowTicks);
				survey.MaxPathMeters = request.MaxPathMeters; survey.MaxSeconds = request.MaxSeconds; survey.MaxRisk = request.MaxRisk;
				SurveyPlanCodec.Validate(survey);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is System.IO.InvalidDataException) { survey = null; message = ex.Message; return false; }
			stepper = null; findingsTimer = 0; surveyDirty = true; lastEvaluate = Time.time;
			if (!FlushSurvey()) { survey = null; message = ExplorationLiveText.Get("sct.survey.save_blocked"); return false; }
			// planId lets the caller track this survey by its id.
			body.Status = SurveyText.Progress(survey); planId = survey.Id; message = SurveyText.StartAccepted(survey); return true;
		}
	}
}
