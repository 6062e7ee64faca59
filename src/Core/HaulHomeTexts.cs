using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The carry-home outcomes in both tongues, side by side. A key that no entry
    /// carries falls back to the key itself.
    /// </summary>
    public static class HaulHomeTexts
    {
        /// <summary>One carry-home message in both tongues, parameters numbered the same way.</summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Ru and En are formatted with the same args array, so both texts must use the same
            /// placeholder numbers.
            /// </summary>
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Each Key must be unique. A duplicate makes the ToDictionary below throw while the type
        /// initializes, and then no text can be looked up at all.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("haulhome.accepted",
                "Принял: добуду {0} ×{1} и отнесу домой, в разрешённый сундук {2}. Рублю сначала " +
                "ближайший лес, ношу полный рюкзак и возвращаюсь; когда рядом деревья кончатся, " +
                "отойду дальше, но не дальше {3} м от дома. Работаю частями по {4}. Ночью и в " +
                "опасности останавливаюсь и потом продолжаю сам.",
                "Accepted: I will get {0} x{1} and carry it home, to the permitted chest {2}. I " +
                "fell the nearest wood first, carry a full pack and go back; when the near trees " +
                "run out I move farther, but never beyond {3} m from home. I work in parts of {4}. " +
                "At night and in danger I stop and then go on by myself."),
            new Entry("haulhome.base.saved", "у нашего дома", "at our home"),
            new Entry("haulhome.base.here", "здесь, у тебя", "here, next to you"),
            new Entry("haulhome.site.first",
                "Ближайший лес: {0} источников дерева в {1} м от дома.",
                "Nearest wood: {0} wood sources {1} m from home."),
            new Entry("haulhome.site.moved",
                "Здесь рубить больше нечего; перехожу дальше: {0} источников в {1} м от дома " +
                "(переход {2} из {3}).",
                "Nothing more to fell here; moving on: {0} sources {1} m from home (move {2} of {3})."),
            new Entry("haulhome.site.none",
                "В пределах {0} м от дома больше нечего рубить. Дома уже {1} из {2}. Отведи меня к " +
                "лесу и скажи приказ там, или разреши уходить дальше.",
                "There is nothing more to fell within {0} m of home. {1} of {2} are home already. " +
                "Take me to a forest and give the order there, or allow me to go farther."),
            new Entry("haulhome.part.next", "Дома уже {0} из {1}. Беру следующую часть: {2}.",
                "{0} of {1} are home. Starting the next part: {2}."),
            new Entry("haulhome.part.fail",
                "Не смог начать следующую часть ({0}). Дома {1} из {2}; повтори приказ, когда " +
                "я освобожусь.",
                "I could not start the next part ({0}). {1} of {2} are home; repeat the order " +
                "when I am free."),
            new Entry("haulhome.done",
                "Готово: {0} ×{1} дома в сундуке (по подтверждённым перекладываниям: {2}).",
                "Done: {0} x{1} are home in the chest (by verified transfers: {2})."),
            new Entry("haulhome.status", "Всего дома: {0} из {1} (часть {2}).",
                "Home so far: {0} of {1} (part {2})."),
            new Entry("haulhome.repair.none",
                "Топор сломан, а починить его негде и другого нет: остановился. Дома {0} из {1}. " +
                "Дай мне топор или отведи к верстаку и скажи «продолжай цель».",
                "My axe is broken, there is no station in reach and no other axe: I stopped. {0} of " +
                "{1} are home. Give me an axe, or take me to a workbench and say \"continue the goal\"."),
            new Entry("haulhome.axe.walk.station",
                "Топор сломан, а верстака рядом со мной нет. Иду к ближайшему верстаку ({0} м): " +
                "починю там и вернусь на делянку.",
                "My axe is broken and there is no workbench near me. I am walking to the nearest " +
                "workbench ({0} m): I repair it there and come back to the work site."),
            new Entry("haulhome.axe.walk.home",
                "Топор сломан, а верстака рядом со мной нет. Иду домой ({0} м): починю топор у " +
                "верстака или возьму запасной, если он лежит в разрешённом сундуке, и вернусь на делянку.",
                "My axe is broken and there is no workbench near me. I am walking home ({0} m): I repair " +
                "the axe at a workbench or take a spare one if a permitted chest holds it, and come back " +
                "to the work site."),
            new Entry("haulhome.axe.status", "Иду чинить топор: до цели {0} м.",
                "Walking to have the axe repaired: {0} m to go."),
            new Entry("haulhome.axe.back",
                "Топор снова в порядке: возвращаюсь на делянку. Дома {0} из {1}.",
                "The axe is whole again: I am going back to the work site. {0} of {1} are home."),
            new Entry("haulhome.axe.late",
                "К верстаку вовремя не дошёл, топор не починен. Дома {0} из {1}. Дай мне топор или " +
                "отведи к верстаку и скажи «продолжай цель».",
                "I did not reach a workbench in time, the axe is not repaired. {0} of {1} are home. " +
                "Give me an axe, or take me to a workbench and say \"continue the goal\"."),
            new Entry("haulhome.byproduct.done", "Заодно сложил в сундук: {0}.",
                "I also put these into the chest: {0}."),
            new Entry("haulhome.byproduct.keep",
                "Попутное ({0}) не сложил: подходящего разрешённого сундука нет или он полон, " +
                "оно остаётся у меня.",
                "I did not put the by-products ({0}) away: no suitable permitted chest takes them or it is " +
                "full, so they stay with me."),
            new Entry("haulhome.refuse.nothost",
                "Носить домой частями я умею только в одиночной игре или в мире, который ты ведёшь " +
                "сам, без других игроков.",
                "I carry home in parts only in a singleplayer world or one you host, without other players."),
            new Entry("haulhome.refuse.notwood", "Носить домой частями пока умею только дерево.",
                "So far I carry only wood home in parts."),
            new Entry("haulhome.refuse.quantity", "Домой за один приказ ношу от 1 до {0} единиц.",
                "One order carries 1 to {0} units home."),
            new Entry("haulhome.refuse.nobasechest",
                "Дома нет разрешённого сундука: ни у точки «это наш дом», ни здесь. Разреши " +
                "складывать в сундук (Хозяйство) и повтори приказ рядом с ним.",
                "There is no permitted chest at home: neither at the home point nor here. Give a " +
                "deposit permission for a chest (Economy) and repeat the order next to it."),
            new Entry("haulhome.refuse.nosite",
                "В пределах {0} м от дома не нашёл деревьев, которые могу срубить своим топором.",
                "I found no trees within {0} m of home that I can fell with my axe."),
        };

        /// <summary>
        /// Keys are matched ordinally, so case and spelling must match exactly.
        /// </summary>
        static readonly Dictionary<string, Entry> Index = System.Linq.Enumerable.ToDictionary(All, e => e.Key,
            System.StringComparer.Ordinal);

        /// <summary>The entry under this key, if any file carries it.</summary>
        public static bool TryGet(string key, out Entry entry)
        {
            return Index.TryGetValue(key, out entry);
        }

        /// <summary>The key a refusal of this kind speaks under.</summary>
        public static string RefuseKey(HomeRefusal refusal)
        {
            // The key comes from the enum member's name in lower case, so NoBaseChest gives
            // "haulhome.refuse.nobasechest". Renaming a member changes its key, and a member
            // without an entry shows the bare key.
            return "haulhome.refuse." + refusal.ToString().ToLowerInvariant();
        }

        /// <summary>The Russian text behind a key, falling back to the key itself.</summary>
        public static string Ru(string key, params object[] args)
        {
            // The invariant culture keeps numbers formatted the same on every machine. A
            // placeholder numbered past the args makes string.Format throw. A missing key comes
            // back unformatted.
            return Index.TryGetValue(key, out var entry)
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, entry.Ru, args) : key;
        }

        /// <summary>The English text behind a key, falling back to the key itself.</summary>
        public static string En(string key, params object[] args)
        {
            return Index.TryGetValue(key, out var entry)
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, entry.En, args) : key;
        }

    }

    /// <summary>A world position with no engine type in it.</summary>
    public struct HaulPoint
    {
        public float X;
        public float Y;
        public float Z;

        public HaulPoint(float x, float y, float z) { X = x; Y = y; Z = z; }

        public bool Finite { get {
            // NaN or an infinite value on any axis makes the point unusable.
            return !float.IsNaN(X) && !float.IsInfinity(X)
                && !float.IsNaN(Y) && !float.IsInfinity(Y)
                && !float.IsNaN(Z) && !float.IsInfinity(Z);
        } }

        public static float Distance(HaulPoint a, HaulPoint b)
        {
            // The differences are squared in double so large coordinates keep their precision
            // before the final cast.
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>One stack in the companion's own inventory, as the adapter reads it.</summary>
    public sealed class HaulItem
    {
        /// <summary>Equipped items are never moved, whatever they weigh.</summary>
        public bool Equipped;

        /// <summary>Quest items are not the companion's to give away.</summary>
        public bool Quest;

        /// <summary>The category of the item behind the stack.</summary>
        public HaulCategory Category;

        /// <summary>The prefab name behind the stack, empty if it cannot be read.</summary>
        public string Prefab = "";

        /// <summary>How many units the stack holds; non-positive stacks are ignored.</summary>
        public int Units;
    }

    /// <summary>One load the companion is to put down, spelled as the user read it.</summary>
    public sealed class HaulCargo
    {
        /// <summary>The prefab spelled as the order and the chest filter spell it.</summary>
        public string Prefab = "";

        /// <summary>The units of that prefab the load puts down, 1..1000.</summary>
        public int Units;

        /// <summary>The load spelled for its summary line: prefab xunits.</summary>
        public override string ToString()
        {
            // Example: Prefab "Wood" with 50 units gives "Wood x50".
            return Prefab + " x" + Units;
        }
    }

    /// <summary>The work behind a started haul: the status bar's filter and its own count toward a quota.</summary>
    public sealed class HaulWork
    {
        /// <summary>The status token the filter and the count belong to; zero when the work was not started that way.</summary>
        public long Token;

        /// <summary>The one prefab the haul is bound to; null when no filter is set.</summary>
        public string FilterPrefab;

        /// <summary>How many units of that prefab the bar counts toward its quota, reported since the start.</summary>
        public int Collected;

        /// <summary>The units the bar's own quota asks for; non-positive when the bar carries none.</summary>
        public int Limit;

        /// <summary>Whether the work carries a token the count and the filter can be read by.</summary>
        public bool HasToken
        {
            // A token of zero or below means the work was not started through the bar.
            get { return Token > 0; }
        }

        /// <summary>Whether the quota has been reached since the work began.</summary>
        public bool QuotaComplete
        {
            // There is no quota without a token and a positive limit.
            get { return HasToken && Limit > 0 && Collected >= Limit; }
        }
    }

    /// <summary>A discovered chest as this check reads it, with the units it would still take.</summary>
    public sealed class HaulChest
    {
        /// <summary>The chest's own key; empty when it cannot be named.</summary>
        public string Key = "";

        /// <summary>How far the chest stands from the companion, in meters; NaN and negative chests are skipped.</summary>
        public float Distance;

        /// <summary>Whether the chest is real, loaded and not destroyed.</summary>
        public bool Usable;

        /// <summary>Whether the companion may deposit into the chest.</summary>
        public bool DepositRight;

        /// <summary>Whether the chest is busy for what the companion carries.</summary>
        public bool Busy;

        /// <summary>Whether the chest takes anything, on its own right.</summary>
        public bool AllowAll;

        /// <summary>The prefabs in this chest's allowlist.</summary>
        public readonly System.Collections.Generic.HashSet<string> Allowed =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>The units the companion could still put into the chest per prefab, as the chest read it.</summary>
        public readonly System.Collections.Generic.Dictionary<string, int> Free =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        public int Reserve;

        /// <summary>The units of a prefab this chest could still take, zero when nothing is left of it.</summary>
        public int FreeFor(string prefab)
        {
            int units;
            // An absent prefab or a negative reading counts as no room.
            return Free.TryGetValue(prefab, out units) ? System.Math.Max(0, units) : 0;
        }

        /// <summary>Whether this chest takes the prefab at all: in its list, or through AllowAll.</summary>
        public bool Allows(string prefab)
        {
            // An empty or null prefab is refused even by a chest that allows everything.
            return !string.IsNullOrEmpty(prefab) && (AllowAll || Allowed.Contains(prefab));
        }
    }

    /// <summary>The outcome of one start check, spelled as the status line says it.</summary>
    public sealed class HaulDecision
    {
        /// <summary>Whether the companion may go and carry; when false, Refusal carries the cause.</summary>
        public bool Start;

        /// <summary>The reason the trip may start, or None when there is none.</summary>
        public HaulTrigger Trigger;

        /// <summary>The cause behind a negative Start; None when the trip may go.</summary>
        public HaulRefusal Refusal;

        public HaulDecision(bool start, HaulTrigger trigger, HaulRefusal refusal)
        {
            Start = start;
            Trigger = trigger;
            Refusal = refusal;
        }
    }

    /// <summary>What one trip to one chest is to carry and why, including what the status bar asked for.</summary>
    public sealed class HaulPlan
    {
        /// <summary>The reason the trip may go; never None in a built plan.</summary>
        public HaulTrigger Trigger;

        /// <summary>The load the companion is to put down, in the order the chests are read.</summary>
        public readonly List<HaulCargo> Cargo = new List<HaulCargo>();

        /// <summary>The units the whole load holds.</summary>
        public int TotalUnits
        {
            get { int units = 0; foreach (HaulCargo item in Cargo) units += item.Units; return units; }
        }

        /// <summary>The status token the work belonged to; zero without one.</summary>
        public long Token;

        /// <summary>The bar's count when the plan was cut.</summary>
        public int CollectedAtStart;

        /// <summary>Whether the load holds only what the bar asked for.</summary>
        public bool Strict;

        /// <summary>Whether the trip is followed by walking back to the return point.</summary>
        public bool ReturnNeeded;

        /// <summary>The point the companion walks back to, meaningful while ReturnNeeded is set.</summary>
        public HaulPoint Return;

        /// <summary>The chests in the order the trip is to walk them; two at most.</summary>
        public readonly List<string> Chests = new List<string>();
    }

    /// <summary>The start rule of the portable haul and the job it puts down in chests, with no engine type in either.</summary>
    public static class HaulRules
    {
        /// <summary>Whether the prefab is one the companion gathers.</summary>
        public static bool IsGatherPrefab(string prefab)
        {
            return ForagingRules.IsAllowed(prefab, false);
        }

        /// <summary>
        /// Whether holding another item puts the companion home: its own limit says so, or the real
        /// weight would pass it with the next item. A companion that reports itself past its limit
        /// already carries too much; a non-finite weight proves nothing.
        /// </summary>
        public static bool Overloaded(bool requiresUnloading, float weight, float carryLimit,
            float nextUnitWeight, bool canAcceptNext)
        {
            // The companion's own unload flag wins over any weight reading.
            if (requiresUnloading) return true;
            // An unreadable weight or a limit of zero or below cannot prove an overload, so the
            // answer is no.
            if (float.IsNaN(weight) || float.IsInfinity(weight)
                || float.IsNaN(carryLimit) || carryLimit <= 0f) return false;
            // A bad next-unit weight counts as zero, so only the current weight is compared.
            float unit = float.IsNaN(nextUnitWeight) || float.IsInfinity(nextUnitWeight) || nextUnitWeight < 0f
                ? 0f : nextUnitWeight;
            // Example: weight 295, next unit 10, limit 300 gives 305 > 300, which is overloaded.
            // Refusing the next item counts as overloaded even under the limit.
            return weight + unit > carryLimit || !canAcceptNext;
        }

        /// <summary>
        /// What one pass of the work could bring back. With a token, only what was collected after the
        /// work began and has not been hauled yet counts, and strictly what the bar asked for. Without
        /// that, an explicit order may take every gatherable item. Prefabs are taken in name order,
        /// at most a thousand units each; a group holding food keeps two units back.
        /// </summary>
        public static List<HaulCargo> Cargo(IReadOnlyList<HaulItem> held, HaulWork work,
            HaulState state, bool allowClassFallback, out bool strict)
        {
            List<HaulCargo> plan = new List<HaulCargo>();
            strict = false;

            // Units already hauled count only while the state follows the same token. A new token
            // starts from zero.
            int handled = work.HasToken && state.Token == work.Token
                ? Math.Max(0, state.HauledUnits) : 0;
            // Example: 120 collected and 80 already hauled leaves a limit of 40.
            int limit = work.HasToken ? Math.Max(0, work.Collected - handled) : 0;
            bool fallback = false;
            // A positive limit makes the load strict. Otherwise only an allowed fallback takes
            // everything, without a limit. Without either, the plan stays empty.
            if (limit > 0) strict = true;
            else if (allowClassFallback) { fallback = true; limit = int.MaxValue; }
            else return plan;

            // Prefabs are grouped and sorted by ordinal name, so the same inventory always gives
            // the same cargo order.
            foreach (var group in held.Where(i => CanCarry(i, work, fallback))
                                      .GroupBy(i => i.Prefab, System.StringComparer.Ordinal)
                                      .OrderBy(g => g.Key, System.StringComparer.Ordinal))
            {
                // Once a strict limit is used up, the remaining prefabs are left aboard.
                if (limit <= 0) break;
                // The units are summed in long so many large stacks cannot wrap.
                long units = group.Sum(i => (long)i.Units);
                // A group with any food keeps two units back. Five units give three, and two or
                // fewer give nothing.
                if (group.Any(i => i.Category == HaulCategory.Food)) units -= 2;
                // Example: 1500 units with no limit take 1000.
                int take = (int)Math.Min(Math.Min(units, limit), 1000);
                if (take >= 1)
                {
                    plan.Add(new HaulCargo { Prefab = group.Key, Units = take });
                    // The unlimited fallback is never decremented, so every group can fill up to
                    // 1000.
                    if (limit != int.MaxValue) limit -= take;
                }
            }
            return plan;
        }

        static bool CanCarry(HaulItem item, HaulWork work, bool classFallback)
        {
            // Empty, equipped, quest and unnamed stacks are never carried.
            if (item == null || item.Units < 1 || item.Equipped || item.Quest
                || string.IsNullOrEmpty(item.Prefab)) return false;
            HaulCategory category = item.Category;
            if (category != HaulCategory.Resource && category != HaulCategory.Food) return false;
            // The bar's prefab filter applies only to strict loads. The fallback takes any
            // gatherable prefab.
            if (!classFallback && work.FilterPrefab != null)
            {
                return string.Equals(item.Prefab, work.FilterPrefab, StringComparison.Ordinal);
            }
            return IsGatherPrefab(item.Prefab);
        }

        /// <summary>Decides whether the companion may go and carry, and why.</summary>
        public static HaulDecision Decide(HaulFacts f, HaulWork work, HaulState state)
        {
            // Readiness, danger, mode, busy economy and an active chain stop even an explicit
            // order. An explicit order skips every check below this one.
            if (!f.EconomyReady || f.InventoryLocked) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.NotReady);
            if (f.Danger) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.Danger);
            if (!f.ModeOk) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.WrongMode);
            if (f.EconomyBusy) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.Busy);
            if (f.ChainActive) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.ChainActive);
            if (f.Explicit) return new HaulDecision(true, HaulTrigger.Ordered, HaulRefusal.None);
            if (f.Faulted) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.Faulted);
            // An automatic trip needs a token to count progress against.
            if (!f.AutoModeOk || !work.HasToken) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.NotNeeded);

            // Overload outranks a quota need.
            HaulTrigger trigger = f.Overloaded ? HaulTrigger.Overload
                : work.QuotaComplete ? HaulTrigger.QuotaComplete : HaulTrigger.None;
            if (trigger == HaulTrigger.None) return new HaulDecision(false, HaulTrigger.None, HaulRefusal.NotNeeded);
            if (!f.AutoAllowed) return new HaulDecision(false, trigger, HaulRefusal.Forbidden);

            // Follow the status token of the active work; a new token resets the budget.
            int trips = state.Token == work.Token ? state.Trips : 0;
            // At most six automatic trips per token.
            if (trips >= 6) return new HaulDecision(false, trigger, HaulRefusal.TripBudget);
            // After a trip, another one waits until the bar's count has grown past its reading at
            // that trip.
            if (trips > 0 && work.Collected <= state.CollectedAtLastTrip)
            {
                return new HaulDecision(false, trigger, HaulRefusal.NoProgress);
            }
            if (f.Now < f.CooldownUntil) return new HaulDecision(false, trigger, HaulRefusal.Cooldown);
            return new HaulDecision(true, trigger, HaulRefusal.None);
        }

        /// <summary>Picks the chests for a load, or names why there is none.</summary>
        public static List<string> SelectChests(IReadOnlyList<HaulCargo> cargo,
            IReadOnlyList<HaulChest> chests, IReadOnlyCollection<string> excluded, out HaulRefusal refusal)
        {
            refusal = HaulRefusal.NoChest;
            var candidates = new List<(HaulChest Chest, int Fill, bool Full)>();
            bool tooFar = false, full = false;
            foreach (HaulChest chest in chests)
            {
                if (chest == null || !chest.Usable || !chest.DepositRight || string.IsNullOrEmpty(chest.Key)) continue;
                if (excluded != null && excluded.Contains(chest.Key)) continue;
                if (float.IsNaN(chest.Distance) || chest.Distance < 0f) continue;
                List<HaulCargo> takable = cargo.Where(c => chest.Allows(c.Prefab)).ToList();
                if (takable.Count == 0) continue;
                // Distance is tested only after the chest accepts part of the cargo, so TooFar
                // reports only chests that would take something.
                if (chest.Distance > 40f) { tooFar = true; continue; }
                // Example: cargo of Wood 50 and Stone 20, chest allows Wood with room for 30,
                // gives fill 30. That is not full, since the cargo is 70.
                int fill = takable.Sum(c => Math.Min(c.Units, chest.FreeFor(c.Prefab)));
                if (fill < 1) { full = true; continue; }
                candidates.Add((chest, fill, fill >= cargo.Sum(c => c.Units)));
            }

            // A chest that can take everything goes first; among those the nearest is tried first.
            if (candidates.Count == 0)
            {
                // When no chest qualifies, ChestFull is reported over TooFar, and TooFar over
                // NoChest.
                refusal = full ? HaulRefusal.ChestFull : tooFar ? HaulRefusal.TooFar : HaulRefusal.NoChest;
                return new List<string>();
            }
            refusal = HaulRefusal.None;
            // Chests that take everything come first, then the nearer ones, then key order to
            // break ties. At most two keys are returned.
            return candidates.OrderBy(s => s.Full ? 0 : 1).ThenBy(s => s.Chest.Distance)
                .ThenBy(s => s.Chest.Key, System.StringComparer.Ordinal)
                .Take(2).Select(s => s.Chest.Key).ToList();
        }

        /// <summary>Whether a chest this companion may deposit to is busy for the load it carries.</summary>
        public static bool AnyBusy(IReadOnlyList<HaulCargo> cargo, IReadOnlyList<HaulChest> chests)
        {
            // A null cargo or chest list reports nothing busy.
            if (cargo == null || chests == null) return false;
            foreach (HaulChest chest in chests)
            {
                if (chest == null || !chest.Busy || !chest.DepositRight || string.IsNullOrEmpty(chest.Key)) continue;
                // Only chests within the same 40 m as SelectChests count as busy.
                if (float.IsNaN(chest.Distance) || chest.Distance < 0f || chest.Distance > 40f) continue;
                foreach (HaulCargo c in cargo) if (c != null && chest.Allows(c.Prefab)) return true;
            }
            return false;
        }

        /// <summary>Cuts a plan from the current facts, or returns false with the refusal.</summary>
        public static bool TryPlan(HaulFacts facts, HaulWork work, HaulState state, IReadOnlyList<HaulItem> held,
            IReadOnlyList<HaulChest> chests, HaulPoint returnPoint, bool returnNeeded,
            out HaulPlan plan, out HaulRefusal refusal, out HaulTrigger trigger)
        {
            plan = null;
            HaulDecision decision = Decide(facts, work, state);
            trigger = decision.Trigger;
            refusal = decision.Refusal;
            if (!decision.Start) return false;

            // An explicit order is also what permits the fallback to every gatherable item.
            List<HaulCargo> cargo = Cargo(held, work, state, facts.Explicit, out bool strict);
            if (cargo.Count == 0) { refusal = HaulRefusal.NoCargo; return false; }
            // The first plan excludes no chest.
            List<string> targets = SelectChests(cargo, chests, null, out refusal);
            // The refusal stays as SelectChests set it.
            if (targets.Count == 0) return false;

            plan = new HaulPlan
            {
                Trigger = decision.Trigger, Token = work.Token,
                CollectedAtStart = work.Collected, Strict = strict,
                ReturnNeeded = returnNeeded, Return = returnPoint
            };
            plan.Cargo.AddRange(cargo);
            plan.Chests.AddRange(targets);
            refusal = HaulRefusal.None;
            return true;
        }
    }

    /// <summary>What the order tool, its status tokens and its journal lines say about one task.</summary>
    public sealed class HaulTaskView
    {
        /// <summary>Where the task stands in the result vocabulary.</summary>
        public HaulTaskStatus Status;

        /// <summary>The units the task was created for.</summary>
        public int Requested;

        /// <summary>The verified units it reports against Requested.</summary>
        public int Completed;

        /// <summary>Whether the task has yet to be told its result.</summary>
        public bool PendingJournal;

        /// <summary>Whether the order tool may treat the task as finished.</summary>
        public bool Terminal { get {
            return Status == HaulTaskStatus.Completed || Status == HaulTaskStatus.Cancelled
                || Status == HaulTaskStatus.Failed;
        } }

        /// <summary>The single-line result text shown in the journal body.</summary>
        public string Reason = "";
    }

    /// <summary>
    /// Everything known about one leg of the job while it is still running: the companion's side
    /// and the chest's side, counted before and after.
    /// </summary>
    public sealed class HaulLeg
    {
        /// <summary>The task the leg answers to.</summary>
        public string TaskId = "";

        /// <summary>The chest this leg takes to and puts the cargo into.</summary>
        public string Chest = "";

        /// <summary>The prefab this dump puts down, spelled like the order.</summary>
        public string Prefab = "";

        /// <summary>The units the leg was meant to put down.</summary>
        public int Requested;

        /// <summary>The carried amount before the leg, by the companion's own counter.</summary>
        public int NpcBefore;

        /// <summary>The chest's content of the prefab before the leg.</summary>
        public int ChestBefore;

        /// <summary>The units the leg confirmed itself.</summary>
        public int Confirmed;

        /// <summary>What the companion's own counter shows less than before.</summary>
        public int NpcDelta;

        /// <summary>What the chest holds more of than before.</summary>
        public int ChestDelta;

        /// <summary>The units actually moved.</summary>
        public int Moved;

        /// <summary>Whether both sides confirmed this leg.</summary>
        public bool Verified;

        /// <summary>Whether the leg's task ended in the journal.</summary>
        public bool Closed;

        /// <summary>What the journal line says about the leg.</summary>
        public string Note = "";
    }
}
