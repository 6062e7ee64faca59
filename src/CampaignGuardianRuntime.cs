using System;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// The adviser and the autonomy chain's food, attached to one campaign
    /// body and its knowledge. One instance lives for the whole outing so the
    /// adviser's own ratchets span it; it persists them into the campaign board
    /// and restores them once, the first time the outing is consulted after a
    /// load.
    internal sealed class CampaignGuardianRuntime
    {
        private readonly CompanionHumanoid body;
        private readonly ReadinessFactsReader reader;
        private readonly CampaignGuardian guardian;

        private ReadinessFacts lastFacts;
        private bool restored;

        internal string LastEaten { get; private set; } = "";

        internal bool SpeakReports { get; set; } = true;

        internal CampaignGuardianRuntime(
            CompanionHumanoid body,
            GuardianPolicy policy = null,
            IReadinessKnowledge knowledge = null)
        {
            this.body = body ?? throw new ArgumentNullException("body");
            reader = new ReadinessFactsReader(body);
            guardian = new CampaignGuardian(policy, Extras, knowledge);
        }

        /// The executor's constructor parameter, typed.
        internal ICampaignGuardian Guardian => guardian;

        internal GuardianDecision Last => guardian.Last;

        private GuardianExtras Extras(CampaignContext context)
        {
            ReadinessFacts facts = reader.Read(context);
            lastFacts = facts;
            CompanionSurvival survival = body.Survival;

            // A tool counts as required when any tool is equipped or usable. It counts as broken
            // only when one is required and none is usable.
            bool tools = facts.Tools.Any(t => t.Equipped || t.Usable);
            bool anyUsableTool = facts.Tools.Any(t => t.Usable);

            return new GuardianExtras
            {
                EatingPermitted = survival.AutoEatAllowed,
                CanEatNow =
                    !body.InventoryMutationLocked &&
                    !body.InAttack() &&
                    !body.InDodge() &&
                    body.Evasion?.Busy != true &&
                    !body.IsBlocking(),
                HomeChestKnown = facts.HomeChestKnown,
                ToolRequired = tools,
                ToolBroken = tools && !anyUsableTool,
                ArmorBroken = facts.EquipmentBroken && facts.ArmorPieces < 2,
                WeaponBroken = facts.EquipmentBroken && facts.WeaponTier == 0,
                RangedNeeded = facts.BowTier > 0 && facts.WeaponTier == 0,
                HasMeleeFallback = facts.WeaponTier > 0,
                ActiveFoods = facts.ActiveFoods,
                ActiveFoodSecondsLeft = facts.ActiveFoodSecondsLeft,
                FoodUnits = facts.FoodUnits,
                HealingFoodCarried = facts.Foods.Any(x => x.Units > 0 && x.Regen > 0F),
                Need = survival.Needs.PrimaryNeed,
                DayLengthSeconds = facts.DayLengthSeconds,
                Overloaded = survival.Needs.RequiresUnloading
            };
        }

        /// One adviser pass for the current incident: refreshes the body's
        /// standing, eats when told to, tells the player when there is
        /// something to say, and persists the adviser's ratchets whenever they
        /// change. Cheap while nothing is happening.
        internal GuardianDecision Advise(CampaignContext context, CampaignPhase phase)
        {
            if (!restored)
            {
                // The flag is set before Restore runs, so restoring is tried once per instance
                // even when it finds nothing. It happens before the first Consult, so that
                // decision already sees the saved ratchets.
                restored = true;
                Restore(context, phase);
            }

            GuardianDecision decision = guardian.Consult(context, phase);

            if (decision.Action == GuardianAction.Eat)
            {
                TryEat();
            }

            // Status changes only for decisions that both speak and interrupt.
            if (decision.Speak && decision.Interrupts)
            {
                body.Status = decision.Text;
            }

            // A player who switched the reports off still hears the
            // emergencies this adviser exists for.
            bool emergency = decision.Interrupts &&
                             decision.Urgency >= 2 &&
                             decision.Action != GuardianAction.Report;
            if (SpeakReports || emergency)
            {
                // SpeakReports is passed as the periodic flag. With reports off, only the
                // urgent-interruption branch in TellCommander can produce text.
                TellCommander(decision, context, SpeakReports);
            }

            // Called after every consult, but it writes to the board only when the state or the
            // phase key has changed.
            Save(context, phase);
            return decision;
        }

        private float toldAt = float.NegativeInfinity;
        private string toldKey = "";
        private const float MinimumTellSeconds = 45F;

        private void TellCommander(
            GuardianDecision decision, CampaignContext context, bool periodic)
        {
            // Never while the commander is being addressed, and never while
            // the body is in a fight: the guard exists to reduce commander
            // spam, and speaking over speech or a hit is the spam.
            if (decision.Action == GuardianAction.AskPlayer ||
                decision.Action == GuardianAction.HandToDeath ||
                context.InCombat || context.ConversationOpen)
            {
                return;
            }

            // Order of choice: a Report action's text, then a due periodic report, then any
            // interruption of urgency 2 or more. Otherwise nothing is said.
            string text = periodic && decision.Action == GuardianAction.Report
                ? decision.Text
                : periodic && decision.ReportDue
                    ? decision.ReportText
                    : decision.Interrupts && decision.Urgency >= 2
                        ? decision.Text
                        : "";
            if (text.Length == 0)
            {
                return;
            }

            string key = decision.Action.ToString() + "|" + decision.Reason;
            // Unscaled time keeps the gaps between messages independent of the game's time scale.
            float now = Time.unscaledTime;
            bool urgent = decision.Urgency >= 3;

            // && binds tighter than ||. Below urgency 3, the same action and reason waits 45 s,
            // and any message waits 15 s after the last one. For example, a different reason 20 s
            // later goes out, while the same one waits until 45 s. Urgency 3 or more skips both
            // waits.
            if (!urgent && now - toldAt < MinimumTellSeconds && key == toldKey ||
                !urgent && now - toldAt < 15F)
            {
                return;
            }

            CompanionReports reports = body.GetComponent<CompanionReports>();
            // A missing CompanionReports component does not block. Only the config switch or the
            // player's own opt-out does.
            if (!CompanionReports.ConfigEnabled ||
                reports != null && !reports.PlayerAllowsReports)
            {
                return;
            }

            // Time and key are recorded only when a message is actually sent, so dropped messages
            // do not restart the wait.
            toldAt = now;
            toldKey = key;
            body.TellCommander(text);
        }

        private void TryEat()
        {
            // Cleared on every attempt, so it names only food eaten by the latest call.
            LastEaten = "";
            CompanionSurvival survival = body.Survival;
            if (!survival.AutoEatAllowed || body.InventoryMutationLocked)
            {
                return;
            }

            ItemDrop.ItemData best = null;
            double bestScore = double.MinValue;

            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || !item.m_dropPrefab ||
                    item.m_stack <= 0 ||
                    item.m_shared.m_itemType !=
                        ItemDrop.ItemData.ItemType.Consumable ||
                    item.m_shared.m_food <= 0F ||
                    survival.ReadinessIsProtectedFood(item.m_dropPrefab.name) ||
                    !survival.CanEat(item))
                {
                    continue;
                }

                // Below half health, health and regen weigh more. Food 30, stamina 20 and regen 2
                // score 30*0.65 + 20*0.35 + 2*10 = 46.5, against 30*0.5 + 20*0.5 = 25 otherwise.
                bool urgent = body.GetHealthPercentage() < 0.5F;
                double score =
                    item.m_shared.m_food * (urgent ? 0.65 : 0.5) +
                    item.m_shared.m_foodStamina * (urgent ? 0.35 : 0.5) +
                    (urgent ? item.m_shared.m_foodRegen * 10F : 0F);

                // Ties go to the ordinally smaller prefab name, so the same inventory always picks
                // the same food.
                if (score > bestScore ||
                    score == bestScore &&
                    best != null &&
                    string.CompareOrdinal(
                        item.m_dropPrefab.name,
                        best.m_dropPrefab.name) < 0)
                {
                    best = item;
                    bestScore = score;
                }
            }

            if (best != null && survival.TryEat(best, false))
            {
                LastEaten = best.m_dropPrefab.name;
            }
        }

        /// The campaign board's value for the outing phase key. Empty when no
        /// outing is under way.
        private static string KeyOf(CampaignPhase phase)
        {
            // Kind number and primary target, for example "3|Troll". A null phase gives an empty
            // key.
            return phase == null
                ? ""
                : ((byte)phase.Kind).ToString(CultureInfo.InvariantCulture) + "|" + phase.Primary;
        }

        /// Writes the ratchets and the outing they belong to to the campaign
        /// board, bounded.
        internal void Persist(CampaignContext context, CampaignPhase phase)
        {
            // Both values are clipped. Any board exception is swallowed, so persisting never
            // breaks the adviser pass.
            try
            {
                context.Board.Set(
                    "ready.guard",
                    ReadinessBoard.Clip(guardian.Save()),
                    default(CampaignPoint));
                context.Board.Set(
                    "ready.gphase",
                    ReadinessBoard.Clip(KeyOf(phase)),
                    default(CampaignPoint));
            }
            catch (Exception)
            {
            }
        }

        /// Restores the saved ratchets only when they belong to the outing now
        /// under way, so the adviser never inherits another outing's state.
        internal void Restore(CampaignContext context, CampaignPhase phase)
        {
            try
            {
                CampaignBlackboard.Entry entry;
                if (!context.Board.TryGet("ready.guard", out entry) || entry == null)
                {
                    return;
                }

                CampaignBlackboard.Entry tag;
                // The saved tag is compared with this phase's key after the same clipping Persist
                // applied, so a clipped key still matches.
                if (!context.Board.TryGet("ready.gphase", out tag) ||
                    tag == null ||
                    tag.Value != ReadinessBoard.Clip(KeyOf(phase)))
                {
                    return;
                }

                if (guardian.Restore(entry.Value))
                {
                    // After a successful restore, the marker equals the restored state, so the
                    // next Save does not rewrite what was just read.
                    persisted = guardian.Save() + "#" + KeyOf(phase);
                }
            }
            catch (Exception)
            {
            }
        }

        private string persisted = "";

        private void Save(CampaignContext context, CampaignPhase phase)
        {
            string state = guardian.Save() + "#" + KeyOf(phase);
            if (state == persisted)
            {
                return;
            }

            persisted = state;
            Persist(context, phase);
        }

        internal void Reset()
        {
            guardian.Reset();
        }
    }
}
