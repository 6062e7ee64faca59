/*
 * Re-creates a dead companion's body from a pump that runs at most once per real second. Step acts
 * only when the local player is a hosted server with no connected peers. It then loads the
 * afterlife journal and asks SoulRespawnRules what to do with the single open respawn entry:
 * cancel it, adopt an existing body, fail it, or spawn. Each journal change goes through
 * AfterlifeKeeper.Update, and its callback finds the entry again in the freshly loaded book before
 * changing it. Static fields carry the ready clock, log deduplication and the per-incident
 * navigation-mesh wait from one pump to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Altarex.Valheim.LivingCompanion.Core.Death;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Creates a new body for a dead companion once the commander is in the world and the journal
    /// holds an open respawn entry: at a dry site, with the remembered soul, belongings excluded.
    /// </summary>
    internal static class SoulRespawnService
    {
        /// <summary>
        /// Unscaled time before which Pump returns at once; it is moved one real second ahead on
        /// each step.
        /// </summary>
        private static float nextPump;
        /// <summary>
        /// Unscaled time at which the current commander first became ready; -1 means not ready, and
        /// any step that finds the world not ready sets it back to -1.
        /// </summary>
        private static double readySince = -1.0;
        /// <summary>
        /// Commander id the ready clock belongs to; a different player id restarts the clock even
        /// if readySince is already set.
        /// </summary>
        private static long readyCommander;
        /// <summary>
        /// Count of caught step failures, used only to cap error reports.
        /// </summary>
        private static int logged;
        /// <summary>
        /// Last line written by Note; an identical line is skipped, so a waiting entry is logged
        /// once per state instead of every second.
        /// </summary>
        private static string lastNote = "";
        /// <summary>
        /// Guards the single lost-body check per ready period; only losing the player or network
        /// clears it.
        /// </summary>
        private static bool lostChecked;
        /// <summary>
        /// This field and the two below hold the per-incident wait for the navigation mesh in
        /// TryDryPointNear: which incident it is for, when it started, and whether the fallback was
        /// already logged.
        /// </summary>
        private static string meshWaitIncident = "";
        private static double meshWaitSince;
        private static bool meshFallbackNoted;

        internal static void Pump()
        {
            // Unscaled time keeps the one-second cadence when game time is scaled or paused.
            if (Time.unscaledTime < nextPump)
            {
                return;
            }

            // Set before Step runs, so a step that throws still waits a full second before the
            // next try.
            nextPump = Time.unscaledTime + 1f;
            try
            {
                Step();
            }
            catch (Exception exception)
            {
                // A failing step does not stop the pump; only the first few failures are reported.
                if (logged++ < 5)
                {
                    // logged is compared before it is incremented, so exactly five failures are
                    // recorded; later ones keep counting silently.
                    CompanionDiagnostics.RecordSession("soul-respawn-error", exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        private static void Step()
        {
            Player player = Player.m_localPlayer;
            ZNet net = ZNet.instance;
            if (player == null || net == null)
            {
                // Both the ready clock and the lost-body check reset here, so the next session
                // gets a fresh six-second wait and one more lost-body check.
                readySince = -1.0;
                lostChecked = false;
                return;
            }

            long world = net.GetWorldUID();
            long commander = player.GetPlayerID();
            // Ready needs a known world and player id, a live commander who is not teleporting,
            // the companion prefab and world managers present, and this instance acting as server
            // with zero peer connections.
            bool worldReady = world != 0 && commander != 0 && !player.IsDead() && !player.IsTeleporting()
                              && Plugin.Prefab != null && ZoneSystem.instance != null && ZDOMan.instance != null
                              && net.IsServer() && net.GetPeerConnections() == 0;
            double now = Time.unscaledTimeAsDouble;
            if (!worldReady)
            {
                // Only the ready clock resets here; lostChecked stays set, so a brief not-ready
                // spell such as a teleport does not repeat the lost-body check.
                readySince = -1.0;
                return;
            }

            // The ready clock starts on the first ready step or on a commander change. Example:
            // ready at 100.0 s, so the lost-body check runs from 106.0 s on.
            if (readySince < 0.0 || readyCommander != commander)
            {
                readySince = now;
                readyCommander = commander;
            }

            // The journal is keyed by world and commander; if it is unavailable or cannot be
            // loaded, the step ends and the next pump tries again.
            ProfileBlobStore book = ProfileBlobStore.Afterlife(world, commander);
            if (!book.Available || !AfterlifeKeeper.TryLoad(book, world, commander, out var afterlife, out _)
                || afterlife == null)
            {
                return;
            }

            // Once after the commander is ready, an entry whose body was lost is reopened.
            if (!lostChecked && now - readySince >= 6.0)
            {
                // The flag is set before the check runs, so a check that fails or throws is not
                // repeated in this ready period.
                lostChecked = true;
                if (ReopenLostBody(book, world, commander, afterlife, net.GetTimeSeconds()))
                {
                    // After a reopen the step ends, and the reopened entry is handled from a fresh
                    // load on the next pump.
                    return;
                }
            }

            // At most one open entry is acted on per step; null means there is nothing to do.
            var entry = afterlife.OpenRespawn();
            if (entry == null)
            {
                return;
            }

            // Entry delays and StateWorldSeconds are kept in network world seconds, not in the
            // unscaled real time used for readiness.
            double worldNow = net.GetTimeSeconds();
            // Combines the config switch with the per-commander preference stored in the journal.
            bool enabled = SoulRespawnRules.Enabled(SoulSettings.AutoRespawn, afterlife.Preference);
            // Cheap checks before the body scan below: switched off or not yet due means nothing to do now.
            if (!SoulRespawnRules.CanAct(enabled, entry, worldNow))
            {
                // An enabled entry waiting because of TooManyDeaths is reported as suspended, any
                // other enabled wait as a running delay, and a disabled one as switched off.
                Note(entry, enabled ? (entry.Reason == RespawnReason.TooManyDeaths ? "waits: suspended after repeated deaths" : "waits: delay running") : "waits: switched off");
                return;
            }

            // The scan of all companion objects is done only once CanAct passes; its count of live
            // bodies feeds Decide.
            var bodies = FindBodies(commander);
            // WorldReady and CommanderReady can be fixed true because every not-ready path
            // returned above; SecondsSinceCommanderReady lets the rules hold off right after
            // arrival.
            var facts = new RespawnFacts
            {
                Entry = entry,
                NowWorldSeconds = worldNow,
                Enabled = enabled,
                WorldReady = true,
                CommanderReady = true,
                SecondsSinceCommanderReady = now - readySince,
                LiveBodies = bodies.Count,
            };
            var decision = SoulRespawnRules.Decide(facts);

            // Only the id is kept; each Mark looks the entry up again in the book it reloads.
            string incident = entry.IncidentId;
            switch (decision.Action)
            {
                case RespawnAction.Cancel:
                    // A body of this commander already exists: cancel, no second body.
                    if (Mark(book, world, commander, incident, e =>
                        {
                            e.State = RespawnState.Cancelled;
                            e.Reason = decision.Reason;
                            e.StateWorldSeconds = worldNow;
                        }))
                    {
                        CompanionHumanoid.TellLocal(CompanionHumanoid.SoulSay("soul.respawn.manual"));
                        Note(entry, "cancelled: a body of this commander already exists");
                    }

                    return;

                case RespawnAction.Adopt:
                    // The first found body is adopted. With none found, the id stays empty and
                    // BodyExists is recorded as the reason.
                    string bodyId = bodies.Count > 0 ? bodies[0] : "";
                    if (Mark(book, world, commander, incident, e =>
                        {
                            e.State = RespawnState.Spawned;
                            e.BodyNpcId = bodyId;
                            if (bodyId.Length == 0)
                            {
                                e.Reason = RespawnReason.BodyExists;
                            }

                            e.StateWorldSeconds = worldNow;
                        }))
                    {
                        Note(entry, "adopted the body a failed attempt had made");
                    }

                    return;

                case RespawnAction.Fail:
                    if (Mark(book, world, commander, incident, e =>
                        {
                            e.State = RespawnState.Failed;
                            e.Reason = decision.Reason;
                            e.StateWorldSeconds = worldNow;
                        }))
                    {
                        // Attempts comes from the entry as loaded in this step, before the write.
                        CompanionHumanoid.TellLocal(CompanionHumanoid.SoulSay("soul.respawn.failed", entry.Attempts.ToString(CultureInfo.InvariantCulture)));
                        Note(entry, "failed: " + entry.Attempts + " attempts");
                    }

                    return;

                case RespawnAction.Spawn:
                    // Spawn makes its own journal writes, before and after creating the body.
                    Spawn(player, entry, book, world, commander, worldNow);
                    return;

                default:
                    // Any other action is a wait and is only logged with its action and reason.
                    Note(entry, "waits: " + decision.Action + "/" + decision.Reason);
                    return;
            }
        }

        private static void Note(RespawnEntry entry, string what)
        {
            // The incident id is cut to at most eight characters; Math.Min keeps shorter or empty
            // ids from throwing.
            string line = "incident " + entry.IncidentId.Substring(0, Math.Min(8, entry.IncidentId.Length)) + " " + what;
            if (line == lastNote)
            {
                return;
            }

            lastNote = line;
            CompanionDiagnostics.RecordSession("soul-respawn", line);
        }

        /// <summary>
        /// Returns true only when a lost body's entry was actually rewritten. A candidate that
        /// fails BodyLost against the current scan leaves the journal untouched.
        /// </summary>
        private static bool ReopenLostBody(ProfileBlobStore store, long world, long commander, AfterlifeBook book, double worldNow)
        {
            var candidate = SoulRespawnRules.LostBodyCandidate(book);
            if (candidate == null)
            {
                return false;
            }

            var bodies = FindBodies(commander);
            if (!SoulRespawnRules.BodyLost(candidate, bodies))
            {
                return false;
            }

            string incident = candidate.IncidentId;
            string lostBody = candidate.BodyNpcId;
            if (AfterlifeKeeper.Update(store, world, commander, b =>
                {
                    var found = b.FindRespawn(incident);
                    // The reloaded book must still name the same entry object as its candidate,
                    // with the same body id; otherwise nothing is written.
                    if (found == null
                        || !ReferenceEquals(SoulRespawnRules.LostBodyCandidate(b), found)
                        || found.BodyNpcId != lostBody)
                    {
                        return false; // write-time revalidation: a change since the load wins.
                    }

                    SoulRespawnRules.ReopenLost(found, worldNow);
                    return true;
                }, out _))
            {
                CompanionDiagnostics.RecordSession("soul-respawn", "incident " + incident.Substring(0, Math.Min(8, incident.Length))
                                                                   + " reopened: its body " + lostBody.Substring(0, Math.Min(8, lostBody.Length))
                                                                   + " never reached a world save");
                return true;
            }

            return false;
        }

        private static bool Mark(ProfileBlobStore store, long world, long commander, string incidentId, Action<RespawnEntry> change)
        {
            // Returns the result of Update; false when the entry no longer exists in the reloaded
            // book.
            return AfterlifeKeeper.Update(store, world, commander, book =>
            {
                var entry = book.FindRespawn(incidentId);
                if (entry == null)
                {
                    return false;
                }

                change(entry);
                return true;
            }, out _);
        }

        internal static List<string> FindBodies(long commander)
        {
            var found = new List<ZDO>();
            int cursor = 0;
            // The iterative lookup is called again with the advanced cursor until it reports
            // completion; the guard caps it at 10000 calls, and the ids are then built from
            // whatever was collected.
            for (int guard = 0; guard < 10000; ++guard)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("Altarex_LivingCompanion_v1", found, ref cursor))
                {
                    break;
                }
            }

            var ids = new List<string>();
            foreach (var zdo in found)
            {
                // Bodies of other commanders are ignored.
                if (zdo.GetLong("lc_commander", 0L) != commander)
                {
                    continue;
                }

                // Anything marked dead is not a live body, loaded or not.
                if (zdo.GetBool("lc_dead_archived_v1", false))
                {
                    continue;
                }

                // An object without lc_id still counts as a body, with an empty id.
                ids.Add(zdo.GetString("lc_id", ""));
            }

            return ids;
        }

        private static void Spawn(Player player, RespawnEntry entry, ProfileBlobStore store, long world, long commander, double worldNow)
        {
            string incident = entry.IncidentId;
            string tombstoneId = "";
            // The dead companion's NPC id comes from the death ledger entry for this incident; it
            // stays empty when the ledger cannot be loaded or has no such entry.
            if (DeathRecorder.TryLoad(new ProfileDeathLedgerStore(world, commander), world, commander, out var ledger, out _) && ledger != null)
            {
                tombstoneId = ledger.Find(incident)?.NpcId ?? "";
            }

            // A soul of another companion is never restored into this body.
            var soulLoad = SoulKeeper.Load(ProfileBlobStore.Soul(world, commander, false), world, commander);
            // With no known NPC id, any soul that loaded is accepted.
            SoulRecord? soul = soulLoad.Ok && (tombstoneId.Length == 0 || soulLoad.Record!.NpcId == tombstoneId) ? soulLoad.Record : null;
            // Reason kept for later reporting: None when the soul is used, SoulOtherActor when it
            // loaded but belongs to another companion, and otherwise SoulDamaged or SoulMissing by
            // load status.
            var note = soul != null ? RespawnReason.None : soulLoad.Ok ? RespawnReason.SoulOtherActor
                : soulLoad.Status == SoulLoadStatus.Damaged ? RespawnReason.SoulDamaged
                : RespawnReason.SoulMissing;

            RespawnSiteKind site = ChooseSite(player, soul, out Vector3 position);
            // A commander on a ship: the body is not born in the water beside it; it waits for solid ground.
            bool onVessel = player.GetStandingOnShip() != null || player.GetControlledShip() != null;
            // Sites other than next-to-commander count as possible without a search. Next to the
            // commander, a ship makes it impossible without searching; otherwise the search also
            // overwrites position with the dry point it found.
            bool sitePossible = site != RespawnSiteKind.NextToCommander || !onVessel && TryDryPointNear(player, incident, out position);
            // SiteReady also needs the zone of the final position to be loaded.
            if (!SoulRespawnRules.SiteReady(site, ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position), onVessel, sitePossible))
            {
                Note(entry, onVessel && site == RespawnSiteKind.NextToCommander
                    ? "waits: the commander is on a ship; the body waits for solid ground"
                    : !sitePossible ? "waits: no dry, loaded ground on the navigation mesh next to the commander" : "waits: the ground next to the commander is not loaded");
                return;
            }

            // The entry is marked Spawning and its attempt counted before any object exists. If it
            // was cancelled meanwhile or the write fails, nothing is created. A later failed
            // instantiation still keeps the counted attempt.
            if (!AfterlifeKeeper.Update(store, world, commander, book =>
                {
                    var found = book.FindRespawn(incident);
                    if (found == null || !found.Open)
                    {
                        return false; // cancelled meanwhile
                    }

                    found.State = RespawnState.Spawning;
                    found.Attempts++;
                    found.StateWorldSeconds = worldNow;
                    found.SiteKind = (byte)site;
                    return true;
                }, out _))
            {
                return;
            }

            GameObject? spawned = null;
            SoulRestorePlan? plan = null;
            DeathSkillDecision? soulSkillLoss = null;
            CompanionHumanoid humanoid;
            string bodyId;
            try
            {
                // Plugin.Prefab was checked non-null in the readiness test.
                spawned = UnityEngine.Object.Instantiate(Plugin.Prefab!, position, Quaternion.identity);
                spawned.SetActive(true);
                humanoid = spawned.GetComponent<CompanionHumanoid>();
                if (soul != null)
                {
                    // The skill-loss decision is worked out only when a soul is restored, and it
                    // is passed into RestoreSoul.
                    soulSkillLoss = DeathSkillLossFor(player, ledger, incident);
                    plan = humanoid.RestoreSoul(soul, soulSkillLoss);
                }

                // Initialize runs after RestoreSoul, and ReapplySoulManner afterwards gets the
                // plan, which is null when no soul was restored.
                humanoid.Initialize(commander);
                humanoid.ReapplySoulManner(plan);
                if (!SoulRespawnRules.BodyUsable(humanoid.Commander == commander, humanoid.StateReady))
                {
                    throw new InvalidOperationException("the new body did not finish Initialize");
                }

                // The new body's id is read from its network object and written into the journal
                // below.
                bodyId = humanoid.GetComponent<ZNetView>().GetZDO().GetString("lc_id", "");
            }
            catch (Exception exception)
            {
                // No orphan body: an unfinished instance is destroyed.
                DiscardBody(spawned);
                // The entry is left in the Spawning state with its attempt counted.
                CompanionDiagnostics.RecordSession("soul-respawn-error", "the new body was discarded: " + exception.GetType().Name + ": " + exception.Message);
                return;
            }

            // The journal entry is marked spawned with the new body's id.
            bool restored = plan is { Usable: true };
            // The result is not checked; the body already exists whether or not this write lands.
            AfterlifeKeeper.Update(store, world, commander, book =>
            {
                var found = book.FindRespawn(incident);
                if (found == null)
                {
                    return false;
                }

                found.State = RespawnState.Spawned;
                found.BodyNpcId = bodyId;
                found.StateWorldSeconds = worldNow;
                found.SoulRestored = restored;
                // When the soul loaded fine but the plan was not usable, note is None, so
                // SoulMissing is recorded instead.
                found.Reason = restored ? RespawnReason.None : note == RespawnReason.None ? RespawnReason.SoulMissing : note;
                book.SpawnedTotal++;
                return true;
            }, out _);

            string name = humanoid.GraveOwnerName();
            // The message key follows the site; any other kind reads as next to the commander.
            string where = site == RespawnSiteKind.Bed ? "soul.respawn.done.bed"
                : site == RespawnSiteKind.Home ? "soul.respawn.done.home"
                : site == RespawnSiteKind.CommanderSpawn ? "soul.respawn.done.spawn" : "soul.respawn.done.near";
            humanoid.TellCommander(CompanionHumanoid.SoulSay(where, name));
            if (!restored)
            {
                // Explains the missing soul from whether one was found, the plan's reason and the
                // load status.
                humanoid.TellCommander(CompanionHumanoid.SoulSay("soul.respawn.nosoul", SoulRespawnRules.NoSoulWords(
                    soul != null, plan != null ? plan.Reason : null, soulLoad.Ok, soulLoad.Status, soulLoad.Reason)));
            }
            else if (plan!.Skipped.Count > 0)
            {
                // Restored, but some rows were left out; they are listed by name.
                humanoid.TellCommander(CompanionHumanoid.SoulSay("soul.respawn.partial", string.Join(", ", plan.Skipped)));
            }

            if (restored && soulSkillLoss != null)
            {
                // The loss is told only when the skill row was actually restored.
                bool skillRow = plan!.Writes.Exists(e => e.Key == "lc_skills_v1");
                if (skillRow)
                {
                    humanoid.TellCommander(SkillLossText(soulSkillLoss.Value));
                }
            }

            // The goal that was running is only reported, not resumed.
            if (SoulGoalRules.Advice(entry.GoalMode, entry.CampaignOpen) == GoalResume.ReportOnly)
            {
                // An empty goal label is shown as "?".
                humanoid.TellCommander(CompanionHumanoid.SoulSay("soul.auto.resume.report",
                    entry.GoalLabel.Length > 0 ? entry.GoalLabel : "?"));
            }

            // Session diagnostics get the short incident id, the site, the soul outcome and any
            // skipped rows.
            CompanionDiagnostics.Record(humanoid, "soul-respawn", "incident " + incident.Substring(0, Math.Min(8, incident.Length))
                                                                 + "; site " + site + "; soul " + (restored ? "restored" : "not restored (" + note + ")")
                                                                 + (plan is { Skipped.Count: > 0 } ? "; left out: " + string.Join(",", plan.Skipped) : ""));
        }

        /// <summary>Loaded, dry ground at the point; on success its height is set to the ground.</summary>
        private static bool LoadedGround(ref Vector3 point)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.IsZoneLoaded(point) || !zones.GetSolidHeight(point, out float ground, 1))
            {
                return false;
            }

            // Liquid at or above 5 cm below the ground rejects the point. Example: ground 10.0 and
            // liquid 9.96 is rejected, because 9.96 > 9.95.
            if (Floating.GetLiquidLevel(new Vector3(point.x, ground, point.z), 0f, LiquidType.All) > ground - 0.05f)
            {
                return false;
            }

            // The height is written back only on success; on failure the caller's point keeps its
            // old height.
            point.y = ground;
            return true;
        }

        /// <summary>The skill-loss decision from the ledger recorded for this incident.</summary>
        private static DeathSkillDecision DeathSkillLossFor(Player player, DeathLedger? ledger, string incidentId)
        {
            var current = ledger?.Find(incidentId);
            // With no ledger or no entry for the incident, null is passed on to
            // SecondsSincePrevious.
            return DeathSkillPenalty.ForCompanion(DeathSkillPenalty.SecondsSincePrevious(ledger?.Incidents, current));
        }

        private static string SkillLossText(DeathSkillDecision loss)
        {
            switch (loss.Kind)
            {
                case DeathSkillLoss.Lower:
                    // The factor is shown as a whole percentage, e.g. 0.25 becomes "25".
                    return CompanionHumanoid.DeathText("death.skill.lower", (Mathf.Round(loss.Factor * 100f)).ToString("0", CultureInfo.InvariantCulture));
                case DeathSkillLoss.Soft:
                    // Seconds since the previous death, rounded to whole seconds.
                    return CompanionHumanoid.DeathText("death.skill.soft", Mathf.Round((float)loss.SecondsSincePreviousDeath).ToString("0", CultureInfo.InvariantCulture));
                case DeathSkillLoss.Reset:
                    return CompanionHumanoid.DeathText("death.skill.reset");
                case DeathSkillLoss.Kept:
                    return CompanionHumanoid.DeathText("death.skill.kept");
                default:
                    return CompanionHumanoid.DeathText("death.skill.unknown");
            }
        }

        /// <summary>
        /// A valid network view is destroyed through the network; otherwise only the Unity object
        /// goes. Errors are swallowed, so the discard never hides the failure that caused it.
        /// </summary>
        private static void DiscardBody(GameObject? spawned)
        {
            try
            {
                if (spawned == null)
                {
                    return;
                }

                ZNetView view = spawned.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.Destroy();
                }
                else
                {
                    UnityEngine.Object.Destroy(spawned);
                }
            }
            catch (Exception)
            {
            }
        }

        private static RespawnSiteKind ChooseSite(Player player, SoulRecord? soul, out Vector3 position)
        {
            var site = BedRespawn.Choose(player, out Vector3 bedPosition);
            // The bed counts only when BedRespawn chose AtBed; home and custom spawn point are
            // added below only after passing LoadedGround.
            var facts = new RespawnSiteFacts { BedUsable = site.Kind == BedRespawnKind.AtBed };
            Vector3 home = default;
            var hasHome = soul?.Find("lc_has_home");
            var homePoint = soul?.Find("lc_home");
            // Home needs the soul's has-home flag true and a stored point; with no soul, neither
            // is found.
            if (hasHome is { BoolValue: true } && homePoint != null)
            {
                home = new Vector3(homePoint.X, homePoint.Y, homePoint.Z);
                facts.HomeUsable = LoadedGround(ref home);
            }

            Vector3 playerSpawn = default;
            PlayerProfile? profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                playerSpawn = profile.GetCustomSpawnPoint();
                facts.CommanderSpawnUsable = LoadedGround(ref playerSpawn);
            }

            var kind = SoulRespawnRules.ChooseSite(facts);
            switch (kind)
            {
                case RespawnSiteKind.Bed:
                    position = bedPosition;
                    break;
                case RespawnSiteKind.Home:
                    // Home and custom spawn point are lifted 0.3 m above the ground height
                    // LoadedGround set; the bed position is used as given.
                    position = home + Vector3.up * 0.3f;
                    break;
                case RespawnSiteKind.CommanderSpawn:
                    position = playerSpawn + Vector3.up * 0.3f;
                    break;
                default:
                    // The player's own position; Spawn replaces it with a dry point before use.
                    position = player.transform.position;
                    break;
            }

            return kind;
        }

        /// <summary>A dry, loaded point next to the commander: on the navigation mesh, or after a short wait on solid ground.</summary>
        private static bool TryDryPointNear(Player player, string incidentId, out Vector3 point)
        {
            // On any failure point keeps the player's position, which Spawn then checks for a
            // loaded zone.
            point = player.transform.position;
            ZoneSystem zones = ZoneSystem.instance;
            Pathfinding paths = Pathfinding.instance;
            if (zones == null || paths == null)
            {
                return false;
            }

            // The mesh wait starts anew for each incident and keeps running across pumps for the
            // same one.
            if (meshWaitIncident != incidentId)
            {
                meshWaitIncident = incidentId;
                meshWaitSince = Time.unscaledTimeAsDouble;
                meshFallbackNoted = false;
            }

            // MeshOptional decides from the seconds waited whether solid ground off the mesh may
            // be used.
            bool fallbackOpen = SoulRespawnRules.MeshOptional(Time.unscaledTimeAsDouble - meshWaitSince);
            Vector3 basePoint = player.transform.position;
            Vector3 front = player.transform.forward;
            Vector3 side = player.transform.right;
            front.y = 0f;
            side.y = 0f;
            // Facing vectors are flattened; if either becomes almost zero, the world axes are used
            // instead.
            if (front.sqrMagnitude < 0.01f || side.sqrMagnitude < 0.01f)
            {
                front = Vector3.forward;
                side = Vector3.right;
            }

            front.Normalize();
            side.Normalize();
            // Offsets ahead and sideways are taken in the player's flattened facing frame; the
            // loop stops early when NearOffset has no more.
            for (int index = 0; index < SoulRespawnRules.NearCandidates; ++index)
            {
                if (!SoulRespawnRules.NearOffset(index, out float ahead, out float sideways))
                {
                    break;
                }

                Vector3 candidate = basePoint + front * ahead + side * sideways;
                bool loaded = zones.IsZoneLoaded(candidate);
                float ground = 0f;
                bool solidHeightFound = loaded && zones.GetSolidHeight(candidate, out ground, 4);
                Vector3 anchor = new Vector3(candidate.x, ground, candidate.z);
                // A path from the anchor to itself checks that the point lies on the humanoid
                // no-swim navigation mesh.
                bool meshWalkable = solidHeightFound && paths.HavePath(anchor, anchor, Pathfinding.AgentType.HumanoidNoSwim);
                // Off-mesh solid ground is used only once the wait has opened the fallback.
                bool fallback = solidHeightFound && !meshWalkable && fallbackOpen;
                bool walkableSurface = meshWalkable || fallback;
                // Liquid levels are sampled only where they mean something; otherwise NaN is
                // passed.
                if (SoulRespawnRules.DryCandidate(loaded, solidHeightFound, ground,
                        solidHeightFound ? Floating.GetLiquidLevel(anchor, 0f, LiquidType.All) : float.NaN, basePoint.y, walkableSurface,
                        anchor.y, walkableSurface ? Floating.GetLiquidLevel(anchor, 0f, LiquidType.All) : float.NaN))
                {
                    // The fallback is logged once per incident.
                    if (fallback && !meshFallbackNoted)
                    {
                        meshFallbackNoted = true;
                        CompanionDiagnostics.RecordSession("soul-respawn", "incident " + incidentId.Substring(0, Math.Min(8, incidentId.Length))
                                                                           + " the navigation mesh next to the commander was not confirmed within "
                                                                           + 10.0.ToString("0", CultureInfo.InvariantCulture)
                                                                           + " s: the body is born on loaded, solid, dry ground");
                    }

                    // The body is placed 0.3 m above the ground found.
                    point = anchor + Vector3.up * 0.3f;
                    return true;
                }
            }

            return false;
        }
    }
}
