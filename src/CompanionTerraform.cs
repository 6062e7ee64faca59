/*
 * Runs the companion's terrain work: levelling, tilling, paths, tilled soil for farm beds, and
 * raised earth for committed fills. Order entry points check readiness and the tool, build a
 * TerraformOrder, and keep it as a TerraformRun in `run`. The farm keeps its bed work in `soil`,
 * and fills use a TerraformFillRun in `fill`. Each tick, Drive or PrepareSoilFor asks the run for
 * its next command and passes this component in as the world. The run then calls back through the
 * ITerraformWorld members (Tool, Facts, Probe, Survey, Cultivated, Place) to read the ground and
 * make placements. Update ends runs that are interrupted or timed out, and delivers queued work
 * memories to dialogue. The shared state is the navigation-reset flag, the danger flag, the facts
 * cache and the unsaved-durability counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
    /// <summary>
    /// The companion cuts, fills and paths the land — leveled ground, tilled soil, a way through,
    /// raised earth — with its own terrain tools, for its commander's orders and for the farm's
    /// beds. Every placement is checked for reach, protection, water, build pieces, stamina and
    /// tool wear before it runs.
    /// </summary>
    public sealed class CompanionTerraform : MonoBehaviour, ITerraformWorld, ITerraformFillWorld {
        /// <summary>
        /// The companion body, taken from the same GameObject in Awake. Every gate, payment and
        /// placement reads its state.
        /// </summary>
        private CompanionHumanoid body;
        /// <summary>
        /// The network view. Ownership is read from it, and so is the "lc_last_command" value that
        /// decides whether a run was interrupted.
        /// </summary>
        private ZNetView view;
        /// <summary>
        /// The run for a direct order (level, till, path, site). It is null when no such order is
        /// at work.
        /// </summary>
        private TerraformRun run;
        /// <summary>
        /// The "lc_last_command" value captured when `run` started. When the ZDO later holds any
        /// other value, Interrupted returns true and the run ends.
        /// </summary>
        private long runNonce;
        /// <summary>
        /// Set just before each call to a run's Next. Npc() hands it to the run, so the run sees
        /// combat or swimming without aborting outright.
        /// </summary>
        private bool runDanger;
        /// <summary>
        /// Set whenever a run starts, ends, or moves its target. TakeNavigationReset reads it once
        /// and clears it.
        /// </summary>
        private bool navigationReset;
        /// <summary>
        /// The Time.time before which Update makes no new attempt to deliver the head of `memory`.
        /// It is spaced one second apart.
        /// </summary>
        private float memoryRetry;
        /// <summary>
        /// The tilling run that PrepareSoilFor drives for farm beds. It is separate from `run` and
        /// ends without asking the player.
        /// </summary>
        private TerraformRun soil;
        private TerraformFillRun fill;
        private long fillNonce;
        /// <summary>
        /// The prefab that `raiseCost` was read from, compared by reference. A different prefab
        /// makes RaiseCostOf read the cost again.
        /// </summary>
        private GameObject raiseCostPrefab;
        /// <summary>
        /// Counts accepted fills. BeginFill hands out the new value, and FinishFill copies it into
        /// FinishedSerial.
        /// </summary>
        private int fillSerial;
        private string lastSummary = "";
        /// <summary>
        /// An x of NaN means "no target yet". This makes the first Move of a run always count as a
        /// new target.
        /// </summary>
        private Vector3 lastTarget = new Vector3(float.NaN, 0f, 0f);
        internal TerraformOutcome LastFillOutcome { get; private set; } = TerraformOutcome.Nothing;
        internal string LastFillSummary { get; private set; } = "";
        /// <summary>
        /// Work memories waiting to be confirmed by dialogue. Update delivers them one at a time
        /// from the front.
        /// </summary>
        private readonly List<MemoryItem> memory = new List<MemoryItem>();

        /// <summary>
        /// True while any of the direct, soil or fill runs is held.
        /// </summary>
        public bool Active { get { return run != null || soil != null || fill != null; } }

        public string LastSummary { get { return lastSummary; } }

        /// <summary>
        /// A queued memory. Id is unique per memory, Text is capped at 180 characters, and Attempts
        /// counts failed deliveries.
        /// </summary>
        private sealed class MemoryItem {
            internal int Attempts;
            internal string Id = "";
            internal string Text = "";
        }

        /// <summary>
        /// Both components are cached once. The rest of the class reads them without fetching them
        /// again.
        /// </summary>
        private void Awake() {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Looks up a localized text. An unknown key comes back as the key itself, so a missing
        /// entry shows up in the message instead of throwing.
        /// </summary>
        private static string T(string key) {
            TerraformTexts.Entry entry;
            if (!TerraformTexts.TryGet(key, out entry)) { return key; }
            return CompanionLocalization.Text(key, entry.Ru, entry.En);
        }

        /// <summary>
        /// Formats a localized text with the invariant culture. If the text asks for more arguments
        /// than were given, the FormatException is caught and the unformatted text is returned.
        /// </summary>
        private static string F(string key, params object[] args) {
            string text = T(key);
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>
        /// Uppercases only the first character, for example "busy" becomes "Busy". An empty string
        /// is returned as it is.
        /// </summary>
        private static string Cap(string text) {
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Turns a refusal into a rejected dialogue result: its text, capitalized, with a period
        /// added.
        /// </summary>
        private static DialogueExecutionResult Refuse(TerraformRefusal refusal) {
            return DialogueExecutionResult.Rejected(Cap(T(TerraformRefusals.Key(refusal))) + ".");
        }

        /// <summary>
        /// Converts a Unity vector to a FarmPoint, and V converts back, copying all three axes.
        /// </summary>
        private static FarmPoint P(Vector3 v) { return new FarmPoint(v.x, v.y, v.z); }
        private static Vector3 V(FarmPoint p) { return new Vector3(p.X, p.Y, p.Z); }

        /// <summary>The displayed width.</summary>
        private static string Size(TerraformArea a) {
            // Twice the half-width, with at most one decimal. HalfX 2.25 gives "4.5", and HalfX 3
            // gives "6".
            return (a.HalfX * 2f).ToString("0.#", CultureInfo.InvariantCulture);
        }

        // ----------------------------------------------------------- refusal gates

        private bool Owned { get { return view != null && view.IsValid() && view.IsOwner(); } }

        /// <summary>
        /// The modes in which orders are accepted. Interrupted uses the same test, so switching to
        /// any other mode ends a running order.
        /// </summary>
        private static bool ModeAllowsOrder(CompanionMode mode) {
            return mode == CompanionMode.Follow
                || mode == CompanionMode.Stay
                || mode == CompanionMode.Guard
                || mode == CompanionMode.Collect
                || mode == CompanionMode.Forage;
        }

        /// <summary>
        /// Stay, Forage and Collect send the companion back to where the order started. Follow and
        /// Guard do not.
        /// </summary>
        private static bool ModeNeedsReturn(CompanionMode mode) {
            return mode == CompanionMode.Stay || mode == CompanionMode.Forage || mode == CompanionMode.Collect;
        }

        /// <summary>
        /// Basic readiness. The caller must be the live local player, must be this body's commander
        /// and must be able to interact, and this peer must own the view with loaded, error-free
        /// state. Every failure here is reported as NotReady.
        /// </summary>
        private TerraformRefusal Gate(Player player) {
            if (!TerraformSettings.Enabled) { return TerraformRefusal.Disabled; }
            if (player == null || player != Player.m_localPlayer || player.IsDead()
                || player.GetPlayerID() != body.Commander || !body.CanInteractLocally()
                || !Owned || !body.StateReady || body.PersistenceError || body.Survival.Failed
                || ZNet.instance == null) {
                return TerraformRefusal.NotReady;
            }
            return TerraformRefusal.None;
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure is the refusal the player hears.
        /// For example, a companion that is busy and also in the wrong mode reports Busy.
        /// </summary>
        private TerraformRefusal OrderGate(Player player) {
            TerraformRefusal gate = Gate(player);
            if (gate != TerraformRefusal.None) { return gate; }
            SurvivalNeeds needs = body.Survival.Needs;
            // An active CompanionFarm counts as busy too, so an order and the farm drive never
            // share the body.
            if (run != null || soil != null || fill != null || (GetComponent<CompanionFarm>()?.Active ?? false)) {
                return TerraformRefusal.Busy;
            }
            if (!ModeAllowsOrder(body.Mode)) { return TerraformRefusal.WrongMode; }
            if (TerraformSettings.DaylightOnly && EnvMan.IsNight()) { return TerraformRefusal.Night; }
            if (needs.UnsafeEnvironment || needs.RequiresRecovery || needs.RequiresShelter
                || body.InAttack() || body.IsSwimming()) {
                return TerraformRefusal.Danger;
            }
            // Only the companion's own zone is checked here. Each cell's zone is checked again
            // later by GroundAt.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(transform.position)) {
                return TerraformRefusal.ZoneNotLoaded;
            }
            // This is a full 3D distance, so a commander 12 m away horizontally but also above or
            // below the companion is refused.
            if (Vector3.Distance(transform.position, player.transform.position) > 12f) {
                return TerraformRefusal.TooFar;
            }
            return TerraformRefusal.None;
        }

        /// <summary>
        /// Returns an accepted result with an empty message when the tool is ready, so callers only
        /// test Success. A worn tool and a missing tool are reported apart.
        /// </summary>
        private DialogueExecutionResult ToolRefusal(TerraformOpKind kind) {
            TerraformToolState state = ((ITerraformWorld)this).Tool(kind);
            if (state == TerraformToolState.Ready) { return DialogueExecutionResult.Accepted(""); }
            return Refuse(state == TerraformToolState.Worn ? TerraformRefusal.ToolWorn : TerraformRefusal.NoTool);
        }

        // --------------------------------------------------------------- orders

        internal DialogueExecutionResult OrderLevel(Player player, float side) {
            // A level order levels the ground as its work, so no separate levelling pass comes
            // first.
            TerraformRefusal refusal = OrderGate(player);
            if (refusal != TerraformRefusal.None) { return Refuse(refusal); }
            DialogueExecutionResult tool = ToolRefusal(TerraformOpKind.Level);
            if (!tool.Success) { return tool; }
            // A square around the companion, capped by MaxArea. `shrunk` tells the reply to
            // mention the cap.
            TerraformArea asked = TerraformRules.OrderArea(transform.position.x, transform.position.z,
                side, TerraformSettings.MaxArea, out bool shrunk);
            TerraformOrder order = MakeOrder(TerraformOpKind.Level, asked, levelFirst: false);
            return StartOrder(order, asked, shrunk, "terraform.order.level");
        }

        /// <summary>
        /// A resource that names a plant asks for beds and planting; anything else tills the ground
        /// around the companion or on its plot.
        /// </summary>
        internal DialogueExecutionResult OrderTill(Player player, float side, string resource, int amount) {
            TerraformRefusal refusal = OrderGate(player);
            if (refusal != TerraformRefusal.None) { return Refuse(refusal); }
            // A resource starting with "plant:" sends the rest of the string on as the plant
            // family, for example "plant:carrot" becomes "carrot".
            if (resource.StartsWith("plant:", StringComparison.Ordinal)) {
                return OrderBedsAndPlant(player, side, resource.Substring("plant:".Length), amount);
            }
            return StartTill(player, side, "");
        }

        /// <summary>
        /// The shared tilling start. `prefix` goes in front of the reply, which lets
        /// OrderBedsAndPlant carry its plot-grant note. The caller has already passed OrderGate.
        /// </summary>
        private DialogueExecutionResult StartTill(Player player, float side, string prefix) {
            DialogueExecutionResult tool = ToolRefusal(TerraformOpKind.Till);
            if (!tool.Success) { return tool; }
            Vector3 patch;
            float patchRadius;
            // With no side given, the companion's own plot is tilled whenever it stands on or near it.
            bool patchNamed = TryReadPlot(out patch, out patchRadius)
                && side <= 0f
                && Vector3.Distance(new Vector3(transform.position.x, 0f, transform.position.z),
                    new Vector3(patch.x, 0f, patch.z)) <= patchRadius + 3f;
            TerraformArea asked;
            bool shrunk;
            // Example: with no side given, a plot of radius 5 and a companion 7 m away
            // horizontally, 7 ≤ 5 + 3 holds, so the plot disc is tilled instead of a square around
            // the companion.
            if (patchNamed) {
                // The plot disc is capped by MaxArea in the same way as a free square.
                asked = TerraformArea.Disc(patch.x, patch.z, patchRadius)
                    .Clamp(TerraformSettings.MaxArea, out shrunk);
            } else {
                asked = TerraformRules.OrderArea(transform.position.x, transform.position.z,
                    side, TerraformSettings.MaxArea, out shrunk);
            }
            // Tilling runs with a levelling pass first, which is why a missing hoe gets its own
            // note below.
            TerraformOrder order = MakeOrder(TerraformOpKind.Till, asked, levelFirst: true);
            string extra = patchNamed ? T("terraform.order.plot") : "";
            // The note is added only when the levelling tool is missing. A worn one adds nothing
            // here.
            if (((ITerraformWorld)this).Tool(TerraformOpKind.Level) == TerraformToolState.Missing) {
                extra += T("terraform.order.nohoe");
            }
            // The plot note, the no-hoe note and any shrink note all fill the last placeholder of
            // the till text.
            return StartOrder(order, asked, shrunk, "terraform.order.till", extra, prefix);
        }

        /// <summary>
        /// First makes sure the companion has a plot, granting one if needed, and then asks the
        /// farm to plant with beds. If planting is refused, it falls back to tilling the plot. If
        /// tilling is refused too, the planting refusal is what the player hears.
        /// </summary>
        private DialogueExecutionResult OrderBedsAndPlant(Player player, float side, string family, int amount) {
            if (!TerraformSettings.PrepareGardenSoil) { return Refuse(TerraformRefusal.Disabled); }
            string note = "";
            if (!TryReadPlot(out Vector3 centre, out float radius)) {
                // No plot of its own yet: ask for one sized from the side, or a default.
                float want = side > 0f ? Mathf.Clamp(side / 2f, 3f, 12f) : 6f;
                DialogueExecutionResult minted = FarmDialogueAdapter.Grant(body, want);
                if (!minted.Success) { return minted; }
                // The grant message is kept, with a trailing space, so that it heads whichever
                // reply follows.
                note = minted.Message + " ";
            }
            DialogueExecutionResult planting = FarmDialogueAdapter.PlantWithBeds(body, family, amount);
            if (planting.Success) {
                return DialogueExecutionResult.Accepted(note + T("terraform.order.chain") + " " + planting.Message);
            }
            // Side 0 lets StartTill choose the plot, either the one just granted or the one
            // already held, whenever the companion stands near it.
            DialogueExecutionResult tilling = StartTill(player, 0f, note);
            // When tilling cannot start either, the planting refusal explains the failure better
            // than a tool refusal would.
            if (!tilling.Success) { return planting; }
            return DialogueExecutionResult.Accepted(tilling.Message + " " + Cap(planting.Message));
        }

        /// <summary>
        /// Cuts a path from the companion's spot to the commander.
        /// </summary>
        internal DialogueExecutionResult OrderPath(Player player) {
            TerraformRefusal refusal = OrderGate(player);
            if (refusal != TerraformRefusal.None) { return Refuse(refusal); }
            DialogueExecutionResult tool = ToolRefusal(TerraformOpKind.Path);
            if (!tool.Success) { return tool; }
            Vector3 at = transform.position;
            Vector3 to = player.transform.position;
            // A horizontal span. 1.5 m is too short, 25 m is accepted, and 41 m is too long.
            float span = Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(to.x, 0f, to.z));
            if (span < 2f || span > 40f) {
                return DialogueExecutionResult.Rejected(Cap(F("terraform.refuse.badpath",
                    40f.ToString("0", CultureInfo.InvariantCulture))) + ".");
            }
            // The area is a fixed square at the companion. The route itself comes from PathFrom
            // and PathTo.
            TerraformArea area = TerraformArea.Square(at.x, at.z, 4f);
            TerraformOrder order = MakeOrder(TerraformOpKind.Path, area, levelFirst: true);
            order.PathFrom = P(at);
            order.PathTo = P(to);
            // A path area is never shrunk, so no cap note is added.
            return StartOrder(order, area, shrunk: false, "terraform.order.path");
        }

        /// <summary>
        /// Levels the footprint of a building site, within the usual area cap.
        /// </summary>
        internal DialogueExecutionResult LevelSite(Player player, Vector3 center, float width, float depth) {
            // The same gates as a plain level order, but the area comes from the site footprint.
            TerraformRefusal refusal = OrderGate(player);
            if (refusal != TerraformRefusal.None) { return Refuse(refusal); }
            DialogueExecutionResult tool = ToolRefusal(TerraformOpKind.Level);
            if (!tool.Success) { return tool; }
            // The site's width and depth, plus the fixed 1.5 passed on to Footprint, are capped by
            // MaxArea.
            TerraformArea area = TerraformSite.Footprint(center.x, center.z, width, depth,
                1.5f, TerraformSettings.MaxArea, out bool shrunk);
            TerraformOrder order = MakeOrder(TerraformOpKind.Level, area, levelFirst: false);
            return StartOrder(order, area, shrunk, "terraform.order.level");
        }

        /// <summary>
        /// Reads the current settings and the companion's position into the order at the moment it
        /// is made.
        /// </summary>
        private TerraformOrder MakeOrder(TerraformOpKind kind, TerraformArea area, bool levelFirst) {
            return new TerraformOrder {
                Kind = kind,
                Area = area,
                Origin = P(transform.position),
                NeedsReturn = ModeNeedsReturn(body.Mode),
                LevelFirst = levelFirst,
                SlopeLimit = TerraformSettings.SlopeLimit,
                MaxSteps = TerraformSettings.MaxSteps,
                StopAtNight = TerraformSettings.DaylightOnly
            };
        }

        /// <summary>
        /// Installs the new direct run and builds the acceptance reply. It does not check for an
        /// existing run, so callers must pass OrderGate first.
        /// </summary>
        private DialogueExecutionResult StartOrder(TerraformOrder order, TerraformArea area,
            bool shrunk, string key, string extra = "", string prefix = "") {
            run = new TerraformRun(order, Time.timeAsDouble);
            // Any later command written to this ZDO value interrupts the run, because Interrupted
            // compares against this captured value.
            runNonce = view.GetZDO().GetLong("lc_last_command", 0L);
            navigationReset = true;
            // Clears the remembered target so that the run's first Move resets navigation.
            lastTarget = new Vector3(float.NaN, 0f, 0f);
            string width = (area.HalfX * 2f).ToString("0.#", CultureInfo.InvariantCulture);
            string depth = (area.HalfZ * 2f).ToString("0.#", CultureInfo.InvariantCulture);
            // The note shows the side of a square with the capped area. MaxArea 144 reads as "12".
            string note = shrunk
                ? F("terraform.order.shrunk",
                    Math.Sqrt(TerraformSettings.MaxArea).ToString("0.#", CultureInfo.InvariantCulture))
                : "";
            // A path reply gives its length and the step limit. Other replies give width, depth,
            // the step limit and the notes.
            string line = order.Kind == TerraformOpKind.Path
                ? F(key, Vector3.Distance(V(order.PathFrom), V(order.PathTo))
                    .ToString("0.#", CultureInfo.InvariantCulture), order.MaxSteps)
                : F(key, width, depth, order.MaxSteps, extra + note);
            return DialogueExecutionResult.Accepted(prefix + line);
        }

        /// <summary>
        /// Shows the direct run first, then the soil run. A fill is not reported here. With nothing
        /// running, the last summary is added if one exists.
        /// </summary>
        internal string StatusText() {
            TerraformRun active = run ?? soil;
            if (active != null) {
                return F("terraform.status.active",
                    T("terraform.phase." + (active.Returning ? "returning" : active.PhaseName)),
                    active.Placed, active.StepsTotal, active.Skipped);
            }
            if (lastSummary.Length != 0) { return T("terraform.status.none") + F("terraform.status.last", lastSummary); }
            return T("terraform.status.none");
        }

        // ------------------------------------------------------ prepared plot (read-only)

        /// <summary>
        /// The plot granted to this body for its current commander, read from its saved farm state.
        /// </summary>
        private bool TryReadPlot(out Vector3 center, out float radius) {
            // Reads the farm state saved in the ZDO under "lc_farm_v1", keyed by world UID and
            // "lc_id". A decode failure, an ungranted or faulted plot, or a plot for another
            // commander all return false.
            center = default(Vector3);
            radius = 0f;
            if (view == null || !view.IsValid() || ZNet.instance == null) { return false; }
            ZDO zdo = view.GetZDO();
            if (!FarmStateCodec.TryLoad(zdo.GetByteArray("lc_farm_v1", null), ZNet.instance.GetWorldUID(),
                    zdo.GetString("lc_id", ""), out FarmState state, out _)) { return false; }
            if (!state.Granted || state.Faulted || state.Commander != body.Commander) { return false; }
            center = V(state.Center);
            radius = state.Radius;
            return true;
        }

        // ------------------------------------------------------------- the run

        private bool Interrupted() {
            // A dead body or lost ownership counts as an interruption, as does any newer command
            // or a switch out of an order mode.
            if (body.IsDead() || !view.IsValid() || !view.IsOwner()) { return true; }
            return view.GetZDO().GetLong("lc_last_command", 0L) != runNonce
                || !ModeAllowsOrder(body.Mode);
        }

        /// <summary>
        /// Clears `run` before concluding, so nothing called from Conclude sees the old run. The
        /// forced outcome and reason are applied only when the run did not finish on its own.
        /// </summary>
        private void FinishRun(TerraformOutcome forced, TerraformRefusal reason) {
            TerraformRun finished = run;
            run = null;
            if (finished == null) { return; }
            navigationReset = true;
            if (!finished.Finished) { finished.Outcome = forced; finished.Reason = reason; }
            Conclude(finished, direct: true);
        }

        /// <summary>
        /// Records the end of a run: the summary, the status hint and, for a direct order that made
        /// progress, a memory of the work.
        /// </summary>
        private void Conclude(TerraformRun finished, bool direct) {
            // Saves pending tool wear before the summary is built, so the saved state matches the
            // work reported.
            FlushDurability();
            lastSummary = TerraformTexts.Summary(finished, T);
            // The companion goes back to its usual gear only after a run that actually swung a
            // tool.
            if (direct && finished.Attempts > 0 && !body.IsDead() && body.CanControlLocally()) {
                body.EquipAvailable();
            }
            // The first matching case wins. Success comes first, then tool trouble, then no path.
            // A run that made some progress still reports as finished, and one that made none
            // reports nothing found.
            ActivityHintKind hint;
            if (finished.Outcome == TerraformOutcome.Succeeded) { hint = ActivityHintKind.Finished; }
            else if (finished.Reason == TerraformRefusal.NoTool || finished.Reason == TerraformRefusal.ToolWorn) { hint = ActivityHintKind.NoTool; }
            else if (finished.Reason == TerraformRefusal.NoPath) { hint = ActivityHintKind.NoPath; }
            else if (finished.Progress > 0) { hint = ActivityHintKind.Finished; }
            else { hint = ActivityHintKind.NothingFound; }
            CompanionStatusReporter.Note(this, hint, lastSummary);
            // Only direct orders with progress are remembered. Farm soil runs pass direct false
            // and add no memory. The text is cut to 180 characters.
            if (finished.Progress > 0 && direct) {
                string text = F("terraform.memory", lastSummary);
                memory.Add(new MemoryItem { Id = "terraform:" + Guid.NewGuid().ToString("N"),
                    Text = text.Length <= 180 ? text : text.Substring(0, 180) });
            }
        }

        /// <summary>
        /// Called each tick to steer the companion. It returns true while terrain work wants the
        /// body, with a destination when it must walk, and false once idle or ended. A pending fill
        /// is driven only when no direct run exists.
        /// </summary>
        internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination, out float stopDistance,
            out string status, out bool moves) {
            destination = transform.position;
            stopDistance = 1.5f;
            status = "";
            moves = false;
            if (fill != null && run == null) {
                return DriveFill(needs, out destination, out stopDistance, out status, out moves);
            }
            if (run == null || !Owned) { return false; }
            // Needs for shelter, recovery or a safe environment abort the run. Combat and swimming
            // only set runDanger, which the run itself weighs.
            if (needs.RequiresShelter || needs.RequiresRecovery || needs.UnsafeEnvironment) {
                FinishRun(TerraformOutcome.Aborted, TerraformRefusal.Danger);
                return false;
            }
            runDanger = body.InAttack() || body.IsSwimming();
            // The run may call back into Tool, Facts, Probe, Place and the other ITerraformWorld
            // members during this call.
            FarmCommand command = run.Next(new FarmTick {
                Now = Time.timeAsDouble,
                Npc = P(transform.position),
                Interrupted = Interrupted()
            }, this);
            string phaseWord = T("terraform.phase." + (run.Returning ? "returning" : run.PhaseName));
            status = phaseWord + ": " + F("terraform.progress", run.Placed);
            // Move walks to the snapped point. Finish ends the run, keeping its own outcome if it
            // finished. Anything else means working in place, so control is kept.
            switch (command.Kind) {
                case FarmCommandKind.Move:
                    destination = MoveTarget(command.Point);
                    stopDistance = command.Stop;
                    moves = true;
                    // Example: a new target 0.1 m from the last one keeps the current route, while
                    // one 0.5 m away resets navigation.
                    if (float.IsNaN(lastTarget.x) || Vector3.Distance(lastTarget, destination) > 0.2f) {
                        navigationReset = true;
                        lastTarget = destination;
                    }
                    return true;
                case FarmCommandKind.Finish:
                    FinishRun(TerraformOutcome.Aborted, TerraformRefusal.Interrupted);
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>The point snapped to the ground height where the ground is known.</summary>
        private static Vector3 MoveTarget(FarmPoint point) {
            // The point's own height is kept when the ground height cannot be read.
            Vector3 target = V(point);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(target, out float h)) { target.y = h; }
            return target;
        }

        /// <summary>
        /// Returns the flag and clears it, so each reset is reported to exactly one caller.
        /// </summary>
        internal bool TakeNavigationReset() {
            bool value = navigationReset;
            navigationReset = false;
            return value;
        }

        /// <summary>
        /// Runs only on the owning peer with a live, ready body. Fill checks come first, then the
        /// direct run's interruption and timeout, then memory delivery.
        /// </summary>
        private void Update() {
            if (view == null || !view.IsValid() || !view.IsOwner()) {
                // Losing ownership drops every run held here.
                if (view != null && view.IsValid() && (run != null || soil != null || fill != null)) {
                    run = null;
                    soil = null;
                    fill = null;
                }
                return;
            }
            if (body == null || body.IsDead() || !body.StateReady) { return; }
            FillHousekeeping();
            // This check runs first, so a run already ended here is not also timed out. The
            // timeout check sees `run` as null.
            if (run != null && (Interrupted() || run.Finished)) {
                FinishRun(TerraformOutcome.Aborted, TerraformRefusal.Interrupted);
            }
            if (run != null && run.Expired(Time.timeAsDouble)) {
                FinishRun(TerraformOutcome.TimedOut, TerraformRefusal.Timeout);
            }
            // One delivery attempt per second, always for the front item. It is removed once
            // dialogue accepts it, or after its 31st failed attempt.
            if (memory.Count > 0 && Time.time >= memoryRetry) {
                memoryRetry = Time.time + 1f;
                var dialogue = GetComponent<Altarex.Valheim.LivingCompanion.Dialogue.CompanionDialogue>();
                MemoryItem item = memory[0];
                if (dialogue != null && dialogue.EnsureVerifiedGameEvent(item.Id,
                    MemoryGameEvent.WorkCompleted, body.Commander, item.Text)) { memory.RemoveAt(0); }
                else if (++item.Attempts > 30) { memory.RemoveAt(0); }
            }
        }

        // ----------------------------------------- soil work for farm beds

        /// <summary>
        /// Advances the tilling a farm bed asks for by one step per call. A new request (other
        /// centre or radius) starts a fresh run; the farm's own state is never changed here.
        /// </summary>
        internal FarmSoilProgress PrepareSoilFor(FarmSoilRequest request) {
            // Called repeatedly by the farm. Each call advances the soil run one step and reports
            // progress. A refusal is returned as Blocked and leaves nothing running.
            if (!TerraformSettings.Enabled || !TerraformSettings.PrepareGardenSoil) {
                return FarmSoilProgress.Unavailable();
            }
            if (!Owned || !body.StateReady || body.PersistenceError || body.Survival.Failed || body.IsDead()) {
                return FarmSoilProgress.Blocked(FarmRefusal.NotReady, T("terraform.refuse.notready"), 0, 0);
            }
            // Only a direct order blocks soil work here. A fill is not checked.
            if (run != null) { return FarmSoilProgress.Blocked(FarmRefusal.Busy, T("terraform.refuse.busy"), 0, 0); }
            // The request key, rounded to one decimal. Centre (10.04, 5.0) with radius 3 gives
            // "10.0:5.0:3.0", so a change too small to alter it keeps the current run.
            string key = request.Center.X.ToString("0.0", CultureInfo.InvariantCulture) + ":"
                + request.Center.Z.ToString("0.0", CultureInfo.InvariantCulture) + ":"
                + request.Radius.ToString("0.0", CultureInfo.InvariantCulture);
            if (soil == null || soilKey != key) {
                TerraformArea area = TerraformArea.Disc(request.Center.X, request.Center.Z, request.Radius);
                TerraformArea clamped = area.Clamp(TerraformSettings.MaxArea, out bool shrunk);
                // Only the bed cells inside the capped disc, with a 0.05 tolerance, become
                // targets. If none are left, the answer is NoSpace.
                var wanted = request.NeedSoil.Where(p => clamped.Contains(p.X, p.Z, 0.05f)).ToList();
                if (wanted.Count == 0) {
                    return FarmSoilProgress.Blocked(FarmRefusal.NoSpace, T("terraform.refuse.nothingtodo"), 0, 0);
                }
                TerraformOrder order = MakeOrder(TerraformOpKind.Till, clamped, levelFirst: true);
                // A bed run never walks back to its origin.
                order.NeedsReturn = false;
                order.Targets = wanted;
                order.KeepClear = request.KeepClear;
                order.ClearOf = request.ClearOf;
                soil = new TerraformRun(order, Time.timeAsDouble);
                soilKey = key;
            }
            SurvivalNeeds needs = body.Survival.Needs;
            // Here the survival needs only mark danger rather than aborting, unlike Drive. The run
            // decides what to do with it.
            runDanger = needs.UnsafeEnvironment || needs.RequiresRecovery || body.InAttack() || body.IsSwimming();
            // No command nonce is checked. The farm stops this work through CancelSoilWork or by
            // sending a new request.
            FarmCommand command = soil.Next(new FarmTick {
                Now = Time.timeAsDouble, Npc = P(transform.position), Interrupted = false
            }, this);
            int done = soil.Placed;
            // The total is never 0, even before the run has counted its steps.
            int total = Math.Max(soil.StepsTotal, 1);
            string message = T("terraform.phase." + soil.PhaseName) + ": " + F("terraform.progress", soil.Placed);
            switch (command.Kind) {
                case FarmCommandKind.Move:
                    return FarmSoilProgress.WorkingAt(done, total, command.Point, command.Stop, message);
                case FarmCommandKind.Finish:
                    TerraformRun finished = soil;
                    soil = null;
                    soilKey = "";
                    Conclude(finished, direct: false);
                    // Ready needs at least one till placed and cultivated ground afterwards,
                    // without a fault or abort. The reported count is at least 1.
                    if (finished.TillPlaced > 0 && finished.CultivatedAfter > 0
                        && finished.Outcome != TerraformOutcome.Fault
                        && finished.Outcome != TerraformOutcome.Aborted) {
                        return FarmSoilProgress.Ready(Math.Max(finished.Placed, 1));
                    }
                    // Conclude with direct false did not re-equip, so a failed bed run restores
                    // the usual gear here.
                    if (!body.IsDead() && body.CanControlLocally()) { body.EquipAvailable(); }
                    // A run that ended without a reason is reported to the farm as NothingToDo.
                    return FarmSoilProgress.Blocked(TerraformRefusals.ToFarm(finished.Reason == TerraformRefusal.None
                            ? TerraformRefusal.NothingToDo : finished.Reason),
                        lastSummary, finished.Placed, Math.Max(finished.StepsTotal, 1));
                default:
                    return FarmSoilProgress.Working(done, total, message);
            }
        }

        /// <summary>
        /// Drops the soil run without a summary or memory, saving any pending tool wear.
        /// </summary>
        internal void CancelSoilWork() {
            if (soil == null) { return; }
            soil = null;
            soilKey = "";
            FlushDurability();
            if (!body.IsDead() && body.CanControlLocally()) { body.EquipAvailable(); }
        }

        /// <summary>
        /// The key of the current soil request. It is empty whenever `soil` is null.
        /// </summary>
        private string soilKey = "";

        // ----------------------------------------------------------- committed fill

        private Vector3 fillLastTarget = new Vector3(float.NaN, 0f, 0f);
        /// <summary>
        /// Callers compare FillSerial with FinishedSerial. The two are equal once the fill they
        /// started has ended.
        /// </summary>
        internal int FillSerial { get { return fillSerial; } }
        internal int FinishedSerial { get; private set; }
        internal int LastFillStone { get; private set; }
        internal int LastFillStrokes { get; private set; }
        internal bool FillRunning { get { return fill != null; } }

        /// <summary>
        /// The fill modes, which differ from order modes: Stay and Guard are excluded.
        /// </summary>
        internal static bool FillModeOk(CompanionMode mode) {
            return mode == CompanionMode.Follow || mode == CompanionMode.Collect || mode == CompanionMode.Forage;
        }

        /// <summary>
        /// What a raise costs, read from the raise piece itself: a single requirement with an amount
        /// between 1 and 20, and the crafting station it needs, if any. Anything else is invalid.
        /// </summary>
        private RaiseCost raiseCost = new RaiseCost();

        /// <summary>
        /// A cached raise cost. Valid is set only when a single requirement of 1–20 items names an
        /// item prefab.
        /// </summary>
        private sealed class RaiseCost {
            internal int Amount;
            internal bool Valid;
            internal string ItemPrefab = "";
            internal string StationName = "";
        }

        /// <summary>
        /// Facts for planning a fill. The field defaults stand whenever Valid is false or no
        /// stamina quote is available.
        /// </summary>
        internal sealed class RaiseFacts {
            public bool Valid;
            public bool ToolHeld;
            public bool StationNear;
            public bool NeedsStation;
            public float ToolDurability;
            public int Stone;
            public float ChangePerOp = 0.4f;
            public float Radius = 3f;
            public float StaminaPerOp = 5f;
            public int StoneCost = 2;
        }

        /// <summary>
        /// The cache is replaced before validation, so an invalid cost is cached as well and the
        /// same prefab is not checked again.
        /// </summary>
        private RaiseCost RaiseCostOf(GameObject prefab) {
            if (ReferenceEquals(raiseCostPrefab, prefab)) { return raiseCost; }
            var result = new RaiseCost();
            raiseCostPrefab = prefab;
            raiseCost = result;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null || piece.m_resources.Length != 1) { return result; }
            Piece.Requirement req = piece.m_resources[0];
            if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null) { return result; }
            // The amount for quality 1. For example, 2 stones passes, while 0 or 25 leaves the
            // cost invalid.
            int amount = req.GetAmount(1);
            if (amount < 1 || amount > 20) { return result; }
            result.ItemPrefab = req.m_resItem.gameObject.name;
            result.Amount = amount;
            result.StationName = piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "";
            // The station name is empty when the piece needs none.
            result.Valid = result.ItemPrefab.Length > 0;
            return result;
        }

        /// <summary>
        /// Half the raise delta of the tool's own piece, clamped between 0.1 and 1; NaN when the
        /// piece does not raise.
        /// </summary>
        private static float ChangeOf(TerraformToolFacts facts) {
            // The first test is also true for NaN. Example: delta 0.5 gives 0.25, delta 0.1 gives
            // 0.05, raised to 0.1, and delta 4 gives 2, capped at 1.
            if (!(facts.RaiseDelta > 0f) || float.IsNaN(facts.RaiseDelta)) { return float.NaN; }
            return Mathf.Clamp(facts.RaiseDelta * 0.5f, 0.10f, 1f);
        }

        /// <summary>
        /// Stone stays 0 and Valid stays false when there is no raise tool, when the facts are
        /// missing, or when the cost cannot be read.
        /// </summary>
        internal RaiseFacts ReadRaiseFacts() {
            var result = new RaiseFacts();
            ItemDrop.ItemData held = FindTool(TerraformOpKind.Raise, out _, out GameObject piece);
            result.Stone = 0;
            if (held == null || piece == null) { return result; }
            result.ToolHeld = true;
            // A tool without durability reports 9999, so it never looks worn.
            result.ToolDurability = held.m_shared.m_useDurability ? held.m_durability : 9999f;
            TerraformToolFacts wais = ((ITerraformWorld)this).Facts(TerraformOpKind.Raise);
            RaiseCost cost = RaiseCostOf(piece);
            // These facts may be cached ones from an earlier call, as Facts returns the cache when
            // no tool is found.
            if (wais == null || !wais.Valid || !wais.Raise || !cost.Valid || float.IsNaN(ChangeOf(wais))) { return result; }
            result.Valid = true;
            result.ChangePerOp = ChangeOf(wais);
            // Prefers the tool's height radius and falls back to its general radius.
            result.Radius = wais.HeightRadius > 0f ? wais.HeightRadius : wais.Radius;
            result.StoneCost = cost.Amount;
            result.Stone = EconomyInventory.Count(body.GetInventory(), cost.ItemPrefab);
            result.NeedsStation = cost.StationName.Length > 0;
            result.StationNear = !result.NeedsStation
                || CraftingStation.HaveBuildStationInRange(cost.StationName, transform.position) != null;
            // Uses the body's quoted stamina for one use of the tool. If no quote can be made, the
            // default 5 stays.
            if (NativeStaminaPricing.TryBuildRaw(body, held, out RawStaminaCost raw)
                && body.TryStaminaQuote(raw, out StaminaQuote quote)) {
                result.StaminaPerOp = quote.Final.Value;
            }
            return result;
        }

        /// <summary>
        /// Each of these three looks up the raise tool again and reads its cost, so they follow
        /// inventory changes between calls.
        /// </summary>
        int ITerraformFillWorld.Stone() {
            FindTool(TerraformOpKind.Raise, out _, out GameObject piece);
            if (piece == null) { return 0; }
            RaiseCost cost = RaiseCostOf(piece);
            return cost.Valid ? EconomyInventory.Count(body.GetInventory(), cost.ItemPrefab) : 0;
        }
        int ITerraformFillWorld.StonePerOp() {
            FindTool(TerraformOpKind.Raise, out _, out GameObject piece);
            if (piece == null) { return 0; }
            RaiseCost cost = RaiseCostOf(piece);
            return cost.Valid ? cost.Amount : 0;
        }
        bool ITerraformFillWorld.StationNear() {
            FindTool(TerraformOpKind.Raise, out _, out GameObject piece);
            if (piece == null) { return false; }
            RaiseCost cost = RaiseCostOf(piece);
            return cost.Valid && (cost.StationName.Length == 0
                || CraftingStation.HaveBuildStationInRange(cost.StationName, transform.position) != null);
        }
        /// <summary>
        /// The height one committed raise adds, or NaN without known raise facts.
        /// </summary>
        float ITerraformFillWorld.RaiseChange() {
            // Uses the same halving and clamp as ChangeOf.
            TerraformToolFacts wais = ((ITerraformWorld)this).Facts(TerraformOpKind.Raise);
            return wais != null ? ChangeOf(wais) : float.NaN;
        }

        /// <summary>
        /// Takes the raise cost from the inventory. The inventory is snapshotted first; if the
        /// removal does not add up exactly, the snapshot is restored and the payment refused.
        /// </summary>
        private EconomyInventory.MemorySnapshot PayRaise(GameObject prefab, out TerraformRefusal refusal) {
            // Returns the pre-payment snapshot on success, which lets Place undo the payment.
            // Returns null with a refusal otherwise. The station is checked again at payment time.
            refusal = TerraformRefusal.None;
            RaiseCost cost = RaiseCostOf(prefab);
            if (!cost.Valid) { refusal = TerraformRefusal.NotReady; return null; }
            if (cost.StationName.Length > 0 && CraftingStation.HaveBuildStationInRange(
                    cost.StationName, transform.position) == null) {
                refusal = TerraformRefusal.NoStation;
                return null;
            }
            Inventory inventory = body.GetInventory();
            int available = EconomyInventory.Count(inventory, cost.ItemPrefab);
            if (available < cost.Amount) { refusal = TerraformRefusal.NoStone; return null; }
            // Taken before any removal, so a restore puts back the whole payment.
            var snapshot = new EconomyInventory.MemorySnapshot(inventory);
            int left = cost.Amount;
            try {
                // Smallest stacks first.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()
                    .Where(i => i != null && i.m_shared != null && !i.m_equipped && !i.m_shared.m_questItem
                        && i.m_stack > 0 && EconomyInventory.Prefab(i) == cost.ItemPrefab)
                    .OrderBy(i => i.m_stack).ToList()) {
                    // Example: paying 3 from stacks of 1 and 5 takes 1, then 2, leaving 3 in the
                    // larger stack.
                    int taken = Math.Min(left, item.m_stack);
                    // A failed removal stops the loop. Since `left` is then non-zero, the snapshot
                    // is restored.
                    if (!inventory.RemoveItem(item, taken)) { break; }
                    left -= taken;
                    if (left == 0) { break; }
                }
                // The count is taken again after removal, so a payment counts only if exactly the
                // cost left the inventory.
                if (left == 0 && EconomyInventory.Count(inventory, cost.ItemPrefab) == available - cost.Amount) {
                    return snapshot;
                }
            } catch (Exception exception) {
                CompanionDiagnostics.Record(body, "terraform-pay-failed",
                    exception.GetType().Name + ": " + exception.Message);
            }
            // A removal that did not add up is put back from the snapshot.
            try { snapshot.Restore(); } catch (Exception) { }
            refusal = TerraformRefusal.Fault;
            return null;
        }

        /// <summary>
        /// Starts a committed fill between two points. Returns Busy while another run is at work or
        /// the farm drive is active. An accepted order gets the next serial number.
        /// </summary>
        internal TerraformRefusal BeginFill(Vector3 from, Vector3 to, float target, int maxOps, out int serial) {
            // Its gates resemble OrderGate, but it uses the local player directly, also checks the
            // inventory lock, and has no distance limit. The fill modes apply.
            serial = 0;
            if (!TerraformSettings.Enabled) { return TerraformRefusal.Disabled; }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.GetPlayerID() != body.Commander || !Owned
                || !body.StateReady || body.PersistenceError || body.Survival.Failed || body.IsDead()
                || body.InventoryMutationLocked || ZNet.instance == null) {
                return TerraformRefusal.NotReady;
            }
            if (run != null || soil != null || fill != null || (GetComponent<CompanionFarm>()?.Active ?? false)) {
                return TerraformRefusal.Busy;
            }
            if (!FillModeOk(body.Mode)) { return TerraformRefusal.WrongMode; }
            if (TerraformSettings.DaylightOnly && EnvMan.IsNight()) { return TerraformRefusal.Night; }
            SurvivalNeeds needs = body.Survival.Needs;
            if (needs.UnsafeEnvironment || needs.RequiresRecovery || needs.RequiresShelter || body.InAttack() || body.IsSwimming()) {
                return TerraformRefusal.Danger;
            }
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(transform.position)) {
                return TerraformRefusal.ZoneNotLoaded;
            }
            var order = new TerraformFillOrder {
                From = P(from), To = P(to), Target = target, MaxOps = Math.Max(1, maxOps),
                StopAtNight = TerraformSettings.DaylightOnly
            };
            fill = new TerraformFillRun(order, Time.timeAsDouble);
            // Captured so that any later command ends the fill, as with `runNonce`.
            fillNonce = view.GetZDO().GetLong("lc_last_command", 0L);
            navigationReset = true;
            fillLastTarget = new Vector3(float.NaN, 0f, 0f);
            // Incremented before use, so the first fill gets serial 1.
            serial = ++fillSerial;
            return TerraformRefusal.None;
        }

        /// <summary>
        /// Mirrors Interrupted, but with the fill's nonce and the fill modes.
        /// </summary>
        private bool FillInterrupted() {
            if (body.IsDead() || !view.IsValid() || !view.IsOwner()) { return true; }
            return view.GetZDO().GetLong("lc_last_command", 0L) != fillNonce || !FillModeOk(body.Mode);
        }

        /// <summary>
        /// Publishes the fill's result (outcome, summary, stone spent, strokes placed) and marks
        /// its serial as finished. Unlike direct orders, every fill with progress is remembered.
        /// </summary>
        private void FinishFill(TerraformOutcome forced, TerraformRefusal reason) {
            TerraformFillRun finished = fill;
            fill = null;
            if (finished == null) { return; }
            navigationReset = true;
            if (!finished.Finished) { finished.Outcome = forced; finished.Reason = reason; }
            FlushDurability();
            lastSummary = TerraformTexts.Summary(finished, T);
            LastFillOutcome = finished.Outcome;
            LastFillSummary = lastSummary;
            LastFillStone = finished.StoneSpent;
            LastFillStrokes = finished.Placed;
            // BeginFill refuses while a fill is held, so the current serial is always that of the
            // fill ending here.
            FinishedSerial = fillSerial;
            if (finished.Attempts > 0 && !body.IsDead()) { body.EquipAvailable(); }
            CompanionStatusReporter.Note(this, finished.Outcome == TerraformOutcome.Succeeded
                    ? ActivityHintKind.Finished
                    : (finished.Placed > 0 ? ActivityHintKind.Finished : ActivityHintKind.NothingFound),
                lastSummary);
            if (finished.Placed > 0) {
                string text = F("terraform.memory", lastSummary);
                memory.Add(new MemoryItem { Id = "terraform:" + Guid.NewGuid().ToString("N"),
                    Text = text.Length <= 180 ? text : text.Substring(0, 180) });
            }
        }

        /// <summary>
        /// Interruption is checked before timeout, and at most one of the two ends the fill per
        /// call.
        /// </summary>
        private void FillHousekeeping() {
            if (fill == null) { return; }
            if (FillInterrupted() || fill.Finished) {
                FinishFill(TerraformOutcome.Aborted, TerraformRefusal.Interrupted);
            } else if (fill.Expired(Time.timeAsDouble)) {
                FinishFill(TerraformOutcome.TimedOut, TerraformRefusal.Timeout);
            }
        }

        /// <summary>
        /// The fill counterpart of Drive, with its own remembered target. A Finish command or
        /// survival danger ends the fill.
        /// </summary>
        private bool DriveFill(SurvivalNeeds needs, out Vector3 destination, out float stopDistance,
            out string status, out bool moves) {
            destination = transform.position;
            stopDistance = 1.5f;
            status = "";
            moves = false;
            if (fill == null || !Owned) { return false; }
            if (needs.RequiresShelter || needs.RequiresRecovery || needs.UnsafeEnvironment) {
                FinishFill(TerraformOutcome.Aborted, TerraformRefusal.Danger);
                return false;
            }
            runDanger = body.InAttack() || body.IsSwimming();
            FarmCommand command = fill.Next(new FarmTick {
                Now = Time.timeAsDouble, Npc = P(transform.position), Interrupted = FillInterrupted()
            }, this);
            status = T("terraform.phase." + fill.PhaseName) + ": " + F("terraform.progress", fill.Placed);
            switch (command.Kind) {
                case FarmCommandKind.Move:
                    destination = MoveTarget(command.Point);
                    stopDistance = command.Stop;
                    moves = true;
                    if (float.IsNaN(fillLastTarget.x) || Vector3.Distance(fillLastTarget, destination) > 0.2f) {
                        navigationReset = true;
                        fillLastTarget = destination;
                    }
                    return true;
                case FarmCommandKind.Finish:
                    FinishFill(TerraformOutcome.Aborted, TerraformRefusal.Interrupted);
                    return false;
                default:
                    return true;
            }
        }

        // --------------------------------------------------------- native tools

        /// <summary>
        /// The first inventory tool of the op's kind whose build table holds the op's terrain piece
        /// and that still has durability for one use; a tool too worn sets <paramref name="worn"/>.
        /// </summary>
        private ItemDrop.ItemData FindTool(TerraformOpKind kind, out bool worn, out GameObject piece) {
            // An item matches on its prefab name. Within its build table, the piece is found by
            // prefab name first, then by the piece's display token. A piece without a TerrainOp is
            // skipped.
            worn = false;
            piece = null;
            string tool = TerraformCatalog.ToolOf(kind);
            string pieceName = TerraformCatalog.PieceOf(kind);
            string token = TerraformCatalog.TokenOf(kind);
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems()) {
                // Quest items are never used as tools.
                if (item.m_shared.m_questItem || EconomyInventory.Prefab(item) != tool) { continue; }
                PieceTable table = item.m_shared.m_buildPieces;
                if (table == null || table.m_pieces == null) { continue; }
                GameObject chosen = null;
                foreach (GameObject p in table.m_pieces) {
                    if (p != null && p.name == pieceName) { chosen = p; break; }
                }
                if (chosen == null) {
                    foreach (GameObject p in table.m_pieces) {
                        Piece candidate = p != null ? p.GetComponent<Piece>() : null;
                        if (candidate != null && candidate.m_name == token) { chosen = p; break; }
                    }
                }
                if (chosen == null || chosen.GetComponent<TerrainOp>() == null) { continue; }
                // The durability one use needs, never below 0.01. Example: drain 1 at rate 1 needs
                // 1, so a tool at 0.5 is worn and the next item is tried.
                float need = Math.Max(0.01f, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
                if (item.m_shared.m_useDurability && item.m_durability < need) { worn = true; continue; }
                piece = chosen;
                return item;
            }
            return null;
        }

        /// <summary>
        /// `worn` matters only when no usable tool was found. A usable later item wins over a worn
        /// earlier one.
        /// </summary>
        TerraformToolState ITerraformWorld.Tool(TerraformOpKind kind) {
            return FindTool(kind, out bool worn, out _) != null
                ? TerraformToolState.Ready
                : (worn ? TerraformToolState.Worn : TerraformToolState.Missing);
        }

        /// <summary>
        /// The facts last read per op kind. They serve Facts when the tool is gone and supply
        /// OpRadius.
        /// </summary>
        private readonly Dictionary<TerraformOpKind, TerraformToolFacts> factsCache =
            new Dictionary<TerraformOpKind, TerraformToolFacts>();

        /// <summary>
        /// With no usable tool, the last cached facts are returned, which can be stale, or null if
        /// none were read. With a tool, the facts are read from its piece and cached again.
        /// </summary>
        TerraformToolFacts ITerraformWorld.Facts(TerraformOpKind kind) {
            ItemDrop.ItemData held = FindTool(kind, out bool worn, out GameObject piece);
            if (held == null || piece == null) {
                return factsCache.TryGetValue(kind, out TerraformToolFacts cached) ? cached : null;
            }
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            TerrainOp.Settings s = op != null ? op.m_settings : null;
            if (op == null || s == null) { return null; }
            Piece mod = piece.GetComponent<Piece>();
            var result = new TerraformToolFacts {
                Kind = kind,
                Prefab = Utils.GetPrefabName(piece.name),
                Level = s.m_level,
                Raise = s.m_raise,
                Smooth = s.m_smooth,
                PaintCleared = s.m_paintCleared,
                LevelRadius = s.m_levelRadius,
                LevelOffset = s.m_levelOffset,
                RaiseRadius = s.m_raiseRadius,
                SmoothRadius = s.m_smoothRadius,
                SmoothPower = s.m_smoothPower,
                PaintRadius = s.m_paintRadius,
                PaintType = s.m_paintType.ToString(),
                Square = s.m_square,
                RaiseDelta = s.m_raiseDelta,
                RaisePower = s.m_raisePower,
                ExtraPlacementDistance = mod != null ? mod.m_extraPlacementDistance : 0f,
                SpawnsItems = op.m_spawnOnPlaced != null && op.m_chanceToSpawn > 0f
            };
            // Cached after every successful read, so the cache follows the current tool.
            factsCache[kind] = result;
            return result;
        }

        /// <summary>
        /// Ready means owned, loaded, error-free and with survival working. Night and runDanger are
        /// passed on for the run to weigh.
        /// </summary>
        TerraformNpcFacts ITerraformWorld.Npc() {
            bool night = EnvMan.IsNight();
            return new TerraformNpcFacts(P(transform.position), body.IsDead(), runDanger,
                body.InventoryMutationLocked, Owned && body.StateReady && !body.PersistenceError
                    && !body.Survival.Failed, night);
        }

        // ----------------------------------------------------- ground and survey

        private static bool GroundAt(FarmPoint point, out Vector3 position) {
            // Fails on a non-finite point, an unloaded zone or an unreadable ground height. On
            // success, the position's y is the ground.
            position = V(point);
            if (!point.Finite || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(position)
                || !ZoneSystem.instance.GetGroundHeight(position, out float h)) {
                return false;
            }
            position.y = h;
            return true;
        }

        /// <summary>
        /// Samples heights on a 1 m grid. Cells in unloaded zones or with no heightmap read as NaN.
        /// </summary>
        internal static HeightGrid SurveyArea(TerraformArea area) {
            if (ZoneSystem.instance == null || !area.Finite) { return null; }
            return HeightGrid.For(area, 1f, (x, z) => {
                Vector3 p = new Vector3(x, 0f, z);
                return ZoneSystem.instance.IsZoneLoaded(p) && Heightmap.GetHeight(p, out float h) ? h : float.NaN;
            });
        }

        HeightGrid ITerraformWorld.Survey(TerraformArea area) { return SurveyArea(area); }

        /// <summary>
        /// True where any liquid stands above the ground at the spot.
        /// </summary>
        private static bool WaterAt(Vector3 position) {
            // Reached only through Probe after GroundAt succeeded, so the zone system exists.
            // Example: ground 10 with liquid at 9.96 counts as water.
            if (!ZoneSystem.instance.GetGroundHeight(position, out float ground)) { return false; }
            return Floating.GetLiquidLevel(new Vector3(position.x, ground, position.z),
                0f, LiquidType.All) > ground - 0.05f;
        }

        /// <summary>
        /// Samples the centre plus four points at 0.7 of the radius. Radius 3 puts them 2.1 m out
        /// along each axis.
        /// </summary>
        private static bool WaterNear(Vector3 position, float radius) {
            if (WaterAt(position)) { return true; }
            float r = radius * 0.7f;
            return WaterAt(position + new Vector3(r, 0f, 0f)) || WaterAt(position + new Vector3(-r, 0f, 0f))
                || WaterAt(position + new Vector3(0f, 0f, r)) || WaterAt(position + new Vector3(0f, 0f, -r));
        }

        /// <summary>
        /// Layer masks resolved on first use. 0 means not yet resolved.
        /// </summary>
        private static int pieceMask;
        private static int sightMask;
        /// <summary>
        /// Shared by every companion. The query results are read and cleared before the method
        /// returns.
        /// </summary>
        private static readonly Collider[] PieceBuffer = new Collider[96];

        private static bool PieceNear(Vector3 position, float radius, bool ignorePlants) {
            if (pieceMask == 0) { pieceMask = LayerMask.GetMask("piece", "piece_nonsolid"); }
            int found = Physics.OverlapSphereNonAlloc(position + Vector3.up * 0.5f, radius,
                PieceBuffer, pieceMask, QueryTriggerInteraction.Collide);
            // A full buffer may have missed colliders, so the spot is treated as blocked.
            if (found >= PieceBuffer.Length) { return true; }
            bool any = false;
            for (int i = 0; i < found; i++) {
                Collider collider = PieceBuffer[i];
                // Each slot is cleared as it is read, so the buffer keeps no stale colliders.
                PieceBuffer[i] = null;
                // Once a piece is found, the loop continues only to clear the rest of the buffer.
                if (collider == null || any || collider.GetComponentInParent<Piece>() == null) { continue; }
                // A plant or a pickable is not counted as a build piece when tilling.
                if (ignorePlants && (collider.GetComponentInParent<Plant>() != null
                    || collider.GetComponentInParent<Pickable>() != null)) { continue; }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Uses the cached tool radius, and otherwise 2 for paths and 3 for everything else.
        /// </summary>
        private float OpRadius(TerraformOpKind kind) {
            TerraformToolFacts facts;
            if (factsCache.TryGetValue(kind, out facts)) { return facts.Radius; }
            return kind == TerraformOpKind.Path ? 2f : 3f;
        }

        /// <summary>
        /// Returns default facts, with Ground false, where the ground cannot be read. Otherwise it
        /// reports no-build or interior, ward, water and nearby pieces, using the op radius.
        /// </summary>
        TerraformSpotFacts ITerraformWorld.Probe(TerraformOpKind kind, FarmPoint point) {
            var result = default(TerraformSpotFacts);
            if (!GroundAt(point, out Vector3 position)) { return result; }
            result.Ground = true;
            float radius = OpRadius(kind);
            result.NoBuild = Location.IsInsideNoBuildLocation(position) || Character.InInterior(position);
            // A ward that denies access at this radius marks the spot.
            result.Ward = !PrivateArea.CheckAccess(position, radius, false, false);
            result.Water = WaterNear(position, radius);
            // Pieces are searched a little wider than the op radius. When tilling, plants and
            // pickables do not count.
            result.Piece = PieceNear(position, radius + 0.6f, kind == TerraformOpKind.Till);
            return result;
        }

        /// <summary>
        /// A line from the body's centre to 1 m above the target. Only a hit on something other
        /// than a plant or pickable blocks sight.
        /// </summary>
        private bool CanSee(Vector3 target) {
            if (sightMask == 0) { sightMask = LayerMask.GetMask("Default", "static_solid", "piece"); }
            return !Physics.Linecast(body.GetCenterPoint(), target + Vector3.up,
                out RaycastHit hit, sightMask, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<Plant>() != null
                || hit.collider.GetComponentInParent<Pickable>() != null;
        }

        /// <summary>
        /// Points whose ground cannot be read are skipped, so they never count as cultivated.
        /// </summary>
        int ITerraformWorld.Cultivated(IReadOnlyList<FarmPoint> points) {
            var cultivated = 0;
            foreach (FarmPoint point in points) {
                if (!GroundAt(point, out Vector3 position)) { continue; }
                Heightmap map = Heightmap.FindHeightmap(position);
                if (map != null && map.IsCultivated(position)) { cultivated++; }
            }
            return cultivated;
        }

        // ----------------------------------------------------------- placement

        TerraformPlaceResult ITerraformWorld.Place(TerraformOpKind kind, FarmPoint point, float height) {
            // Checks run in a fixed order: readiness, tool, ground, reach, spot, sight, equip,
            // footing, stamina. Stone is paid only after every check has passed, so an earlier
            // refusal spends nothing.
            if (!Owned || !body.StateReady || body.PersistenceError || body.Survival.Failed || body.InventoryMutationLocked) {
                return TerraformPlaceResult.Refused(TerraformRefusal.NotReady);
            }
            ItemDrop.ItemData tool = FindTool(kind, out bool worn, out GameObject piece);
            if (tool == null || piece == null) {
                return TerraformPlaceResult.Refused(worn ? TerraformRefusal.ToolWorn : TerraformRefusal.NoTool);
            }
            TerrainOp op = piece.GetComponent<TerrainOp>();
            Piece mod = piece.GetComponent<Piece>();
            if (op == null || mod == null) { return TerraformPlaceResult.Refused(TerraformRefusal.NotReady); }
            if (!GroundAt(point, out Vector3 ground)) { return TerraformPlaceResult.Refused(TerraformRefusal.NoGround); }
            // A fixed body reach plus the piece's own extra placement distance.
            float reach = 4f + mod.m_extraPlacementDistance;
            Vector3 flat = new Vector3(transform.position.x, 0f, transform.position.z);
            if (Vector3.Distance(flat, new Vector3(ground.x, 0f, ground.z)) > reach) {
                return TerraformPlaceResult.Refused(TerraformRefusal.TooFar);
            }
            // The spot is probed again at placement time, so changes since planning are caught.
            TerraformRefusal spot = TerraformRules.SpotRefusal(((ITerraformWorld)this).Probe(kind, point));
            if (spot != TerraformRefusal.None) { return TerraformPlaceResult.Refused(spot); }
            if (!CanSee(ground)) { return TerraformPlaceResult.Refused(TerraformRefusal.NoPath); }
            // Equips the tool when it is not already in hand, and refuses if it still is not held
            // afterwards.
            if (!body.HoldsOwnRightHandItem(tool) && !(body.EquipItem(tool, triggerEquipEffects: false)
                    && body.HoldsOwnRightHandItem(tool))) {
                return TerraformPlaceResult.Refused(TerraformRefusal.NoTool);
            }
            if (body.InAttack() || body.InDodge() || body.IsSwimming() || !body.IsOnGround()) {
                return TerraformPlaceResult.Refused(TerraformRefusal.Danger);
            }
            if (!NativeStaminaPricing.TryBuildRaw(body, tool, out RawStaminaCost raw)
                || !body.TryStaminaQuote(raw, out StaminaQuote quote)
                || !body.HaveQuotedStamina(quote, 5f)) {
                return TerraformPlaceResult.Refused(TerraformRefusal.NoStamina);
            }
            // A raise pays its stone once per cell, and the payment is undone if the placement
            // itself fails.
            EconomyInventory.MemorySnapshot paid = null;
            bool placed = false;
            if (kind == TerraformOpKind.Raise) {
                paid = PayRaise(piece, out TerraformRefusal burden);
                if (paid == null) { return TerraformPlaceResult.Refused(burden); }
            }
            // A NaN height places the op on the ground. Any other height places it at that height.
            Vector3 at = new Vector3(ground.x, float.IsNaN(height) ? ground.y : height, ground.z);
            Quaternion rotation = Quaternion.identity;
            try {
                // Face the cell and play the tool's swing before the placement.
                body.SitLookToward(at - transform.position);
                body.GetComponent<ZSyncAnimation>()?.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                // The flag is cleared in the finally, so it never stays on, even when Instantiate
                // throws.
                TerrainModifier.SetTriggerOnPlaced(true);
                try {
                    Instantiate(piece, at, rotation);
                    placed = true;
                } finally {
                    TerrainModifier.SetTriggerOnPlaced(false);
                }
                mod.m_placeEffect.Create(at, rotation, null, 1f, -1, body.GetZDOID());
                tool.m_shared.m_buildEffect.Create(transform.position, Quaternion.identity, null, 1f, -1, body.GetZDOID());
                body.AddNoise(50f);
            } catch (Exception exception) {
                CompanionDiagnostics.Record(body, "terraform-place-failed",
                    exception.GetType().Name + ": " + exception.Message);
                if (!placed) { paid?.Restore(); }  // a failed instantiate spends nothing; a done cut keeps what it drew
                return TerraformPlaceResult.Fault(TerraformRefusal.Fault);
            }
            // The cut is done: its stamina cost is spent once.
            if (!body.TrySpendStaminaQuote(quote)) {
                // A failed stamina spend only sets a status. The placement still counts as done.
                body.Status = PluginText.T("misc.the_sp_spending_for_the_earthwork_is_not");
            }
            // Wear after a placement. Example: drain 1, placement max 0.5 and skill factor 0.5
            // give 1 × (1 − 0.25) = 0.75, times the durability rate, never going below 0.
            if (tool.m_shared.m_useDurability) {
                float drain = tool.m_shared.m_useDurabilityDrain;
                if (tool.m_shared.m_placementDurabilitySkill != Skills.SkillType.None) {
                    drain *= 1f - tool.m_shared.m_placementDurabilityMax
                        * body.GetSkillFactor(tool.m_shared.m_placementDurabilitySkill);
                }
                tool.m_durability = Math.Max(0f, tool.m_durability - Math.Max(0f, drain) * Game.m_durabilityRate);
                // Wear is saved every 8 placements, and also when a run ends.
                unsavedDurability++;
                if (unsavedDurability >= 8) { FlushDurability(); }
            }
            if (paid != null) {
                if (unsavedDurability == 0) { unsavedDurability = 1; }  // a paid raise is saved at once
                FlushDurability();
            }
            return TerraformPlaceResult.Placed();
        }

        /// <summary>
        /// Placements whose wear is not yet saved. Place counts up, and FlushDurability resets it
        /// to 0.
        /// </summary>
        private int unsavedDurability;

        /// <summary>
        /// The counter is reset before the save, so a skipped or failed save is not retried until
        /// new wear accumulates. Failures are only recorded.
        /// </summary>
        private void FlushDurability() {
            if (unsavedDurability == 0) { return; }
            unsavedDurability = 0;
            try {
                if (Owned && body.StateReady && !body.PersistenceError) { body.SaveState(); }
            } catch (Exception exception) {
                CompanionDiagnostics.Record(body, "terraform-save-failed", exception.Message);
            }
        }
    }
}
