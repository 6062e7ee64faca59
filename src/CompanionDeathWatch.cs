/*
 * Keeps a rolling record of a living companion's recent state so a death report can name a cause.
 * Once a second, on the owning solo session, Update samples visible enemies, health quarters, low
 * stamina and task changes into Ring. NoteHit logs every hit into Damage and remembers the last
 * creature or player attacker, which RememberedKiller and CaptureThreats expose for a death
 * incident. After death, Update does nothing but retry finishing the retained body, paced by ZDO
 * flags it reads back each time. While the companion is alive, Update also ticks the recovery
 * runner and auto-recovery, and every ten seconds imports open death sites from the commander's
 * ledger into the companion's map as danger places.
 */
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion
{
    /// The bodily half of death reporting: the continuous ring a living
    /// companion keeps so that a death report carries a cause rather than a
    /// sentence -- plus the moment of death and the body's active return.
    ///
    /// Everything here runs on the owner, and a failing sample is swallowed:
    /// a missing diagnostic must cost the player nothing. The pure authority
    /// (Core.Death) owns the what and the why; this file owns the Unity calls.
    public sealed class CompanionDeathWatch : MonoBehaviour
    {
        /// <summary>
        /// Sample runs at most once per this many seconds; the next run is scheduled from the
        /// current time.
        /// </summary>
        internal const float SampleInterval = 1f;
        /// <summary>
        /// Hard cap on the enemy scan radius. ScanThreats uses the smaller of its argument and this
        /// value, and both Sample and CaptureThreats pass exactly this value.
        /// </summary>
        internal const float ThreatRange = 25f;
        /// <summary>
        /// Both are built in Awake around this watch and the body. Update ticks them every frame
        /// while the owner is alive and alone, each inside its own catch.
        /// </summary>
        internal DeathRecoveryRunner Recovery;
        internal DeathAutoRecovery Auto;

        private CompanionHumanoid body;
        private ZNetView view;
        private float nextSample;
        private float nextRetry;
        private float nextImport;
        private bool lowStamina;

        /// <summary>
        /// Timestamped narrative of samples and hits. Entries are added only on change, so a quiet
        /// second adds nothing.
        /// </summary>
        internal readonly DeathEventRing Ring = new DeathEventRing();
        /// <summary>
        /// Receives one Note per hit, with time, source kind, attacker name, damage and range.
        /// </summary>
        internal readonly DeathDamageLog Damage = new DeathDamageLog();
        /// <summary>
        /// Starts at -1 so the first successful scan differs and logs a count. A failed scan (-1)
        /// only updates this field and is never written to the ring.
        /// </summary>
        private int lastThreats = -1;
        /// <summary>
        /// Starts at -1, so the first sample with a positive max health always logs the health.
        /// </summary>
        private int lastHealthBucket = -1;
        private string lastMode = "";
        private string lastStatus = "";
        /// <summary>
        /// Throttles status-only task entries to one per five seconds; a mode change is logged
        /// regardless.
        /// </summary>
        private float nextTaskEvent;
        /// <summary>
        /// Shared by Sample and CaptureThreats. After each scan it holds at most eight visible
        /// enemies, sorted by distance.
        /// </summary>
        private readonly List<DeathThreat> scratch = new List<DeathThreat>(8);
        /// <summary>
        /// Ids of incidents whose sites are already on the map. This set lives only as long as the
        /// component; after a reload, each site is checked again by its place detail.
        /// </summary>
        private readonly HashSet<string> imported = new HashSet<string>(System.StringComparer.Ordinal);
        internal DeathKiller LastAttacker;
        /// <summary>
        /// Negative infinity makes Time.time minus this infinite, so RememberedKiller is null until
        /// the first attributed hit.
        /// </summary>
        internal double LastAttackerAt = double.NegativeInfinity;

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
            // Both helpers keep the body captured here, which may be null if the component is
            // absent; Update refuses to run while body is null.
            Recovery = new DeathRecoveryRunner(this, body);
            Auto = new DeathAutoRecovery(this, body);
        }

        private void Update()
        {
            // Every step below writes owner-side state, so a non-owner or an offline session does
            // nothing.
            if (view == null || !view.IsValid() || body == null || ZNet.instance == null ||
                !view.IsOwner())
            {
                return;
            }
            float now = Time.time;
            if (body.IsDead())
            {
                // The dead branch comes before the peer check, so retries continue even with peers
                // connected. Sampling stops, which freezes the ring at the death.
                RetryRetainedBody(now);
                return;
            }
            // Solo authority only: a host with connected peers stays inert.
            // Checked every update, not once: peers can appear mid-run.
            if (ZNet.instance.GetPeerConnections() != 0)
            {
                return;
            }
            if (now >= nextSample)
            {
                // Scheduling from now rather than from the previous slot means a long frame never
                // causes catch-up samples.
                nextSample = now + SampleInterval;
                Sample(now);
            }
            try
            {
                // Recovery and Auto sit in separate try blocks, so a failure in one does not skip
                // the other.
                Recovery.Tick(now);
            }
            catch (System.Exception exception)
            {
                CompanionDiagnostics.Record(body, "death-recovery-error",
                    exception.GetType().Name + ": " + exception.Message);
                // Contain it: a broken pass is abandoned, not retried every frame.
                Recovery.Abandon("state");
            }
            try
            {
                Auto.Tick(now);
                // Shares the try with Auto.Tick, so an exception there skips the soul tick for
                // that frame.
                body.SoulTick();
            }
            catch (System.Exception exception)
            {
                CompanionDiagnostics.Record(body, "death-auto-error",
                    exception.GetType().Name + ": " + exception.Message);
            }
            // Paces itself at ten seconds, so calling it every frame is cheap.
            ImportDeathSites(now);
        }

        /// Records a hit taken. Never kills, never heals; an exception inside
        /// one must not turn the pending death into a second one.
        internal void NoteHit(HitData hit)
        {
            // A null hit is ignored.
            if (hit == null)
            {
                return;
            }
            try
            {
                // Time.time widened to double, the same clock RememberedKiller compares against.
                double at = Time.time;
                Character attacker = null;
                try
                {
                    // If the attacker cannot be read, the hit is still recorded and Classify works
                    // from the hit type alone.
                    attacker = hit.GetAttacker();
                }
                catch (System.Exception)
                {
                    attacker = null;
                }
                float damage = hit.GetTotalDamage();
                DeathSourceKind source = Classify(hit.m_hitType, attacker);
                // A player attacker is described solely by his name.
                string who = "";
                // Only creature and player sources get a name. Environmental hits leave it empty,
                // and the ring then shows the source kind instead.
                if (attacker != null && (source == DeathSourceKind.Creature ||
                    source == DeathSourceKind.Player))
                {
                    var p = attacker as Player;
                    who = attacker == null ? "" :
                        (source == DeathSourceKind.Player && p != null ? p.GetPlayerName() : LocalizedName(attacker));
                }
                // -1 marks "no attacker", not a distance.
                float range = attacker != null
                    ? Vector3.Distance(transform.position, attacker.transform.position)
                    : -1f;
                Damage.Note(at, source, who, damage, range);
                // Self-hits still reach Damage above but never become the remembered attacker.
                if (attacker != null && attacker != body &&
                    (source == DeathSourceKind.Creature || source == DeathSourceKind.Player))
                {
                    Vector3 p = attacker.transform.position;
                    LastAttacker = new DeathKiller
                    {
                        // Opaque id + display name, never a pair.
                        Prefab = DeathIncident.Clean(Utils.GetPrefabName(attacker.gameObject), 64),
                        Name = who,
                        Boss = attacker.IsBoss(),
                        HasPosition = true,
                        X = p.x, Z = p.z
                    };
                    LastAttackerAt = at;
                }
                // For example, a creature named Boar dealing 12.4 with health read as 30.2 gives
                // "Boar: 12 (HP 30)". Negative health prints as 0.
                Ring.Add(at, DeathEventKind.HitTaken,
                    (who.Length == 0 ? source.ToString() : who) + ": " +
                    Mathf.Round(damage).ToString("0") + " (HP " +
                    Mathf.Max(0f, Mathf.Round(body.GetHealth())).ToString("0") + ")");
            }
            catch (System.Exception exception)
            {
                // Only the exception type is kept, and the hit itself is dropped.
                CompanionDiagnostics.Record(body, "death-watch-error", "hit: " + exception.GetType().Name);
            }
        }

        internal static DeathSourceKind Classify(HitData.HitType type, Character attacker)
        {
            // Listed hit types map directly whatever the attacker is, so PlayerHit gives Player
            // even with no attacker. Only unlisted types look at the attacker: a player gives
            // Player, any other character gives Creature, and none gives Unknown.
            switch (type)
            {
                case HitData.HitType.Fall:
                    return DeathSourceKind.Fall;
                case HitData.HitType.Drowning:
                    return DeathSourceKind.Drowning;
                case HitData.HitType.Burning:
                case HitData.HitType.CinderFire:
                case (HitData.HitType)22:
                case (HitData.HitType)23:
                    return DeathSourceKind.Burning;
                case HitData.HitType.Freezing:
                    return DeathSourceKind.Freezing;
                case HitData.HitType.Poisoned:
                    return DeathSourceKind.Poison;
                case HitData.HitType.Water:
                case HitData.HitType.AshlandsOcean:
                    return DeathSourceKind.Water;
                case HitData.HitType.Smoke:
                    return DeathSourceKind.Smoke;
                case HitData.HitType.Impact:
                case HitData.HitType.Cart:
                case HitData.HitType.Tree:
                case HitData.HitType.Structural:
                case HitData.HitType.Turret:
                case HitData.HitType.Boat:
                case HitData.HitType.Stalagtite:
                case HitData.HitType.Catapult:
                case (HitData.HitType)24:
                    return DeathSourceKind.Structure;
                case HitData.HitType.PlayerHit:
                    return DeathSourceKind.Player;
                case HitData.HitType.EdgeOfWorld:
                case HitData.HitType.Self:
                    return DeathSourceKind.Other;
                default:
                    if (attacker == null)
                    {
                        return DeathSourceKind.Unknown;
                    }
                    return attacker.IsPlayer() ? DeathSourceKind.Player : DeathSourceKind.Creature;
            }
        }

        internal static string LocalizedName(Character character)
        {
            // A null name becomes empty, so localization and truncation always get a string.
            string name = character.m_name ?? "";
            try
            {
                // The result is capped at 48 characters. If Localize throws, the raw name is used
                // under the same cap.
                return DeathIncident.Clean(Localization.instance != null
                    ? Localization.instance.Localize(name) : name, 48);
            }
            catch (System.Exception)
            {
                return DeathIncident.Clean(name, 48);
            }
        }

        /// Up to the nearest 8 visible enemies (the count keeps counting).
        /// The range is capped at ThreatRange.
        internal int ScanThreats(float range, List<DeathThreat> output)
        {
            // The list is cleared even when the scan cannot run, so a caller never reads stale
            // threats. A null list asks for the count only.
            output?.Clear();
            List<Character> all = Character.GetAllCharacters();
            if (all == null || body == null)
            {
                // -1 means no scan, which is distinct from zero enemies.
                return -1;
            }
            // For example, a request for 40 is cut to 25, which gives a squared range of 625.
            float useRange = Mathf.Min(range, ThreatRange);
            float rangeSquared = useRange * useRange;
            Vector3 at = transform.position;
            // Without an eye transform, line of sight starts 1.6 above the companion's position.
            Vector3 eye = body.m_eye != null ? body.m_eye.position : at + Vector3.up * 1.6f;
            // Only colliders on these four layers can block the sight line.
            int mask = LayerMask.GetMask("Default", "terrain", "piece", "static_solid");
            int count = 0;
            for (int index = 0; index < all.Count; index++)
            {
                Character other = all[index];
                if (other == null || other == body || other.IsDead())
                {
                    continue;
                }
                // The squared comparison avoids a square root for every character.
                if ((other.transform.position - at).sqrMagnitude > rangeSquared)
                {
                    continue;
                }
                if (!BaseAI.IsEnemy(body, other))
                {
                    continue;
                }
                if (Physics.Linecast(eye, other.GetCenterPoint(), mask))
                {
                    continue; // not visible
                }
                // The count includes every visible enemy. The list keeps the first eight found in
                // GetAllCharacters order, and sorting happens only afterwards.
                count++;
                if (output == null)
                {
                    continue;
                }
                if (output.Count < 8)
                {
                    Vector3 p = other.transform.position;
                    output.Add(new DeathThreat
                    {
                        Name = LocalizedName(other),
                        DistanceMeters = Vector3.Distance(at, p),
                        X = p.x, Z = p.z
                    });
                }
            }
            // Ascending distance, so index 0 is the nearest of the kept entries.
            output?.Sort((a, b) => a.DistanceMeters.CompareTo(b.DistanceMeters));
            return count;
        }

        /// The last creature or player that hit the body, while that hit is recent enough to
        /// count for the death; null otherwise.
        internal DeathKiller RememberedKiller =>
            Time.time - LastAttackerAt <= DeathDamageLog.WindowSeconds ? LastAttacker : null;

        /// Puts the enemies in sight at the moment of death into the incident: the count
        /// (-1 when the scan could not run) and the nearest ones.
        internal void CaptureThreats(DeathIncident incident, Vector3 position)
        {
            // The count can exceed the listed threats; for example, 11 visible enemies are stored
            // as 11 with at most eight listed. After a failed scan the count is -1 and the list
            // ends up empty.
            incident.VisibleThreatCount = ScanThreats(ThreatRange, scratch);
            incident.Threats.Clear();
            for (int i = 0; i < scratch.Count && i < DeathIncident.MaximumThreats; i++)
                incident.Threats.Add(scratch[i]);
        }

        private void Sample(float now)
        {
            try
            {
                // A threat entry is written only when the count changes.
                int threats = ScanThreats(ThreatRange, scratch);
                if (threats != lastThreats)
                {
                    lastThreats = threats;
                    if (threats >= 0)
                    {
                        // threats > 0 with the scratch list supplied guarantees that scratch[0]
                        // exists.
                        string nearest = threats > 0
                            ? PluginText.F("death.nearest_at_m", scratch[0].Name, Mathf.Round(scratch[0].DistanceMeters).ToString("0"))
                            : "";
                        Ring.Add(now, DeathEventKind.ThreatCount,
                            threats == 0 ? PluginText.T("death.no_visible_enemies") : PluginText.F("death.visible_enemies", threats, nearest));
                    }
                }
                float max = body.GetMaxHealth();
                float health = body.GetHealth();
                // Health quarter: ceil(health/max*4), clamped 0..4. With max 100, health 30 gives
                // 1.2, which rounds up to 2; 0 gives 0; 100 gives 4. An entry is written only when
                // health crosses a quarter boundary. Zero max gives -1 and nothing is logged.
                int bucket = max > 0f ? Mathf.Clamp(Mathf.CeilToInt(health / max * 4f), 0, 4) : -1;
                if (bucket != lastHealthBucket)
                {
                    lastHealthBucket = bucket;
                    if (bucket >= 0)
                    {
                        Ring.Add(now, DeathEventKind.Notice,
                            PluginText.F("death.health", Mathf.Round(health).ToString("0"), Mathf.Round(max).ToString("0")));
                    }
                }
                // Low means under 25% of max stamina; zero max counts as not low. Both directions
                // of the change are logged.
                bool low = body.GetMaxStamina() > 0f && body.Stamina / body.GetMaxStamina() < 0.25f;
                if (low != lowStamina)
                {
                    lowStamina = low;
                    Ring.Add(now, DeathEventKind.Notice,
                        low ? PluginText.T("death.stamina_below_25") : PluginText.T("death.stamina_restored_above_25"));
                }
                string mode = body.Mode.ToString();
                string status = body.Status ?? "";
                // A suppressed status change is not lost: if the status still differs once the
                // five seconds pass, it is logged then.
                if (mode != lastMode || (status != lastStatus && now >= nextTaskEvent))
                {
                    lastMode = mode;
                    lastStatus = status;
                    nextTaskEvent = now + 5f; // status flaps; the ring is for meaning
                    // The status text is cut to 100 characters before entering the ring.
                    Ring.Add(now, DeathEventKind.Task, PluginText.F("death.mode", mode, DeathIncident.Clean(status, 100)));
                }
            }
            catch (System.Exception exception)
            {
                CompanionDiagnostics.Record(body, "death-watch-error", "sample: " + exception.GetType().Name);
            }
        }

        /// A failed deposit is retried here, stepped and bounded -- never a
        /// hot loop, never abandoned. The flags are read back every time so a
        /// handoff finishes on the new owner.
        private void RetryRetainedBody(float now)
        {
            if (now < nextRetry)
            {
                return;
            }
            // Update's guard has already confirmed the view is valid, so the ZDO is present here.
            ZDO zdo = view.GetZDO();
            bool ledgerPending = zdo.GetBool(DeathKeys.LedgerPendingKey, false);
            bool retained = zdo.GetBool(DeathKeys.RetainedKey, false);
            // Archived, or nothing left to finish: poll again in two seconds without counting an
            // attempt.
            if (zdo.GetBool(DeathKeys.ArchivedKey, false) || (!ledgerPending && !retained))
            {
                nextRetry = now + 2f;
                return;
            }
            // A pending ledger write retries every two seconds. Otherwise the wait comes from the
            // attempt count, which rises with each retry.
            float wait = ledgerPending
                ? 2f
                : (float)DeathHoldRules.RetryDelaySeconds(body.DeathRetryAttempts);
            nextRetry = now + wait;
            // The attempt is counted before the finish runs, so an attempt that throws still moves
            // the next delay along.
            body.DeathRetryAttempts++;
            body.RetryDeathFinish();
        }

        // ---- death-site envelopes, imported as geography ------

        private void ImportDeathSites(float now)
        {
            if (now < nextImport)
            {
                return;
            }
            // Set before every early return, so unmet preconditions also wait ten seconds.
            nextImport = now + 10f; // never per frame
            var map = GetComponent<CompanionMap>();
            if (map == null || map.Places == null || ZNet.instance == null || body.Commander == 0L)
            {
                return;
            }
            long world = ZNet.instance.GetWorldUID();
            // The store only reports Available on the client whose local player is this commander,
            // so other machines return here.
            var store = new ProfileDeathLedgerStore(world, body.Commander);
            DeathLedger ledger;
            List<PlaceSighting> sightings;
            List<string> imports;
            string error;
            if (!store.Available || !DeathRecorder.TryLoad(store, world, body.Commander,
                out ledger, out error) || ledger == null)
            {
                return; // absent history is not a lie
            }
            sightings = new List<PlaceSighting>();
            imports = new List<string>();
            foreach (DeathIncident incident in ledger.Incidents)
            {
                // Closed incidents and ones already handled are skipped.
                if (!incident.IsOpen || imported.Contains(incident.Id))
                {
                    continue;
                }
                // The place detail ties a map place to its incident through the first eight
                // characters of the id.
                string detail = "DeathSite_" + incident.Id.Substring(0, 8);
                // Recorded even when the place already exists, so such incidents are marked
                // imported below.
                imports.Add(incident.Id);
                if (System.Linq.Enumerable.Any(map.Places.Places,
                    place => place.Detail == detail))
                {
                    continue; // the durable place already exists
                }
                sightings.Add(new PlaceSighting
                {
                    Kind = ObservedPlaceKind.Danger,
                    Detail = detail,
                    X = incident.X, Y = incident.Y, Z = incident.Z,
                    Quantity = System.Math.Max(1, incident.VisibleThreatCount),
                    Condition = ObservedPlaceCondition.Present,
                    Loaded = false,
                    Visible = false
                });
            }
            // Only mark imported when the authority accepted: a place cap must
            // not hide a site from the player forever.
            if (sightings.Count == 0 || map.ReceivePlayerPlaces(sightings) == sightings.Count)
            {
                // All or nothing: when the map accepts fewer sightings than were sent, no id is
                // marked, and the whole batch is offered again on the next pass.
                foreach (string id in imports)
                {
                    imported.Add(id);
                }
            }
        }
    }
}
