/*
 * Describes the stance picker. UiStanceModel lays the six CombatStance values out in a fixed order
 * on a three-column grid and produces one UiStanceChoice per stance, carrying its text keys,
 * selection and enabled state. It also supplies fixed Russian and English labels.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One cell of the stance picker, filled in by UiStanceModel.Build.
    /// </summary>
    public sealed class UiStanceChoice
    {
        public CombatStance Stance;
        public bool Selected;
        public bool Enabled;
        public int Row;
        public int Column;
        public string LabelKey = "";
        public string TipKey = "";
    }

    /// <summary>Three by two preset choices for owner and Commander operation.</summary>
    public static class UiStanceModel
    {
        public const int PerRow = 3;
        /// <summary>
        /// Display order: a stance's index decides its grid cell, so reordering moves buttons
        /// without changing stored stance values.
        /// </summary>
        public static readonly CombatStance[] Order = new CombatStance[]
        {
            CombatStance.Balanced, CombatStance.Ranged, CombatStance.Melee,
            CombatStance.Passive, CombatStance.GuardCommander, CombatStance.HoldFire
        };
        /// <summary>
        /// Rounds up: (6 + 3 - 1) / 3 = 2 rows.
        /// </summary>
        public static int Rows { get { return (Order.Length + PerRow - 1) / PerRow; } }
        public static string LabelKey(CombatStance stance)
        {
            // For example, GuardCommander gives "ui.stance.guardcommander"; renaming an enum
            // member changes its key.
            return "ui.stance." + stance.ToString().ToLowerInvariant();
        }
        public static List<UiStanceChoice> Build(CombatStance current, bool canChange)
        {
            var result = new List<UiStanceChoice>(Order.Length);
            for (int i = 0; i < Order.Length; i++)
            {
                // Index 4 (GuardCommander) lands at row 4 / 3 = 1, column 4 % 3 = 1. Every choice
                // gets the same Enabled value.
                result.Add(new UiStanceChoice
                {
                    Stance = Order[i], LabelKey = LabelKey(Order[i]), TipKey = CombatStanceRules.Key(Order[i]),
                    Selected = Order[i] == current, Enabled = canChange, Row = i / PerRow, Column = i % PerRow
                });
            }
            return result;
        }
        public static string LabelRussian(CombatStance stance)
        {
            switch (stance)
            {
                case CombatStance.Passive: return "Пассивная";
                case CombatStance.Ranged: return "Дальний бой";
                case CombatStance.Melee: return "Ближний бой";
                case CombatStance.GuardCommander: return "Прикрываю тебя";
                case CombatStance.HoldFire: return "Не стрелять первым";
                // The default branch covers Balanced and any value outside the named members.
                default: return "Обычная";
            }
        }
        public static string LabelEnglish(CombatStance stance)
        {
            switch (stance)
            {
                case CombatStance.Passive: return "Passive";
                case CombatStance.Ranged: return "Ranged";
                case CombatStance.Melee: return "Melee";
                case CombatStance.GuardCommander: return "Guard you";
                case CombatStance.HoldFire: return "Hold fire";
                // As in the Russian labels, this default also answers for values outside the named
                // members.
                default: return "Balanced";
            }
        }
        public static bool Changes(CombatStance current, CombatStance wanted) { return current != wanted; }
    }

    /// <summary>The player-chosen combat stance; the value is stored as its number (the gear advisor reads 2 as
    /// Ranged and 3 as Melee).</summary>
    public enum CombatStance : byte
    {
        /// <summary>
        /// Values run from 0 to 5 in declaration order, so inserting or reordering members changes
        /// the numbers already stored.
        /// </summary>
        Balanced,
        Passive,
        Ranged,
        Melee,
        GuardCommander,
        HoldFire
    }
}
