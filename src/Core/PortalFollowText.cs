/*
 * Builds the Russian and English lines the companion uses about following the player through
 * portals and dungeon doors: refusal reasons, progress statuses and a spoken answer about the
 * latest transit. Every line comes from a caller-supplied translate function that receives a
 * catalogue key plus Russian and English fallback text. Entries yields the same key and text pairs
 * so a catalogue can be seeded from them. Dungeon doors have their own keys and wording, and
 * lookups try the dungeon table first, falling back to the world table when a reason or status has
 * no dungeon row. Answer reads a transit record, picks a prefix and a direction, and routes to
 * StatusText or Describe.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class PortalFollowText
{
	/// <summary>
	/// Builds the key from the enum member name in lower case, so PortalFollowReason.NoSafeExit
	/// becomes "portal.reason.nosafeexit". Renaming an enum member therefore changes its catalogue
	/// key, and Entries registers world reasons through this same method.
	/// </summary>
	public static string Key(PortalFollowReason reason)
	{
		return "portal.reason." + reason.ToString().ToLowerInvariant();
	}

	/// <summary>
	/// Same scheme under the dungeon prefix, so PortalFollowReason.TooFar becomes
	/// "portal.dungeon.reason.toofar"; only reasons listed in DungeonReasons are registered under
	/// these keys.
	/// </summary>
	public static string DungeonKey(PortalFollowReason reason)
	{
		return "portal.dungeon.reason." + reason.ToString().ToLowerInvariant();
	}

	/// <summary>
	/// The four status keys back both the WorldStatuses table and the literal entries yielded by
	/// Entries. StatusIdleKey has no Status member and is used only for the idle line.
	/// </summary>
	public const string StatusWalkKey = "portal.status.walk";
	public const string StatusWaitKey = "portal.status.wait";
	public const string StatusCrossedKey = "portal.status.crossed";
	public const string StatusArrivedKey = "portal.status.arrived";
	public const string StatusIdleKey = "portal.status.idle";
	public const string WhyPrefixKey = "portal.why.prefix";
	public const string InteriorWorkKey = "portal.interior.work";

	// The dungeon-facing counterpart of the world "why" prefix.
	public const string DungeonWhyPrefixKey = "portal.dungeon.why.prefix";

	// Each reason's catalogue key is `portal.reason.<enum-name-in-lower-case>`.
	private static readonly (PortalFollowReason reason, string ru, string en)[] Reasons =
	{
		(PortalFollowReason.Superseded,
			"Ты дал новую команду: переход через портал отменён.",
			"You gave a new command: the portal crossing is cancelled."),
		(PortalFollowReason.NotOwner,
			"Управление мной сейчас не у этого исполнителя: переход через портал отменён.",
			"I am not under this executor right now: the portal crossing is cancelled."),
		(PortalFollowReason.NotFollowing,
			"Я не в режиме следования, поэтому за тобой через портал не пошёл.",
			"I am not in follow mode, so I did not follow you through the portal."),
		(PortalFollowReason.Busy,
			"Предыдущий переход ещё не завершён: второй сразу не начинаю.",
			"My previous crossing is not finished yet: I do not start a second one at once."),
		(PortalFollowReason.DesertionTooFar,
			"Ты погиб или ушёл от места выхода дальше 70 м: идти за тобой некуда.",
			"You died or moved more than 70 m from the exit: there is nowhere to follow you."),
		(PortalFollowReason.NoPortalRecord,
			"Ты переместился не через известный мне портал или вход в подземелье. Скрытого телепорта вместо него я не делаю: остаюсь ждать здесь.",
			"You moved without a portal or dungeon door I know of. I do not make a hidden teleport instead: I wait here."),
		(PortalFollowReason.NoSafeExit,
			"У этого портала нет известного парного выхода: пройти не могу, остаюсь ждать здесь.",
			"This portal has no known paired exit: I cannot cross, I wait here."),
		(PortalFollowReason.RuleBlocked,
			"Правила мира сейчас запрещают порталы: пройти не могу, остаюсь ждать здесь.",
			"The world rules currently block portals: I cannot cross, I wait here."),
		(PortalFollowReason.BossBlocked,
			"Порталы закрыты из-за активного босса: пройти не могу, остаюсь ждать здесь.",
			"Portals are blocked by an active boss: I cannot cross, I wait here."),
		(PortalFollowReason.TooFar,
			"Когда ты вошёл в портал, я был слишком далеко от тебя (больше 12 м): не успел и остаюсь ждать здесь.",
			"When you entered the portal I was too far from you (over 12 m): I could not make it and I wait here."),
		(PortalFollowReason.BeyondLimit,
			"До портала больше 40 м: так далеко за тобой не иду, остаюсь ждать здесь.",
			"The portal is more than 40 m away: I do not go that far after you, I wait here."),
		(PortalFollowReason.TooLong,
			"Я не успел к порталу, пока ты в него входил: мой путь к нему был слишком долог. Остаюсь ждать здесь.",
			"I could not reach the portal while you were entering it: my way was too long. I wait here."),
		(PortalFollowReason.NoFreshPath,
			"К порталу нет подтверждённого пути: остаюсь ждать здесь.",
			"There is no confirmed path to the portal: I wait here."),
		(PortalFollowReason.Cargo,
			"Несу нетелепортируемое: {0}. С этим через портал пройти нельзя, остаюсь ждать здесь.",
			"I carry something that cannot be teleported: {0}. I cannot cross the portal with it, I wait here."),
		(PortalFollowReason.Detached,
			"Я только что проходил через портал: между переходами нужна пауза.",
			"I just crossed a portal: a pause is required between crossings."),
		(PortalFollowReason.Exhausted,
			"Переход не удался, повторять его в этом же событии не буду: остаюсь ждать здесь.",
			"The crossing failed and I will not repeat it for this event: I wait here."),
		(PortalFollowReason.HighRiskPreemption,
			"Рядом была опасность: сначала безопасность и бой, за тобой в портал не успел.",
			"There was danger nearby: safety and combat came first, so I missed the portal."),
		(PortalFollowReason.ApproachTimedOut,
			"Не успел дойти до портала за отведённое время: остаюсь ждать здесь.",
			"I could not reach the portal in the allowed time: I wait here."),
		(PortalFollowReason.ExitWaitTimedOut,
			"Выход портала так и не загрузился: не иду.",
			"The portal exit did not finish loading: I do not go."),
		(PortalFollowReason.InvalidFacts,
			"Данные о портале получились некорректными: за тобой не иду.",
			"The portal data came out invalid: I do not follow."),
		(PortalFollowReason.CrossingFailed,
			"Сам переход не подтвердился: остаюсь на месте и повторять не буду.",
			"The crossing itself was not confirmed: I stay put and will not repeat it."),
		(PortalFollowReason.SaveFailed,
			"Не удалось надёжно сохранить моё состояние перед переходом: не иду, чтобы ничего не потерять.",
			"I could not save my state reliably before the crossing: I do not go so that nothing is lost."),
		(PortalFollowReason.DoorClosed,
			"Вход или выход подземелья сейчас закрыт (идёт бой с боссом в этой зоне): пройти не могу, остаюсь ждать здесь.",
			"This dungeon door is closed right now (a boss fight is active in this zone): I cannot pass, I wait here."),
		(PortalFollowReason.InteriorNotReady,
			"Интерьер подземелья ещё не загрузился: внутрь без него не иду и жду здесь.",
			"The dungeon interior has not finished loading: I do not go in without it and I wait here.")
	};

	// Dungeon-door-only wording, registered under `portal.dungeon.reason.*`.
	private static readonly (PortalFollowReason reason, string ru, string en)[] DungeonReasons =
	{
		(PortalFollowReason.NoSafeExit,
			"У этой двери подземелья нет целевой точки: пройти не могу, остаюсь ждать здесь.",
			"This dungeon door has no target point: I cannot pass, I wait here."),
		(PortalFollowReason.TooFar,
			"Когда ты входил в подземелье или выходил из него, я был слишком далеко от тебя (больше 12 м): не успел и остаюсь ждать здесь.",
			"When you went into or out of the dungeon I was too far from you (over 12 m): I could not make it and I wait here."),
		(PortalFollowReason.BeyondLimit,
			"До двери подземелья больше 40 м: так далеко за тобой не иду, остаюсь ждать здесь.",
			"The dungeon door is more than 40 m away: I do not go that far after you, I wait here."),
		(PortalFollowReason.TooLong,
			"Я не успел к двери подземелья: мой путь к ней был слишком долог. Остаюсь ждать здесь.",
			"I could not reach the dungeon door in time: my way to it was too long. I wait here."),
		(PortalFollowReason.NoFreshPath,
			"К двери подземелья нет подтверждённого пути: остаюсь ждать здесь.",
			"There is no confirmed path to the dungeon door: I wait here."),
		(PortalFollowReason.Detached,
			"Я только что проходил через дверь подземелья: между переходами нужна короткая пауза.",
			"I just went through a dungeon door: a short pause is required between crossings."),
		(PortalFollowReason.Exhausted,
			"Переход через дверь подземелья не удался, повторять его в этом же событии не буду: остаюсь ждать здесь.",
			"The crossing through the dungeon door failed and I will not repeat it for this event: I wait here."),
		(PortalFollowReason.HighRiskPreemption,
			"Рядом была опасность: сначала безопасность и бой, за тобой через дверь подземелья не успел.",
			"There was danger nearby: safety and combat came first, so I missed the dungeon door."),
		(PortalFollowReason.ApproachTimedOut,
			"Не успел дойти до двери подземелья за отведённое время: остаюсь ждать здесь.",
			"I could not reach the dungeon door in the allowed time: I wait here."),
		(PortalFollowReason.CrossingFailed,
			"Сам переход через дверь подземелья не подтвердился: остаюсь на месте и повторять не буду.",
			"The crossing through the dungeon door itself was not confirmed: I stay put and will not repeat it.")
	};

	/// <summary>
	/// There is no idle member: the "not following" line is produced straight from StatusIdleKey,
	/// not through StatusText.
	/// </summary>
	public enum Status
	{
		Walk,
		Wait,
		Crossed,
		Arrived
	}

	/// <summary>
	/// Looks up a status line, trying the dungeon table first for a dungeon door and otherwise, or
	/// on no dungeon match, the world table. The world table covers all four members, so only a
	/// Status value outside the enum yields the empty string.
	/// </summary>
	public static string StatusText(Status status, PortalKind kind, PortalDirection direction, Func<string, string, string, string> translate)
	{
		if (kind == PortalKind.DungeonDoor)
		{
			foreach ((Status state, PortalDirection way, string key, string ru, string en) in DungeonStatuses)
			{
				// Any direction other than Exit, including Level, is treated as Enter, which is
				// why the dungeon table needs only Enter and Exit rows. For example, Status.Wait
				// with Level resolves to "portal.dungeon.wait.enter".
				if (state == status && way == (direction == PortalDirection.Exit ? PortalDirection.Exit : PortalDirection.Enter))
				{
					return translate(key, ru, en);
				}
			}
		}

		// The world rows also serve a dungeon door whose status and direction pair has no dungeon
		// row; here the direction is ignored.
		foreach ((Status state, string key, string ru, string en) in WorldStatuses)
		{
			if (state == status)
			{
				return translate(key, ru, en);
			}
		}

		return "";
	}

	// Dungeon-door statuses, one per status and direction, under their own keys.
	private static readonly (Status state, PortalDirection direction, string key, string ru, string en)[] DungeonStatuses =
	{
		(Status.Walk, PortalDirection.Enter, "portal.dungeon.walk.enter", "Иду ко входу в подземелье вслед за тобой", "Walking to the dungeon entrance after you"),
		(Status.Walk, PortalDirection.Exit, "portal.dungeon.walk.exit", "Иду к выходу из подземелья вслед за тобой", "Walking to the dungeon exit after you"),
		(Status.Wait, PortalDirection.Enter, "portal.dungeon.wait.enter", "Стою у входа в подземелье: жду загрузки интерьера", "Standing at the dungeon entrance: waiting for the interior to load"),
		(Status.Wait, PortalDirection.Exit, "portal.dungeon.wait.exit", "Стою у выхода из подземелья: жду загрузки местности", "Standing at the dungeon exit: waiting for the area to load"),
		(Status.Crossed, PortalDirection.Enter, "portal.dungeon.crossed.enter", "Вхожу в подземелье вслед за тобой", "Entering the dungeon after you"),
		(Status.Crossed, PortalDirection.Exit, "portal.dungeon.crossed.exit", "Выхожу из подземелья вслед за тобой", "Leaving the dungeon after you"),
		(Status.Arrived, PortalDirection.Enter, "portal.dungeon.arrived.enter", "Прошёл за тобой в подземелье", "I came into the dungeon after you"),
		(Status.Arrived, PortalDirection.Exit, "portal.dungeon.arrived.exit", "Вышел за тобой из подземелья", "I came out of the dungeon after you")
	};

	/// <summary>
	/// These keys and texts are repeated literally in Entries; changing one copy without the other
	/// leaves the catalogue default and the fallback text out of step.
	/// </summary>
	private static readonly (Status state, string key, string ru, string en)[] WorldStatuses =
	{
		(Status.Walk, StatusWalkKey, "Иду к порталу вслед за тобой", "Walking to the portal after you"),
		(Status.Wait, StatusWaitKey, "Стою у портала: жду загрузки выхода", "Standing at the portal: waiting for the exit to load"),
		(Status.Crossed, StatusCrossedKey, "Вхожу в портал вслед за тобой", "Entering the portal after you"),
		(Status.Arrived, StatusArrivedKey, "Прошёл за тобой через портал", "I came through the portal after you")
	};

	/// <summary>
	/// One-element arrays holding the generic noun used to fill the cargo placeholder, shared by
	/// Entries and Describe.
	/// </summary>
	private static readonly string[] GenericItemRu = { "вещи, которые нельзя телепортировать" };
	private static readonly string[] GenericItemEn = { "items that cannot be teleported" };

	/// <summary>
	/// A lazy iterator that runs again on each enumeration. It yields world reasons, world
	/// statuses, the idle line, the world prefix, the generic noun, dungeon reasons, dungeon
	/// statuses, the dungeon prefix and the interior-work line. The keys stay distinct as long as
	/// each table lists an enum member once.
	/// </summary>
	public static IEnumerable<(string Key, string Russian, string English)> Entries()
	{
		foreach ((PortalFollowReason reason, string ru, string en) in Reasons)
		{
			yield return (Key(reason), ru, en);
		}

		yield return (StatusWalkKey, "Иду к порталу вслед за тобой", "Walking to the portal after you");
		yield return (StatusWaitKey, "Стою у портала: жду загрузки выхода", "Standing at the portal: waiting for the exit to load");
		yield return (StatusCrossedKey, "Вхожу в портал вслед за тобой", "Entering the portal after you");
		yield return (StatusArrivedKey, "Прошёл за тобой через портал", "I came through the portal after you");
		yield return (StatusIdleKey, "За порталом не следую", "Not following through a portal");

		// The "why" prefix and the generic noun for the cargo reason's "{0}" placeholder.
		yield return (WhyPrefixKey, "Про портал:", "About the portal:");
		// This literal key must match the one Describe passes when it translates the generic noun.
		yield return ("portal.item.generic", GenericItemRu[0], GenericItemEn[0]);

		foreach ((PortalFollowReason reason, string ru, string en) in DungeonReasons)
		{
			yield return (DungeonKey(reason), ru, en);
		}

		// Only the key and texts are needed here, so the status and direction fields are
		// discarded.
		foreach ((Status _, PortalDirection _, string key, string ru, string en) in DungeonStatuses)
		{
			yield return (key, ru, en);
		}

		yield return (DungeonWhyPrefixKey, "Про подземелье:", "About the dungeon:");
		yield return (InteriorWorkKey, "В подземелье попутный сбор выключен: добыча в крипте только по явной команде после предпроверки", "Following pickup and forage are off inside a dungeon: looting a crypt only by an explicit command after a pre-check");
	}

	/// <summary>
	/// Returns the translated reason text. A dungeon door uses its dungeon row when one exists and
	/// otherwise drops through to the world row; for example, DungeonDoor with Busy has no dungeon
	/// row and reads "portal.reason.busy". Any reason absent from both tables gets the InvalidFacts
	/// wording.
	/// </summary>
	public static string Describe(PortalFollowReason reason, string item, Func<string, string, string, string> translate, PortalKind kind = PortalKind.World)
	{
		// The dungeon's own wording wins for a dungeon door; the world keys stay world-facing.
		if (kind == PortalKind.DungeonDoor)
		{
			foreach ((PortalFollowReason r, string ru, string en) in DungeonReasons)
			{
				if (r == reason)
				{
					return translate(DungeonKey(reason), ru, en);
				}
			}
		}

		foreach ((PortalFollowReason r, string ru, string en) in Reasons)
		{
			if (r == reason)
			{
				string text = translate(Key(reason), ru, en);
				// The placeholder check runs on the translated text, so a translation without
				// "{0}" is returned unchanged. Dungeon rows are returned before this point and are
				// never formatted, which is consistent because only the world table contains
				// Cargo.
				if (reason == PortalFollowReason.Cargo && text.IndexOf("{0}", StringComparison.Ordinal) >= 0)
				{
					// {0} is filled with the named item, or with the translated generic noun when none
					// is named; a text that fails to format gets a plain replacement instead.
					string noun = string.IsNullOrWhiteSpace(item)
						? translate("portal.item.generic", GenericItemRu[0], GenericItemEn[0])
						: item.Trim();
					try
					{
						// A blank or whitespace item gives the translated generic noun, and any
						// other item is trimmed, so " Iron " yields "Iron". A translation with
						// stray braces makes string.Format throw, and the catch then substitutes
						// only the literal "{0}".
						text = string.Format(System.Globalization.CultureInfo.InvariantCulture, text, noun);
					}
					catch (FormatException)
					{
						text = text.Replace("{0}", noun);
					}
				}

				return text;
			}
		}

		// Reached only for a reason value with no row in Reasons, such as an undefined enum value;
		// it uses the InvalidFacts key with its fallback texts.
		return translate(Key(PortalFollowReason.InvalidFacts), "Данные о портале получились некорректными: за тобой не иду.", "The portal data came out invalid: I do not follow.");
	}

	// The spoken answer about the latest portal transit. A dungeon door picks the dungeon "why" prefix
	// and an enter/exit cue from the recorded heights.
	public static string Answer(PortalTransitRecord record, double now, Func<string, string, string, string> translate)
	{
		// A missing record, or one that IsFreshAnswer rejects at the given time, gives the idle
		// line with a period appended.
		if (record == null || !PortalTransitRecord.IsFreshAnswer(record, now))
		{
			return translate(StatusIdleKey, "За порталом не следую", "Not following through a portal") + ".";
		}

		bool dungeon = record.Kind == PortalKind.DungeonDoor;
		string why = dungeon
			? translate(DungeonWhyPrefixKey, "Про подземелье:", "About the dungeon:")
			: translate(WhyPrefixKey, "Про портал:", "About the portal:");
		// A direction is derived from the recorded departure and exit heights only for a dungeon
		// door. The world path passes Level, which StatusText ignores for non-dungeon kinds.
		PortalDirection direction = dungeon
			? PortalFollowRules.DirectionOf(record.DepartureY, record.ExitY)
			: PortalDirection.Level;
		switch (record.State)
		{
			case PortalTransitState.Refused:
				// Reason texts already end in their own punctuation, so no period is added here;
				// status texts have none, which is why "." is appended on the arrived branch.
				return why + " " + Describe(record.Reason, record.Item, translate, record.Kind);
			case PortalTransitState.Committed:
			case PortalTransitState.Arrived:
				// Both mean the crossing already happened, so it is spoken in the past tense.
				return why + " " + StatusText(Status.Arrived, record.Kind, direction, translate) + ".";
			case PortalTransitState.Abandoned:
				// An abandoned transit is reported with the CrossingFailed text, and the record's
				// kind is passed through so a dungeon door gets the dungeon wording.
				return why + " " + Describe(PortalFollowReason.CrossingFailed, record.Item, translate, record.Kind);
			default:
				// A fresh but unstarted record cannot name a cause.
				return translate(StatusIdleKey, "За порталом не следую", "Not following through a portal") + ".";
		}
	}
}
