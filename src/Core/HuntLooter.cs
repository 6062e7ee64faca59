using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Collects the wanted drops of one kill, then stops and lets the normal campaign resume.
    ///
    /// Whether a pickup counted is recorded when the host <em>confirms</em> it
    /// (<see cref="HuntPickupResult.Taken"/>), not when it is merely attempted.
    /// </summary>
    public sealed class HuntLooter
    {
        /// <summary>How often a drop the host refused is asked again, before the looter gives it up.</summary>
        public const int MaximumAttemptsPerDrop = 3;

        /// <summary>
        /// The shortest time after Begin before the looter may finish empty-handed. It is also the
        /// floor of the first drop wait.
        /// </summary>
        public const double SettleSeconds = 2;
        /// <summary>
        /// How long one drop may stay impossible to pick up before the looter gives the rest up
        /// rather than hanging there.
        /// </summary>
        public const double DeferredPickupSeconds = 8;
        /// <summary>
        /// Added to the corpse's forecast delay. It also keeps the settle time ahead of now while
        /// the corpse still holds loot.
        /// </summary>
        public const double DropMarginSeconds = 2;

        /// <summary>
        /// How near the corpse the pause stands while it waits for the drops to appear.
        /// </summary>
        public const float WaitStandOffMeters = 2.5f;
        /// <summary>
        /// How long a corpse may be gone with none of its drops seen before the pause ends as
        /// empty-handed.
        /// </summary>
        public const double GoneCorpseSeconds = 6;

        /// <summary>
        /// How often the thorough search may run while nothing has been seen.
        /// </summary>
        public const double ThoroughPeriodSeconds = 0.5;

        /// <summary>
        /// The thorough search reaches past the nominal radius.
        /// </summary>
        public const float ThoroughReachFactor = 1.5f;

        /// <summary>Where a corpse is probably still lying even if it has since been cleaned up.</summary>
        public const float OriginProbeMeters = 3f;

        private readonly HuntPolicy policy;
        private readonly HuntDropLedger ledger;
        private readonly HashSet<string> items = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Pickup attempts per drop Id. A drop reaching MaximumAttemptsPerDrop is no longer
        /// selected.
        /// </summary>
        private readonly Dictionary<int, int> attempts = new Dictionary<int, int>();
        private readonly List<HuntDropSighting> raw = new List<HuntDropSighting>(16);
        /// <summary>
        /// Drop Ids already counted in the current look, so the centre and origin probes never
        /// count one drop twice.
        /// </summary>
        private readonly HashSet<int> seenIds = new HashSet<int>();
        private CampaignPoint center;
        private CampaignPoint origin;
        private double until;
        private double settleUntil;
        private double begunAt;
        private double dropWaitUntil;
        private double nextThoroughAt;
        /// <summary>
        /// NaN while no pickup is being deferred.
        /// </summary>
        private double deferredSince = double.NaN;
        /// <summary>
        /// NaN until the corpse is first found gone.
        /// </summary>
        private double corpseGoneAt = double.NaN;
        private bool active;
        private bool sawDrop;
        private bool corpseSeen;
        /// <summary>
        /// Set once a thorough look has found something. Later steps keep looking thoroughly until
        /// such a look throws.
        /// </summary>
        private bool blind;
        private int thoroughSearches;
        private int thoroughFinds;
        private string searchNote = "";
        private string thoroughFailure = "";

        public string Detail { get; private set; } = "";
        public int Pending { get; private set; }
        public bool Active { get { return active; } }
        public bool Waiting { get; private set; }

        /// <summary>
        /// Units the host <em>confirmed</em> from the most recent pickup attempt, 0 on any step
        /// without one.
        /// </summary>
        public int LastUnits { get; private set; }
        /// <summary>Where the kill happened; the search stays around it.</summary>
        public CampaignPoint Center { get { return center; } }
        public int ThoroughSearches { get { return thoroughSearches; } }
        public int ThoroughFinds { get { return thoroughFinds; } }

        /// <summary>
        /// Returns a copy, so the caller cannot change the wanted set.
        /// </summary>
        public string[] ItemIds()
        {
            var ids = new string[items.Count];
            items.CopyTo(ids);
            return ids;
        }

        public HuntLooter(HuntPolicy policy, HuntDropLedger ledger)
        {
            this.policy = policy ?? throw new ArgumentNullException("policy");
            this.ledger = ledger ?? throw new ArgumentNullException("ledger");
        }

        public void Reset()
        {
            active = false;
            sawDrop = false;
            corpseSeen = false;
            blind = false;
            Waiting = false;
            items.Clear();
            attempts.Clear();
            deferredSince = double.NaN;
            corpseGoneAt = double.NaN;
            nextThoroughAt = 0;
            raw.Clear();
            seenIds.Clear();
            Pending = 0;
            Detail = "";
            LastUnits = 0;
            thoroughSearches = thoroughFinds = 0;
            searchNote = "";
            thoroughFailure = "";
            // Begin sets center again, and origin stays Unknown until Begin.
            origin = CampaignPoint.Unknown;
        }

        /// <summary>
        /// tableItems must not be null; null or empty ids in it are dropped. The window lasts at
        /// least 5 s, and the first drop wait at least SettleSeconds. For example, a window of 3
        /// gives until = now + 5.
        /// </summary>
        public void Begin(CampaignPoint where, double now, IEnumerable<string> tableItems, double windowSeconds)
        {
            Reset();
            center = where;
            origin = where;
            active = true;
            foreach (var id in tableItems)
                if (!string.IsNullOrEmpty(id)) items.Add(id);
            begunAt = now;
            until = now + Math.Max(5, windowSeconds);
            settleUntil = now + SettleSeconds;
            dropWaitUntil = now + Math.Max(SettleSeconds, policy.DropWaitSeconds);
        }

        /// <summary>
        /// One step of the errand: walk to and pick up the nearest identified wanted drop, or
        /// finish. Finishing is the whole point — the caller goes back to the campaign.
        /// </summary>
        public HuntLootState Step(IHuntLootWorld world, double now)
        {
            // Cleared first, so it only ever reflects this step's pickup.
            LastUnits = 0;
            if (!active) return HuntLootState.Idle;
            if (blind)
            {
                // When the thorough look throws, the same step falls back to a normal look.
                if (!TryObserveThoroughly(world)) { blind = false; Observe(world, false); }
            }
            else Observe(world, false);
            var select = new HuntDropSighting();
            var pending = 0;
            var found = Select(ref select, ref pending);
            var forecast = new HuntLootForecast();
            if (!found)
            {
                forecast = Forecast(world);
                // A thorough search runs only when the world can search and no drop has ever been
                // seen. It is also rate-limited and skipped while a forecast expects more loot.
                if (!blind && world is IHuntLootSearch && !sawDrop && now >= nextThoroughAt)
                {
                    if (!forecast.Known || forecast.Pending == 0)
                    {
                        // Whether it finds anything, a thorough search has answered this
                        // situation; asking again the very next step repeats the same search.
                        nextThoroughAt = now + ThoroughPeriodSeconds;
                        thoroughSearches += 1;
                        if (TryObserveThoroughly(world))
                        {
                            found = Select(ref select, ref pending);
                            if (found) { thoroughFinds += 1; blind = true; }
                        }
                    }
                }
            }
            Pending = pending;
            if (!found) return NothingToPick(world, now, forecast);
            Waiting = false;
            // The loot window is checked only while something is in sight. With nothing in sight,
            // NothingToPick decides when to finish.
            if (now >= until)
            {
                active = false;
                Detail = "loot window over; " + Pending + " drop(s) left on the ground";
                return HuntLootState.Finished;
            }
            if (select.Distance > policy.PickupReach)
            {
                // Stops at 70% of reach, so the drop is within reach on arrival.
                world.MoveTo(select.Point, policy.PickupReach * 0.7f, false);
                Detail = "walking to " + select.Item + " on the ground (" + HuntText.F1(select.Distance) + " m)";
                return HuntLootState.Working;
            }
            world.StopMoving();
            // The errand ends once the host has declined even to attempt a pickup for
            // DeferredPickupSeconds in a row.
            if (!double.IsNaN(deferredSince) && now - deferredSince >= DeferredPickupSeconds)
            {
                active = false;
                Waiting = false;
                Detail = "the stock pickup could not be made for " + HuntText.F0((float)DeferredPickupSeconds)
                    + " s; " + Pending + " drop(s) left on the ground";
                return HuntLootState.Finished;
            }
            int used;
            attempts.TryGetValue(select.Id, out used);
            var result = world.Pickup(select.Id);
            // An actual attempt clears the deferral. A non-attempt starts the deferral clock only
            // once, so it keeps running.
            if (result.Attempted)
            {
                used += 1;
                attempts[select.Id] = used;
                deferredSince = double.NaN;
            }
            else if (double.IsNaN(deferredSince)) deferredSince = now;
            // Only units the ledger confirms count, not the attempt itself.
            var units = ledger.RecordPickup(result);
            LastUnits = units;
            // A full inventory ends the errand only when nothing was taken. A partial pickup keeps
            // going.
            if (result.NoRoom && units == 0)
            {
                active = false;
                Waiting = false;
                Detail = "no room in the inventory for " + select.Item;
                return HuntLootState.NoRoom;
            }
            Detail = units > 0 ? "picked up " + units + " " + select.Item
                : result.Attempted ? "pickup of " + select.Item + " not confirmed"
                    + " (try " + used + "/" + MaximumAttemptsPerDrop + ")"
                : "waiting to pick up " + select.Item + " ("
                    + (string.IsNullOrEmpty(result.Reason) ? "not possible yet" : result.Reason) + ")";
            return HuntLootState.Working;
        }

        private void Observe(IHuntLootWorld world, bool thorough)
        {
            // Each look starts empty, so Select counts only what this look saw.
            raw.Clear();
            seenIds.Clear();
            // The thorough radius is 1.5 times LootRadius, capped at 30 m. For example, 12 m gives
            // 18 m, and 25 m gives 30 m.
            var radius = thorough
                ? Math.Min(30f, policy.LootRadius * ThoroughReachFactor)
                : policy.LootRadius;
            ObserveAround(world, center, radius, thorough);
            // The centre may have moved to the corpse; the place of the kill is looked at too.
            if (origin.Known && (!center.Known || origin.DistanceTo(center) > HuntLooter.OriginProbeMeters))
                ObserveAround(world, origin, radius, thorough);
        }

        private bool TryObserveThoroughly(IHuntLootWorld world)
        {
            try { Observe(world, true); return true; }
            catch (Exception ex)
            {
                // The up-to-date fact is a failure, not the result of the previous look.
                raw.Clear();
                thoroughFailure = "the thorough search failed: " + ex.GetType().Name;
                return false;
            }
        }

        private void ObserveAround(IHuntLootWorld world, CampaignPoint point, float radius, bool thorough)
        {
            var searching = world as IHuntLootSearch;
            if (searching != null)
            {
                searching.ObserveWanted(point, radius, items, thorough, raw);
                // An unreadable note leaves an empty note, not the previous one.
                try { searchNote = searching.LastSearchNote ?? ""; }
                catch (Exception) { searchNote = ""; }
            }
            else world.ObserveDrops(point, radius, raw);
        }

        /// <summary>
        /// Tallies the wanted, unspent drops of the reads taken so far and reports the nearest.
        /// </summary>
        private bool Select(ref HuntDropSighting nearest, ref int pending)
        {
            // Invalid, unwanted and already counted sightings are skipped. A drop tried
            // MaximumAttemptsPerDrop times still marks sawDrop but is neither pending nor
            // selected. Pending is added to the caller's count.
            var any = false;
            for (var i = 0; i < raw.Count; i++)
            {
                var sight = raw[i];
                if (!sight.Valid || !items.Contains(sight.Item) || !seenIds.Add(sight.Id)) continue;
                sawDrop = true;
                int tries;
                if (attempts.TryGetValue(sight.Id, out tries)
                    && tries >= HuntLooter.MaximumAttemptsPerDrop) continue;
                pending += 1;
                if (!any || sight.Distance < nearest.Distance) { nearest = sight; any = true; }
            }
            return any;
        }

        /// <summary>Asks the world, if it can tell, whether the corpse still has loot to come.</summary>
        private HuntLootForecast Forecast(IHuntLootWorld world)
        {
            // The default forecast is not Known. That is also the result when the world cannot
            // forecast or the forecast throws.
            var forecast = new HuntLootForecast();
            var branching = world as IHuntLootForecast;
            if (branching == null) return forecast;
            try { forecast = branching.ForecastLoot(center, policy.LootRadius); }
            catch (Exception) { forecast = new HuntLootForecast(); }
            return forecast;
        }

        /// <summary>
        /// Nothing wanted within reach of the last look.
        /// </summary>
        private HuntLootState NothingToPick(IHuntLootWorld world, double now, HuntLootForecast forecast)
        {
            // The corpse still holds loot. The wait runs to the forecast delay plus
            // DropMarginSeconds, at most DropWaitMaxSeconds after Begin, and never shortens an
            // earlier wait. For example, a 4 s delay with a 10 s maximum waits until begunAt + 6.
            if (forecast.Known && forecast.Pending > 0)
            {
                corpseSeen = true;
                corpseGoneAt = double.NaN;
                // The drops appear at the body.
                if (forecast.Point.Known) center = forecast.Point;
                if (forecast.DelaySeconds > 0 && !float.IsNaN(forecast.DelaySeconds)
                    && !float.IsInfinity(forecast.DelaySeconds))
                    dropWaitUntil = Math.Max(dropWaitUntil,
                        begunAt + Math.Min(policy.DropWaitMaxSeconds, forecast.DelaySeconds + DropMarginSeconds));
                // When the corpse empties, the finish still waits at least DropMarginSeconds for
                // the drops to show.
                settleUntil = Math.Max(settleUntil, now + DropMarginSeconds);
                if (now < dropWaitUntil)
                {
                    Waiting = true;
                    // Wait near the body rather than on it.
                    if (forecast.Point.Known) world.MoveTo(forecast.Point, WaitStandOffMeters, false);
                    Detail = "waiting for the corpse to drop its loot (" + HuntText.F0((float)Math.Max(0, dropWaitUntil - now)) + " s at most)";
                    return HuntLootState.Working;
                }
                Waiting = false;
                active = false;
                // Ended on the clock, not on knowing: the corpse was still there when this finished.
                Detail = "the corpse still held its loot after " + HuntText.F0((float)(now - begunAt))
                    + " s; nothing dropped within " + HuntText.F0(policy.LootRadius) + " m" + SearchSuffix();
                return HuntLootState.Finished;
            }
            if (forecast.Known && corpseSeen && !sawDrop)
            {
                // The corpse is gone before any of its drops was seen; wait a little, then give up.
                if (double.IsNaN(corpseGoneAt)) corpseGoneAt = now;
                // The wait runs GoneCorpseSeconds from the first step the corpse was found gone,
                // but never ends before the settle time.
                var gone = Math.Max(corpseGoneAt + GoneCorpseSeconds, settleUntil);
                if (now < gone)
                {
                    Waiting = true;
                    Detail = "the corpse is gone, waiting for its drops to show ("
                        + HuntText.F0((float)Math.Max(0, gone - now)) + " s at most)";
                    return HuntLootState.Working;
                }
                Waiting = false;
                active = false;
                Detail = "the corpse was gone for " + HuntText.F0((float)(now - corpseGoneAt))
                    + " s and none of its drops was seen within " + HuntText.F0(policy.LootRadius)
                    + " m" + SearchSuffix();
                return HuntLootState.Finished;
            }
            // Without a forecast, the looter waits until dropWaitUntil only while no drop has ever
            // been seen.
            if (!forecast.Known && !sawDrop && now < dropWaitUntil)
            {
                Waiting = true;
                Detail = "waiting for the drops to appear (" + HuntText.F0((float)Math.Max(0, dropWaitUntil - now)) + " s at most)";
                return HuntLootState.Working;
            }
            if (now < settleUntil)
            {
                Waiting = true;
                Detail = "waiting for the drops to appear";
                return HuntLootState.Working;
            }
            Waiting = false;
            active = false;
            Detail = "no more drops of this kill within " + HuntText.F0(policy.LootRadius) + " m"
                + (sawDrop ? "" : "" + SearchSuffix());
            return HuntLootState.Finished;
        }

        /// <summary>
        /// Joins the search note, the thorough counts and the last thorough failure, or returns ""
        /// when there are none.
        /// </summary>
        private string SearchSuffix()
        {
            var note = searchNote.Length > 0 ? searchNote : "";
            if (thoroughSearches > 0)
                note = (note.Length > 0 ? note + "; " : "") + thoroughSearches + " thorough search(es), "
                    + thoroughFinds + " found";
            if (thoroughFailure.Length > 0) note = (note.Length > 0 ? note + "; " : "") + thoroughFailure;
            return note.Length > 0 ? " [" + note + "]" : "";
        }
    }
}
