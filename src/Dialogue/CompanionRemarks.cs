/*
 * Drives a companion's unprompted remarks, once a second on the owning client and only while there
 * are no peer connections. Each step builds a snapshot of facts: health, ranged weapon and ammo,
 * night, defeated bosses, observed dungeon entrances and whether the commander is near enough to
 * hear. It hands that snapshot to a rate-limited remark engine. Boss defeats returned by the
 * engine's Poll are written into dialogue memory, then TryNext picks at most one remark to tell
 * the commander. Settings are bound once in the static Initialize and shared by all companions,
 * while the engine and the reused lists belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>
    /// Small talk on its own: a rare line while travelling about what just happened -- hurt,
    /// low or out of arrows, a boss beaten, night falling, a crypt or cave seen. Remarks are
    /// rate-limited and can be switched off per companion by the player.
    /// Owner only.
    /// </summary>
    public sealed class CompanionRemarks : MonoBehaviour
    {
        /// <summary>
        /// Reads as true until Initialize has bound the entry, so remarks are on by default.
        /// </summary>
        internal static bool ConfigEnabled => enabledEntry == null || enabledEntry.Value;

        internal static void Initialize(ConfigFile config)
        {
            if (config == null) throw new ArgumentNullException("config");

            // The bound entries are static, so every companion reads the same values.
            enabledEntry = config.Bind("Remarks", "Enabled", true,
                "The companion makes short remarks on its own at key moments: badly hurt, arrows running low or out, a boss beaten, night falling, a crypt or cave seen. Rate-limited; the player can also say 'помолчи' / 'не докладывай' (saved per companion).");
            gapEntry = config.Bind("Remarks", "MinGapSeconds", 20f,
                new ConfigDescription("Minimum seconds between two remarks (5..600).", new AcceptableValueRange<float>(5f, 600f)));
            windowEntry = config.Bind("Remarks", "MaxPerTenMinutes", 6,
                new ConfigDescription("At most this many ordinary remarks in ten minutes; being badly hurt, out of ammo and a beaten boss are always said (1..30).", new AcceptableValueRange<int>(1, 30)));
            nearEntry = config.Bind("Remarks", "NearPlayerMeters", 40f,
                new ConfigDescription("Remarks are made only while the commander is this close (5..200 m); far away the radio alerts speak instead.", new AcceptableValueRange<float>(5f, 200f)));
        }

        private void Awake()
        {
            // Both components are looked up on this GameObject; if either is missing, Update
            // returns before doing anything.
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (view == null || body == null || !view.IsValid()) return;
            // Losing ownership clears the flag so that regaining it later is detected.
            if (!view.IsOwner())
            {
                wasOwner = false;
                return;
            }
            if (!wasOwner)
            {
                wasOwner = true;
                // Fresh ownership starts the engine from an empty state rather than from whatever
                // it held in an earlier ownership period.
                engine.Clear();
            }
            // Remarks are made only when the network reports zero peer connections.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return;
            timer += Time.deltaTime;
            // Frame times add up until one second has passed, for example 0.6 + 0.5 = 1.1; the
            // timer then resets to zero and the 0.1 left over is dropped.
            if (timer < 1f) return;
            timer = 0f;
            try
            {
                Step();
            }
            catch (Exception exception)
            {
                // Failures are recorded instead of thrown, so the next tick runs normally.
                CompanionDiagnostics.Record(body, "remark-error", exception.GetType().Name + ": " + exception.Message);
            }
        }

        private void Step()
        {
            var policy = this.engine.Policy;
            // These fallbacks match the Bind defaults and apply when Initialize has not run.
            policy.MinGapSeconds = gapEntry != null ? gapEntry.Value : 20f;
            policy.MaxPerWindow = windowEntry != null ? windowEntry.Value : 6;
            policy.Normalized();

            var facts = Facts();
            double now = Time.unscaledTimeAsDouble;

            // Poll's results are used here only to store boss defeats as memories; the remark that
            // is spoken comes separately from TryNext.
            foreach (CompanionRemark remark in engine.Poll(in facts, now))
            {
                if (remark.Kind == CompanionRemarkKind.BossDefeated) Remember(remark);
            }

            CompanionRemark chosen;
            if (!engine.TryNext(in facts, now, out chosen)) return;
            string line = CompanionRemarkRules.Text(chosen,
                CompanionTalkAdapter.T,
                CompanionTalkAdapter.Russian);
            // Empty text means there is nothing to say for this remark, so nothing is told and
            // nothing is logged.
            if (line.Length == 0) return;
            body.TellCommander(line);
            CompanionDiagnostics.Record(body, "remark",
                "kind=" + chosen.Kind + "; said=" + engine.Said + "; dropped=" + engine.Dropped);
        }

        private CompanionRemarkFacts Facts()
        {
            var body = this.body;
            var player = Player.m_localPlayer;
            bool alive = !body.IsDead();
            // Deliverable needs all of these: the companion is alive, the local player exists and
            // is alive, the player's ID is the companion's non-zero commander, the player is
            // within NearPlayerMeters (40 m if unbound), and no conversation with this companion
            // is open.
            bool deliverable = alive && player != null && !player.IsDead()
                && body.Commander != 0 && player.GetPlayerID() == body.Commander
                && Vector3.Distance(base.transform.position, player.transform.position) <= (nearEntry != null ? nearEntry.Value : 40f)
                && !Plugin.IsConversationOpenFor(body);

            // Because && binds tighter than ||, Muted is true when remarks are disabled in config,
            // or when a reports component exists and the player has turned reports off; without
            // that component only the config decides.
            var reports = GetComponent<CompanionReports>();
            // HealthFraction is health over max health, so 30 of 120 gives 0.25; a max of zero
            // gives 1.
            var facts = new CompanionRemarkFacts
            {
                Alive = alive,
                Deliverable = deliverable,
                Muted = !ConfigEnabled || reports != null && !reports.PlayerAllowsReports,
                HealthFraction = body.GetMaxHealth() > 0f ? body.GetHealth() / body.GetMaxHealth() : 1f,
                AlertsCoverHealth = RemoteTalkSettings.AlertLevel != RemoteAlertLevel.Off
            };

            var inventory = body.GetInventory();
            if (inventory != null)
            {
                // A new scratch list is created on every step and only passed to ReadRanged.
                var scratch = new List<TalkStack>();
                string weapon;
                bool crossbow;
                int ammo;
                CompanionTalkAdapter.ReadRanged(inventory, out weapon, out crossbow, out ammo, scratch);
                // A ranged weapon counts as present when ReadRanged returns a non-empty weapon
                // name.
                facts.HasRanged = weapon.Length > 0;
                facts.RangedIsCrossbow = crossbow;
                facts.Ammo = ammo;
            }

            if (EnvMan.instance != null)
            {
                facts.NightKnown = true;
                facts.Night = EnvMan.IsNight();
            }

            // The same list is reused every step; it is assigned to the facts only when the zone
            // system exists.
            defeated.Clear();
            if (ZoneSystem.instance != null)
            {
                CompanionTalkAdapter.DefeatedKeys(defeated);
                facts.DefeatedKeys = defeated;
            }
            facts.Entrances = Entrances(player);
            return facts;
        }

        /// <summary>Unbeaten, NPC-observed crypts and caves the companion found itself, as the commander sees them.</summary>
        private IReadOnlyList<RemarkPlace> Entrances(Player player)
        {
            // Returns null when the companion has no map or place book.
            var map = GetComponent<CompanionMap>();
            var book = map == null ? null : map.Places;
            if (book == null) return null;
            this.entrances.Clear();
            // Distances are measured from the player, or from the companion when there is no local
            // player.
            Vector3 here = player != null ? player.transform.position : base.transform.position;
            foreach (ObservedPlace place in book.Places)
            {
                // Only dungeon entrances observed by an NPC whose condition is not Gone are kept.
                if (place == null || place.Kind != ObservedPlaceKind.DungeonEntrance || place.Source != ObservedPlaceSource.ObservedByNpc
                    || place.Condition == ObservedPlaceCondition.Gone) continue;
                var subkind = MapMarkerRules.ClassifyEntrance(place.Detail);
                // The distance is taken in the horizontal plane only, so dx 30 and dz 40 give 50
                // m.
                float dx = place.X - here.x, dz = place.Z - here.z;
                this.entrances.Add(new RemarkPlace(
                    place.Id.ToString(CultureInfo.InvariantCulture), subkind,
                    Mathf.Sqrt(dx * dx + dz * dz),
                    RemoteTalkRules.Compass(dx, dz, CompanionTalkAdapter.Russian)));
            }
            // This returns the reused field, so each call overwrites the list handed out by the
            // previous one.
            return this.entrances;
        }

        /// <summary>Writes a just-heard boss down as a memory.</summary>
        private void Remember(CompanionRemark remark)
        {
            try
            {
                var dialogue = GetComponent<CompanionDialogue>();
                // Without a dialogue component or a commander, nothing is written.
                if (dialogue == null || body == null || body.Commander == 0) return;
                string title = remark.Detail;
                // The boss key is matched case-insensitively to a chain step's Russian name; with
                // no match, the raw key is used as the title.
                foreach (BossChainStep step in BossChainData.Steps)
                {
                    if (String.Equals(step.DefeatKey, remark.Detail, StringComparison.OrdinalIgnoreCase))
                    {
                        title = step.NameRu;
                        break;
                    }
                }
                // The event key is built from the boss key, so each boss has one stable memory id.
                dialogue.RecordVerifiedGameEvent(
                    "talk-boss-" + remark.Detail,
                    MemoryGameEvent.WorkCompleted,
                    body.Commander,
                    DialogueLiveText.Format("dlg.remark.boss_down", title));
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "remark-error", "memory " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Holds the rate-limit and said/dropped counters; cleared whenever this client takes
        /// ownership.
        /// </summary>
        private readonly CompanionRemarkEngine engine = new CompanionRemarkEngine();
        private readonly List<string> defeated = new List<string>();
        private readonly List<RemarkPlace> entrances = new List<RemarkPlace>();
        private static ConfigEntry<bool> enabledEntry;
        private static ConfigEntry<float> gapEntry;
        private static ConfigEntry<float> nearEntry;
        private static ConfigEntry<int> windowEntry;
        private CompanionHumanoid body;
        private ZNetView view;
        private float timer;
        private bool wasOwner;
    }
}
