/*
 * Runs a companion's trade trip on the client that owns it. The trip record is read once from the
 * companion's network object, then kept in memory, and the start, cancel, resume and status calls
 * all act on it. Drive steps TradeTripMachine at most once per half second and hands back the last
 * tick's walk target. Through ITradeTripPort the machine calls back here for time, readiness,
 * inventory counts, chest takes, travel gating, merchant deals and saving. Every public entry
 * first goes through Load, which clears the cached record whenever this client stops owning the
 * companion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // The trade-trip worker: the one place a shopping errand becomes real.
    //
    // The record is kept in the companion's ZDO; this component only decides what a tick does and
    // where the companion walks.
    public sealed class CompanionTradeTrip : MonoBehaviour, ITradeTripPort
    {
        /// <summary>
        /// Drive steps the machine at most once per this many seconds of unscaled time and replays
        /// the cached tick in between.
        /// </summary>
        private const float TickSeconds = 0.5f;
        /// <summary>
        /// Horizontal radius in metres within which a map pin must lie from a location for TryCamp
        /// to accept that location.
        /// </summary>
        private const float PinRadius = 40f;

        /// <summary>
        /// Reads the minimap's non-public pin list by reflection; when the field is not found, Pins
        /// is null and the pin search in TryCamp finds nothing.
        /// </summary>
        private static readonly FieldInfo Pins = typeof(Minimap).GetField(
            "m_pins", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

        private CompanionHumanoid body;
        private ZNetView view;
        private CompanionTrade trade;
        private CampaignWorkWorld work;
        private CampaignTripGate gate;

        /// <summary>
        /// Null when this client does not own the companion, when no record could be read, or
        /// before Load succeeds.
        /// </summary>
        private TradeTripRecord record;
        /// <summary>
        /// Set before the stored bytes are decoded, so a record that fails to decode is not read
        /// again until ownership is lost and regained.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Remembers whether the previous Load saw ownership, so that gaining ownership again
        /// forces a fresh read of the stored record.
        /// </summary>
        private bool wasOwner;
        /// <summary>
        /// Starts far in the past so that the first Drive call, and the first one after a reset to
        /// -100, steps at once.
        /// </summary>
        private float tickAt = -100f;
        /// <summary>
        /// travelAskAt, travelTask, travelText and travelAnswer cache the last gate answer for
        /// Travel.
        /// </summary>
        private float travelAskAt = -100f;
        private string travelTask = "";
        private string travelText = "";
        private TradeTripTravel travelAnswer = TradeTripTravel.Refused;
        /// <summary>
        /// A message queued by Load after a reload and told to the commander on the first step that
        /// finds the trip active.
        /// </summary>
        private string pendingSay = "";
        /// <summary>
        /// The tick that Drive replays between steps; it is replaced with a fresh tick on start,
        /// cancel and resume.
        /// </summary>
        private TradeTripTick last = new TradeTripTick();

        private void Awake()
        {
            // Other methods guard against either of these being null.
            body = base.GetComponent<CompanionHumanoid>();
            view = base.GetComponent<ZNetView>();
        }

        private CompanionTrade Trade
        {
            // Fetches the component lazily; Unity's bool test on a destroyed component is false,
            // so a destroyed one is fetched again.
            get { return trade ? trade : (trade = GetComponent<CompanionTrade>()); }
        }

        // --- wording --------------------------------------------------------------------------

        internal static string Text(string key)
        {
            // Uses the localized text when there is one, with both TradeTripTexts variants of the
            // key passed as defaults.
            return CompanionLocalization.Text(key,
                TradeTripTexts.Text(key, true), TradeTripTexts.Text(key, false));
        }

        private static string F(string key, params object[] args)
        {
            // If the translated text's placeholders do not fit the arguments, the unformatted text
            // is returned rather than an exception.
            try
            {
                return string.Format(CultureInfo.InvariantCulture, Text(key), args);
            }
            catch (FormatException)
            {
                return Text(key);
            }
        }

        private static string Cap(string text)
        {
            // Keeps replies to 480 characters: a 600-character reply becomes its first 479
            // characters plus the ellipsis.
            return text.Length <= 480 ? text : text.Substring(0, 479) + "…";
        }

        private void Diag(string text)
        {
            // Every diagnostic from this component goes to the companion's log under the
            // "trade-trip" tag.
            CompanionDiagnostics.Record(body, "trade-trip", text);
        }

        // --- record ---------------------------------------------------------------------------

        internal bool Open { get { return Load() && record != null && record.Open; } }
        /// <summary>
        /// Both properties go through Load, so on a client that does not own the companion they
        /// read false.
        /// </summary>
        internal bool Running { get { return Load() && record != null && record.Active; } }

        // The record lives in ZDO; load it once this copy owns the companion, and load it again
        // whenever ownership comes back to this copy.
        private bool Load()
        {
            // When any precondition fails, ownership included, the cached record is dropped, so a
            // later owner reads the record again from the network object.
            if (body == null || view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null)
            {
                wasOwner = false;
                loaded = false;
                record = null;
                return false;
            }
            // First call as owner after a call that was not: whatever was cached before is
            // discarded.
            if (!wasOwner)
            {
                wasOwner = true;
                loaded = false;
                record = null;
            }
            if (loaded)
            {
                return true;
            }
            // Waits without setting loaded until the body state is ready, the world has a UID and
            // the companion has an id; the next call tries again.
            if (!body.StateReady || ZNet.instance.GetWorldUID() == 0L
                || string.IsNullOrEmpty(view.GetZDO().GetString("lc_id", "")))
            {
                return false;
            }
            loaded = true;
            try
            {
                // The stored bytes are decoded against the current world UID and the companion's
                // id.
                record = TradeTripCodec.Load(view.GetZDO().GetByteArray("lc_tradetrip_v1", null),
                    ZNet.instance.GetWorldUID(), view.GetZDO().GetString("lc_id", ""));
                // When AfterLoad reports an open trip, a reload message is queued, and the phase
                // and line position are logged.
                if (TradeTripMachine.AfterLoad(record))
                {
                    pendingSay = Text("tradetrip.reload");
                    Diag("loaded open trip " + record.Phase + " line " + record.Index + "/" + record.Lines.Count);
                }
            }
            catch (Exception exception)
            {
                // An unreadable record counts as no trip, yet Load still returns true, so callers
                // see ownership with a null record.
                record = null;
                Diag("record unreadable: " + exception.GetType().Name);
            }
            return true;
        }

        // --- start and cancel -----------------------------------------------------------------

        internal string Start(TradeGoalPlan plan, string planAnswer, Player player)
        {
            // The planner's answer prefixes every outcome, and Cap limits the combined text.
            string answer = planAnswer ?? "";
            try
            {
                // Refusals are checked in order: the setting is off, authority, the record cannot
                // be loaded, a trip is already open, another order is open, then economy or
                // logistics work is running.
                if (!TradeSettings.Enabled)
                {
                    return Cap(answer + Text("tradetrip.refuse.disabled"));
                }
                CompanionTrade tradeComponent = Trade;
                // Only the local player can start a trip, and only when the trade component allows
                // their order and the body can interact locally.
                if (tradeComponent == null || player == null || player != Player.m_localPlayer
                    || !tradeComponent.LocalOrderAllowed(player) || !body.CanInteractLocally())
                {
                    return Cap(answer + Text("tradetrip.refuse.authority"));
                }
                if (!Load())
                {
                    return Cap(answer + Text("tradetrip.refuse.save"));
                }
                // One open trip at a time; the refusal includes that trip's current status.
                if (record != null && record.Open)
                {
                    return Cap(answer + F("tradetrip.refuse.open", TradeTripMachine.Status(record, this)));
                }
                string busy;
                if (OtherOrderOpen(out busy))
                {
                    return Cap(answer + F("tradetrip.refuse.busy", busy));
                }
                CompanionEconomy economy = GetComponent<CompanionEconomy>();
                if (economy != null && economy.ActiveTask != null)
                {
                    return Cap(answer + F("tradetrip.refuse.busy", Text("tradetrip.what.work")));
                }
                CompanionLogistics logistics = GetComponent<CompanionLogistics>();
                if (logistics != null && logistics.Active)
                {
                    return Cap(answer + F("tradetrip.refuse.busy", Text("tradetrip.what.work")));
                }

                int budgetLeft;
                int coinLimit;
                // The trade right, budget and coin limit read now are copied into the origin as
                // they stand when the trip is accepted.
                bool tradeAllowed = tradeComponent.TradeRight(out budgetLeft, out coinLimit);
                // Home is the companion's position at acceptance, and InPack is handed over as
                // this companion's own inventory counter.
                TradeTripOrigin origin = new TradeTripOrigin
                {
                    Id = NewId(),
                    World = ZNet.instance.GetWorldUID(),
                    Npc = view.GetZDO().GetString("lc_id", ""),
                    Author = body.Commander,
                    AcceptedUtcTicks = DateTime.UtcNow.Ticks,
                    TradeAllowed = tradeAllowed,
                    BudgetLeft = budgetLeft,
                    CoinLimit = coinLimit,
                    InPack = InPack,
                    HomeX = base.transform.position.x,
                    HomeY = base.transform.position.y,
                    HomeZ = base.transform.position.z
                };
                Vector3 camp;
                // The camp point is recorded only when TryCamp resolves it; otherwise CampKnown
                // keeps its initial value.
                if (plan.Trader != null && TryCamp(plan.Trader.Camp, out camp))
                {
                    origin.CampKnown = true;
                    origin.CampX = camp.x;
                    origin.CampY = camp.y;
                    origin.CampZ = camp.z;
                }

                TradeTripRecord opened;
                // Accept picks the outcome and may fill opened; for LimitTooSmall, opened may be
                // null, and then an empty detail is named.
                TradeTripStart start = TradeTripRules.Accept(plan, origin, out opened);
                string name = plan.Trader == null ? "" : plan.Trader.CampName(Russian);
                switch (start)
                {
                    case TradeTripStart.UnknownPlace:
                        return Cap(answer + F("tradetrip.refuse.place", name));
                    case TradeTripStart.LimitTooSmall:
                        return Cap(answer + F("tradetrip.refuse.limit", coinLimit, Name(opened == null ? "" : opened.Detail)));
                    case TradeTripStart.TooBig:
                        return Cap(answer + Text("tradetrip.refuse.big"));
                    case TradeTripStart.NeedsGrant:
                        // A trip that still needs a grant returns the planner's answer unchanged,
                        // with nothing added and no cap.
                        return answer;
                    // The default sits before Started, so any outcome not listed is refused as
                    // invalid.
                    default:
                        return Cap(answer + Text("tradetrip.refuse.invalid"));
                    case TradeTripStart.Started:
                        // The new record is used in memory only after Save confirms the write;
                        // resetting tickAt, the queued message and the cached tick makes the next
                        // Drive step at once from a clean state.
                        if (opened == null || !Save(opened))
                        {
                            return Cap(answer + Text("tradetrip.refuse.save"));
                        }
                        record = opened;
                        tickAt = -100f;
                        pendingSay = "";
                        last = new TradeTripTick();
                        Diag("started " + opened.Id + ": buy " + opened.Item + " for <=" + opened.Price
                            + " at " + opened.Trader + " (" + opened.Camp + ") lines=" + opened.Lines.Count
                            + " takes=" + opened.Takes.Count);
                        return Cap(answer + Text("tradetrip.go"));
                }
            }
            catch (Exception exception)
            {
                // Any exception while starting is logged by its type and answered as an invalid
                // order.
                Diag("start failed: " + exception.GetType().Name);
                return Cap(answer + Text("tradetrip.refuse.invalid"));
            }
        }

        internal bool Cancel()
        {
            if (!Load() || record == null || !record.Open)
            {
                return false;
            }
            // The cached tick is dropped so a walk target from before the cancel is not replayed;
            // the result is the machine's.
            bool moved = TradeTripMachine.Cancel(record, this);
            last = new TradeTripTick();
            Diag("cancelled by the commander");
            return moved;
        }

        internal string Resume()
        {
            // Only a paused trip can be resumed; a failed resume is reported as a save refusal.
            if (!Load() || record == null || record.Phase != TradeTripPhase.Paused)
            {
                return Text("tradetrip.resume.none");
            }
            if (!TradeTripMachine.Resume(record, this))
            {
                return Text("tradetrip.refuse.save");
            }
            // Same reset as on start, so the resumed trip steps on the next Drive.
            tickAt = -100f;
            last = new TradeTripTick();
            Diag("resumed at " + record.Phase);
            return Text("tradetrip.resumed");
        }

        internal string StatusText()
        {
            if (!Load() || record == null)
            {
                return "";
            }
            return TradeTripMachine.Status(record, this);
        }

        // --- driving --------------------------------------------------------------------------

        internal bool Drive(float dt, out Vector3 destination, out float stopDistance, out bool moves, out bool run, out string status)
        {
            // The defaults hold the companion where it stands with a 4 m stop distance and no
            // movement.
            destination = base.transform.position;
            stopDistance = 4f;
            moves = false;
            run = false;
            status = "";
            if (!Load() || record == null || !record.Active)
            {
                return false;
            }
            float now = UnityEngine.Time.unscaledTime;
            // Example: with tickAt at 3.0, calls at 3.1 through 3.4 reuse the cached tick, and the
            // call at 3.5 steps.
            if (now - tickAt >= TickSeconds)
            {
                tickAt = now;
                last = Step();
            }
            // If the step closed the trip or its tick does not own the companion, false lets the
            // caller drive the companion some other way.
            if (!last.Owns || record == null || !record.Active)
            {
                return false;
            }
            status = last.Status;
            // Only a Walk tick sets a destination; any other move returns true with the companion
            // held where it stands.
            if (last.Move == TradeTripMove.Walk)
            {
                destination = new Vector3(last.X, last.Y, last.Z);
                stopDistance = last.Stop;
                moves = true;
                run = last.Run;
            }
            return true;
        }

        private TradeTripTick Step()
        {
            if (record == null)
            {
                return new TradeTripTick();
            }
            // The phase before the step is kept so that transitions can be logged.
            TradeTripPhase before = record.Phase;
            TradeTripTick tick;
            try
            {
                tick = TradeTripMachine.Step(record, this);
            }
            catch (Exception exception)
            {
                // A step that throws is logged, and a fresh tick is returned in place of the
                // machine's.
                Diag("step failed: " + exception.GetType().Name);
                return new TradeTripTick();
            }
            // The queued reload message goes out only once the trip is active; each tick's own
            // message is told every time it has one.
            if (pendingSay.Length > 0 && record.Active)
            {
                body.TellCommander(pendingSay);
                pendingSay = "";
            }
            if (tick.Say.Length > 0)
            {
                body.TellCommander(tick.Say);
            }
            if (record.Phase != before)
            {
                Diag(before + " -> " + record.Phase + (record.Stop == TradeTripStop.None ? "" : " (" + record.Stop + ")")
                    + ": " + tick.Status);
            }
            return tick;
        }

        // A dead companion no longer drives, but an active trip still steps on the owner so the
        // machine sees the death.
        private void Update()
        {
            if (record == null || !record.Active || body == null || !body.IsDead())
            {
                return;
            }
            // Only the owner steps, as in Load; Update relies on the record already cached rather
            // than calling Load.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            last = Step();
        }

        // Where a seller's camp lies: its location icon when the world shows one, otherwise a
        // location of that name with a map pin within PinRadius of it.
        private static bool TryCamp(string camp, out Vector3 point)
        {
            // Returns false, with the zero point, when there is no camp name or no zone system.
            point = Vector3.zero;
            if (string.IsNullOrEmpty(camp) || ZoneSystem.instance == null)
            {
                return false;
            }
            try
            {
                // An exception from the icon lookup is ignored so that the pin search still runs.
                if (ZoneSystem.instance.GetLocationIcon(camp, out point))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // With no minimap, no pin field or no pins, the camp cannot be found.
                List<Minimap.PinData> pins = Minimap.instance == null ? null
                    : Pins?.GetValue(Minimap.instance) as List<Minimap.PinData>;
                if (pins == null || pins.Count == 0)
                {
                    return false;
                }
                int seen = 0;
                foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList())
                {
                    // Bounds the search to 50,000 locations and, for each matching location, to
                    // the first 1,024 pins.
                    if (++seen > 50000)
                    {
                        break;
                    }
                    if ((location.m_location?.m_prefabName ?? "") != camp)
                    {
                        continue;
                    }
                    for (int i = 0; i < pins.Count && i < 1024; i++)
                    {
                        Minimap.PinData pin = pins[i];
                        if (pin == null)
                        {
                            continue;
                        }
                        float dx = pin.m_pos.x - location.m_position.x;
                        float dz = pin.m_pos.z - location.m_position.z;
                        // The test is on the square of the horizontal distance, and height is
                        // ignored: a pin 30 m east and 20 m north gives 900 + 400 = 1300, which is
                        // within 40 x 40 = 1600, so the location's own position is returned.
                        if (dx * dx + dz * dz <= PinRadius * PinRadius)
                        {
                            point = location.m_position;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // --- ITradeTripPort -------------------------------------------------------------------

        public double Now { get { return Time.realtimeSinceStartupAsDouble; } }
        public long UtcTicks { get { return DateTime.UtcNow.Ticks; } }

        // The commander's command revision for this companion; -2 when the view is gone.
        public long CommandRevision
        {
            // Returns -2 when the view is missing, 0 when nothing is stored.
            get { return view == null || !view.IsValid() ? -2L : view.GetZDO().GetLong("lc_last_command", 0L); }
        }

        /// <summary>
        /// A missing body counts as dead.
        /// </summary>
        public bool Dead { get { return body == null || body.IsDead(); } }

        public bool Ready(out string reason)
        {
            reason = "";
            // The checks run in order and the first failure gives the wait reason: ownership, body
            // state, inventory lock, commander, then solo play.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                reason = Text("tradetrip.wait.owner");
                return false;
            }
            if (!body.StateReady || body.PersistenceError || body.Survival.Failed)
            {
                reason = Text("tradetrip.wait.state");
                return false;
            }
            if (body.InventoryMutationLocked)
            {
                reason = Text("tradetrip.wait.journal");
                return false;
            }
            Player commander = Player.m_localPlayer;
            if (commander == null || commander.IsDead() || commander.GetPlayerID() != body.Commander)
            {
                reason = Text("tradetrip.wait.commander");
                return false;
            }
            // The trip waits while any peer connection is open.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
            {
                reason = Text("tradetrip.wait.solo");
                return false;
            }
            return true;
        }

        public bool OtherOrderOpen(out string what)
        {
            what = "";
            CompanionCampaign campaign = GetComponent<CompanionCampaign>();
            // An open campaign is named first; the goal loop is checked only when no campaign is
            // open.
            if (campaign != null && campaign.Open)
            {
                what = Text("tradetrip.what.campaign");
            }
            else
            {
                CompanionGoalLoop goal = GetComponent<CompanionGoalLoop>();
                if (goal != null && goal.Open)
                {
                    what = Text("tradetrip.what.goal");
                }
            }
            return what.Length > 0;
        }

        // Units of a name this companion's own inventory holds now.
        public int InPack(string item)
        {
            // Returns 0 when there is no body or the item name is empty.
            return body == null || string.IsNullOrEmpty(item) ? 0 : TradeInventory.Count(body.GetInventory(), item);
        }

        // A take from the camp chest runs on the campaign's work world.
        private CampaignWorkWorld Work { get { return work ?? (work = new CampaignWorkWorld(body)); } }
        /// <summary>
        /// The work world is created on first use, and all chest-take calls share it.
        /// </summary>
        public bool BeginChestTake(string item, int units, out string reason) { return Work.BeginChestTake(item, units, out reason); }
        public bool ChestTakeRunning { get { return Work.ChestTakeRunning; } }
        public void CancelChestTake() { Work.CancelChestTake(Text("tradetrip.cancelled")); }

        // Travel asks the campaign trip gate, at most once a second for the same task.
        public TradeTripTravel Travel(string taskId, float x, float y, float z, out string text)
        {
            // Asking again for the same task within one second returns the cached answer; a
            // different task id asks the gate at once.
            float now = Time.unscaledTime;
            if (now - travelAskAt >= 1f || travelTask != taskId)
            {
                travelAskAt = now;
                travelTask = taskId ?? "";
                if (gate == null)
                {
                    gate = new CampaignTripGate(body);
                }
                CampaignTripAnswer answer = gate.Begin(travelTask, new CampaignPoint(x, y, z));
                // The answer's text is preferred, with its reason as the fallback.
                travelText = answer.Text.Length > 0 ? answer.Text : answer.Reason;
                // A refusal gives Refused; an allowed trip that needs keep-alive while the gate is
                // not ready to leave gives Prepare; otherwise it gives Go.
                travelAnswer = !answer.Allowed ? TradeTripTravel.Refused
                    : answer.NeedsKeepAlive && !gate.ReadyToLeave() ? TradeTripTravel.Prepare
                    : TradeTripTravel.Go;
            }
            text = travelText;
            return travelAnswer;
        }

        public void EndTravel(string taskId)
        {
            if (gate == null)
            {
                gate = new CampaignTripGate(body);
            }
            gate.End(taskId ?? "");
            // Resetting travelAskAt makes the next Travel call ask the gate fresh.
            travelAskAt = -100f;
        }

        public float DistanceTo(float x, float y, float z)
        {
            // Horizontal distance only: an offset of 3 m in x and 4 m in z gives 5, whatever the
            // heights.
            float dx = base.transform.position.x - x;
            float dz = base.transform.position.z - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Where the commander stands right now, when they are this companion's living commander.
        public bool CommanderPoint(out float x, out float y, out float z)
        {
            Player commander = Player.m_localPlayer;
            x = y = z = 0f;
            // Same commander test as in Ready; on failure the coordinates stay zero.
            if (commander == null || commander.IsDead() || body == null || commander.GetPlayerID() != body.Commander)
            {
                return false;
            }
            Vector3 point = commander.transform.position;
            x = point.x;
            y = point.y;
            z = point.z;
            return true;
        }

        // Whether the merchant is near right now, as the trade component sees it.
        public bool TraderNear(string trader)
        {
            // No trade component means no merchant is near.
            return Trade?.TraderNear(trader) ?? false;
        }

        public bool TradeRight(out int budgetLeft, out int coinLimit)
        {
            budgetLeft = 0;
            coinLimit = 0;
            // Without a trade component, both outputs stay 0 and there is no trade right.
            return Trade != null && Trade.TradeRight(out budgetLeft, out coinLimit);
        }

        public int SellableUnits(string item)
        {
            return Trade == null ? 0 : Trade.SellableUnits(item);
        }

        public bool BeginDeal(TradeTripRecord trip, TradeTripLine line)
        {
            return Trade != null && Trade.BeginErrand(trip, line);
        }

        public TradeTripDeal ReadDeal(string requestId, out int units, out int coins, out TradeStop stop)
        {
            units = 0;
            coins = 0;
            stop = TradeStop.None;
            // Without a trade component, the deal is Unknown and its outputs stay at zero or None.
            return Trade == null ? TradeTripDeal.Unknown : Trade.ReadErrand(requestId, out units, out coins, out stop);
        }

        public string NewId()
        {
            // Format "N" gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public bool Save(TradeTripRecord trip)
        {
            // Only the owner writes the record.
            if (trip == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            try
            {
                byte[] bytes = TradeTripCodec.Encode(trip);
                view.GetZDO().Set("lc_tradetrip_v1", bytes);
                // The write is read back, and success means the stored bytes equal the encoded
                // ones.
                return TradeExecutionRules.Same(bytes, view.GetZDO().GetByteArray("lc_tradetrip_v1", null));
            }
            catch (Exception exception)
            {
                Diag("save failed: " + exception.GetType().Name);
                return false;
            }
        }

        public bool Russian
        {
            // Compares the current language with "ru", ignoring case.
            get { return string.Equals(CompanionLocalization.CurrentLanguage, "ru", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The interface's text lookup maps to the static Text above.
        /// </summary>
        string ITradeTripPort.Text(string key) { return Text(key); }

        public string Name(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            try
            {
                // Tries the trader catalog, then the campaign's names, and strips tags of 1 to 40
                // characters, so "<b>Camp</b>" becomes "Camp"; an empty name or an exception gives
                // back the id.
                string display = TraderCatalog.Display(id, Russian) ?? CompanionCampaign.Name(id);
                return string.IsNullOrEmpty(display) ? id : Regex.Replace(display, @"<[^<>]{1,40}>", "");
            }
            catch (Exception)
            {
                return id;
            }
        }
    }
}
