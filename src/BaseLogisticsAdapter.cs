/*
 * Connects a companion's dialogue requests about base storage to the storage rules and to the
 * companion's trip runner. It answers "where is it" and stock-status questions, plans restock and
 * tool-fetch trips, starts tool returns, and lays out the backpack into chests. Data flows the
 * same way each time: Observe refreshes the body's StorageBook through CompanionEconomy, PackItems
 * turns the inventory into LogisticsItem entries, BaseLogisticsRules builds a plan,
 * CompanionLogistics runs it, and BaseLogisticsTexts turns the result into a reply. The books are
 * kept per body in one weak table that all calls share, and every action checks the runner's
 * Active flag before planning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Бытовая логистика базы: книга хранилищ, доставка к вылазке, возврат инструмента, раскладка по сундукам.
    /// Решения — в Core/BaseLogisticsRules; здесь только проводка к телу компаньона.
    /// По умолчанию выключено.
    /// </summary>
    internal static class BaseLogisticsAdapter
    {
        /// <summary>
        /// One StorageBook per companion body. ConditionalWeakTable keys the entry on the body
        /// object itself, so the book lasts as long as the body does and is shared by every call
        /// here. No code needs to remove it.
        /// </summary>
        private static readonly ConditionalWeakTable<CompanionHumanoid, StorageBook> Books =
            new ConditionalWeakTable<CompanionHumanoid, StorageBook>();

        /// <summary>
        /// Forwards a text key and its format arguments to GatherLimitRuntime.T, so every reply in
        /// this class goes through that one formatter.
        /// </summary>
        private static string T(string key, params object[] args) => GatherLimitRuntime.T(key, args);

        /// <summary>
        /// Returns the unformatted template for a key, for text builders that fill rows in
        /// themselves. Logistics texts are searched before gather-limit texts, so a key found in
        /// both takes the logistics wording. An unknown key comes back unchanged as its own text.
        /// </summary>
        private static string Template(string key)
        {
            if (!BaseLogisticsTexts.TryGet(key, out GatherLimitTexts.Entry line)
                && !GatherLimitTexts.TryGet(key, out line))
            {
                return key;
            }
            return CompanionLocalization.Text(key, line.Ru, line.En);
        }

        /// <summary>
        /// Exact comparison with "en"; any other language code gets the non-English wording from
        /// StorageTexts.Where.
        /// </summary>
        private static bool English => CompanionLocalization.CurrentLanguage == "en";

        /// <summary>Книга тела (до первого наблюдения — книга без записей) и замер «сейчас».</summary>
        internal static StorageBook Observe(CompanionHumanoid body, out double now)
        {
            // One timestamp is read here and handed both to the storage observation and to the
            // caller, so the later planning uses the same "now" that the book was refreshed with.
            now = UnityEngine.Time.timeAsDouble;
            // The first call for a body creates an empty book; later calls return that same
            // instance and refresh it in place.
            var exhibit = Books.GetValue(body, _ => new StorageBook());
            try
            {
                // If the body has no CompanionEconomy, the null-conditional skips the refresh. An
                // exception is swallowed. In both cases the book is returned as it already stood,
                // possibly still empty.
                body.GetComponent<CompanionEconomy>()?.ObserveStorage(exhibit, now);
            }
            catch (Exception)
            {
                // один сбойный ящик/зона не валит остальное
            }
            return exhibit;
        }

        /// <summary>Рюкзак компаньона как входная ведомость доставки.</summary>
        internal static List<LogisticsItem> PackItems(CompanionHumanoid body)
        {
            // Entries that are null, lack shared data, have a stack of zero or less, or have an
            // empty prefab key are skipped. Every other stack becomes one entry, and equal prefabs
            // are not merged.
            var items = new List<LogisticsItem>();
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || item.m_stack <= 0)
                {
                    continue;
                }
                string key = EconomyInventory.Prefab(item);
                if (key.Length == 0)
                {
                    continue;
                }
                // расходник без питания — зелье, запас здоровья
                bool food = string.Equals(
                    item.m_shared.m_itemType.ToString(),
                    "Consumable",
                    StringComparison.Ordinal)
                    && item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f;
                // The potion flag is set only for an item whose type name is exactly "Consumable"
                // and whose food and food-stamina values are both zero or less. Food that restores
                // either value stays unflagged.
                items.Add(new LogisticsItem(
                    key,
                    item.m_stack,
                    CompanionEconomy.LogisticsCategoryOf(item),
                    equipped: item.m_equipped,
                    quest: item.m_shared.m_questItem,
                    potion: food,
                    unitWeight: item.m_shared.m_weight));
            }
            return items;
        }

        /// <summary>
        /// Ответ на бытовую просьбу. Кладовые НЕ меняет (только чтение книги);
        /// выключенная фаза отвечает отказом.
        /// </summary>
        internal static string Answer(CompanionHumanoid body, DialogueIntent intent)
        {
            // Any exception in the three branches is turned into the "no book" reply, so a failure
            // never reaches the dialogue caller. Intents other than trip advice and "where" fall
            // through to the stock status.
            try
            {
                if (!GatherLimitSettings.LogisticsEnabled)
                {
                    return T("logistics.off");
                }
                if (intent.Kind == DialogueIntentKind.StorageTripAdvice)
                {
                    return TripAdvice(body, intent.Resource);
                }
                return intent.Kind == DialogueIntentKind.StorageWhere
                    ? Where(body, intent.Resource)
                    : Status(body);
            }
            catch (Exception)
            {
                return T("logistics.where.nobook");
            }
        }

        private static string Where(CompanionHumanoid body, string spoken)
        {
            // Resolve runs before the blank check because it also supplies the tag that the
            // "unknown" reply quotes.
            IReadOnlyList<string> prefabs = BaseLogisticsNames.Resolve(spoken, out string tag);
            if (string.IsNullOrWhiteSpace(spoken))
            {
                return T("logistics.where.ask");
            }
            if (prefabs.Count == 0)
            {
                return T("logistics.where.unknown", tag);
            }
            StorageBook exhibit = Observe(body, out double now);
            // An empty book means nothing has been observed yet, so the code answers without
            // querying the rules.
            if (exhibit.Count == 0)
            {
                return T("logistics.where.nobook");
            }
            // The count in the backpack is summed over every prefab that the spoken word resolved
            // to. It is added only when it is positive.
            StorageQuery query = BaseLogisticsRules.Where(exhibit, prefabs, now);
            string text = StorageTexts.Where(tag, query, English);
            // запасной карман — отдельной строкой, чтобы его не приняли за «есть на базе»
            int pack = prefabs.Sum(p => EconomyInventory.Count(body.GetInventory(), p));
            if (pack > 0)
            {
                text += T("logistics.where.carry", pack);
            }
            return text;
        }

        private static string Status(CompanionHumanoid body)
        {
            // Takes at most six entries from the limit table: Wood, Stone and Ore first, then the
            // rest by ordinal key. Example: keys Ore, Copper, Wood, Bronze give Wood, Ore, Bronze,
            // Copper.
            GatherLimitTable table = GatherLimitSettings.Table;
            // запасы — дерево, камень, руда, затем остальное
            var order = table.Entries
                .OrderBy(p => p.Key == "Wood" ? 0 : p.Key == "Stone" ? 1 : p.Key == "Ore" ? 2 : 3)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .Take(6);
            var rows = new List<(string Name, long Stock, int Cap)>();
            int unknownMax = 0;
            bool visible = true;
            foreach (KeyValuePair<string, int> pair in order)
            {
                GatherStock stock = GatherLimitRuntime.ReadStock(
                    body, GatherLimitItems.PrefabsOf(pair.Key), out bool ok);
                // The visibility flag is the AND of every ReadStock success, so a single failed
                // read marks the whole report as missing its base.
                visible &= ok;
                // Keeps the largest count of unknown chests from any single row, not the sum
                // across rows.
                unknownMax = Math.Max(unknownMax, stock.ChestsUnknown);
                string nameKey = BaseLogisticsTexts.NameKey(pair.Key);
                rows.Add((
                    nameKey.Length > 0 ? T(nameKey) : BaseLogisticsNames.DisplayName(pair.Key),
                    stock.Total,
                    pair.Value));
            }
            string lines = BaseLogisticsTexts.StockLine(rows, Template);
            string head = T("logistics.status.head", lines);
            // Only one suffix is added: the missing-base note wins over the unknown-chests note.
            if (!visible)
            {
                head += T("logistics.status.nobase");
            }
            else if (unknownMax > 0)
            {
                head += T("logistics.status.unknown", unknownMax);
            }
            // Load percentage is total weight divided by max(1, carry capacity), times 100, then
            // rounded. Example: 150 out of 300 gives 50. The floor of 1 stops a zero capacity from
            // dividing by zero. Math.Round rounds midpoints to even, so 50.5 gives 50.
            head += " " + T("logistics.status.pack",
                (int)Math.Round(body.GetInventory().GetTotalWeight()
                    / Math.Max(1f, body.MaxCarryWeight()) * 100f));
            // заём инструмента
            BorrowedToolLedger loan = body.GetComponent<CompanionLogistics>()?.Loan;
            // The loan is mentioned only while the ledger says the tool is out.
            if (loan != null && loan.ToolIsOut)
            {
                head += " " + T("logistics.status.loan",
                    BaseLogisticsNames.DisplayName(loan.Prefab));
            }
            // A missing runner or a null proposal both count as empty, and no text is added.
            string proposal = body.GetComponent<CompanionLogistics>()?.UpgradeProposal ?? "";
            if (proposal.Length > 0)
            {
                head += " " + proposal;
            }
            return head;
        }

        /// <summary>
        /// Совет «что заберёшь из кладовой» на запрошенную вылазку: тот же план
        /// PlanRestock, что исполняет доставка — совет и дело не расходятся.
        /// </summary>
        private static string TripAdvice(CompanionHumanoid body, string kindWord)
        {
            // Advice is built from the same BuildTrip plan that Restock would carry out.
            LogisticsRestockPlan plan = BuildTrip(body, kindWord, out TripKind kind,
                out List<LogisticsNeed> needs);
            return BaseLogisticsTexts.TripAdvice(kind, needs, plan,
                BaseLogisticsNames.DisplayName, Template);
        }

        /// <summary>Цель, вылазка, потребности и план «у сундуков против рюкзака».</summary>
        private static LogisticsRestockPlan BuildTrip(CompanionHumanoid body, string kindWord,
            out TripKind kind, out List<LogisticsNeed> needs)
        {
            // топор и кирка идут лестницей: лучший в сундуке
            if (kindWord == "axe" || kindWord == "pickaxe")
            {
                // The axe and pickaxe words skip the readiness profile. They ask for a single
                // ladder item with quantity 1. The pickaxe ladder depends on whether the stone
                // pickaxe is admitted.
                kind = TripKind.LocalWork;
                needs = new List<LogisticsNeed>
                {
                    new LogisticsNeed("logistics.need.tool",
                        kindWord == "axe" ? ToolFetchRules.AxeLadder
                                          : ToolFetchRules.PickaxeLadderFor(
                                              NativeToolGate.StonePickaxeAdmitted),
                        1, 2f)
                };
                double lnow;
                StorageBook lexhibit = Observe(body, out lnow);
                var lpos = body.transform.position;
                // The planner receives the book, the current pack, the current weight, the carry
                // capacity, the policy, the timestamp and the body's x and z position.
                return BaseLogisticsRules.PlanRestock(lexhibit, needs, PackItems(body),
                    body.GetInventory().GetTotalWeight(), body.MaxCarryWeight(),
                    GatherLimitSettings.LogisticsPolicy, lnow, lpos.x, lpos.z);
            }
            // Any word not listed, including null, is planned as Travel.
            kind = kindWord == "hunt" ? TripKind.Hunt
                 : kindWord == "boss" ? TripKind.Boss
                 : kindWord == "dungeon" ? TripKind.Dungeon
                 : kindWord == "mining" ? TripKind.Mining
                 : TripKind.Travel;
            ReadinessProfile profile = ReadinessProfiles.For(BaseLogisticsNeeds.ActivityOf(kind));
            var roles = new LogisticsRoleItems();
            ReadinessItemCatalogLive catalog = ReadinessItemCatalogLive.Current();
            // For one role, takes the catalog item ids by value from highest down, with ties
            // broken by ordinal id, and keeps at most 12. A null catalog gives an empty array.
            IReadOnlyList<string> Of(ReadinessItemRole role) => catalog?.Items
                .Where(i => i.Role == role)
                .OrderByDescending(i => i.Value)
                .ThenBy(i => i.Id, StringComparer.Ordinal)
                .Select(i => i.Id).Take(12).ToArray()
                ?? Array.Empty<string>();
            // Without a live catalog, the food, arrow and potion roles keep the defaults of
            // LogisticsRoleItems.
            if (catalog != null)
            {
                roles.Food = Of(ReadinessItemRole.Food);
                roles.Arrows = Of(ReadinessItemRole.Arrow);
                roles.HealthPotions = Of(ReadinessItemRole.HealthPotion);
            }
            // Only Mining trips add the pickaxe goal and its tool ladder. Every other trip kind
            // passes ToolKind.None.
            var goals = kind == TripKind.Mining ? ToolKind.Pickaxe : ToolKind.None;
            if (goals == ToolKind.Pickaxe)
            {
                roles.Tools = ToolFetchRules.PickaxeLadderFor(
                    NativeToolGate.StonePickaxeAdmitted);
            }
            var pack = PackItems(body);
            // Any item whose type name is "Bow" counts, whether or not it is equipped.
            bool hasBow = body.GetInventory().GetAllItems().Any(i =>
                i?.m_shared != null && i.m_shared.m_itemType.ToString() == "Bow");
            needs = BaseLogisticsNeeds.FromProfile(profile, roles, hasBow, goals);
            double now;
            // Observation happens after the needs are built. Both paths read the book and position
            // just before calling PlanRestock.
            StorageBook exhibit = Observe(body, out now);
            UnityEngine.Vector3 pos = body.transform.position;
            return BaseLogisticsRules.PlanRestock(exhibit, needs, pack,
                body.GetInventory().GetTotalWeight(), body.MaxCarryWeight(),
                GatherLimitSettings.LogisticsPolicy, now, pos.x, pos.z);
        }

        /// <summary>
        /// Доставка к вылазке: при выключенной фазе — отказ. Командное состояние
        /// меняется только на успешном пуске рейса.
        /// </summary>
        internal static DialogueExecutionResult Restock(CompanionHumanoid body, string kindWord)
        {
            if (!GatherLimitSettings.LogisticsEnabled)
            {
                return DialogueExecutionResult.Rejected(T("logistics.off"));
            }
            // A missing runner is reported with the "no chest" reason, the same as a failed Sort.
            CompanionLogistics runner = body.GetComponent<CompanionLogistics>();
            if (runner == null)
            {
                return DialogueExecutionResult.Rejected(
                    T("logistics.restock.nothing", T("logistics.sort.why.nochest")));
            }
            // A trip already in progress blocks a new one before any planning is done.
            if (runner.Active)
            {
                return DialogueExecutionResult.Rejected(T("logistics.sort.busy"));
            }
            LogisticsRestockPlan plan = BuildTrip(body, kindWord, out TripKind kind,
                out List<LogisticsNeed> needs);
            // топор и кирка идут лестницей
            bool ladder = kindWord == "axe" || kindWord == "pickaxe";
            // Tool ladders get the short restock summary. Other trips get the full trip advice,
            // which is also used as the refusal text below.
            string advice = ladder
                ? BaseLogisticsTexts.RestockSummary(plan, BaseLogisticsNames.DisplayName, Template)
                : BaseLogisticsTexts.TripAdvice(kind, needs, plan,
                    BaseLogisticsNames.DisplayName, Template);
            // An empty ladder plan with short items means no chest holds the tool, and the reply
            // names an axe or a pickaxe. With nothing short, the "have" text is used instead.
            if (!plan.Any)
            {
                return DialogueExecutionResult.Rejected(ladder
                    ? plan.Short.Count > 0
                        ? T("toolfetch.nochesttool", T(kindWord == "axe"
                            ? "toolfetch.name.axe" : "toolfetch.name.pickaxe"))
                        : T("toolfetch.have")
                    : advice);
            }
            // The runner's own error text is passed back unchanged.
            if (!runner.BeginRestock(plan, out string error))
            {
                return DialogueExecutionResult.Rejected(error);
            }
            return DialogueExecutionResult.Accepted(T("logistics.restock.start",
                BaseLogisticsTexts.RestockSummary(plan, BaseLogisticsNames.DisplayName, Template)));
        }

        /// <summary>
        /// «Верни инструмент»: рейс возврата взятого инструмента на базу.
        /// </summary>
        internal static DialogueExecutionResult ReturnTool(CompanionHumanoid body)
        {
            if (!GatherLimitSettings.LogisticsEnabled)
            {
                return DialogueExecutionResult.Rejected(T("logistics.off"));
            }
            CompanionLogistics runner = body.GetComponent<CompanionLogistics>();
            if (runner == null)
            {
                return DialogueExecutionResult.Rejected(T("toolfetch.return.none"));
            }
            // The display name is read from the loan before BeginReturn is called, so the reply
            // names the ledger's prefab as it stood then.
            string name = BaseLogisticsNames.DisplayName(runner.Loan.Prefab);
            if (!runner.BeginReturn(true, out string error))
            {
                // An empty error from the runner falls back to the generic "nothing to return"
                // text.
                return DialogueExecutionResult.Rejected(
                    error.Length > 0 ? error : T("toolfetch.return.none"));
            }
            return DialogueExecutionResult.Accepted(T("toolfetch.return.start", name));
        }

        /// <summary>
        /// План раскладки рюкзака по сундукам. Возвращает план, были ли пригодные ящики
        /// и книгу хранилищ. Без экономики тела — null.
        /// </summary>
        internal static LogisticsDepositPlan PlanSort(CompanionHumanoid body,
            out bool anyChest, out StorageBook book,
            bool keepJob = true,
            System.Collections.Generic.IReadOnlyDictionary<string, int> roundGoods = null)
        {
            // The out values are set first so that the early null return still hands back no chest
            // and no book.
            anyChest = false;
            book = null;
            var economy = body.GetComponent<CompanionEconomy>();
            if (economy == null)
            {
                return null;
            }
            double now;
            book = Observe(body, out now);
            List<LogisticsItem> pack = PackItems(body);
            // Chests are observed only for the distinct prefabs in the pack, compared ordinally
            // and capped at the first 128.
            var chests = economy.HaulObserveChests(
                pack.Select(i => i.Prefab).Distinct(StringComparer.Ordinal).Take(128));
            // A chest counts only if it is both usable and open for deposit. Sort uses this flag
            // to explain an empty plan.
            anyChest = chests.Any(c => c.Usable && c.DepositRight);
            // The deposit plan also gets the items to keep (the current job target and any loaned
            // tool), the spare gear, and the optional round goods.
            return BaseLogisticsRules.PlanDeposit(book, chests, pack,
                GatherLimitSettings.LogisticsPolicy, now, JobKeep(body, keepJob),
                SpareGear(body), roundGoods);
        }

        /// <summary>Излишнее снаряжение на раскладку; при сбое — пусто.</summary>
        internal static System.Collections.Generic.Dictionary<string, int> SpareGear(CompanionHumanoid body)
        {
            // Any exception becomes an empty ordinal dictionary, so deposit planning goes on
            // without spare gear.
            try
            {
                return body.GearSurplusDeposit();
            }
            catch (Exception)
            {
                return new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// «Разложи по сундукам»: при выключенной фазе, без исполнителя или без сундуков — отказ;
        /// иначе пуск раскладки и отчёт, что куда уйдёт.
        /// </summary>
        internal static DialogueExecutionResult Sort(CompanionHumanoid body)
        {
            if (!GatherLimitSettings.LogisticsEnabled)
            {
                return DialogueExecutionResult.Rejected(T("logistics.off"));
            }
            CompanionLogistics runner = body.GetComponent<CompanionLogistics>();
            if (runner == null)
            {
                return DialogueExecutionResult.Rejected(
                    T("logistics.sort.nothing", T("logistics.sort.why.nochest")));
            }
            if (runner.Active)
            {
                return DialogueExecutionResult.Rejected(T("logistics.sort.busy"));
            }
            LogisticsDepositPlan plan = PlanSort(body, out bool anyChest, out StorageBook book);
            // A null plan (no economy) or a null book gets the same "no chest" refusal.
            if (plan == null || book == null)
            {
                return DialogueExecutionResult.Rejected(
                    T("logistics.sort.nothing", T("logistics.sort.why.nochest")));
            }
            // NothingToSort uses anyChest to tell "no suitable chest" apart from "nothing worth
            // moving".
            if (!plan.Any)
            {
                return DialogueExecutionResult.Rejected(
                    BaseLogisticsTexts.NothingToSort(plan, anyChest, Template));
            }
            if (!runner.Begin(plan, out string error))
            {
                return DialogueExecutionResult.Rejected(error);
            }
            // Each prefab in the summary is labelled with the grant label of the chest the book
            // finds for it, or with the prefab name when there is no label.
            return DialogueExecutionResult.Accepted(
                BaseLogisticsTexts.DepositSummary(plan, BaseLogisticsNames.DisplayName,
                    prefab =>
                    {
                        string chest = book.Find(prefab)?.Grant.Label ?? "";
                        return chest.Length > 0 ? chest : prefab;
                    }, Template));
        }

        /// <summary>
        /// Цель текущей добычи и взятый инструмент не раскладываются по сундукам.
        /// </summary>
        private static HashSet<string> JobKeep(CompanionHumanoid body, bool keepJob = true)
        {
            // The forage target and the loaned tool collected here are kept out of the deposit
            // plan.
            var keep = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var view = body.GetComponent<ZNetView>();
                // The forage target is read only when keepJob is set, the network view is valid
                // and the body is in Forage mode. The request is the long stored under
                // "lc_forage_requested_command", which defaults to 0.
                if (keepJob && view != null && view.IsValid()
                    && body.Mode == CompanionMode.Forage
                    && body.TryReadGatherTarget(view.GetZDO().GetLong("lc_forage_requested_command", 0L),
                        out TargetGatherFilter target, out _)
                    && target != null && !string.IsNullOrEmpty(target.Prefab))
                {
                    keep.Add(target.Prefab);
                }
                BorrowedToolLedger loan = body.GetComponent<CompanionLogistics>()?.Loan;
                // A loaned tool is kept only while it is out and has a non-empty prefab.
                if (loan != null && loan.ToolIsOut && loan.Prefab.Length > 0)
                {
                    keep.Add(loan.Prefab);
                }
            }
            catch (Exception)
            {
                // тело без зрения/ZNet — без иммунитета, решают остальные законы
            }
            // If an exception interrupts the method, whatever was already added is still returned.
            return keep;
        }
    }
}
