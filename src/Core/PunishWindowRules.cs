using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Чистое правило окна наказания, без движка: сколько своих ударов поместится до ближайшего удара
	/// врага. Никакого имени оружия; всё вычисляется из длин времён и перезарядки, в секундах игры.
	/// </summary>
	public static class PunishWindowRules
	{
		/// <summary>Запас перед ударом врага, если свой запас во входах не задан.</summary>
		public const float RollReadyMargin = 0.25f;

		/// <summary>Поправка, на которую урезается остаток текущей атаки занятого врага.</summary>
		public const float RecoverySlack = 0.1f;

		/// <summary>Наибольшее число своих ударов в одном окне.</summary>
		public const int MaximumSwings = 6;

		private const float Epsilon = 0.001f;

		/// <summary>Допуск дистанции, в метрах, при проверке, достаёт ли оружие до врага.</summary>
		public const float RangeTolerance = 0.5f;

		/// <summary>На сколько секунд момент удара врага должен уже пройти, чтобы считаться нанесённым.</summary>
		public const float TriggerPassedMargin = 0.03f;

		/// <summary>
		/// Когда враг сможет начать следующий удар: не раньше долга дистанции, остатка его текущей атаки
		/// и его минимального интервала между атаками.
		/// </summary>
		public static float NextStart(in PunishWindowInput i)
		{
			// A busy enemy still has the rest of its current attack, shortened by RecoverySlack
			// and floored at zero. For example, 0.05 s left gives 0.
			float attackRecovery = i.AttackerBusy ? Pos(i.Recovery) - RecoverySlack : 0f;
			if (attackRecovery < 0f)
				attackRecovery = 0f;

			float cooldownGap = Pos(i.CooldownGap);
			// When busy, the minimum interval starts after the current attack ends. When idle,
			// only the unelapsed part remains: an interval of 1.2 with 0.5 since the end gives
			// 0.7.
			float interval = i.AttackerBusy
				? attackRecovery + Pos(i.MinAttackInterval)
				: System.Math.Max(0f, Pos(i.MinAttackInterval) - Pos(i.SinceAttackEnd));

			// The earliest start is the latest of the three constraints, never below zero.
			return System.Math.Max(cooldownGap, System.Math.Max(attackRecovery, interval));
		}

		/// <summary>
		/// Годится ли оружие на этой дистанции: не дальше ли цель его наименьшей дальности с учётом
		/// <see cref="RangeTolerance"/>. Неизвестные или незаданные значения не запрещают.
		/// </summary>
		public static bool WeaponCounts(float aiRangeMin, float distance)
		{
			return
				!Finite(distance) ||
				!Finite(aiRangeMin) ||
				aiRangeMin <= 0f ||
				distance + RangeTolerance >= aiRangeMin;
		}

		/// <summary>
		/// Через сколько секунд оружие снова готово после последней атаки. Незаведённый отсчёт — «готово».
		/// </summary>
		public static float WeaponReadyIn(float lastAttackTime, float aiInterval, float now)
		{
			if (!Finite(lastAttackTime) || !Finite(now))
				return 0f;

			return System.Math.Max(0f, lastAttackTime + Pos(aiInterval) - now);
		}

		public static PunishWindow Plan(in PunishWindowInput i)
		{
			var w = new PunishWindow { Why = "" };
			// Without a timed windup and own swing no window is computed. Valid stays false and
			// Why names what is missing.
			if (!Finite(i.Windup) || i.Windup <= 0f)
			{
				w.Why = "its windup has not been timed yet";
				return w;
			}

			if (!Finite(i.OwnSwing) || i.OwnSwing <= 0f)
			{
				w.Why = "the own swing has not been timed yet";
				return w;
			}

			w.Valid = true;
			w.NextStart = NextStart(in i);
			w.EarliestHit = w.NextStart + i.Windup;
			// A positive finite own margin replaces RollReadyMargin. Zero, negative or NaN fall
			// back to 0.25.
			w.Deadline = w.EarliestHit - (Finite(i.Margin) && i.Margin > 0f ? i.Margin : RollReadyMargin);
			w.FirstSwingIn = Pos(i.OwnReadyIn);
			float room = w.Deadline - w.FirstSwingIn;
			int maxSwings = i.MaxSwings > 0 ? System.Math.Min(i.MaxSwings, MaximumSwings) : MaximumSwings;
			// Epsilon lets an exact fit count despite float rounding: room 1.2 with a 0.4 swing
			// gives 3, not 2. A positive MaxSwings limits the count, and it never exceeds
			// MaximumSwings.
			w.Swings = room < 0f ? 0 : System.Math.Min(maxSwings, (int)System.Math.Floor((room + Epsilon) / i.OwnSwing));
			w.LastSwingEnd = w.FirstSwingIn + w.Swings * i.OwnSwing;
			// Первый удар ещё можно начать до срока.
			w.ArrivesInTime = w.Deadline >= w.FirstSwingIn;
			w.Why = w.Swings >= 1
				? w.Swings + " swing(s) fit before the next windup must be answered"
				: (w.ArrivesInTime
					? "no whole swing fits any more, but the body can still arrive before the deadline"
					: "the next windup comes before a swing could be finished");
			return w;
		}

		/// <summary>Сколько полных ударов вмещает окно; -1, если окна нет.</summary>
		public static int PostureSwings(in PunishWindow w)
		{
			return w.Valid ? w.Swings : -1;
		}

		/// <summary>Сближаться стоит, только если окно есть и первый удар успевает начаться до срока.</summary>
		public static bool ShouldCloseIn(in PunishWindow w)
		{
			return w.Valid && w.ArrivesInTime;
		}

		/// <summary>
		/// Серию можно начинать сейчас: враг не замахивается, окно есть, вмещает хотя бы один удар и своё
		/// оружие уже готово.
		/// </summary>
		public static bool ChainMayStart(in PunishWindow w, bool opponentWindingUp)
		{
			return !opponentWindingUp &&
				w.Valid &&
				w.Swings >= 1 &&
				w.FirstSwingIn <= Epsilon;
		}

		/// <summary>
		/// Удар врага уже прошёл: момент удара известен и остался позади не меньше чем на
		/// <see cref="TriggerPassedMargin"/>.
		/// </summary>
		public static bool HitPassed(bool triggerKnown, float triggerIn)
		{
			// Negative triggerIn lies in the past. The 0.03 is written out here, so changing
			// TriggerPassedMargin alone does not move this check.
			return triggerKnown && Finite(triggerIn) && triggerIn <= -0.03f;
		}

		/// <summary>Подробная строка окна и его входов для журнала.</summary>
		public static string Describe(in PunishWindowInput i, in PunishWindow w)
		{
			if (w.Valid)
			{
			return "swings=" + w.Swings +
					"; first=" + F(w.FirstSwingIn) +
					"; deadline=" + F(w.Deadline) +
					"; hit>=" + F(w.EarliestHit) +
					"; start>=" + F(w.NextStart) +
					" (recovery " + F(i.AttackerBusy ? i.Recovery : 0f) +
					", cooldown " + F(i.CooldownGap) +
					", windup " + F(i.Windup) +
					", own swing " + F(i.OwnSwing) +
					(Finite(i.Margin) && i.Margin > 0f ? ", margin " + F(i.Margin) : "") +
					"); " + w.Why;
			}

			return "no window: " + w.Why;
		}

		private static float Pos(float v)
		{
			return Finite(v) && v > 0f ? v : 0f;
		}

		private static bool Finite(float v)
		{
			return !float.IsNaN(v) && !float.IsInfinity(v);
		}

		private static string F(float v)
		{
			return v.ToString("0.00", CultureInfo.InvariantCulture);
		}
	}
}
