/*
 * Keeps the learned preferences for one world, NPC and player as at most 64 topic-and-key rows,
 * and admits each change through an operation ID. Observe and Correct validate the input, drop
 * replays and enforce non-decreasing ticks above the forget floor, then update a row or keep an
 * earlier correction. Forget, ForgetAll and ApplyControl remove rows and raise the floor, so older
 * observations are refused afterward. Every accepted call ends in Remember, which records the ID,
 * moves LastInputTicks and bumps Revision. Suggest reads a decayed row, and Restore loads
 * persisted state into a newly built book.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>One player's bounded, local learning aggregate for one NPC.</summary>
    public sealed class LearningBook
    {
        /// <summary>
        /// Holds at most MaximumPreferences rows, and no two rows share a topic and key because
        /// Observe looks a row up before it adds one.
        /// </summary>
        private readonly List<LearningPreference> entries = new List<LearningPreference>();
        /// <summary>
        /// Operation and control IDs in admission order, oldest first. Remember trims this list to
        /// MaximumReplayIds, so an ID older than that window counts as new again.
        /// </summary>
        private readonly List<string> replayIds = new List<string>();

        /// <summary>Initializes a new local learning aggregate.</summary>
        public LearningBook(long worldUid, string npcId, long playerId)
        {
            if (worldUid == 0 || playerId == 0 || !LearningRules.Text(npcId, LearningRules.MaximumKeyCharacters))
            {
                throw new ArgumentException("Invalid learning identity");
            }
            this.WorldUid = worldUid;
            this.NpcId = npcId;
            this.PlayerId = playerId;
        }

        /// <summary>Gets the stable world UID.</summary>
        public long WorldUid { get; }

        /// <summary>Gets the persistent NPC identifier.</summary>
        public string NpcId { get; }

        /// <summary>Gets the stable player UID.</summary>
        public long PlayerId { get; }

        /// <summary>Gets the monotonic aggregate revision.</summary>
        public long Revision { get; private set; }

        /// <summary>Gets the lifetime count of bounded evictions.</summary>
        public long EvictedTotal { get; private set; }

        /// <summary>Gets the newest accepted timestamp.</summary>
        public long LastInputTicks { get; private set; }

        /// <summary>Gets observations at or before this timestamp as forgotten.</summary>
        public long ObservationFloorTicks { get; private set; } = -1;

        /// <summary>Gets deterministic copies in contract order.</summary>
        public IReadOnlyList<LearningPreference> Preferences
        {
            get
            {
                // Returns copies, so callers cannot change stored rows. The copies are sorted by
                // topic value, then by ordinal key; LearningCodec writes rows in this order and
                // requires it when reading.
                return this.entries.Select(e => e.Copy()).OrderBy(e => e.Topic).ThenBy(e => e.Key, StringComparer.Ordinal).ToArray();
            }
        }

        /// <summary>Gets the bounded entry count.</summary>
        public int Count => this.entries.Count;

        internal IReadOnlyList<string> ReplayIds => this.replayIds;

        /// <summary>Admits one atomic transition. Exact replay is idempotent. Caller stamps and CAS policy remain outside.</summary>
        public LearningAdmission Observe(string operationId, LearningTopic topic, string key, int value, LearningEvidence evidence, string reason, long worldTicks)
        {
            // Malformed input is rejected before the replay check, so an invalid call never uses
            // up its ID.
            if (!ValidInput(operationId, topic, key, value, evidence, reason, worldTicks))
            {
                return LearningAdmission.Rejected;
            }
            // A replayed ID returns Duplicate and changes nothing, even when its ticks are now
            // stale.
            if (this.replayIds.Contains(operationId))
            {
                return LearningAdmission.Duplicate;
            }
            // Ticks equal to the last input are allowed, but ticks at or below the floor are
            // refused; with the starting floor of -1, tick 0 is accepted. The Revision check keeps
            // Remember from overflowing.
            if (worldTicks < this.LastInputTicks || worldTicks <= this.ObservationFloorTicks || this.Revision == long.MaxValue)
            {
                return LearningAdmission.Rejected;
            }
            var stored = this.entries.FirstOrDefault(e => e.Topic == topic && e.Key == key);
            // A corrected row ignores later soft evidence, yet the ID is still remembered and
            // Revision advances, so a replay of that ID reports Duplicate.
            if (stored != null && stored.Corrected && evidence != LearningEvidence.PlayerCorrection)
            {
                Remember(operationId, worldTicks);
                return LearningAdmission.PreservedCorrection;
            }

            if (stored == null)
            {
                if (this.entries.Count == LearningRules.MaximumPreferences)
                {
                    // At capacity, the row with the oldest LastTicks is evicted, with ties broken
                    // by topic and then ordinal key, so the choice is deterministic.
                    var evict = this.entries.OrderBy(e => e.LastTicks).ThenBy(e => e.Topic).ThenBy(e => e.Key, StringComparer.Ordinal).First();
                    this.entries.Remove(evict);
                    // Saturates at long.MaxValue instead of wrapping.
                    this.EvictedTotal = Math.Min(long.MaxValue, this.EvictedTotal == long.MaxValue ? long.MaxValue : this.EvictedTotal + 1);
                }
                // A new row starts with Support, Samples and Confidence at zero, and the branch
                // below fills them. FirstTicks keeps this admission's ticks afterward.
                stored = new LearningPreference(topic, key, value, reason, worldTicks);
                this.entries.Add(stored);
            }

            // Resource and place choices sum signed votes, while the other topics count repeats of
            // the same value.
            bool bounded = topic == LearningTopic.ResourceChoice || topic == LearningTopic.PlaceChoice;
            if (evidence == LearningEvidence.PlayerCorrection)
            {
                stored.Value = value;
                // For a bounded topic, Support equals the corrected value, so a correction to 0
                // leaves Support at 0; ValidPreference expects exactly these fields.
                stored.Support = bounded ? value : 1;
                stored.Confidence = 95;
                stored.Corrected = true;
                stored.Samples = 1;
            }
            else
            {
                if (bounded)
                {
                    // ValidInput lets only +1 and -1 reach this line, so Support moves one step
                    // and is clamped to ±MaximumSupport. Example: Support 1 plus a cancel gives 0.
                    stored.Support = Math.Max(-LearningRules.MaximumSupport, Math.Min(LearningRules.MaximumSupport, stored.Support + value));
                }
                else
                {
                    // A repeat of the same value adds one, up to MaximumSupport. A different
                    // value, or the first sample of a new row, restarts Support at 1.
                    stored.Support = stored.Samples > 0 && stored.Value == value ? Math.Min(LearningRules.MaximumSupport, stored.Support + 1) : 1;
                }
                // Bounded rows store only the sign of the sum, so Support 0 gives Value 0, which
                // Suggest then withholds.
                stored.Value = bounded ? Math.Sign(stored.Support) : value;
                // Confidence rises 15 per unit of support and caps at 90, below the 95 that
                // corrections use. Example: Support 2 gives 30, and Support 6 or more gives 90.
                stored.Confidence = Math.Min(90, Math.Abs(stored.Support) * 15);
                stored.Samples = Math.Min(LearningRules.MaximumSamples, stored.Samples + 1);
            }

            stored.Reason = reason;
            stored.Evidence = evidence;
            stored.LastTicks = worldTicks;
            Remember(operationId, worldTicks);
            return LearningAdmission.Recorded;
        }

        /// <summary>Applies an explicit correction that later soft observations preserve.</summary>
        public LearningAdmission Correct(string operationId, LearningTopic topic, string key, int value, string reason, long worldTicks)
        {
            // Uses the same admission path with PlayerCorrection evidence, which skips the
            // vote-pairing rules and overwrites even a corrected row.
            return Observe(operationId, topic, key, value, LearningEvidence.PlayerCorrection, reason, worldTicks);
        }

        /// <summary>Forgets one value and advances the observation floor.</summary>
        public bool Forget(string controlId, LearningTopic topic, string key, long worldTicks)
        {
            // CanControl also refuses a reused control ID, which here returns false rather than a
            // duplicate status.
            if (!LearningRules.ValidTopic(topic) || !LearningRules.ValidKey(key) || !this.CanControl(controlId, worldTicks))
            {
                return false;
            }
            // Succeeds even when no row matches, and the floor still moves.
            this.entries.RemoveAll(e => e.Topic == topic && e.Key == key);
            // Observe refuses any later call stamped at or before these ticks, so a delayed
            // observation cannot bring the row back.
            this.ObservationFloorTicks = worldTicks;
            Remember(controlId, worldTicks);
            return true;
        }

        /// <summary>Forgets all values and advances the observation floor.</summary>
        public bool ForgetAll(string controlId, long worldTicks)
        {
            if (!this.CanControl(controlId, worldTicks))
            {
                return false;
            }
            this.entries.Clear();
            this.ObservationFloorTicks = worldTicks;
            Remember(controlId, worldTicks);
            return true;
        }

        /// <summary>Applies a control only when its suggestion exactly matches the current preference.</summary>
        public bool ApplyControl(LearningControl control, string controlId, LearningSuggestion target, long worldTicks)
        {
            if (control == LearningControl.ForgetAll)
            {
                return ForgetAll(controlId, worldTicks);
            }
            // The suggestion must belong to this same world, NPC and player.
            if (target == null || target.WorldUid != this.WorldUid || target.NpcId != this.NpcId || target.PlayerId != this.PlayerId)
            {
                return false;
            }
            var stored = this.entries.FirstOrDefault(e => e.Topic == target.Topic && e.Key == target.Key);
            // Works as a compare-and-set: if the row changed after the suggestion was taken, a
            // compared field differs and the control is refused. Example: an accept admitted since
            // then changes LastTicks and Samples.
            if (stored == null || stored.LastTicks != target.ObservedTicks || stored.Value != target.Value || stored.Reason != target.Reason || stored.Support != target.Support || stored.Samples != target.Samples || stored.Corrected != target.Corrected)
            {
                return false;
            }
            // Reject and Forget both remove the row through Forget; any other control returns
            // false.
            return (control == LearningControl.RejectSuggestion || control == LearningControl.ForgetSuggestion) && target != null && Forget(controlId, target.Topic, target.Key, worldTicks);
        }

        /// <summary>Returns a decayed advisory copy or null when missing, weak or invalid.</summary>
        public LearningSuggestion Suggest(LearningTopic topic, string key, long worldTicks)
        {
            // Only reads, and never changes state or Revision.
            if (!LearningRules.ValidTime(worldTicks))
            {
                return null;
            }
            var stored = this.entries.FirstOrDefault(e => e.Topic == topic && e.Key == key);
            // Example: a repeated-value row with Support 2 has confidence 30 and is offered while
            // fresh, but one 30-minute decay step lowers it to 27 and the method returns null.
            if (stored == null || LearningRules.EffectiveConfidence(stored, worldTicks) < LearningRules.MinimumSuggestionConfidence || ((topic == LearningTopic.ResourceChoice || topic == LearningTopic.PlaceChoice) && stored.Value == 0))
            {
                return null;
            }
            return new LearningSuggestion(stored, this, worldTicks);
        }

        private bool CanControl(string id, long ticks)
        {
            // Controls accept ticks equal to the last input, and they share the replay window and
            // the revision cap with observations.
            return LearningRules.Text(id, LearningRules.MaximumKeyCharacters) && LearningRules.ValidTime(ticks) && ticks >= this.LastInputTicks && !this.replayIds.Contains(id) && this.Revision < long.MaxValue;
        }

        private static bool ValidInput(string id, LearningTopic topic, string key, int value, LearningEvidence evidence, string reason, long ticks)
        {
            // The ID and the key share the 64-character limit, but only the key is limited to
            // letters, digits, '_', '-' and ':'.
            if (!LearningRules.Text(id, LearningRules.MaximumKeyCharacters) || !LearningRules.ValidTopic(topic) || !LearningRules.ValidKey(key) || !LearningRules.ValidValue(topic, value) || !LearningRules.Text(reason, LearningRules.MaximumReasonCharacters) || !LearningRules.ValidTime(ticks))
            {
                return false;
            }
            bool bounded = topic == LearningTopic.ResourceChoice || topic == LearningTopic.PlaceChoice;
            if (evidence == LearningEvidence.PlayerCorrection)
            {
                return true;
            }
            if (!bounded)
            {
                return evidence == LearningEvidence.PlayerRequested;
            }
            // Resource and place choices take only an accept of +1 or a cancel of -1, and a value
            // of 0 comes only through a correction. The other topics need PlayerRequested.
            return (evidence == LearningEvidence.PlayerCancelled && value == -1) || (evidence == LearningEvidence.PlayerAccepted && value == 1);
        }

        private void Remember(string id, long ticks)
        {
            this.replayIds.Add(id);
            if (this.replayIds.Count > LearningRules.MaximumReplayIds)
            {
                this.replayIds.RemoveAt(0);
            }
            this.LastInputTicks = ticks;
            this.Revision++;
        }

        internal void Restore(long revision, long evicted, long last, long floor, IList<LearningPreference> preferences, IList<string> replay)
        {
            // Rejects state that normal use could not produce. The floor must lie between -1 and
            // the last input, each row must pass ValidPreference and be no newer than the last
            // input, topic-and-key pairs and replay IDs must be unique, and Revision must be at
            // least each count. Throws ArgumentException, which TryDecode turns into a failed
            // decode.
            if (revision < 0 || evicted < 0 || !LearningRules.ValidTime(last) || floor < -1 || floor > last || preferences.Count > LearningRules.MaximumPreferences || replay.Count > LearningRules.MaximumReplayIds || revision < replay.Count || revision < preferences.Count || preferences.Any(e => !LearningRules.ValidPreference(e) || e.LastTicks > last) || preferences.Select(e => ((byte)e.Topic).ToString(CultureInfo.InvariantCulture) + ":" + e.Key).Distinct(StringComparer.Ordinal).Count() != preferences.Count || replay.Any(id => !LearningRules.Text(id, LearningRules.MaximumKeyCharacters)) || replay.Distinct(StringComparer.Ordinal).Count() != replay.Count)
            {
                throw new ArgumentException("Invalid learning state");
            }
            // Appends to the lists, so the book must be newly constructed, as TryDecode supplies
            // it.
            this.entries.AddRange(preferences);
            this.replayIds.AddRange(replay);
            this.Revision = revision;
            this.EvictedTotal = evicted;
            this.LastInputTicks = last;
            this.ObservationFloorTicks = floor;
        }
    }
}
