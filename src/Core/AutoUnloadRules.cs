/*
 * Decides each tick whether the companion should go unload, what triggered that, and why it may
 * not start. Decide first rejects bad weight or carry limit. It then gets the pack load from
 * BaseLogisticsRules.DecideLoad and picks one trigger in a fixed priority. Last, it checks
 * refusals in a fixed order, so the first one that applies is the one reported. ReadyToUnload
 * gates the actual start on a non-empty deposit plan. WaitFor reduces the leftover items to one
 * wait reason, and AutoUnloadWaitNote makes sure that reason is returned only once until Calm
 * clears the mark.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Решение одного такта: пора ли в кладовку и что сказать хозяину.</summary>
    public readonly struct AutoUnloadDecision
    {
        public readonly AutoUnloadTrigger Trigger;
        public readonly AutoUnloadRefusal Refusal;
        public readonly bool Overloaded;
        public readonly int Percent;

        public AutoUnloadDecision(AutoUnloadTrigger trigger, AutoUnloadRefusal refusal, bool overloaded, int percent)
        {
            Trigger = trigger; Refusal = refusal; Overloaded = overloaded; Percent = percent;
        }

        /// <summary>
        /// Start needs both a trigger and no refusal. For example, trigger Line85 with refusal
        /// Cooldown gives false, so the decision can still report its reason without starting a
        /// trip.
        /// </summary>
        public bool Start { get { return Trigger != AutoUnloadTrigger.None && Refusal == AutoUnloadRefusal.None; } }
    }

    public static class AutoUnloadRules
    {
        /// <summary>
        /// Решает, пора ли идти разгружаться, что к этому привело и почему разгрузка не начинается.
        /// </summary>
        public static AutoUnloadDecision Decide(in AutoUnloadFacts f)
        {
            // This guard runs before DecideLoad ever sees the numbers. NaN, infinite or negative
            // weight, or a NaN or non-positive limit, returns BadInput with percent 0. The
            // caller's WasOverloaded flag is passed back unchanged.
            if (float.IsNaN(f.Weight) || float.IsInfinity(f.Weight) || f.Weight < 0f
                || float.IsNaN(f.CarryLimit) || f.CarryLimit <= 0f)
                return new AutoUnloadDecision(AutoUnloadTrigger.None, AutoUnloadRefusal.BadInput, f.WasOverloaded, 0);
            // DecideLoad is told a chest is available and junk is not allowed, so its Action is
            // judged as if a deposit trip were possible. Its Overloaded and Percent go into every
            // decision returned below.
            var load = BaseLogisticsRules.DecideLoad(f.Weight, f.CarryLimit, f.WasOverloaded, chestAvailable: true, junkAllowed: false, f.Policy);
            // Surplus gear counts only when logistics is on, the companion is at home, it holds
            // more than zero surplus gear, and it is not occupied.
            var surplus = f.LogisticsOn && f.AtHome && f.SurplusGear > 0 && !f.Occupied;
            // Auto-unload being off does not disable the decision when there is surplus. So
            // surplus gear alone can still start a trip.
            if (!f.LogisticsOn || (!f.AutoUnloadOn && !surplus))
                return new AutoUnloadDecision(AutoUnloadTrigger.None, AutoUnloadRefusal.Disabled, load.Overloaded, load.Percent);
            AutoUnloadTrigger trigger;
            // Trigger priority is: DepositTrip from the load, then the gather deposit line while a
            // gather job runs, then job done, then surplus. For example, with a gather job at its
            // line and a load action of DepositTrip, the trigger is Load90.
            if (f.AutoUnloadOn)
            {
                if (load.Action == LoadAction.DepositTrip)
                    trigger = AutoUnloadTrigger.Load90;
                else if (f.GatherJobRunning
                    && GatherLoadRules.AtDepositLine(new GatherLoad(f.Weight, f.CarryLimit), f.DepositFraction))
                    trigger = AutoUnloadTrigger.Line85;
                else if (f.JobDone)
                    trigger = AutoUnloadTrigger.JobDone;
                else
                    trigger = surplus ? AutoUnloadTrigger.GearSurplus : AutoUnloadTrigger.None;
            }
            else trigger = AutoUnloadTrigger.GearSurplus;
            // Refusals are checked in this order: NotNeeded, NoRight, Busy, Cooldown. A companion
            // with no haul right that is also busy reports NoRight.
            if (trigger == AutoUnloadTrigger.None) return new AutoUnloadDecision(trigger, AutoUnloadRefusal.NotNeeded, load.Overloaded, load.Percent);
            if (!f.HaulRight) return new AutoUnloadDecision(trigger, AutoUnloadRefusal.NoRight, load.Overloaded, load.Percent);
            if (f.Busy) return new AutoUnloadDecision(trigger, AutoUnloadRefusal.Busy, load.Overloaded, load.Percent);
            if (f.CooldownActive) return new AutoUnloadDecision(trigger, AutoUnloadRefusal.Cooldown, load.Overloaded, load.Percent);
            return new AutoUnloadDecision(trigger, AutoUnloadRefusal.None, load.Overloaded, load.Percent);
        }

        /// <summary>Можно ли начинать разгрузку: всё включено, право есть и план не пуст.</summary>
        public static bool ReadyToUnload(bool logisticsOn, bool autoUnloadOn, bool haulRight, LogisticsDepositPlan plan)
        {
            // A null plan gives false before Any is read.
            return logisticsOn && autoUnloadOn && haulRight && plan != null && plan.Any;
        }

        /// <summary>Почему часть вещей не разложена: нет сундука или сундуки полны.</summary>
        public static AutoUnloadWait WaitFor(IReadOnlyList<LogisticsUnplaced> unplaced)
        {
            if (unplaced == null) return AutoUnloadWait.None;
            var noChest = false;
            var full = false;
            foreach (var u in unplaced)
            {
                // Null entries and entries with fewer than 1 unit are ignored. Any reason other
                // than ChestsFull counts as having no chest.
                if (u == null || u.Units < 1) continue;
                if (u.Reason == LogisticsUnplacedReason.ChestsFull) full = true;
                else noChest = true;
            }
            // NoChest wins over ChestFull. One ChestsFull entry plus one NotAllowed entry returns
            // NoChest.
            return noChest ? AutoUnloadWait.NoChest : full ? AutoUnloadWait.ChestFull : AutoUnloadWait.None;
        }
    }

    /// <summary>Память пояснения: причина ожидания говорится хозяину один раз, пока отметку не сбросят.</summary>
    public sealed class AutoUnloadWaitNote
    {
        public bool Said { get; private set; }

        /// <summary>Вернуть причину, если её ещё нужно сказать хозяину.</summary>
        public AutoUnloadWait Take(AutoUnloadWait wait)
        {
            // None never sets the mark. Once a reason has been returned, every later call returns
            // None until Calm resets Said.
            if (wait == AutoUnloadWait.None || Said) return AutoUnloadWait.None;
            Said = true;
            return wait;
        }

        /// <summary>Сбросить отметку: следующую причину скажу снова.</summary>
        public void Calm() { Said = false; }
    }
}
