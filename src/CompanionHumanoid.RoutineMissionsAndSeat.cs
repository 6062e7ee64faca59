/*
 * Handles a companion's return from a mission to its stored role, tracks mission suspend and
 * resume in the role ledger, and runs the daily routine: permissions, arming a foraging round near
 * home, and ending that round. It also holds sit and seat animation helpers, a sneak pass-through,
 * and potion counting. The methods share state through the networked ZDO keys "lc_last_command",
 * "lc_mode", "lc_anchor", "lc_resume_mode", "lc_routine_task" and "lc_role_returned". Most writers
 * read their values back after saving and give up or roll back when the read-back does not match.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
	public sealed partial class CompanionHumanoid : Humanoid, Interactable
	{
		/// <summary>
		/// Only the owner may act, and only while "lc_last_command" still holds the mission token;
		/// otherwise it returns false with nothing written. It switches mode and anchor, saves,
		/// then reads the values back. On a mismatch it restores the snapshot taken before writing
		/// and returns false. The ledger, walk goal, status texts and reports change only after
		/// verification passes.
		/// </summary>
		private bool ExecuteRoleReturn(Altarex.Valheim.LivingCompanion.Core.RoleRecord record, Altarex.Valheim.LivingCompanion.Core.RoleDecision decision, Altarex.Valheim.LivingCompanion.Core.MissionOutcome outcome, string detail)
		{
			ZDO zdoobject = this.m_nview.GetZDO();
			long missionToken = record.MissionToken;
			// The token comparison stops a return from overwriting a newer command that was issued
			// after this mission began.
			if (!this.m_nview.IsOwner() || zdoobject.GetLong("lc_last_command", 0L) != missionToken)
			{
				return false;
			}
			int currentMode = zdoobject.GetInt("lc_mode", 0);
			Vector3 position = base.transform.position;
			// When the decision has no anchor, the destination is the current position, so the
			// companion stays where it stands.
			Vector3 destination = decision.UseAnchor ? new Vector3(decision.AnchorX, decision.AnchorY, decision.AnchorZ) : position;
			// A non-finite anchor counts as a failed attempt in the ledger, and nothing is
			// written.
			if (!Altarex.Valheim.LivingCompanion.Core.RoleMissionRules.FinitePoint(destination.x, destination.y, destination.z))
			{
				this.RoleLedger.NoteAttemptFailed();
				return false;
			}
			// The updated record is built from the current position before any write, but it is
			// stored only after the ZDO fields are set.
			Altarex.Valheim.LivingCompanion.Core.RoleRecord updatedRecord = Altarex.Valheim.LivingCompanion.Core.RoleMissionRules.AfterReturn(record, decision, position.x, position.y, position.z);
			// These three values and currentMode form the rollback snapshot used when verification
			// fails.
			Vector3 storedAnchor = zdoobject.GetVec3("lc_anchor", position);
			int storedResume = zdoobject.GetInt("lc_resume_mode", -1);
			bool storedPendingControlHold = zdoobject.GetBool("lc_pending_control_hold", false);
			this.StopCombat();
			// The current mode becomes the resume mode only when the decision keeps it and that
			// mode is a work mode; otherwise -1 clears it.
			zdoobject.Set("lc_resume_mode", decision.KeepResume && Altarex.Valheim.LivingCompanion.Core.RuntimePolicyRules.IsWorkMode(currentMode) ? currentMode : -1);
			zdoobject.Set("lc_mode", decision.TargetMode);
			zdoobject.Set("lc_anchor", destination);
			zdoobject.Set("lc_pending_control_hold", false);
			zdoobject.Set("lc_role_returned", missionToken);
			bool recordWritten = this.WriteRoleRecord(updatedRecord);
			this.SaveState();
			// The return counts as verified only if the record write succeeded, SaveState raised
			// no persistence error, and mode, returned marker and last command all read back as
			// written.
			bool verified = recordWritten && !this.PersistenceError && zdoobject.GetInt("lc_mode", 0) == decision.TargetMode && zdoobject.GetLong("lc_role_returned", 0L) == missionToken && zdoobject.GetLong("lc_last_command", 0L) == missionToken;
			if (!verified)
			{
				this.RoleLedger.NoteAttemptFailed();
				CompanionDiagnostics.Record(this, "role-return-failed", "mission=" + record.Mission.ToString() + "; attempt=" + this.RoleLedger.Attempts.ToString() + "; write/read-back not confirmed");
				// The rollback puts back every field changed above. Resetting "lc_role_returned"
				// to 0 makes RoutineMissionReturned report false again.
				zdoobject.Set("lc_mode", currentMode);
				zdoobject.Set("lc_anchor", storedAnchor);
				zdoobject.Set("lc_resume_mode", storedResume);
				zdoobject.Set("lc_pending_control_hold", storedPendingControlHold);
				zdoobject.Set("lc_role_returned", 0L);
				this.WriteRoleRecord(record);
				return false;
			}
			this.RoleLedger.MarkReturned(missionToken);
			base.GetComponent<CompanionAI>()?.ResetExecution();
			// A walk window opens only for walk-to-post decisions more than 2 units away. For
			// example, 10 units away at Time.time 100 gives RoleWalkUntil 190; otherwise it is 0.
			this.RoleWalkUntil = (decision.WalkToPost && Vector3.Distance(position, destination) > 2f) ? (Time.time + 90f) : 0f;
			this.RoleWalkGoal = destination;
			string missionLabel = CompanionHumanoid.MissionLabel(record.Mission);
			// The role label is asked for in English form only when the current language is "en".
			string roleLabel = CompanionHumanoid.RoleLabel(updatedRecord.Role, CompanionLocalization.CurrentLanguage == "en");
			string line;
			if (decision.Action == Altarex.Valheim.LivingCompanion.Core.RoleAction.StayWithReason)
			{
				line = CompanionLocalization.Format("role.return.fallback", "Поручение ({0}): {1}. Вернуться к роли не могу: {2}. Стою на месте и жду команды.", "Task ({0}): {1}. I cannot go back to my role: {2}. Standing here and waiting for orders.", new object[]
				{
					missionLabel,
					CompanionHumanoid.OutcomeLabel(outcome),
					CompanionHumanoid.FallbackReason(decision.Fallback)
				});
			}
			else if (decision.KeepResume)
			{
				line = CompanionLocalization.Format("role.return.kept", "Поручение ({0}): {1}. Вернулся к роли: {2}. Сохранённый прогресс не потерян: «продолжай» возобновит его.", "Task ({0}): {1}. Back to my role: {2}. Saved progress is kept: say 'continue' to resume it.", new object[]
				{
					missionLabel,
					CompanionHumanoid.OutcomeLabel(outcome),
					roleLabel
				});
			}
			else
			{
				line = CompanionLocalization.Format("role.return.done", "Поручение ({0}): {1}. Вернулся к роли: {2}.", "Task ({0}): {1}. Back to my role: {2}.", new object[]
				{
					missionLabel,
					CompanionHumanoid.OutcomeLabel(outcome),
					roleLabel
				});
			}
			// The caller's detail is appended only when saved progress is kept, so the other two
			// messages never carry it.
			if (!string.IsNullOrEmpty(detail) && decision.KeepResume)
			{
				line = line + " " + detail;
			}
			this.Status = line;
			// The suffix and the timed note are cleared first, so exactly one of them is set
			// below, depending on the action.
			this.RoleStatusSuffix = "";
			this.RoleNote = "";
			this.RoleNoteUntil = 0f;
			if (decision.Action == Altarex.Valheim.LivingCompanion.Core.RoleAction.StayWithReason)
			{
				this.RoleStatusSuffix = CompanionLocalization.Format("role.note.fallback", "; роль недоступна ({0}), стою на месте", "; role unavailable ({0}), standing here", new object[]
				{
					CompanionHumanoid.FallbackReason(decision.Fallback)
				});
			}
			else
			{
				this.RoleNote = CompanionLocalization.Format("role.note.back", "вернулся к роли: {0}", "back to my role: {0}", new object[]
				{
					roleLabel
				});
				// The "back to my role" note expires 12 seconds after the return.
				this.RoleNoteUntil = Time.time + 12f;
			}
			CompanionDiagnostics.Record(this, "role-return", string.Concat(new string[]
			{
				"mission=",
				record.Mission.ToString(),
				"; outcome=",
				outcome.ToString(),
				"; to=",
				((CompanionMode)decision.TargetMode).ToString(),
				"; fallback=",
				decision.Fallback.ToString(),
				"; resumeKept=",
				decision.KeepResume.ToString(),
				"; token=",
				missionToken.ToString()
			}));
			// Only the fallback case messages the commander directly. Reports receive every
			// successful return, with a flag that marks the fallback.
			if (decision.Action == Altarex.Valheim.LivingCompanion.Core.RoleAction.StayWithReason)
			{
				this.TellCommander(line);
			}
			base.GetComponent<CompanionReports>()?.NoteRoleReturn(line, decision.Action == Altarex.Valheim.LivingCompanion.Core.RoleAction.StayWithReason);
			return true;
		}

		/// <summary>
		/// Reads the role record and does nothing when no mission is recorded. Any exception is
		/// caught and logged by type name, so callers never see it.
		/// </summary>
		internal void NoteMissionInterrupted(Altarex.Valheim.LivingCompanion.Core.RolePriority cause, string reason)
		{
			try
			{
				Altarex.Valheim.LivingCompanion.Core.RoleRecord record = this.ReadRoleRecord();
				if (record.HasMission)
				{
					Altarex.Valheim.LivingCompanion.Core.MissionProgress progress = new Altarex.Valheim.LivingCompanion.Core.MissionProgress
					{
						Kind = record.Mission,
						Token = record.MissionToken,
						Goal = record.Mission.ToString()
					};
					CompanionForaging foraging = base.GetComponent<CompanionForaging>();
					int count;
					int remaining;
					bool progressAvailable;
					string source;
					// For foraging, progress is taken from the foraging component. For example, 7
					// gathered with 3 remaining gives Done 7 and Quota 10. Other missions keep the
					// default progress values.
					if (record.Mission == Altarex.Valheim.LivingCompanion.Core.MissionKind.Forage && foraging != null && foraging.TryGetProgress(out count, out remaining, out progressAvailable, out source))
					{
						progress.Done = count;
						progress.Quota = count + remaining;
					}
					// The ledger decides whether this interruption is a new suspension;
					// diagnostics and the report run only when it returns true.
					if (this.RoleLedger.Suspend(progress, cause))
					{
						CompanionDiagnostics.Record(this, "role-mission-suspended", string.Concat(new string[]
						{
							"mission=",
							record.Mission.ToString(),
							"; cause=",
							cause.ToString(),
							"; role=",
							record.Role.ToString(),
							"; ",
							reason
						}));
						// A quota of 0 means the progress is unknown, so the report gets -1 as the
						// done count.
						base.GetComponent<CompanionReports>()?.NoteMissionInterrupted(record.Mission, cause, (progress.Quota > 0) ? progress.Done : -1, progress.Quota);
					}
				}
			}
			catch (Exception ex)
			{
				CompanionDiagnostics.Record(this, "role-mission-error", ex.GetType().Name);
			}
		}

		/// <summary>
		/// Resumes in the ledger the mission whose token the role record holds. Diagnostics and the
		/// report run only when the ledger accepts the resume, and exceptions are logged by type
		/// name.
		/// </summary>
		internal void NoteMissionResumed()
		{
			try
			{
				Altarex.Valheim.LivingCompanion.Core.RoleRecord record = this.ReadRoleRecord();
				Altarex.Valheim.LivingCompanion.Core.MissionProgress progress;
				if (record.HasMission && this.RoleLedger.Resume(record.MissionToken, out progress))
				{
					CompanionDiagnostics.Record(this, "role-mission-resumed", "mission=" + progress.Kind.ToString() + "; progress=" + progress.Done.ToString() + "/" + progress.Quota.ToString() + "; role kept=" + record.Role.ToString());
					base.GetComponent<CompanionReports>()?.NoteMissionResumed();
				}
			}
			catch (Exception ex)
			{
				CompanionDiagnostics.Record(this, "role-mission-error", ex.GetType().Name);
			}
		}

		/// <summary>
		/// Formats a routine text key with no arguments through the current localization.
		/// </summary>
		private static string RoutineWord(string key)
		{
			return DailyRoutineTexts.Format(key, CompanionLocalization.Text, Array.Empty<object>());
		}

		/// <summary>
		/// Returns None while the network view is missing or invalid. Otherwise it decodes the
		/// stored schema, bits and author against the current commander. EatWhenHungry is added
		/// whenever survival allows auto-eating, whatever the stored bits say.
		/// </summary>
		internal RoutinePermissions RoutineRights
		{
			get
			{
				RoutinePermissions result;
				if (this.m_nview == null || !this.m_nview.IsValid())
				{
					result = RoutinePermissions.None;
				}
				else
				{
					ZDO zdoobject = this.m_nview.GetZDO();
					RoutinePermissions permissions = RoutinePermissionCodec.Decode(zdoobject.GetInt("lc_routine_schema", 0), zdoobject.GetInt("lc_routine_perm", 0), zdoobject.GetLong("lc_routine_author", 0L), this.Commander);
					if (this.Survival == null || !this.Survival.AutoEatAllowed)
					{
						result = permissions;
					}
					else
					{
						result = (permissions | RoutinePermissions.EatWhenHungry);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// A value of 0 means no routine mission is marked, including when the network view is
		/// unusable.
		/// </summary>
		internal long RoutineMissionToken
		{
			get
			{
				long result;
				if (this.m_nview == null || !this.m_nview.IsValid())
				{
					result = 0L;
				}
				else
				{
					result = this.m_nview.GetZDO().GetLong("lc_routine_task", 0L);
				}
				return result;
			}
		}

		/// <summary>
		/// True only while the companion is in Forage mode and the last command is still the
		/// routine token, so any later command makes it false. A non-zero token implies a valid
		/// view, so the ZDO read is reached only then.
		/// </summary>
		internal bool RoutineMissionOwned
		{
			get
			{
				long token = this.RoutineMissionToken;
				return token != 0L && this.Mode == CompanionMode.Forage && this.m_nview.GetZDO().GetLong("lc_last_command", 0L) == token;
			}
		}

		/// <summary>
		/// Compares the marker written by ExecuteRoleReturn with the current routine token.
		/// </summary>
		internal bool RoutineMissionReturned
		{
			get
			{
				long token = this.RoutineMissionToken;
				return token != 0L && this.m_nview.GetZDO().GetLong("lc_role_returned", 0L) == token;
			}
		}

		/// <summary>
		/// Clears the marker only on the owner, and only when one is set.
		/// </summary>
		internal void ClearRoutineMarker()
		{
			if (this.m_nview != null && this.m_nview.IsValid() && this.m_nview.IsOwner() && this.RoutineMissionToken != 0L)
			{
				this.m_nview.GetZDO().Set("lc_routine_task", 0L);
			}
		}

		/// <summary>
		/// The counter belongs to the stored day. For any other day it reads as 0, so a new day
		/// starts counting from zero without a reset write. Negative stored counts are clamped to
		/// 0.
		/// </summary>
		internal int RoutineWorkCyclesToday(int day)
		{
			int result;
			if (this.m_nview == null || !this.m_nview.IsValid() || day < 0)
			{
				result = 0;
			}
			else
			{
				ZDO zdoobject = this.m_nview.GetZDO();
				if (zdoobject.GetInt("lc_routine_work_day", -1) != day)
				{
					result = 0;
				}
				else
				{
					result = Math.Max(0, zdoobject.GetInt("lc_routine_work_n", 0));
				}
			}
			return result;
		}

		/// <summary>
		/// Takes the pending forage request from "lc_forage_requested_command". It succeeds only on
		/// the owner, only when that request has a gather target, and only when no harvest plan is
		/// attached to it; a request with a plan yields false.
		/// </summary>
		internal bool TryReadRoutineWorkFilter(out TargetGatherFilter filter)
		{
			filter = null;
			bool result;
			if (this.m_nview == null || !this.m_nview.IsValid() || !this.m_nview.IsOwner() || ZNet.instance == null)
			{
				result = false;
			}
			else
			{
				long request = this.m_nview.GetZDO().GetLong("lc_forage_requested_command", 0L);
				TargetGatherFilter found = null;
				if (request <= 0L || !this.TryReadGatherTarget(request, out found, out string reason) || found == null)
				{
					result = false;
				}
				else
				{
					ForageHarvestPlan plan;
					if (!this.TryReadHarvestPlan(request, out plan, out reason))
					{
						result = false;
					}
					else
					{
						if (plan != null)
						{
							result = false;
						}
						else
						{
							filter = found;
							result = true;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Looks up the prefab's item and counts matching items in the inventory by their shared
		/// name. It returns 0 when the prefab or its name cannot be found.
		/// </summary>
		internal int RoutineTargetStock(TargetGatherFilter filter)
		{
			ItemDrop drop = ObjectDB.instance?.GetItemPrefab(filter.Prefab)?.GetComponent<ItemDrop>();
			string name = drop?.m_itemData.m_shared.m_name;
			int result;
			if (!string.IsNullOrEmpty(name))
			{
				result = base.GetInventory().CountItems(name, -1, true);
			}
			else
			{
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// Arms one foraging round around home. It needs the owner, a live and ready state, no
		/// inventory lock, a local player and no peer connections. The mode must be Follow, Stay or
		/// Guard without follow-forage, with no saved resume mode, a finite home and a readable
		/// non-quest work filter. A lastCommand of long.MaxValue is refused because the next token
		/// would overflow.
		/// </summary>
		internal bool TryArmRoutineForage(int day, out long nonce, out string reason)
		{
			nonce = 0L;
			reason = CompanionHumanoid.RoutineWord("routine.arm.unavailable");
			bool result;
			if (this.m_nview == null || !this.m_nview.IsValid() || !this.m_nview.IsOwner() || this.IsDead() || !this.StateReady || this.PersistenceError || this.Survival.Failed || this.InventoryMutationLocked || Player.m_localPlayer == null || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || this.lastCommand == 9223372036854775807L)
			{
				result = false;
			}
			else
			{
				CompanionMode currentMode = this.Mode;
				if ((this.RoutineRights & RoutinePermissions.WorkNearHome) == RoutinePermissions.None || (currentMode != CompanionMode.Follow && currentMode != CompanionMode.Stay && currentMode != CompanionMode.Guard) || this.FollowForage)
				{
					result = false;
				}
				else
				{
					CompanionForaging foraging = base.GetComponent<CompanionForaging>();
					if (foraging == null || !foraging.ReadyForControl || foraging.InventoryHoldRequired)
					{
						result = false;
					}
					else
					{
						ZDO zdo = this.m_nview.GetZDO();
						if (zdo.GetInt("lc_resume_mode", -1) >= 0 || !zdo.GetBool("lc_has_home", false))
						{
							result = false;
						}
						else
						{
							Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
							if (!BuildingPlan.FinitePosition(home.x, home.y, home.z))
							{
								result = false;
							}
							else
							{
								TargetGatherFilter wanted;
								if (!this.TryReadRoutineWorkFilter(out wanted) || wanted == null)
								{
									reason = CompanionHumanoid.RoutineWord("routine.arm.nofilter");
									result = false;
								}
								else
								{
									ItemDrop drop = ObjectDB.instance?.GetItemPrefab(wanted.Prefab)?.GetComponent<ItemDrop>();
									if (drop == null || drop.m_itemData.m_shared.m_questItem)
									{
										result = false;
									}
									else
									{
										// The radius is clamped to 12..32: for example, 5 becomes
										// 12, 50 becomes 32 and 20 stays 20.
										float radius = Math.Max(12f, Math.Min(wanted.Radius, 32f));
										long owner = zdo.GetOwner();
										long previousCommand = this.lastCommand;
										// The token is the larger of the current UTC ticks and the
										// previous command plus one, so it always exceeds the
										// previous command even if the clock runs behind.
										long token = Math.Max(DateTime.UtcNow.Ticks, previousCommand + 1L);
										int cycle = this.RoutineWorkCyclesToday(day);
										// The pending flag is raised before the command and
										// cleared only after the stored target reads back
										// correctly, so every failure path leaves it set.
										zdo.Set("lc_gather_target_pending", true);
										try
										{
											this.ApplyCommand(Player.m_localPlayer, 6, token);
											zdo.Set("lc_routine_task", token);
											zdo.Set("lc_anchor", home);
											TargetGatherFilter stored = new TargetGatherFilter
											{
												World = ZNet.instance.GetWorldUID(),
												Npc = zdo.GetString("lc_id", ""),
												Author = this.Commander,
												Task = zdo.GetLong("lc_forage_requested_command", 0L),
												Prefab = wanted.Prefab,
												Limit = wanted.Limit,
												Radius = radius
											};
											byte[] encoded = stored.Encode();
											zdo.Set("lc_gather_target_v1", encoded);
											// Read-back checks that ownership did not move, that
											// the command took this token, and that the forage
											// request key, re-read after ApplyCommand, now equals
											// the token. The encoded filter bytes must also match
											// what the ZDO returns.
											if (!this.m_nview.IsOwner() || zdo.GetOwner() != owner || zdo.GetLong("lc_last_command", 0L) != token || stored.Task != token || !encoded.AsSpan<byte>().SequenceEqual(zdo.GetByteArray("lc_gather_target_v1", null) ?? Array.Empty<byte>()))
											{
												reason = CompanionHumanoid.RoutineWord("routine.arm.unsaved");
												return false;
											}
											zdo.Set("lc_gather_target_pending", false);
											if (zdo.GetBool("lc_gather_target_pending", false))
											{
												reason = CompanionHumanoid.RoutineWord("routine.arm.unsaved");
												return false;
											}
											// The round counter continues within a day. With day 5
											// and one round already stored for day 5, it writes 2;
											// if the stored day was 4, it writes 1.
											zdo.Set("lc_routine_work_day", day);
											zdo.Set("lc_routine_work_n", cycle + 1);
											this.SaveState();
											CompanionDiagnostics.Record(this, "routine", string.Concat(new string[]
											{
												"work round armed: prefab=",
												wanted.Prefab,
												"; limit=",
												wanted.Limit.ToString(),
												"; radius=",
												radius.ToString("0"),
												"; round=",
												(cycle + 1).ToString()
											}));
											nonce = token;
											reason = "";
											return true;
										}
										catch (Exception ex)
										{
											CompanionDiagnostics.Record(this, "routine-error", ex.GetType().Name);
											reason = CompanionHumanoid.RoutineWord("routine.arm.unsaved");
											return false;
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns true once no routine mission remains to end. If the routine was already
		/// superseded by another mode or command, only the marker is cleared. If the role record
		/// holds this mission, success needs the role return to step and the mission to stop being
		/// owned. Otherwise it issues a fresh command, unless danger, recovery, an inventory lock,
		/// no local player or a maxed lastCommand blocks it.
		/// </summary>
		internal bool EndRoutineMission(bool danger, bool recovery, bool commanderAvailable, string detail)
		{
			long token = this.RoutineMissionToken;
			bool result;
			if (token == 0L)
			{
				result = true;
			}
			else
			{
				ZDO zdo = this.m_nview.GetZDO();
				if (this.Mode != CompanionMode.Forage || zdo.GetLong("lc_last_command", 0L) != token)
				{
					zdo.Set("lc_routine_task", 0L);
					result = true;
				}
				else
				{
					RoleRecord record = this.ReadRoleRecord();
					if (record.HasMission && record.MissionToken == token)
					{
						// The step is driven with 0.25 and a Cancelled outcome.
						result = (this.StepRoleReturn(0.25f, MissionOutcome.Cancelled, detail, danger, recovery, commanderAvailable) && !this.RoutineMissionOwned);
					}
					else
					{
						if (danger || recovery || this.InventoryMutationLocked || Player.m_localPlayer == null || this.lastCommand == 9223372036854775807L)
						{
							result = false;
						}
						else
						{
							// The command code depends only on whether the commander is available.
							// The new token follows the same never-decreasing rule as arming.
							int mode = commanderAvailable ? 0 : 1;
							long nextToken = Math.Max(DateTime.UtcNow.Ticks, this.lastCommand + 1L);
							this.ApplyCommand(Player.m_localPlayer, mode, nextToken);
							zdo.Set("lc_routine_task", 0L);
							this.SaveState();
							result = true;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Routes "trips" to world rights and campaign codes to campaign rights. Other codes must
		/// parse to a non-empty routine permission and need local interaction. Each change is
		/// verified, and a failed verification is refused.
		/// </summary>
		internal DialogueExecutionResult ApplyRoutineIntent(string code, bool grant)
		{
			DialogueExecutionResult result;
			if (code == "trips")
			{
				result = ActiveWorldRights.Apply(this, grant);
			}
			else
			{
				CampaignRights campaignRight;
				if (CampaignRightCodes.TryParse(code, out campaignRight))
				{
					result = CampaignRightsAccess.Apply(this, campaignRight, grant);
				}
				else
				{
					RoutinePermissions routinePermission;
					if (!DailyRoutineRules.TryParseCode(code, out routinePermission) || routinePermission == RoutinePermissions.None)
					{
						result = DialogueExecutionResult.Rejected(CompanionHumanoid.RoutineWord("routine.say.refused"));
					}
					else
					{
						if (!this.CanInteractLocally())
						{
							result = DialogueExecutionResult.Rejected(CompanionHumanoid.RoutineWord("routine.say.unavailable"));
						}
						else
						{
							ZDO zdo = this.m_nview.GetZDO();
							// Only the rest and work bits are stored in the ZDO. For a permission
							// holding both RestAtHome and EatWhenHungry, RestAtHome is stored here
							// and eating goes through SetAutoEat below.
							RoutinePermissions missionBit = routinePermission & (RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome);
							if (missionBit > RoutinePermissions.None)
							{
								RoutinePermissions stored = RoutinePermissionCodec.With(RoutinePermissionCodec.Decode(zdo.GetInt("lc_routine_schema", 0), zdo.GetInt("lc_routine_perm", 0), zdo.GetLong("lc_routine_author", 0L), this.Commander), missionBit, grant);
								// The bits are saved with schema 1 and the current commander as
								// author, then decoded back. Any difference refuses the intent,
								// although the writes stay in place.
								zdo.Set("lc_routine_schema", 1);
								zdo.Set("lc_routine_perm", RoutinePermissionCodec.Encode(stored));
								zdo.Set("lc_routine_author", this.Commander);
								if (RoutinePermissionCodec.Decode(zdo.GetInt("lc_routine_schema", 0), zdo.GetInt("lc_routine_perm", 0), zdo.GetLong("lc_routine_author", 0L), this.Commander) != stored)
								{
									return DialogueExecutionResult.Rejected(CompanionHumanoid.RoutineWord("routine.say.refused"));
								}
							}
							if ((routinePermission & RoutinePermissions.EatWhenHungry) > RoutinePermissions.None)
							{
								this.SetAutoEat(grant);
								if (this.Survival.AutoEatAllowed != grant)
								{
									return DialogueExecutionResult.Rejected(CompanionHumanoid.RoutineWord("routine.say.refused"));
								}
							}
							this.SaveState();
							CompanionDiagnostics.Record(this, "routine", "permission " + code + (grant ? " granted" : " withdrawn") + "; now=" + this.RoutineRights.ToString());
							string reason;
							if (!grant)
							{
								// When withdrawing, any code not listed here gets the eat-off
								// text.
								reason = CompanionHumanoid.RoutineWord((code == "all") ? "routine.say.all_off" : ((code == "leave") ? "routine.say.leave_off" : ((code == "rest") ? "routine.say.rest_off" : ((code == "work") ? "routine.say.work_off" : "routine.say.eat_off"))));
							}
							else
							{
								if (code == "rest")
								{
									reason = CompanionHumanoid.RoutineWord("routine.say.rest_on") + (zdo.GetBool("lc_has_home", false) ? "" : CompanionHumanoid.RoutineWord("routine.say.nohome"));
								}
								else
								{
									if (code == "work")
									{
										string key = "routine.say.work_on";
										Func<string, string, string, string> textFor = CompanionLocalization.Text;
										// The work-on text receives 32, the same figure as the
										// radius cap in TryArmRoutineForage, and 2. Warnings are
										// appended when home or a work filter is missing.
										reason = DailyRoutineTexts.Format(key, textFor, new object[]
										{
											32f.ToString("0"),
											2
										});
										if (!zdo.GetBool("lc_has_home", false))
										{
											reason += CompanionHumanoid.RoutineWord("routine.say.nohome");
										}
										TargetGatherFilter wanted;
										if (!this.TryReadRoutineWorkFilter(out wanted) || wanted == null)
										{
											reason += CompanionHumanoid.RoutineWord("routine.say.nofilter");
										}
									}
									else
									{
										reason = CompanionHumanoid.RoutineWord("routine.say.eat_on");
									}
								}
							}
							result = DialogueExecutionResult.Accepted(reason);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Defers to CompanionAI when present. Without it, the short form is empty and the full
		/// form is built from permissions alone.
		/// </summary>
		internal string RoutineSummary(bool full)
		{
			CompanionAI ai = base.GetComponent<CompanionAI>();
			string result;
			if (ai != null)
			{
				result = ai.RoutineSummary(full);
			}
			else
			{
				if (!full)
				{
					result = "";
				}
				else
				{
					RoutineSummaryFacts facts = new RoutineSummaryFacts
					{
						Permissions = this.RoutineRights
					};
					result = DailyRoutineTexts.Summary(in facts, CompanionLocalization.Text);
				}
			}
			return result;
		}

		/// <summary>
		/// Caches the check. The checked flag is set only when both the sync component and the
		/// animator exist, so missing components cause a recheck on the next read, while a missing
		/// parameter stays cached as false.
		/// </summary>
		internal bool SitAnimatorReady
		{
			get
			{
				bool result;
				if (this.sitParametersChecked)
				{
					result = this.sitParametersOk;
				}
				else
				{
					ZSyncAnimation sync = base.GetComponent<ZSyncAnimation>();
					this.sitParametersChecked = (sync != null && this.m_animator != null);
					this.sitParametersOk = (this.sitParametersChecked && sync.HasParameter("emote_sit", AnimatorControllerParameterType.Bool) && sync.HasParameter("emote_stop", AnimatorControllerParameterType.Trigger));
					result = this.sitParametersOk;
				}
				return result;
			}
		}

		internal bool SitMoveDemand
		{
			get
			{
				// Any non-zero move direction counts as a request to move while sitting.
				return this.m_moveDir != Vector3.zero;
			}
		}

		internal void SitBegin()
		{
			// Clearing a leftover stop trigger first keeps it from ending the sit as soon as the
			// flag rises.
			this.m_animator.ResetTrigger("emote_stop");
			this.m_zanim.SetBool("emote_sit", true);
		}

		internal void SitEnd()
		{
			// The flag is lowered before the stop trigger fires, so the animator leaves the sit
			// state.
			this.m_zanim.SetBool("emote_sit", false);
			this.m_zanim.SetTrigger("emote_stop");
		}

		internal bool SitFlagRaised
		{
			get
			{
				return this.m_animator != null && this.m_animator.GetBool("emote_sit");
			}
		}

		/// <summary>
		/// The four seat methods forward to the attach helpers with the same animation name.
		/// </summary>
		internal bool SeatAnimatorReady(string animation)
		{
			return this.AttachParameterReady(animation);
		}

		internal bool SeatFlagRaised(string animation)
		{
			return this.AttachFlagRaised(animation);
		}

		internal void SeatRaise(string animation)
		{
			this.AttachRaise(animation);
		}

		internal void SeatLower(string animation)
		{
			this.AttachLower(animation);
		}

		/// <summary>
		/// Moves both the transform and the rigidbody, stops all motion and disables gravity so the
		/// body stays in the seat. Resetting the highest airborne height keeps the jump from
		/// counting as a fall.
		/// </summary>
		internal void SeatPin(Vector3 position, Quaternion rotation)
		{
			base.transform.position = position;
			base.transform.rotation = rotation;
			if (this.m_body != null)
			{
				this.m_body.position = position;
				this.m_body.rotation = rotation;
				this.m_body.linearVelocity = Vector3.zero;
				this.m_body.angularVelocity = Vector3.zero;
				this.m_body.useGravity = false;
			}
			this.m_maxAirAltitude = position.y;
		}

		/// <summary>
		/// Same placement as SeatPin, but gravity is turned back on.
		/// </summary>
		internal void SeatRelease(Vector3 position, Quaternion rotation)
		{
			base.transform.position = position;
			base.transform.rotation = rotation;
			if (this.m_body != null)
			{
				this.m_body.position = position;
				this.m_body.rotation = rotation;
				this.m_body.linearVelocity = Vector3.zero;
				this.m_body.angularVelocity = Vector3.zero;
				this.m_body.useGravity = true;
			}
			this.m_maxAirAltitude = position.y;
		}

		/// <summary>
		/// Returns the horizontal angle in degrees, 0..180, between facing and the target
		/// direction; for example, facing +z toward +x gives 90. It returns NaN when either
		/// flattened vector is near zero.
		/// </summary>
		internal float SitFacingError(Vector3 toward)
		{
			toward.y = 0f;
			Vector3 facing = base.transform.forward;
			facing.y = 0f;
			float result;
			if (toward.sqrMagnitude < 0.0001f || facing.sqrMagnitude < 0.0001f)
			{
				result = float.NaN;
			}
			else
			{
				result = Vector3.Angle(facing, toward);
			}
			return result;
		}

		internal void SitLookToward(Vector3 toward)
		{
			toward.y = 0f;
			// Near-zero horizontal directions are ignored, so the look direction is never set from
			// a zero vector.
			if (toward.sqrMagnitude > 0.0001f)
			{
				base.SetLookDir(toward.normalized, 0f);
			}
		}

		internal float SitGroundSlope()
		{
			RaycastHit hit;
			// The ray starts 0.5 above the feet and runs 2 units down, so ground up to 1.5 below
			// the feet is found. Flat ground gives 0 degrees, and a miss gives NaN.
			bool hitGround = Physics.Raycast(base.transform.position + (Vector3.up * 0.5f), Vector3.down, out hit, 2f, LayerMask.GetMask(new string[]
			{
				"Default",
				"terrain",
				"piece",
				"static_solid"
			}), QueryTriggerInteraction.Ignore);
			float result;
			if (hitGround)
			{
				result = Vector3.Angle(hit.normal, Vector3.up);
			}
			else
			{
				result = float.NaN;
			}
			return result;
		}

		/// <summary>
		/// Without CompanionAI the intent is rejected with the localized "executor not ready" text.
		/// </summary>
		internal DialogueExecutionResult ApplySneakIntent(SneakOrder order)
		{
			CompanionAI ai = base.GetComponent<CompanionAI>();
			DialogueExecutionResult result;
			if (ai == null)
			{
				result = DialogueExecutionResult.Rejected(CompanionLocalization.Text("sneak.rejected", "Скрытный шаг сейчас не меняю: исполнитель движения не готов.", "I cannot change my sneaking now: my movement executor is not ready."));
			}
			else
			{
				result = ai.ApplySneak(order);
			}
			return result;
		}

		internal string SneakStatusText()
		{
			// Falls back to the same rejection text when CompanionAI is absent or returns null.
			return base.GetComponent<CompanionAI>()?.SneakStatusText() ?? CompanionLocalization.Text("sneak.rejected", "Скрытный шаг сейчас не меняю: исполнитель движения не готов.", "I cannot change my sneaking now: my movement executor is not ready.");
		}

		internal int PotionsDrunk { get; private set; }

		internal Vector3 LastShotPoint { get; private set; }

		internal bool EffectiveNoChase
		{
			get
			{
				return CombatStanceRules.EffectiveNoChase(this.Stance, this.NoChase);
			}
		}

		private void NoteShotAmmo()
		{
			// A shot is recorded only when the current weapon has an ammo type; otherwise the last
			// shot data stays as it was.
			string ammoType = base.GetCurrentWeapon()?.m_shared?.m_ammoType ?? "";
			bool noAmmo = ammoType.Length == 0;
			if (!noAmmo)
			{
				this.LastShotAmmoType = ammoType;
				this.LastShotPoint = base.transform.position;
				this.LastShotAt = Time.time;
			}
		}

		private static int PotionRank(ItemDrop.ItemData item, bool strongFirst)
		{
			// A missing drop prefab is ranked under an empty name.
			string name = (item.m_dropPrefab != null) ? item.m_dropPrefab.name : "";
			return BossMeadRules.Preference(name, strongFirst);
		}

		/// <summary>
		/// Sums the stacks of non-food items of this kind that can be consumed and have a strength
		/// of at least 2.
		/// </summary>
		internal int CountReadyStrongPotions(SupplyKind kind)
		{
			int count = 0;
			foreach (ItemDrop.ItemData item in this.m_inventory.GetAllItems())
			{
				bool unusable = ((item != null) ? item.m_shared : null) == null || item.m_stack <= 0 || item.m_dropPrefab == null || CombatSupplyRules.KindOf(item.m_dropPrefab.name) != kind || item.m_shared.m_food > 0f || !this.CanConsumeItem(item, true) || BossMeadRules.Strength(item.m_dropPrefab.name) < 2;
				if (!unusable)
				{
					count += item.m_stack;
				}
			}
			return count;
		}

		/// <summary>
		/// Counts every usable stack of the kind, for example 3 and 2 for a total of 5. It returns
		/// in best the item with the highest rank; on equal ranks the first one found is kept.
		/// </summary>
		internal int CountReadyPotions(SupplyKind kind, out ItemDrop.ItemData best, bool strongFirst)
		{
			best = null;
			int count = 0;
			int bestRank = int.MinValue;
			foreach (ItemDrop.ItemData item in this.m_inventory.GetAllItems())
			{
				bool unusable = ((item != null) ? item.m_shared : null) == null || item.m_stack <= 0 || item.m_dropPrefab == null || CombatSupplyRules.KindOf(item.m_dropPrefab.name) != kind || item.m_shared.m_food > 0f || !this.CanConsumeItem(item, true);
				if (!unusable)
				{
					count += item.m_stack;
					int rank = CompanionHumanoid.PotionRank(item, strongFirst);
					if (best == null || rank > bestRank)
					{
						best = item;
						bestRank = rank;
					}
				}
			}
			return count;
		}
	}
}
