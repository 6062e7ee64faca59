/*
 * Keeps the companion's state and its death record intact across zone unloads and deaths. An
 * unload is flushed through isolated save steps while this client still owns the ZDO. A hit feeds
 * the death watch and a diagnostic log. At death, BeginDeathIncident captures a snapshot into a
 * pending ZDO record, and CommitDeathIncident later moves it into the commander's profile ledger,
 * fixes the drop site, schedules the soul return and announces the death. Dialogue queries and
 * recovery requests reload that ledger. A recovery that needs confirmation leaves a timed
 * deathOffer, which ConfirmDeathRecovery consumes exactly once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        // Unload save seam (confirmed by the enter/exit diagnostic): game
        // code guards every OnDestroy save with !IsOwner(), and a zone
        // unload hands the ZDO to a surviving client in the same frame, so
        // every destroy-time save is skipped and the state buffered in
        // components is lost.  BaseAI calls this before its guarded saves,
        // where IsOwner() is still true; each save targets the ZDO directly.
        internal void PersistBeforeUnload()
        {
            // The persistence entitlement authority, evaluated at the seam.
            // Unchanged on the listen host (client nview world) and the
            // server-owned local world; on a server scene dissolve nview.world
            // is the SERVER's presence world while the ZDO belongs to the dying
            // client connection — dissolve the record, do not save into it.
            if (!UnloadPersistRules.ShouldPersist(true,
                    m_nview != null && m_nview.IsValid(),
                    m_nview != null && m_nview.IsValid() && m_nview.IsOwner(),
                    IsDead(),
                    NetworkPark.Dedicated))
                return;
            // Every step runs through UnloadStep, so an exception in one step is only recorded and
            // the remaining flushes still run.
            UnloadStep("cooking", delegate
            {
                // The null-conditional call skips companions without this component rather than
                // failing the whole unload.
                GetComponent<CompanionCooking>()?.Interrupt(CookingReason.Reloaded);
            });
            // An open crafting/repair journal says which side effects happened
            // before this unload, and the ZDO stack quantity is authority if
            // the multi-item operation crosses a scene swap.  Terminal outcome
            // and payment stay with the open record for its next boot.
            UnloadStep("chain", delegate
            {
                GetComponent<ProgressionDriver>()?.InterruptForUnload();
            });
            UnloadStep("bed", delegate
            {
                BedSleep?.ReleaseOnEnd(false);
            });
            UnloadStep("state", SaveState);
            UnloadStep("map", delegate
            {
                // Deferred exploration batch — also flushed by the plugin-level
                // seam before a zone unload (the component may be mid-timer).
                GetComponent<CompanionMap>()?.Flush();
            });
            UnloadStep("economy", delegate { GetComponent<CompanionEconomy>()?.Flush(); });
            UnloadStep("dialogue", delegate
            {
                GetComponent<Dialogue.CompanionDialogue>()?.Flush();
            });
            // Durable build memory (log + per-instance marks) — a dissolve
            // does not reach the component's own destroy-time flush.
            UnloadStep("building", delegate
            {
                GetComponent<CompanionBuilding>()?.Flush();
            });
            UnloadStep("scout", delegate { GetComponent<CompanionScout>()?.Flush(); });
            UnloadStep("sources", delegate
            {
                // Source memory + discovery narration books (DiscoveryBook).
                SourceMemoryHooks.FlushForUnload(this);
            });
        }

        /// <summary>
        /// Wraps one unload step so that nothing it throws reaches the BaseAI caller. The failure
        /// is recorded with the step name, exception type and message. The inner try also swallows
        /// a failure of the diagnostic write itself, so even a broken log cannot abort the unload.
        /// </summary>
        private void UnloadStep(string what, Action step)
        {
            try { step(); }
            catch (Exception ex)
            {
                try { CompanionDiagnostics.Record(this, "unload-save-failed", what + ": " + ex.GetType().Name + " " + ex.Message); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The base damage handling runs first, then the death watch notes the hit for later
        /// incident capture. The diagnostic part is wrapped in a catch-all so that logging can
        /// never break damage processing.
        /// </summary>
        protected override void OnDamaged(HitData hit)
        {
            base.OnDamaged(hit);
            GetComponent<CompanionDeathWatch>()?.NoteHit(hit);
            try
            {
                Character attacker = hit.GetAttacker();
                // Chop and pickaxe damage are subtracted from the total. Example: a hit totalling
                // 50 with 10 chop and 0 pickaxe logs dmg=40.
                float rawDamage = hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
                string detail = "dmg=" + Whole(rawDamage) + "; type=" + hit.m_hitType.ToString()
                    + "; by=" + (attacker != null ? Utils.GetPrefabName(attacker.gameObject) : "none")
                    + "; hp=" + Whole(GetHealth()) + "/" + Whole(GetMaxHealth());
                // In a boss fight every hit is logged with the current evasion
                // window; general combat keeps the ordinary "hit-taken" record.
            bool inBossFight = (attacker != null && attacker.IsBoss())
                    || (GetComponent<CompanionAI>()?.BossFightForDiagnostics == true);
                // The fight counts as a boss fight when the attacker is a boss or the AI reports
                // one. Only then does the record carry game time to two decimals, the dodgeable
                // flag and the current evasion roll window.
                if (inBossFight)
                {
                    CompanionDiagnostics.RecordCombat(this, "hit-taken", detail
                        + "; gt=" + Time.time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        + "; dodgeable=" + (hit.m_dodgeable ? "1" : "0") + "; "
                        + CompanionAI.RollWindowText(Evasion));
                }
                else
                {
                    CompanionDiagnostics.Record(this, "hit-taken", detail);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses the Russian and English templates from the first table that has the key, checked
        /// in order SoulTexts, DeathNameTexts, then DeathTexts. Both languages use the same order,
        /// so they always come from one table. The pair is then formatted with args by
        /// CompanionLocalization.
        /// </summary>
        internal static string DeathText(string key, params object[] args)
        {
            return CompanionLocalization.Format(key,
                SoulTexts.Has(key) ? SoulTexts.Ru(key)
                    : DeathNameTexts.Has(key) ? DeathNameTexts.Ru(key) : DeathTexts.Ru(key),
                SoulTexts.Has(key) ? SoulTexts.En(key)
                    : DeathNameTexts.Has(key) ? DeathNameTexts.En(key) : DeathTexts.En(key), args);
        }
        /// <summary>
        /// Rounds with Unity's Mathf.Round and prints with no decimals in invariant culture. Halves
        /// go to the even neighbour, so 2.5 prints "2" and 3.5 prints "4".
        /// </summary>
        private static string Whole(float value) { return Mathf.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture); }

        // Called synchronously at the first committed OnDeath, before any
        // vanilla inventory/effect cleanup or notification.  ZDO owns the
        // pending claim; the profile owns the durable incident list.  If the
        // profile is absent, keep the pending ZDO record and let the dead
        // companion retry; never silently complete this as a healthy death.
        internal DeathBeginResult BeginDeathIncident()
        {
            // Without a ZNet instance the world id passed on is 0.
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            DeathBeginResult result;
            try
            {
                // DeathRecorder.Begin receives the pending store over this ZDO, the world, the
                // commander and CaptureDeathIncident as the snapshot callback. Any exception
                // escaping it becomes a CaptureFailed result whose reason is the exception type
                // name.
                result = DeathRecorder.Begin(new ZdoDeathPendingStore(m_nview),
                    world, Commander, CaptureDeathIncident);
            }
            catch (Exception ex)
            {
                result = new DeathBeginResult { Status = DeathBeginStatus.CaptureFailed,
                    Reason = ex.GetType().Name };
            }
            // Only the first eight characters of the incident id are logged; the reason is
            // appended only when non-empty.
            CompanionDiagnostics.Record(this, "death-incident", "begin=" + result.Status
                + (result.Incident != null ? "; id=" + result.Incident.Id.Substring(0, 8) : "")
                + (result.Reason.Length == 0 ? "" : "; " + result.Reason));
            return result;
        }

        /// <summary>
        /// Builds the incident snapshot. Id, NPC id, world, commander, time and position are set
        /// outside any Capture, so an exception there escapes this method instead of becoming an
        /// omission.
        /// </summary>
        private DeathIncident CaptureDeathIncident()
        {
            ZDO zdo = m_nview.GetZDO();
            CompanionDeathWatch watch = GetComponent<CompanionDeathWatch>();
            float now = Time.time;
            // An NPC id that fails DeathIncident.ValidId is stored as empty instead.
            string npc = zdo.GetString("lc_id", "");
            var incident = new DeathIncident
            {
                Id = DeathIncident.NewId(),
                NpcId = DeathIncident.ValidId(npc) ? npc : "",
                WorldUid = ZNet.instance.GetWorldUID(),
                Commander = Commander,
                UtcTicks = DateTime.UtcNow.Ticks,
            };
            Vector3 position = transform.position;
            incident.X = position.x;
            incident.Y = position.y;
            incident.Z = position.z;

            // Runs one source of facts. On failure it records "what: ExceptionType" as an omission
            // on the incident, and the following sources still run.
            void Capture(string what, Action step)
            {
                try { step(); }
                catch (Exception ex) { incident.Omit(what + ": " + ex.GetType().Name); }
            }

            // Sources are independent causal facts.  One failure must not
            // erase the rest of the incident or make a complete ledger appear.
            Capture("time", delegate
            {
                ZNet net = ZNet.instance;
                double netSeconds = net != null ? net.GetTimeSeconds() : 0d;
                // World seconds are clamped at zero and rounded to three decimals. Example:
                // 1234.56789 becomes 1234.568, and a missing ZNet gives 0.
                incident.WorldSeconds = Math.Round(Math.Max(0d, netSeconds), 3);
                EnvMan env = EnvMan.instance;
                if (env != null)
                {
                    incident.GameDay = env.GetDay(netSeconds);
                    incident.DayTime = env.GetDayFraction();
                    string envName = env.GetCurrentEnvironment()?.m_name;
                    incident.Weather = DeathIncident.ClipProper(string.IsNullOrEmpty(envName) ? "" : envName);
                    incident.Wind = env.GetWindIntensity();
                }
                // A position at interior level is counted as sheltered without probing for cover.
                if (ActiveWorldGeometry.IsInteriorLevel(position.y))
                {
                    incident.Sheltered = true;
                }
                else
                {
                    // Cover is probed 1.5 m above the body's position.
                    Vector3 head = position + new Vector3(0f, 1.5f, 0f);
                    Cover.GetCoverForPoint(head, out incident.CoverPercent, out incident.Sheltered);
                }
                // A sheltered result clears the Exposure bit from the omission flags.
                if (incident.Sheltered)
                    incident.Omissions &= ~DeathOmissions.Exposure;
            });
            Capture("biome", delegate
            {
                incident.Biome = Heightmap.FindBiome(position).ToString();
            });
            Capture("task", delegate
            {
                string task = Mode.ToString();
                incident.Task = DeathIncident.ClipProper(task);
            });
            Capture("damage", delegate
            {
                // Damage and events are copied against the single now taken before capture, so
                // every source shares one time base.
                watch.Damage.CopyTo(incident, now);
            });
            Capture("killer", delegate
            {
                incident.Killer = watch.RememberedKiller;
            });
            Capture("vitals", delegate
            {
                incident.Health = GetHealth(); incident.MaxHealth = GetMaxHealth();
                incident.Stamina = Stamina; incident.MaxStamina = GetMaxStamina();
                // A null Status is treated as empty and cleaned to at most
                // DeathIncident.MaximumText.
                incident.TaskStatus = DeathIncident.Clean(Status ?? "", DeathIncident.MaximumText);
            });
            Capture("effects", delegate
            {
                List<StatusEffect> active = m_seman != null ? m_seman.GetStatusEffects() : null;
                // Throwing here makes Capture record an "effects" omission. Without it, an empty
                // effect list would look like a complete record of no effects.
                if (active == null) throw new MissingFieldException("effect record");
                foreach (StatusEffect effect in active)
                {
                    if (effect == null) continue;
                    // Effect instance names lose "(Clone)" and "SE_" before clipping, so the
                    // stored name is the bare prefab name.
                    string prefab = DeathIncident.ClipProper(effect.name
                        .Replace("(Clone)", "").Replace("SE_", ""));
                    DeathEffectCeremony.Add(incident.Effects, prefab, effect.m_ttl,
                        DeathIncident.ClipProper(effect.m_name), effect.GetRemaningTime());
                }
            });
            Capture("items", delegate
            {
                List<ItemDrop.ItemData> all = m_inventory.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData item = all[i];
                    if (item == null) continue;
                    // Equipped items are counted first. Unequipped items with no CraftingStationID
                    // entry, or an empty one, count as loose. All others count as preserved
                    // station items.
                    if (item.m_equipped) incident.EquippedItems++;
                    else if (string.IsNullOrEmpty(item.m_customData?.ContainsKey("CraftingStationID") == true
                        ? item.m_customData["CraftingStationID"] : "")) incident.LooseItems++;
                    else incident.PreservedStationItems++;
                    bool merged = false;
                    for (int j = 0; j < incident.Items.Count; j++)
                    {
                        IReadOnlyList<DeathItemSlot> existing = incident.Items[j].Slots;
                        // Items merge into an existing line only when prefab name, quality,
                        // durability and maximum durability all match exactly, compared against
                        // that line's first slot. Example: two stacks of the same prefab at
                        // quality 1 with equal durability become one line with both stacks added.
                        bool sameKind = existing[0].PrefabName == item.m_dropPrefab.name
                            && existing[0].Quality == item.m_quality
                            && existing[0].Durability == item.m_durability
                            && existing[0].DurabilityMax == item.m_durabilityMax;
                        if (sameKind) { incident.Items[j].Add(item.m_stack); merged = true; break; }
                    }
                    if (merged) continue;
                    // An unmatched item starts a new line, built from the slot that
                    // DeathIncident.ItemSlot derives from the item.
                    DeathItemSlot first = DeathIncident.ItemSlot(item.m_dropPrefab.name,
                        item.m_stack, item.m_quality, item.m_durability, item.m_durabilityMax);
                    incident.Items.Add(new DeathItemLine(first.PrefabName, first.Equipped,
                        first.Slot, first.Stack, first.StackPending, first.Quality,
                        first.Durability, first.DurabilityMax));
                }
                // The three counts are clamped to 0–255, so 300 equipped items are stored as 255.
                incident.EquippedItems = Mathf.Clamp(incident.EquippedItems, 0, byte.MaxValue);
                incident.LooseItems = Mathf.Clamp(incident.LooseItems, byte.MinValue, byte.MaxValue);
                incident.PreservedStationItems = Mathf.Clamp(incident.PreservedStationItems, byte.MinValue, byte.MaxValue);
            });
            Capture("threats", delegate
            {
                watch.CaptureThreats(incident, position);
            });
            Capture("events", delegate
            {
                watch.Ring.CopyTo(incident.Events, now);
            });
            // Confidence is computed last, after every source has either filled its fields or
            // added an omission.
            incident.Confidence = DeathAnalyzer.Analyze(incident).Confidence;
            return incident;
        }

        /// <summary>
        /// Returns true when there is nothing to commit, or when the incident is recorded and the
        /// soul return is scheduled. Returns false when the ledger write or the scheduling failed,
        /// in which case Status explains the state.
        /// </summary>
        internal bool CommitDeathIncident(DeathBeginResult record)
        {
            DeathIncident incident = record != null ? record.Incident : null;
            if (incident == null) return true;
            ZDO zdo = m_nview.GetZDO();
            // Only an incident that has not yet reached Committed is announced, so committing the
            // same incident a second time stays silent.
            bool announce = incident.Phase < DeathPhase.Committed;
            long ticks = 0;
            // If reading network time throws, the drop facts carry 0 ticks.
            try { ticks = ZNet.instance.GetTime().Ticks; } catch (Exception) { ticks = 0; }
            Vector3 drop = transform.position;
            // The default drop area is the body's position with an 8 m radius, and one stack is
            // counted per merged item line.
            DeathDropFacts drops = new DeathDropFacts
            {
                X = drop.x, Y = drop.y, Z = drop.z, Radius = 8f,
                Stacks = incident.Items.Count, WorldTicks = ticks,
            };
            // A grave found for this incident replaces the drop point with the grave's position
            // and narrows the radius to 1.5 m.
            GraveEntry grave = FindGrave(incident.WorldUid, Commander, incident.Id);
            if (grave != null)
            {
                drops.X = grave.X;
                drops.Y = grave.Y;
                drops.Z = grave.Z;
                drops.Radius = 1.5f;
            }
            DeathCommitResult result = DeathRecorder.Commit(new ZdoDeathPendingStore(m_nview),
                new ProfileDeathLedgerStore(incident.WorldUid, Commander), incident, drops);
            CompanionDiagnostics.Record(this, "death-incident", "commit=" + result.Status
                + "; id=" + incident.Id.Substring(0, 8)
                + (result.Reason.Length == 0 ? "" : "; " + result.Reason));
            if (result.Recorded)
            {
                // Durable-first ordering.  Arm the dead body for the normal
                // soul return only after the incident and grave identity exist
                // in the profile.  A later power loss now resumes the active
                // incident instead of losing a ZDO-only pending record.
                zdo.Set("lc_death_ledger_pending", false);
                // If the soul return cannot be scheduled, the pending marker is restored so that
                // the recorded incident is retried, and the death is not announced.
                if (!ScheduleSoulReturn(incident))
                {
                    zdo.Set("lc_death_ledger_pending", true);
                    // No announcement before the body can actually resume by
                    // its soul.  Recorded durable data retries the exact
                    // incident on a later ledger idle pass.
                    Status = PluginText.T("death.dead_the_respawn_record_is_not_yet_saved_in_the");
                    return false;
                }
                if (announce) AnnounceDeath(incident);
                return true;
            }

            // An unavailable ledger or a failed write keeps the retry marker.
            zdo.Set("lc_death_ledger_pending", result.Status == DeathCommitStatus.LedgerUnavailable
                || result.Status == DeathCommitStatus.LedgerWriteFailed);
            // Every other failed status wrote false to the pending marker above, so no ledger
            // retry stays armed. The status line names the commit status.
            Status = PluginText.F("death.dead_the_items_are_laid_out_but_the_record_of", result.Status);
            return false;
        }

        /// <summary>
        /// Runs the death handling again from the start through OnDeath.
        /// </summary>
        internal void RetryDeathFinish()
        {
            OnDeath();
        }

        /// <summary>
        /// Announces the drop site with X and Z rounded and the number of item lines, using the
        /// grave wording when GraveRules judges it a grave drop. A carried-loss report follows only
        /// when it is non-empty. Any exception is swallowed, so an announcement failure cannot undo
        /// a commit that already succeeded.
        /// </summary>
        private void AnnounceDeath(DeathIncident incident)
        {
            try
            {
                string message = DeathText(GraveRules.IsGraveDrop(incident)
                        ? "death.notice.grave" : "death.notice",
                    Whole(incident.X), Whole(incident.Z),
                    incident.Items.Count.ToString(CultureInfo.InvariantCulture));
                TellCommander(message);
                string loss = DeathOutcomeReport.Carried(incident, BaseLogisticsNames.DisplayName,
                    DeathText);
                if (loss.Length > 0) TellCommander(loss);
                GetComponent<Dialogue.CompanionReports>()?.NoteAnnounced(
                    ReportKind.Death, ReportSource.Death, ReportReason.Died, message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the text only on the client whose local player is the commander. A Commander of 0
        /// or an empty text shows nothing.
        /// </summary>
        internal void TellCommander(string text)
        {
            Player recipient = Player.m_localPlayer;
            if (recipient != null && Commander != 0 && recipient.GetPlayerID() == Commander
                && !string.IsNullOrEmpty(text))
                recipient.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// Only the owner writes, and only for a finite point. The anchor is rewritten only when it
        /// moves more than 0.5 m, because the squared threshold is 0.25. Example: a point 0.4 m
        /// away gives 0.16 and is skipped.
        /// </summary>
        internal void SetDeathTripAnchor(Vector3 point)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !CompanionAI.MovementTargetFinite(point)) return;
            var zdo = m_nview.GetZDO();
            if ((zdo.GetVec3("lc_anchor", Vector3.zero) - point).sqrMagnitude > 0.25f)
                zdo.Set("lc_anchor", point);
        }

        /// <summary>
        /// Safe only when every condition holds: not attacking, no target creature, not swimming
        /// off the ground, evasion present and idle, and inventory not locked. A null Evasion
        /// therefore counts as unsafe.
        /// </summary>
        internal bool DeathTripSafeToAct()
        {
            CompanionAI ai = GetComponent<CompanionAI>();
            if (!InAttack() && (ai == null || ai.GetTargetCreature() == null) && !(IsSwimming() && !IsOnGround())
                && Evasion != null && !Evasion.Busy && !InventoryMutationLocked) return true;
            return false;
        }

        /// <summary>
        /// A missing ZNet or an unavailable profile store reports the ledger as unavailable. A
        /// failed or null load reports it as damaged, and the detailed load problem is not passed
        /// on.
        /// </summary>
        private bool TryLoadDeathLedger(out DeathLedger ledger, out string problem)
        {
            ledger = null; problem = "";
            if (ZNet.instance == null) { problem = DeathText("death.ledger_unavailable"); return false; }
            long world = ZNet.instance.GetWorldUID();
            var store = new ProfileDeathLedgerStore(world, Commander);
            if (!store.Available) { problem = DeathText("death.ledger_unavailable"); return false; }
            string loadProblem;
            if (!DeathRecorder.TryLoad(store, world, Commander, out ledger, out loadProblem) || ledger == null)
            { problem = DeathText("death.ledger_damaged"); return false; }
            return true;
        }

        /// <summary>
        /// Only the where, what and why intents are answered; any other intent returns an empty
        /// string. Positions in the answer are given relative to the local player, or to the
        /// companion when there is no local player.
        /// </summary>
        internal string DeathAnswer(DialogueIntentKind query)
        {
            DeathQuery kind;
            switch (query)
            {
                case DialogueIntentKind.DeathWhere: kind = DeathQuery.Where; break;
                case DialogueIntentKind.DeathWhat: kind = DeathQuery.What; break;
                case DialogueIntentKind.DeathWhy: kind = DeathQuery.Why; break;
                default: return "";
            }
            DeathLedger ledger; string problem;
            if (!TryLoadDeathLedger(out ledger, out problem)) return problem;
            Player player = Player.m_localPlayer;
            Vector3 held = player != null ? player.transform.position : transform.position;
            return DeathReport.Answer(kind, ledger, m_nview.GetZDO().GetString("lc_id", ""),
                held.x, held.z, DeathText);
        }

        /// <summary>
        /// The commander escorts only when the local player is the commander, is alive and stands
        /// within 30 m of the companion.
        /// </summary>
        internal DeathRecoveryFacts RecoveryFacts(DeathLedger ledger, DeathIncident incident,
            bool automatic = false)
        {
            Vector3 grave = new Vector3(incident.DropX, incident.DropY, incident.DropZ);
            Player player = Player.m_localPlayer;
            bool commanderEscorts = player != null && player.GetPlayerID() == Commander
                && !player.IsDead() && Vector3.Distance(player.transform.position,
                    transform.position) <= 30f;
            // The interior route asks its own world registry; the engine's
            // Pathfinding.HavePath rejects portal-only links.
            bool interiorKnown = false; float interiorX = float.NaN, interiorY = float.NaN,
                interiorZ = float.NaN;
            // For a drop at interior level, the entrance comes from the injected route registry. A
            // missing route, a failed lookup or an exception leaves the entrance unknown with NaN
            // coordinates.
            if (ActiveWorldGeometry.IsInteriorLevel(incident.DropY))
            {
                try
                {
                    IGraveInteriorRoute route = DeathRecoveryRunner.InteriorRoutes?.Invoke(this);
                    interiorKnown = route != null && route.TryEntrance(incident.DropX, incident.DropY,
                        incident.DropZ, out interiorX, out interiorY, out interiorZ);
                }
                catch (Exception ex)
                {
                    CompanionDiagnostics.Record(this, "death-recovery",
                        "interior route: " + ex.GetType().Name);
                    interiorKnown = false;
                }
            }
            return new DeathRecoveryFacts
            {
                Incident = incident, Others = ledger.Incidents,
                StartX = transform.position.x, StartZ = transform.position.z,
                StartY = transform.position.y,
                SwimMeters = MeasureGraveSwim(incident),
                SwimSpeed = m_swimSpeed, MaxStamina = GetMaxStamina(),
                CommanderEscorts = commanderEscorts,
                InteriorEntranceKnown = interiorKnown, EntranceX = interiorX,
                EntranceY = interiorY, EntranceZ = interiorZ,
                SiteLoaded = ZoneSystem.instance != null
                    && ZoneSystem.instance.IsZoneLoaded(grave),
                ThreatsNow = -1,
                WorldSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0,
                SamePlaceDeaths = SoulRespawnRules.SamePlaceDeaths(ledger.Incidents, incident),
                Automatic = automatic, MaxSoloDistance = SoulSettings.RecoveryMaxDistance,
            };
        }

        /// <summary>
        /// Estimates how much of the route to the grave must be swum. The result is cached per
        /// incident for 20 s while the companion stays within 5 m (squared distance 25) of where it
        /// was measured. Example: asking again 10 s later from 3 m away returns the cached value.
        /// </summary>
        internal float MeasureGraveSwim(DeathIncident incident)
        {
            try
            {
                Vector3 start = transform.position;
                if (graveSwimFor == incident.Id && Time.time - graveSwimAt < 20f
                    && (start - graveSwimFrom).sqrMagnitude < 25f)
                    return graveSwimValue;
                graveSwimFor = incident.Id;
                graveSwimAt = Time.time;
                graveSwimFrom = start;
                // The cache is set to NaN before measuring. An interior early return or an
                // exception therefore leaves NaN cached for that incident until the 20 s or 5 m
                // check expires.
                graveSwimValue = float.NaN;
                // Interior floors are never measured against the open-water height.
                if (ActiveWorldGeometry.IsInteriorLevel(incident.DropY)
                    || ActiveWorldGeometry.IsInteriorLevel(start.y)) return graveSwimValue;
                Vector3 grave = new Vector3(incident.DropX, incident.DropY, incident.DropZ);
                List<Vector3> path = new List<Vector3>(64);
                var source = new List<RoutePoint>(64);
                // A pathfinder route is used only when it has at least two points. Otherwise the
                // route starts at the companion alone, and the grave is appended whenever the last
                // point is more than 1 m from it. With no path, the route is the straight line
                // from start to grave.
                if (Pathfinding.instance != null
                    && Pathfinding.instance.GetPath(start, grave, path, Pathfinding.AgentType.Humanoid, false, true, false)
                    && path.Count >= 2)
                    foreach (var point in path) source.Add(new RoutePoint(point.x, point.z));
                if (source.Count == 0) source.Add(new RoutePoint(start.x, start.z));
                var last = source[source.Count - 1];
                if (DeathRecoveryPlanner.Distance(last.X, last.Z, grave.x, grave.z) > 1f)
                    source.Add(new RoutePoint(grave.x, grave.z));
                var zones = ZoneSystem.instance;
                // Water level vs terrain, only where the surface zone is
                // generated.  Not-loaded ground is NaN and the level line is
                // refused outright; a sentinel here would decide the boundary
                // (a swim nobody measured) and judge the wrong body.
                float probeY = start.y;
                // Water depth at a point is the liquid level above solid terrain, floored at zero
                // and probed from the start height. Unloaded zones or points without solid height
                // return NaN, so they are never counted as dry or wet.
                var measure = DeathSwimRoute.Measure(source, (x, z) =>
                {
                    Vector3 p = new Vector3(x, probeY, z);
                    if (zones == null || !zones.IsZoneLoaded(p) || !zones.GetSolidHeight(p, out float terrain, 1000))
                        return float.NaN;
                    return Mathf.Max(0f, Floating.GetLiquidLevel(new Vector3(x, terrain, z), 0f, LiquidType.All) - terrain);
                }, m_swimDepth, 1f, 240);
                // DeathSwimRoute.FactValue turns the measurement into the value that is cached and
                // returned.
                graveSwimValue = DeathSwimRoute.FactValue(in measure);
                CompanionDiagnostics.Record(this, "death-recovery", "swim to the grave measured: "
                    + measure.Note + "; swim=" + Whole(measure.SwimMeters) + " m of "
                    + Whole(measure.RouteMeters) + " m; endsInWater=" + measure.EndsInWater);
                return graveSwimValue;
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(this, "death-recovery",
                    "swim measure: " + ex.GetType().Name + ": " + ex.Message);
                return float.NaN;
            }
        }

        /// <summary>
        /// Stores an offer lasting 1800 s of unscaled time, replacing any earlier offer.
        /// </summary>
        internal void OfferDeathRecovery(DeathIncident incident, DeathRecoveryPlan plan)
        {
            deathOffer = new DeathPlanOffer { IncidentId = incident.Id,
                Strategy = plan.Strategy, ExpiresAt = Time.unscaledTime + 1800f };
        }

        /// <summary>
        /// Death commands are accepted only from the live local player who is the commander, when
        /// local interaction is possible and ZNet exists.
        /// </summary>
        private bool DeathCommandAllowed(Player player)
        {
            return player != null && player == Player.m_localPlayer
                && player.GetPlayerID() == Commander && !player.IsDead()
                && CanInteractLocally() && ZNet.instance != null;
        }

        /// <summary>
        /// Refuses while a recovery is active, when the ledger cannot load or when nothing is
        /// recoverable. A refused plan also clears any stored offer. A plan that needs confirmation
        /// only stores a 120 s offer and returns its summary; any other plan starts the recovery
        /// immediately.
        /// </summary>
        internal DialogueExecutionResult RequestDeathRecovery(Player player)
        {
            if (!DeathCommandAllowed(player)) return DialogueExecutionResult.Rejected(PluginText.T("death.command_unavailable"));
            CompanionDeathWatch watch = GetComponent<CompanionDeathWatch>();
            if (watch == null) return DialogueExecutionResult.Rejected(PluginText.T("death.the_recovery_module_is_unavailable"));
            if (watch.Recovery.Active) return DialogueExecutionResult.Rejected(DeathText("death.rec.busy"));
            DeathLedger ledger; string problem;
            if (!TryLoadDeathLedger(out ledger, out problem)) return DialogueExecutionResult.Rejected(problem);
            DeathIncident incident = ledger.LatestRecoverable();
            if (incident == null) return DialogueExecutionResult.Rejected(DeathText("death.rec.none"));
            DeathRecoveryPlan plan = DeathRecoveryPlanner.Plan(RecoveryFacts(ledger, incident, false));
            if (!plan.Allowed)
            {
                deathOffer = null;
                return DialogueExecutionResult.Rejected(DeathReport.RefusalText(incident, plan, DeathText));
            }
            string summary = DeathReport.PlanText(incident, plan, DeathText);
            if (plan.RequiresConfirmation)
            {
                deathOffer = new DeathPlanOffer { IncidentId = incident.Id,
                    Strategy = plan.Strategy, ExpiresAt = Time.unscaledTime + 120f };
                return DialogueExecutionResult.Accepted(summary);
            }
            deathOffer = null;
            return watch.Recovery.Start(player, incident, plan, summary);
        }

        /// <summary>
        /// A recovery paused for a threat decision is resumed first, before any stored offer is
        /// looked at. The offer is then taken and cleared before the remaining checks, so each
        /// offer is consumed once even when confirmation is refused.
        /// </summary>
        internal DialogueExecutionResult ConfirmDeathRecovery(Player player)
        {
            if (!DeathCommandAllowed(player)) return DialogueExecutionResult.Rejected(PluginText.T("death.command_unavailable"));
            CompanionDeathWatch watch = GetComponent<CompanionDeathWatch>();
            if (watch == null) return DialogueExecutionResult.Rejected(PluginText.T("death.the_recovery_module_is_unavailable"));
            if (watch.Recovery.WaitingForDecision)
            {
                watch.Recovery.AcknowledgeThreat();
                return DialogueExecutionResult.Accepted(PluginText.T("death.understood_i_continue_the_recovery_although"));
            }
            var offer = deathOffer; deathOffer = null;
            if (offer == null || Time.unscaledTime > offer.ExpiresAt)
                return DialogueExecutionResult.Rejected(DeathText("death.rec.confirm_none"));
            if (watch.Recovery.Active) return DialogueExecutionResult.Rejected(DeathText("death.rec.busy"));
            DeathLedger ledger; string problem;
            if (!TryLoadDeathLedger(out ledger, out problem)) return DialogueExecutionResult.Rejected(problem);
            DeathIncident incident = ledger.Find(offer.IncidentId);
            // The incident named by the offer must still exist and still be open.
            if (incident == null || !incident.IsOpen) return DialogueExecutionResult.Rejected(DeathText("death.rec.confirm_none"));
            DeathRecoveryPlan plan = DeathRecoveryPlanner.Plan(RecoveryFacts(ledger, incident, false));
            // The plan is rebuilt from current facts. Confirmation succeeds only if it is still
            // allowed and keeps the offered strategy; a changed strategy needs a new request.
            if (!plan.Allowed || plan.Strategy != offer.Strategy)
                return DialogueExecutionResult.Rejected(plan.Allowed ? DeathText("death.rec.confirm_none")
                    : DeathReport.RefusalText(incident, plan, DeathText));
            return watch.Recovery.Start(player, incident, plan, "");
        }

        internal bool DeathArchived
        {
            get { return m_nview != null && m_nview.IsValid()
                && m_nview.GetZDO().GetBool("lc_dead_archived_v1", false); }
        }
        internal DeathHold StoredDeathHolds
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) return DeathHold.None;
                // With no valid network view there are no holds; otherwise the stored integer is
                // decoded by DeathHoldRules.
                return DeathHoldRules.FromStored(m_nview.GetZDO().GetInt("lc_dead_hold_v1", 0));
            }
        }

        /// <summary>
        /// Does nothing unless the companion is dead and none of the state-not-ready,
        /// state-damaged, survival-failed or skills holds is set. Each component is settled in its
        /// own try, so a failure is recorded and the later journals are still settled.
        /// </summary>
        private void SettleJournalsAtDeath(DeathHold holds)
        {
            if ((holds & (DeathHold.StateNotReady | DeathHold.StateDamaged | DeathHold.SurvivalFailed | DeathHold.Skills)) != 0 || !IsDead()) return;
            try { CompanionEconomy economy = GetComponent<CompanionEconomy>();
                if (economy != null && economy.HasPendingOperation && !economy.SettleForDeath(out string economyProblem))
                    CompanionDiagnostics.Record(this, "death-hold", "economy journal still open: " + economyProblem); }
            catch (Exception ex) { CompanionDiagnostics.Record(this, "death-hold", "economy settlement failed: " + ex.GetType().Name); }
            try { CompanionSmelter smelter = GetComponent<CompanionSmelter>();
                if (smelter != null && !smelter.RecoverForDeath(out string smelterProblem))
                    CompanionDiagnostics.Record(this, "death-hold", "smelter journal still open: " + smelterProblem); }
            catch (Exception ex) { CompanionDiagnostics.Record(this, "death-hold", "smelter recovery failed: " + ex.GetType().Name); }
            try { CompanionBuilding building = GetComponent<CompanionBuilding>();
                if (building != null && !building.SettleForDeath(out string buildingProblem))
                    CompanionDiagnostics.Record(this, "death-hold", "build journal still open: " + buildingProblem); }
            catch (Exception ex) { CompanionDiagnostics.Record(this, "death-hold", "build settlement failed: " + ex.GetType().Name); }
            try { CompanionStationBuilder station = GetComponent<CompanionStationBuilder>();
                if (station != null && !station.SettleForDeath(out string stationProblem))
                    CompanionDiagnostics.Record(this, "death-hold", "station journal still open: " + stationProblem); }
            catch (Exception ex) { CompanionDiagnostics.Record(this, "death-hold", "station settlement failed: " + ex.GetType().Name); }
            try { GetComponent<CompanionForaging>()?.DeliverReceiptAtDeath(); }
            catch (Exception ex) { CompanionDiagnostics.Record(this, "death-hold", "forage receipt: " + ex.GetType().Name); }
        }

        /// <summary>
        /// The identity counts only with a non-zero world id and a non-empty lc_id; either value
        /// falls back to 0 or empty when unavailable.
        /// </summary>
        private bool DeathIdentity(out long world, out string npc)
        {
            world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0;
            npc = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("lc_id", "") : "";
            return world != 0 && npc.Length > 0;
        }
    }
}
