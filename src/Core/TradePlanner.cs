using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Одна продажа предмета лавке ради монет — и что с этого выходит.</summary>
    public sealed class SaleLine
    {
        public string Item = "";
        public int Units;
        public int Coins;
    }

    /// <summary>Счёт монет под одну покупку: что берём из сумки, что из сундуков, что добудем, чего не хватает.</summary>
    public sealed class CoinPlan
    {
        public int Price;
        public int FromPack;
        public int FromChest;
        public int SaleCoins;
        public int Shortfall;
        public List<SaleLine> Sales = new List<SaleLine>();

        /// <summary>
        /// Covered means every coin of the clamped price is paid.
        /// </summary>
        public bool Covered => Shortfall == 0;

        /// <summary>Остаток монет после покупки.</summary>
        public int Left => Math.Max(0, FromPack + FromChest + SaleCoins - Price);
    }

    public static class CoinAccounting
    {
        /// <summary>Верхняя граница любого счёта монет.</summary>
        public const int MaximumCoins = 1_000_000;

        /// <summary>
        /// Продаём только то, что стоит монет: сначала самые дорогие за штуку, при равной цене — по id,
        /// чтобы порядок строк был детерминирован. Продаём не больше, чем нужно, чтобы покрыть нехватку.
        /// </summary>
        public static List<SaleLine> PlanSale(IDictionary<string, int> sellable, long need)
        {
            var result = new List<SaleLine>();
            // Null goods or a need of zero or less yields an empty sale list.
            if (sellable == null || need <= 0) return result;

            long remaining = Math.Min(need, MaximumCoins);
            // Items with zero value are excluded, so the division below never divides by zero.
            var candidates = sellable
                .Where(p => p.Value > 0 && TradeValuables.ValueOf(p.Key) > 0)
                .OrderByDescending(p => TradeValuables.ValueOf(p.Key))
                .ThenBy(p => p.Key, StringComparer.Ordinal);

            foreach (var candidate in candidates)
            {
                if (remaining <= 0) break;
                int each = TradeValuables.ValueOf(candidate.Key);
                // Uses ceiling division capped by stock. For example, remaining 130 at 50 each
                // sells 3 units for 150, because units are whole.
                long units = Math.Min(candidate.Value, (remaining + each - 1) / each);
                if (units <= 0) continue;
                result.Add(new SaleLine { Item = candidate.Key, Units = (int)units, Coins = (int)(units * each) });
                // Remaining may go negative after an overshoot, and the next pass then stops.
                remaining -= units * each;
            }
            return result;
        }

        /// <summary>Платим сначала монетами из сумки, затем из сундуков, остаток покрываем продажей ценностей.</summary>
        public static CoinPlan Plan(int price, int coinsInPack, int coinsInChests, IDictionary<string, int> sellable)
        {
            // The price is clamped to 0..MaximumCoins, and negative coin counts count as zero.
            var plan = new CoinPlan { Price = Math.Max(0, Math.Min(price, MaximumCoins)) };
            int left = plan.Price;
            plan.FromPack = Math.Min(left, Math.Max(0, coinsInPack)); left -= plan.FromPack;
            plan.FromChest = Math.Min(left, Math.Max(0, coinsInChests)); left -= plan.FromChest;
            if (left > 0)
            {
                plan.Sales = PlanSale(sellable, left);
                long sold = plan.Sales.Sum(s => (long)s.Coins);
                // For example, price 500 with pack 200 and chest 100 leaves 200. If sales bring
                // 250, Shortfall is 0 and Left is 50.
                plan.SaleCoins = (int)Math.Min(sold, MaximumCoins);
                left = (int)Math.Max(0, left - sold);
            }
            plan.Shortfall = left;
            return plan;
        }

        /// <summary>Стоимость набора ценностей в монетах по курсу лавки.</summary>
        public static long ValueOf(IDictionary<string, int> goods)
        {
            long total = 0;
            if (goods != null)
                foreach (var p in goods)
                    if (p.Value > 0) total += (long)p.Value * TradeValuables.ValueOf(p.Key);
            return total;
        }
    }

    /// <summary>
    /// Состояние игрока, из которого считает цепочка цели торговли.
    /// Чистые данные без Unity, чтобы счёт был проверяем таблицей.
    /// </summary>
    public sealed class TradeGoalFacts
    {
        public CampaignRights Rights;
        public int HomeTier;
        /// <summary>Разрешены ли траты: без него покупка ждёт воли игрока.</summary>
        public bool TradeAllowed;
        public int TradeBudgetLeft;

        public Dictionary<string, int> Pack = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> Chests = new Dictionary<string, int>(StringComparer.Ordinal);
        public HashSet<string> Equipped = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> GlobalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Лагеря торговцев, которые игрок уже знает.</summary>
        public HashSet<string> KnownPlaces = new HashSet<string>(StringComparer.Ordinal);
        public float CarryLimit = 750f;
        /// <summary>Что игрок разрешил продавать.</summary>
        public SellPermission Sell = new SellPermission();

        public int InPack(string item) => item != null && Pack.TryGetValue(item, out int n) && n > 0 ? n : 0;
        /// <summary>
        /// Chest contents count only with the Containers right.
        /// </summary>
        public int InChests(string item) => item != null && (Rights & CampaignRights.Containers) == CampaignRights.Containers
            && Chests.TryGetValue(item, out int n) && n > 0 ? n : 0;
        /// <summary>
        /// An equipped item adds exactly one, whatever its stack.
        /// </summary>
        public int Held(string item) => InPack(item) + InChests(item) + (item != null && Equipped.Contains(item) ? 1 : 0);

        public bool Has(CampaignRights right) => (Rights & right) == right;

        /// <summary>Ценности, которые есть у игрока, и сколько их — из сумки и из сундуков.</summary>
        public Dictionary<string, int> Valuables()
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only items listed in TradeValuables.All are considered.
            foreach (var p in TradeValuables.All)
            {
                int n = InPack(p.Key) + InChests(p.Key);
                if (n > 0) result[p.Key] = n;
            }
            return result;
        }

        /// <summary>Ценности, которые разрешено продать.</summary>
        public Dictionary<string, int> Sellable() => Sell.Sellable(Valuables());
    }

    /// <summary>Достижим ли торговец: есть ли его лагерь, знает ли его игрок и пускает ли дальний поход.</summary>
    public static class TraderTravel
    {
        /// <param name="tierOf">Уровень биома; null — без ограничения по уровню.</param>
        public static TraderReach Reach(KnowledgeBase kb, TraderInfo trader, TradeGoalFacts facts,
            Func<int, int> tierOf = null)
        {
            if (kb == null) throw new ArgumentNullException(nameof(kb));
            if (trader == null || facts == null) return TraderReach.NotInWorld;
            // Checks run in order: the camp exists, the camp is known, then the tier fits.
            if (!TraderCatalog.CampsInData(kb, trader.Id).Contains(trader.Camp)) return TraderReach.NotInWorld;
            if (!facts.KnownPlaces.Contains(trader.Camp)) return TraderReach.UnknownPlace;
            // A null tierOf gives tier 0, which never exceeds a non-negative HomeTier.
            if ((tierOf?.Invoke((int)trader.Biome) ?? 0) > facts.HomeTier
                && !facts.Has(CampaignRights.FarTravel))
                return TraderReach.NeedsFarTravel;
            return TraderReach.Known;
        }
    }

    public sealed class TradeGoalPlan
    {
        public TradeGoalStatus Status;
        public string Item = "";
        public string Words = "";
        public int Units;
        public int Packs;
        public int Price;
        public CoinPlan Coins = new CoinPlan();
        public KbTrade Offer;
        public TraderInfo Trader;
        public TradeAdvice Advice;
        public string LockKey = "";
        public string LockBoss = "";

        /// <summary>Стоимость ценностей, которые продавать не разрешено.</summary>
        public long ForbiddenValuables;
        /// <summary>Нужно ли попросить разрешения на эти траты.</summary>
        public bool NeedsGrant;
        /// <summary>Часть товара на продажу лежит в сундуке: перед походом его надо забрать.</summary>
        public bool SaleNeedsChest;

        public bool Executable => Status == TradeGoalStatus.Ready;
    }

    /// <summary>
    /// Цепочка цели торговли: предмет, торговцы, которые его продают, закрытые ключами предложения —
    /// и деньги и место, из которых складывается покупка. Чистые счёты, без Unity.
    /// </summary>
    public static class TradeGoalPlanner
    {
        public const int MaximumUnits = 1000;

        /// <param name="tierOf">Уровень биома; null — без ограничения по уровню.</param>
        /// <param name="bossOfKey">Кого убить ради глобального ключа.</param>
        public static TradeGoalPlan Plan(KnowledgeBase kb, TradeGoalFacts facts, string item, int units,
            Func<int, int> tierOf = null, Func<string, string> bossOfKey = null, string words = "")
        {
            if (kb == null) throw new ArgumentNullException(nameof(kb));
            if (facts == null) throw new ArgumentNullException(nameof(facts));

            var plan = new TradeGoalPlan { Item = item ?? "", Words = words ?? "", Units = units };
            // Units outside 1..MaximumUnits are Invalid before any lookup.
            if (units < 1 || units > MaximumUnits) { plan.Status = TradeGoalStatus.Invalid; return plan; }
            if (plan.Item.Length == 0 || !kb.TryGetItem(plan.Item, out _))
            { plan.Status = TradeGoalStatus.UnknownItem; return plan; }

            plan.Advice = TradeWishlist.Judge(kb, plan.Item);

            // Stack > 0 keeps the per-unit price and the pack count free of division by zero.
            var offers = kb.TradesFor(plan.Item).Where(o => o.Stack > 0 && o.Price >= 0
                && TraderCatalog.Get(o.Trader) != null).ToList();
            if (offers.Count == 0) { plan.Status = TradeGoalStatus.NotSold; return plan; }

            var doable = offers.Where(o => o.RequiredGlobalKey.Length == 0
                                           || facts.GlobalKeys.Contains(o.RequiredGlobalKey)).ToList();
            // Сначала торговцы из знакомых лагерей, затем дешевле за штуку, затем по id: расчёт один.
            var offer = (doable.Count > 0 ? doable : offers)
                .OrderBy(o => facts.KnownPlaces.Contains(TraderCatalog.Get(o.Trader).Camp) ? 0 : 1)
                .ThenBy(o => (double)o.Price / o.Stack)
                .ThenBy(o => o.Id, StringComparer.Ordinal).First();
            plan.Offer = offer;
            plan.Trader = TraderCatalog.Get(offer.Trader);
            // Ceiling division, so 7 units at stack 5 gives 2 packs.
            plan.Packs = (units + offer.Stack - 1) / offer.Stack;
            // The price is computed in long and capped so 1000 packs at a high price still fit in
            // int.
            plan.Price = (int)Math.Min((long)offer.Price * plan.Packs, CoinAccounting.MaximumCoins);

            // ------------------------------------------------ торговец закрыт
            if (doable.Count == 0)
            {
                plan.Status = TradeGoalStatus.Locked;
                plan.LockKey = offer.RequiredGlobalKey;
                plan.LockBoss = bossOfKey?.Invoke(offer.RequiredGlobalKey) ?? "";
                return plan;
            }

            // AlreadyHave applies only to one-is-enough items, a single unit, and something
            // already held.
            if (TradeWishlist.OneIsEnough(kb, plan.Item) && units == 1 && facts.Held(plan.Item) > 0)
            { plan.Status = TradeGoalStatus.AlreadyHave; return plan; }

            // ---------------------------------------------------- деньги
            var sellable = facts.Sellable();
            plan.Coins = CoinAccounting.Plan(plan.Price, facts.InPack("Coins"), facts.InChests("Coins"), sellable);
            // More units planned for sale than the pack holds means the rest must come from a
            // chest.
            plan.SaleNeedsChest = plan.Coins.Sales.Any(s => s.Units > facts.InPack(s.Item));

            // Ценности, которые продавать не разрешено: подсказка, что запрет — единственное препятствие.
            var forbidden = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var p in facts.Valuables())
            {
                // Forbidden is owned minus sellable, per item.
                int left = p.Value - (sellable.TryGetValue(p.Key, out int a) ? a : 0);
                if (left > 0) forbidden[p.Key] = left;
            }
            plan.ForbiddenValuables = CoinAccounting.ValueOf(forbidden);
            // NeedsGrant changes only the answer text and never the status.
            plan.NeedsGrant = !facts.TradeAllowed || facts.TradeBudgetLeft < plan.Price;

            // Reach is checked after the coin plan, so Coins is filled even for UnknownPlace and
            // NeedsFarTravel.
            TraderReach reach = TraderTravel.Reach(kb, plan.Trader, facts, tierOf);
            if (reach == TraderReach.NotInWorld) { plan.Status = TradeGoalStatus.NotSold; return plan; }
            if (reach == TraderReach.UnknownPlace) { plan.Status = TradeGoalStatus.UnknownPlace; return plan; }
            if (reach == TraderReach.NeedsFarTravel) { plan.Status = TradeGoalStatus.NeedsFarTravel; return plan; }

            // Coins decide the status only once the trader is reachable.
            plan.Status = plan.Coins.Covered ? TradeGoalStatus.Ready : TradeGoalStatus.NotEnoughCoins;
            return plan;
        }
    }
}
