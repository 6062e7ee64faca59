/*
 * Turns what the player points at, or a direct request, into an order for a companion, and reports
 * the result. ReadFacts collects the world state and PointCommandGate judges it. Route then has
 * PointCommandRules classify the aim and hands off to a helper for each action, and that helper
 * calls an order the companion already has. Every verdict passes through Say, which messages the
 * player, shows a speech bubble when the order is accepted, logs diagnostics and builds the
 * PointOutcome. Shared static state includes BedHandler, GatherRadiusOverride and a single
 * pending-sit slot, which only finishes when PumpPending runs after its due time. PointWheelGui
 * forwards drawing to the plugin and closes the wheel on error or teardown, and PointWheelArt
 * builds and frees the wheel's generated textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
    // The pointing command itself: reads what the player aims at, checks the gate, and hands the
    // target to the companion order that already exists for it.
    public static class PointCommandRuntime
    {
        // Replaceable bed claim; when null the pointed bed is claimed directly.
        public static Func<CompanionHumanoid, PointAim, DialogueExecutionResult> BedHandler;
        // Widening of the gather radius. Zero keeps the default.
        public static float GatherRadiusOverride;

        /// <summary>
        /// A sit that still has to be finished after stay mode was ordered. Fire is the point the
        /// recovery spot is measured against, and Due is in unscaled time, so Time.timeScale does
        /// not stretch the wait.
        /// </summary>
        private sealed class PendingSit
        {
            internal CompanionHumanoid Body;
            internal Vector3 Fire;
            internal float Due;
        }
        /// <summary>
        /// Only one slot exists, so a new sit order from either entry point replaces any earlier
        /// pending one, even one for another companion.
        /// </summary>
        private static PendingSit pendingSit;

        /// <summary>
        /// The fallback passes args through unchanged, including an empty array.
        /// </summary>
        internal static string T(string key, params object[] args)
        {
            string english;
            string russian;
            // Texts authored for this command win; everything else falls back to the commander texts.
            if (PointCommandTexts.TryGet(key, out english, out russian))
                return args.Length != 0
                    ? CompanionLocalization.Format(key, english, russian, args)
                    : CompanionLocalization.Text(key, english, russian);
            return CompanionCommanders.T(key, args);
        }

        // Reads the live world into the immutable facts the rules decide from.
        public static PointGateFacts ReadFacts(CompanionHumanoid body, Player player, bool hasAim,
            float aimDistance, bool otherUiOpen)
        {
            // Fields that do not depend on the body or player are set first, so a missing
            // companion or player still yields facts the gate can decide on. DistanceToNpc starts
            // as NaN to mark it as not measured, and NetworkSolo is true only when a ZNet instance
            // exists with zero peer connections.
            PointGateFacts facts = new PointGateFacts {
                Enabled = PointCommandSettings.Enabled,
                DialogueOpen = Plugin.Panel != null,
                OtherUiOpen = otherUiOpen,
                HasAim = hasAim,
                AimDistance = aimDistance,
                MaxDistance = PointCommandSettings.MaxDistance,
                NetworkSolo = ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
                DistanceToNpc = float.NaN
            };
            // Returning early leaves NpcFound false and the remaining fields at their defaults.
            if (body == null || player == null) return facts;
            facts.NpcFound = true;
            ZNetView netView = body.GetComponent<ZNetView>();
            CompanionDialogue dialogue = body.GetComponent<CompanionDialogue>();
            facts.Commander = body.Commander;
            facts.ObservedPlayer = player.GetPlayerID();
            // The body counts as owned only when its view exists, is valid and belongs to this
            // client.
            facts.Owner = netView != null && netView.IsValid() && netView.IsOwner();
            // A companion with no dialogue component counts as ready. With one, it must be loaded
            // and have no persistence error.
            facts.MemoryReady = dialogue == null || (dialogue.Ready && !dialogue.PersistenceError);
            facts.DistanceToNpc = Vector3.Distance(body.transform.position, player.transform.position);
            // Line of sight, centre to centre, blocked by terrain and building pieces.
            int solid = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
            // Linecast is true on any hit on these layers, so sight is clear only when nothing on
            // them lies between the two centres.
            facts.ClearSight = !Physics.Linecast(player.GetCenterPoint(), body.GetCenterPoint(), solid);
            facts.Alive = !body.IsDead() && !player.IsDead();
            // Requires a survival component, and neither the body nor its survival may report
            // failure.
            facts.ValidState = body.Survival != null && !body.PersistenceError && !body.Survival.Failed;
            return facts;
        }

        // --- the key -----------------------------------------------------------------------------

        // The far refusal also names the key to press.
        private static object[] GateArgs(PointGateResult gate)
        {
            // The far refusal gets two arguments, {RefusalArg, KeyName}, so its text can show
            // both.
            if (gate.RefusalKey == "pointcmd.refuse.far")
                return new object[] { gate.RefusalArg, PointCommandSettings.KeyName };
            // Other refusals pass their argument only when it is non-empty; otherwise they pass no
            // arguments.
            return gate.RefusalArg.Length > 0 ? new object[] { gate.RefusalArg } : new object[0];
        }
        /// <summary>
        /// A null aim still goes through the gate, with HasAim false and a NaN distance. A silent
        /// gate result returns Quiet without saying anything. Any exception is logged with its type
        /// and message, and the player sees only the localized error refusal.
        /// </summary>
        public static PointOutcome ExecuteFor(CompanionHumanoid body, Player player, PointAim aim, bool otherUiOpen = false)
        {
            try
            {
                PointGateFacts facts = ReadFacts(body, player, aim != null, aim != null ? aim.Distance : float.NaN, otherUiOpen);
                PointGateResult gate = PointCommandGate.CheckAim(facts);
                if (gate.Silent) return PointOutcome.Quiet;
                if (!gate.Allowed) return Say(player, body, false, gate.RefusalKey,
                    PointAction.None, T(gate.RefusalKey, GateArgs(gate)));
                return Route(body, player, aim);
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "pointcmd-error", ex.GetType().Name + ": " + ex.Message);
                return Say(player, body, false, "pointcmd.refuse.error", PointAction.None, T("pointcmd.refuse.error"));
            }
        }

        // Calls the companion back to follow the player.
        public static PointOutcome Recall(CompanionHumanoid body, Player player, bool otherUiOpen = false)
        {
            try
            {
                // Recall needs no aim, so it passes no-aim facts and uses the separate recall
                // check.
                PointGateFacts facts = ReadFacts(body, player, false, float.NaN, otherUiOpen);
                PointGateResult gate = PointCommandGate.CheckRecall(facts);
                if (gate.Silent) return PointOutcome.Quiet;
                if (!gate.Allowed) return Say(player, body, false, gate.RefusalKey,
                    PointAction.Recall, T(gate.RefusalKey, GateArgs(gate)));
                // Follow is ordered locally when this client can control the body, and through the
                // remote command otherwise. Either path returns whether the order took.
                bool ok = body.CanControlLocally() ? body.Command(CompanionMode.Follow) : body.CommandRemotely(CompanionMode.Follow);
                return ok
                    ? Say(player, body, true, "pointcmd.do.recall", PointAction.Recall, T("pointcmd.do.recall"))
                    : Say(player, body, false, "pointcmd.refuse.failed", PointAction.Recall, T("pointcmd.refuse.failed", T("pointcmd.mode.follow")));
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Record(body, "pointcmd-error", ex.GetType().Name + ": " + ex.Message);
                return Say(player, body, false, "pointcmd.refuse.error", PointAction.Recall, T("pointcmd.refuse.error"));
            }
        }

        // --- routing -----------------------------------------------------------------------------

        // Every action already has a command of its own; this only supplies a thing to point at
        // instead of a name.
        private static PointOutcome Route(CompanionHumanoid body, Player player, PointAim aim)
        {
            // Classification reads only aim.Hit. The aim's creature, point and root are used
            // afterwards by the action helpers.
            PointDecision d = PointCommandRules.Classify(aim.Hit);
            // When the refusal has an argument and a named creature was hit, the creature's
            // display name replaces the rule's argument.
            if (!d.Accepted) return Say(player, body, false, d.RefusalKey, d.Action,
                T(d.RefusalKey, d.RefusalArg.Length > 0
                    ? new object[] { (aim.DisplayName.Length > 0 && aim.Creature != null) ? aim.DisplayName : d.RefusalArg }
                    : new object[0]));
            switch (d.Action)
            {
                case PointAction.Attack: return Attack(body, player, aim, d);
                case PointAction.Gather: return Gather(body, player, aim, d);
                case PointAction.SitAtFire: return SitAtFire(body, player, aim);
                case PointAction.DepositInChest: return Deposit(body, player, aim);
                // For doors the walk target is two metres beyond the door, on the line from the
                // companion (see FarSide).
                case PointAction.OpenDoor: return WalkTo(body, player, FarSide(body, aim),
                    PointAction.OpenDoor, "pointcmd.do.door");
                // A point on the ground is walked to exactly as hit.
                case PointAction.StayAtPoint: return WalkTo(body, player, aim.Point,
                    PointAction.StayAtPoint, "pointcmd.do.point");
                case PointAction.BoardShip: return Board(body, player);
                case PointAction.CollectTombstone:
                    // The text of the death recovery result is shown only on failure, and success
                    // uses the tomb phrase.
                    return Result(player, body, PointAction.CollectTombstone, "pointcmd.do.tomb",
                        body.RequestDeathRecovery(player));
                case PointAction.GoToBed:
                    // Bed sleep is a toggle of its own and says so when it is off.
                    Func<CompanionHumanoid, PointAim, DialogueExecutionResult> bedClaim
                        = BedHandler ?? ClaimBed;
                    // The toggle is checked before either claim handler runs, so a replacement
                    // handler is never called while bed sleep is off or missing.
                    if (body.BedSleep == null || !BedSleepSettings.Enabled)
                        return Say(player, body, false, "pointcmd.refuse.bed_none",
                            PointAction.GoToBed, T("pointcmd.refuse.bed_none"));
                    return Result(player, body, PointAction.GoToBed, "pointcmd.do.bed", bedClaim(body, aim));
                case PointAction.CollectItem:
                    // Collect only switches mode. The pointed item is not passed on, and its
                    // display name appears only in the phrase.
                    if (!body.Command(CompanionMode.Collect))
                        return Say(player, body, false, "pointcmd.refuse.failed", d.Action,
                            T("pointcmd.refuse.failed", T("pointcmd.mode.collect")));
                    return Say(player, body, true, d.LabelKey, d.Action, T(d.LabelKey, aim.DisplayName));
                case PointAction.UseStation:
                    CompanionRepair repair = body.GetComponent<CompanionRepair>();
                    // The cast compares the reference without Unity's overloaded null check, so
                    // this sees only a missing component, not a destroyed one.
                    if ((object)repair == null)
                        return Say(player, body, false, "pointcmd.refuse.failed", d.Action,
                            T("pointcmd.refuse.failed", T("pointcmd.mode.repair")));
                    // The repair order always uses RepairScope.All, not just the pointed station.
                    return Result(player, body, PointAction.UseStation, "pointcmd.do.station",
                        repair.Order(player, RepairScope.All));
                case PointAction.FollowPortal:
                    if (!body.Command(CompanionMode.Follow))
                        return Say(player, body, false, "pointcmd.refuse.failed", d.Action,
                            T("pointcmd.refuse.failed", T("pointcmd.mode.follow")));
                    return Say(player, body, true, "pointcmd.do.portal", d.Action, T("pointcmd.do.portal"));
                default:
                    // Any action without a case here reports the hit prefab in the unknown
                    // refusal.
                    return Say(player, body, false, "pointcmd.refuse.unknown", PointAction.None,
                        T("pointcmd.refuse.unknown", aim.Hit.Prefab));
            }
        }

        // An action that reports through a DialogueExecutionResult: its message on failure, the
        // command's own phrase on success.
        private static PointOutcome Result(Player player, CompanionHumanoid body, PointAction action,
            string doKey, DialogueExecutionResult result, params object[] doArgs)
        {
            // On failure the result's own message is wrapped in the failed text. On success that
            // message is dropped, and the action's phrase is formatted with doArgs; no caller here
            // passes any.
            if (!result.Success) return Say(player, body, false, "pointcmd.refuse.failed", action,
                T("pointcmd.refuse.failed", result.Message));
            return Say(player, body, true, doKey, action, T(doKey, doArgs));
        }

        // The attack is an explicit permit on the pointed creature, leased for a minute.
        private static PointOutcome Attack(CompanionHumanoid body, Player player, PointAim aim, PointDecision decision)
        {
            Character beast = aim.Creature;
            // A missing or dead creature is refused before any permit is granted.
            if (beast == null || beast.IsDead())
                return Say(player, body, false, "pointcmd.refuse.dead_target", PointAction.Attack, T("pointcmd.refuse.dead_target"));
            // The lease is 60 seconds, the same value written to the diagnostics line below. A
            // refused grant names the creature.
            if (!HuntPermits.GrantAttack(body, beast, 60d))
                return Say(player, body, false, "pointcmd.refuse.failed", PointAction.Attack, T("pointcmd.refuse.failed", aim.DisplayName));
            CompanionDiagnostics.Record(body, "pointcmd-attack", "permit for " + aim.Hit.Prefab + " lease " + 60d.ToString("0", CultureInfo.InvariantCulture) + " s");
            return Say(player, body, true, decision.LabelKey, PointAction.Attack, T(decision.LabelKey, aim.DisplayName));
        }

        // Starts a harvest of the pointed resource and names what is gathered.
        private static PointOutcome Gather(CompanionHumanoid body, Player player, PointAim aim, PointDecision decision)
        {
            // The radius is the override when it is positive and 32 otherwise. For example, an
            // override of 48 gives 48, while 0 or -5 gives 32.
            DialogueExecutionResult result = body.StartHarvest(player, decision.Resource, 20,
                GatherRadiusOverride > 0f ? GatherRadiusOverride : 32f);
            if (!result.Success)
                return Say(player, body, false, "pointcmd.refuse.failed", PointAction.Gather, T("pointcmd.refuse.failed", result.Message));
            // For a species chop, the species name is taken from the prefab, in Russian or English
            // as the Russian property decides.
            if (decision.LabelKey == "pointcmd.do.chop_species")
                return Say(player, body, true, decision.LabelKey, PointAction.Gather,
                    T(decision.LabelKey, PointCommandSpecies.Name(aim.Hit.Prefab, Russian)));
            // A plain chop takes no argument. A pickable with a display name uses that name;
            // everything else uses the rule's label argument. An empty label formats the key
            // without arguments.
            string label = decision.LabelKey == "pointcmd.do.chop" ? ""
                : (aim.DisplayName.Length > 0 && aim.Hit.PickableItem.Length > 0) ? aim.DisplayName
                : decision.LabelArg;
            return Say(player, body, true, decision.LabelKey, PointAction.Gather,
                label.Length > 0 ? T(decision.LabelKey, label) : T(decision.LabelKey));
        }

        // --- the fire ------------------------------------------------------------------------------

        // Puts the companion on stay; when it was not staying yet, the sit is finished half a second later.
        private static PointOutcome SitAtFire(CompanionHumanoid body, Player player, PointAim aim)
        {
            // An already staying companion is finished at once. Otherwise stay is ordered, the sit
            // is deferred, and it is acknowledged right away.
            if (body.Mode != CompanionMode.Stay)
            {
                if (!body.Command(CompanionMode.Stay))
                    return Say(player, body, false, "pointcmd.refuse.failed", PointAction.SitAtFire,
                        T("pointcmd.refuse.failed", T("pointcmd.mode.stay")));
                // Replaces any pending sit and comes due half a second of unscaled time from now.
                pendingSit = new PendingSit { Body = body, Fire = aim.Point, Due = Time.unscaledTime + 0.5f };
                return Say(player, body, true, "pointcmd.do.sit", PointAction.SitAtFire, T("pointcmd.do.sit"));
            }
            return CompleteSit(body, player, aim.Point);
        }
        // Picks the sentence from whether the recovery destination lies near the fire.
        private static PointOutcome CompleteSit(CompanionHumanoid body, Player player, Vector3 fire)
        {
            // If survival is missing, detail stays empty, so the failed text receives an empty
            // argument.
            Vector3 spot = body.transform.position;
            string detail = "";
            if (body.Survival == null || !body.Survival.TryGetRecoveryDestination(out spot, out detail))
                return Say(player, body, false, "pointcmd.refuse.failed", PointAction.SitAtFire,
                    T("pointcmd.refuse.failed", detail));
            // A spot within 6 metres counts as at the fire. For example, 4.5 m gives the sit
            // phrase and 7 m gives sit_other.
            string key = Vector3.Distance(spot, fire) <= 6f
                ? "pointcmd.do.sit" : "pointcmd.do.sit_other";
            return Say(player, body, true, key, PointAction.SitAtFire, T(key));
        }
        /// <summary>
        /// Does nothing until the pending sit is due. The slot is cleared before any other check,
        /// so a job runs at most once even when it is then dropped.
        /// </summary>
        internal static void PumpPending()
        {
            PendingSit job = pendingSit;
            if (job == null || Time.unscaledTime < job.Due) return;
            pendingSit = null;
            if (job.Body == null || job.Body.IsDead()) return;
            // The local player may be null. CompleteSit still runs, and Say then skips the player
            // message.
            Player player = Player.m_localPlayer;
            // It may have been overruled in half a second; an order that has changed is not repeated.
            if (job.Body.Mode != CompanionMode.Stay) return;
            PointOutcome done = CompleteSit(job.Body, player, job.Fire);
            if (!done.Accepted && player != null) player.Message(MessageHud.MessageType.TopLeft, done.Text, 0, null);
        }
        /// <summary>
        /// Drops a queued sit without finishing it.
        /// </summary>
        internal static void CancelPending() { pendingSit = null; }

        /// <summary>
        /// A chest is accepted only when the economy's observed haul chests include it with a
        /// deposit right. The key is built from the chest's ZDO id as "UserID:ID" in invariant
        /// culture; for example, user 12 and id 345 give "12:345". It is then compared ordinally.
        /// </summary>
        private static PointOutcome Deposit(CompanionHumanoid body, Player player, PointAim aim)
        {
            CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
            // The network view is looked up on the pointed root first, then on its parents.
            ZNetView netView = aim.Root != null ? (aim.Root.GetComponent<ZNetView>() ?? aim.Root.GetComponentInParent<ZNetView>()) : null;
            bool right = false;
            if (economy != null && netView != null && netView.IsValid())
            {
                ZDOID id = netView.GetZDO().m_uid;
                string key = id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
                right = economy.HaulObserveChests().Any(c => c.DepositRight && string.Equals(c.Key, key, StringComparison.Ordinal));
            }
            if (!right) return Say(player, body, false, "pointcmd.refuse.chest_right", PointAction.DepositInChest, T("pointcmd.refuse.chest_right"));
            // With the right confirmed, the same haul order the dialogue uses is issued, and its
            // result is reported.
            return Result(player, body, PointAction.DepositInChest, "pointcmd.do.chest", HaulDialogueAdapter.Order(body));
        }

        private static PointOutcome Board(CompanionHumanoid body, Player player)
        {
            // Boarding needs the passenger setting and then only orders follow mode. The ship
            // itself is not passed on.
            if (!ShipPassengerSettings.PassengerEnabled)
                return Say(player, body, false, "pointcmd.refuse.ship_off", PointAction.BoardShip, T("pointcmd.refuse.ship_off"));
            if (!body.Command(CompanionMode.Follow))
                return Say(player, body, false, "pointcmd.refuse.failed", PointAction.BoardShip,
                    T("pointcmd.refuse.failed", T("pointcmd.mode.follow")));
            return Say(player, body, true, "pointcmd.do.ship", PointAction.BoardShip, T("pointcmd.do.ship"));
        }

        // --- the floor ------------------------------------------------------------------------------

        // Far side of the pointed piece along the companion's own line of travel, two metres past it.
        private static Vector3 FarSide(CompanionHumanoid body, PointAim aim)
        {
            // The direction is flattened so the offset stays level. Below 0.1 m of horizontal
            // separation (sqrMagnitude under 0.01), the companion's facing is used instead of
            // normalizing a near-zero vector. For example, a body at (0,0,0) and a hit at (3,1,4)
            // give direction (3,0,4) and a target of (4.2,1,5.6).
            Vector3 direction = aim.Point - body.transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) direction = body.transform.forward;
            return aim.Point + direction.normalized * 2f;
        }

        private static PointOutcome WalkTo(CompanionHumanoid body, Player player, Vector3 point, PointAction action, string doKey)
        {
            // Refuses a target that is not finite or lies more than 180 m from the companion.
            if (!CompanionAI.MovementTargetFinite(point) || Vector3.Distance(body.transform.position, point) > 180f)
                return Say(player, body, false, "pointcmd.refuse.nothing", action,
                    T("pointcmd.refuse.nothing", PointCommandSettings.MaxDistance.ToString("0", CultureInfo.InvariantCulture)));
            // Guard mode is ordered first. The anchor is then set to the point and the state
            // saved, so the walk target is stored along with the new mode.
            if (!body.Command(CompanionMode.Guard))
                return Say(player, body, false, "pointcmd.refuse.failed", action, T("pointcmd.refuse.failed", T("pointcmd.mode.guard")));
            body.SetDeathTripAnchor(point);
            body.SaveState();
            CompanionDiagnostics.Record(body, "pointcmd-walk", action + " to " + point.ToString("F1"));
            return Say(player, body, true, doKey, action, T(doKey));
        }

        // --- the bed --------------------------------------------------------------------------------

        // Claims the pointed bed for the companion.
        private static DialogueExecutionResult ClaimBed(CompanionHumanoid body, PointAim aim)
        {
            // The bed is searched for on the pointed root and its children first, then on its
            // parents.
            Bed bed = aim.Root != null ? (aim.Root.GetComponentInChildren<Bed>() ?? aim.Root.GetComponentInParent<Bed>()) : null;
            if (bed == null) return DialogueExecutionResult.Rejected(T("pointcmd.wheel.no_bed"));
            string detail;
            // The claim's detail is the failure reason or the success message, and it is passed
            // through either way.
            if (!body.BedSleep.TryClaim(bed, out detail)) return DialogueExecutionResult.Rejected(detail);
            return DialogueExecutionResult.Accepted(detail);
        }

        // "To bed": the same order the dialogue gives, with no bed pointed at.
        public static PointOutcome SleepNearest(CompanionHumanoid body, Player player)
        {
            // The same toggle check as the pointed bed, with the same refusal.
            if (body.BedSleep == null || !BedSleepSettings.Enabled)
                return Say(player, body, false, "pointcmd.refuse.bed_none", PointAction.GoToBed, T("pointcmd.refuse.bed_none"));
            string text;
            bool ok;
            // On failure the dialogue order's text is shown inside the failed phrase. On success
            // that text is dropped for this command's own bed phrase.
            text = BedSleepDialogue.Order(body, null, false, out ok);
            if (!ok) return Say(player, body, false, "pointcmd.refuse.failed", PointAction.GoToBed, T("pointcmd.refuse.failed", text));
            return Say(player, body, true, "pointcmd.do.bed", PointAction.GoToBed, T("pointcmd.do.bed"));
        }

        // "At the fire", with the companion's own position standing in for the fire.
        public static PointOutcome RestHere(CompanionHumanoid body, Player player)
        {
            // Mirrors SitAtFire, except that the fire point is where the body stands when the
            // order is given, not where it stands when the sit completes.
            if (body.Mode != CompanionMode.Stay)
            {
                if (!body.Command(CompanionMode.Stay))
                    return Say(player, body, false, "pointcmd.refuse.failed", PointAction.SitAtFire,
                        T("pointcmd.refuse.failed", T("pointcmd.mode.stay")));
                pendingSit = new PendingSit { Body = body, Fire = body.transform.position, Due = Time.unscaledTime + 0.5f };
                return Say(player, body, true, "pointcmd.do.sit", PointAction.SitAtFire, T("pointcmd.do.sit"));
            }
            return CompleteSit(body, player, body.transform.position);
        }

        /// <summary>
        /// True when the localized text for the wheel's on key equals the Russian string. Species
        /// names use it to pick their language.
        /// </summary>
        internal static bool Russian { get { return T("pointcmd.wheel.on") == "вкл"; } }

        // --- plumbing -------------------------------------------------------------------------------

        // The verdict, then the phrase: a message to the player, and a speech bubble over the body when
        // accepted. Empty text shows nothing.
        internal static PointOutcome Report(Player player, CompanionHumanoid body, bool accepted, string key,
            PointAction action, string text)
        {
            return Say(player, body, accepted, key, action, text);
        }
        // Maps a gate refusal to an outcome.
        internal static PointOutcome GateRefusal(Player player, CompanionHumanoid body, PointGateResult gate, PointAction action)
        {
            // Formats a gate refusal exactly as ExecuteFor does, so callers elsewhere produce the
            // same text.
            return Say(player, body, false, gate.RefusalKey, action, T(gate.RefusalKey, GateArgs(gate)));
        }
        /// <summary>
        /// Display errors are caught and logged by exception type, so a failing HUD or chat never
        /// changes the verdict. The main diagnostics line is written whenever a body is given,
        /// whether or not the text was shown.
        /// </summary>
        private static PointOutcome Say(Player player, CompanionHumanoid body, bool accepted, string key,
            PointAction action, string text)
        {
            try
            {
                if (player != null && text.Length > 0)
                    player.Message(MessageHud.MessageType.TopLeft, text, 0, null);
                // The bubble appears only on acceptance, 2.1 units above the body.
                if (accepted && body != null && text.Length > 0 && Chat.instance != null)
                    Chat.instance.SetNpcText(body.gameObject, Vector3.up * 2.1f, 20f, 4f, "", text, false);
            }
            catch (Exception ex) { CompanionDiagnostics.Record(body, "pointcmd-say", ex.GetType().Name); }
            if (body != null) CompanionDiagnostics.Record(body, "pointcmd", (accepted ? "accepted " : "refused ") + action + " " + key);
            return new PointOutcome(accepted, false, text, action, key);
        }

        // --- rendering (GUI only) ------------------------------------------------------------------

        // What is under the aim, said before the key comes up. A target the companion cannot work is
        // named as refused up front.
        internal static string DescribeHint(PointAim aim)
        {
            // With no aim there is no hint.
            if (aim == null) return "";
            PointDecision d = PointCommandRules.Classify(aim.Hit);
            if (!d.Accepted)
                return T(d.RefusalKey, d.RefusalArg.Length > 0
                    ? new object[] { (aim.DisplayName.Length > 0 && aim.Creature != null) ? aim.DisplayName : d.RefusalArg } : new object[0]);
            // Attack, hunt and pick name the creature or thing by its display name. Collect
            // prefers the item name, a species chop uses the species name, and all others use the
            // rule's label argument.
            string thing = d.LabelKey == "pointcmd.do.attack" || d.LabelKey == "pointcmd.do.hunt" || d.LabelKey == "pointcmd.do.pick" ? aim.DisplayName
                : d.LabelKey == "pointcmd.do.collect" ? (aim.Hit.ItemName.Length > 0 ? aim.Hit.ItemName : aim.DisplayName)
                : d.LabelKey == "pointcmd.do.chop_species" ? PointCommandSpecies.Name(aim.Hit.Prefab, Russian)
                : d.LabelArg;
            return thing.Length > 0 ? T(d.LabelKey, thing) : T(d.LabelKey);
        }
    }
    // Draws the command wheel; any failure or teardown closes it.
    internal sealed class PointWheelGui : MonoBehaviour
    {
        /// <summary>
        /// Every OnGUI call draws the wheel. An exception closes the wheel with the Exception exit
        /// and logs a warning, so a broken draw does not repeat.
        /// </summary>
        private void OnGUI()
        {
            Plugin owner = Plugin.Instance;
            if (owner == null) return;
            try { owner.DrawPointWheel(); }
            catch (Exception ex)
            {
                owner.AbortPointWheel(WheelExit.Exception);
                Debug.LogWarning("Command wheel drawing failed, the wheel is closed: " + ex.GetType().Name + " " + ex.Message);
            }
        }
        private void OnDisable()
        {
            // Errors are swallowed so that disabling the component cannot throw.
            try { Plugin.Instance?.AbortPointWheel(WheelExit.Disabled); } catch (Exception) { }
        }
        private void OnDestroy()
        {
            // The finally releases the textures even if closing the wheel fails.
            try { Plugin.Instance?.AbortPointWheel(WheelExit.Destroyed); } catch (Exception) { }
            finally { PointWheelArt.Release(); }
        }
    }

    // The command wheel's three round textures: a dark disc, a hairline rim, a warmer rim marking the
    // chosen wedge. They are generated at runtime and destroyed with the GUI.
    internal sealed class PointWheelArt
    {
        /// <summary>
        /// Shared and created lazily by Get. Release clears it, so the next Get builds fresh
        /// textures.
        /// </summary>
        private static PointWheelArt instance;
        internal readonly Texture2D Disc;
        internal readonly Texture2D Rim;
        internal readonly Texture2D RimBright;
        /// <summary>
        /// Every texture Make creates is added here, so Release can destroy them all.
        /// </summary>
        private readonly List<Texture2D> owned = new List<Texture2D>(3);
        /// <summary>
        /// Each texture is 256 pixels square. The disc is a dark fill with no rim. The rim has a
        /// clear fill with a 0.012 ring at 0.35 strength, and the bright rim has a tinted fill with
        /// a 0.02 ring at full strength.
        /// </summary>
        private PointWheelArt()
        {
            Disc = Make(256, new Color(0.075f, 0.055f, 0.038f, 0.78f), 0f, 0f);
            Rim = Make(256, Color.clear, 0.012f, 0.35f);
            RimBright = Make(256, new Color(0.4f, 0.28f, 0.12f, 0.55f), 0.02f, 1f);
        }
        internal static PointWheelArt Get() { return instance ?? (instance = new PointWheelArt()); }
        internal static void Release()
        {
            PointWheelArt old = instance;
            instance = null;
            if (old == null) return;
            // The Unity null check skips textures that are already destroyed.
            foreach (Texture2D texture in old.owned) if (texture != null) UnityEngine.Object.Destroy(texture);
            old.owned.Clear();
        }
        // The rim is a ring at `rimWidth` of the radius, feathered on both edges and blended toward brass.
        private Texture2D Make(int size, Color fill, float rimWidth, float rimStrength)
        {
            // Clamped and bilinear, with no mipmaps.
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] pixels = new Color32[size * size];
            float mid = size * 0.5f;
            Color brass = new Color(0.93f, 0.73f, 0.4f);
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // Distance from the centre, measured at pixel centres (+0.5) and scaled so the
                // edge is 1.
                float radius = Mathf.Sqrt((x + 0.5f - mid) * (x + 0.5f - mid) + (y + 0.5f - mid) * (y + 0.5f - mid)) / mid;
                // Softens the outer edge. With size 256, mid is 128, so cover = (1 - radius) *
                // 115.2. It reaches 0 at the edge and 1 about 1.1 pixels inside, and it is 0
                // outside the circle.
                float cover = Mathf.Clamp01((1f - radius) * mid * 0.9f);
                Color color = fill;
                float alpha = fill.a * cover;
                if (rimWidth > 0f)
                {
                    // Set by where the ring falls, not by the fill's alpha, so a transparent fill still
                    // gets a visible rim.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(radius - (1f - rimWidth * 0.5f)) / (rimWidth * 0.5f + 0.004f)) * cover * rimStrength;
                    color = Color.Lerp(fill, brass, band);
                    alpha = Mathf.Max(alpha, band);
                }
                pixels[y * size + x] = new Color(color.r, color.g, color.b, alpha);
            }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, which drops its
            // CPU-side copy.
            texture.Apply(false, true);
            owned.Add(texture);
            return texture;
        }
    }
}
