/*
 * Two helpers serve the campaign's hunting and knowledge lookups. CampaignHuntScoutSink answers
 * hunt-scout requests: Decide checks the body, the session, the commander, the campaign rights and
 * the scout component in that order, then consults the per-key budget and
 * SourceMemoryHooks.HuntAreaScout, and Request logs the outcome and keeps it in Last.
 * CampaignKnowledgeSource keeps static state tied to a Full-mode knowledge base. Its Adapter
 * getter rebuilds the adapter and the hunt/boss answers whenever the base object changes, and Name
 * caches display names per language, reading from whichever base the adapter last picked up.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Проверяет запрос охотничьей разведки: права хозяина и кампании, занятость напарника и бюджет заходов, и только после
    /// этого запускает разведку.
    /// </summary>
    internal sealed class CampaignHuntScoutSink : IHuntScoutSink
    {
        private readonly CompanionHumanoid body;
        private readonly HuntScoutBudget budget;
        /// <summary>
        /// Decide reads this clock once per request and uses that one value for both the budget
        /// check and the recorded request.
        /// </summary>
        private readonly Func<double> clock;

        internal CampaignHuntScoutSink(CompanionHumanoid body, HuntScoutBudget budget, Func<double> clock)
        {
            this.body = body ?? throw new ArgumentNullException("body");
            this.budget = budget ?? throw new ArgumentNullException("budget");
            this.clock = clock ?? throw new ArgumentNullException("clock");
        }

        /// <summary>Категория последнего решения для диагностики.</summary>
        internal HuntScoutRefusal Last { get; private set; }

        /// <summary>Сколько заходов учтено в бюджете.</summary>
        internal int Requests { get { return budget.Count; } }

        public bool Request(HuntScoutRequest request)
        {
            HuntScoutRefusal result;
            try
            {
                result = Decide(request);
            }
            catch (Exception e)
            {
                // Any exception from Decide becomes Unavailable and false, and Last is set before
                // returning.
                Last = HuntScoutRefusal.Unavailable;
                Note("error " + e.GetType().Name);
                return false;
            }

            Last = result;
            // AlreadyScouting counts as accepted: the caller gets true because a scout is already
            // running, while Last keeps the exact category.
            bool accepted = result == HuntScoutRefusal.None || result == HuntScoutRefusal.AlreadyScouting;
            // The attempt is logged as 0 when the request itself is null.
            Note((accepted ? "scout " : "refused ") + result + " attempt=" + (request != null ? request.Attempt : 0));
            return accepted;
        }

        private HuntScoutRefusal Decide(HuntScoutRequest request)
        {
            if (request == null || string.IsNullOrEmpty(request.Creature)) return HuntScoutRefusal.BadRequest;

            Player observer = Player.m_localPlayer;
            // NoRight unless all of these hold: the body is alive, ZNet exists with zero peer
            // connections, the local player exists and is alive, the body has a nonzero commander,
            // and that commander is the local player.
            if (body.IsDead() || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0
                || observer == null || observer.IsDead() || body.Commander == 0 || observer.GetPlayerID() != body.Commander)
            {
                return HuntScoutRefusal.NoRight;
            }

            CompanionCampaign campaign = body.GetComponent<CompanionCampaign>();
            // The campaign component must exist and its rights must include the Autonomy bit.
            if (campaign == null || (campaign.Rights & CampaignRights.Autonomy) == 0) return HuntScoutRefusal.NoRight;

            if (!body.CanInteractLocally()) return HuntScoutRefusal.CommanderAway;

            CompanionScout scout = body.GetComponent<CompanionScout>();
            if (scout == null) return HuntScoutRefusal.NoMemory;

            // Only one scout at a time: an active scout task or the body already being in Scout
            // mode gives Busy.
            if (scout.HasActiveTask || body.Mode == CompanionMode.Scout) return HuntScoutRefusal.Busy;

            double now = clock();
            string key = HuntScoutBudget.KeyOf(request.Creature, request.Item);

            // HuntAreaScout only learns whether the budget allows the request (limit is None).
            // When it answers NotPermitted, the budget's own category from Evaluate is returned in
            // its place. Any other refusal from HuntAreaScout passes through unchanged.
            HuntScoutRefusal limit = budget.Evaluate(key, now);
            HuntScoutRefusal accepted = SourceMemoryHooks.HuntAreaScout(body, limit == HuntScoutRefusal.None);
            if (accepted == HuntScoutRefusal.None)
            {
                // The budget records a request only when the scout was accepted, using the same
                // key and time as the check.
                budget.NoteRequested(key, now);
                return HuntScoutRefusal.None;
            }

            if (accepted == HuntScoutRefusal.NotPermitted) return limit;
            return accepted;
        }

        /// <summary>
        /// Diagnostics failures are swallowed so logging cannot change the answer of Request.
        /// </summary>
        private void Note(string text)
        {
            try
            {
                CompanionDiagnostics.Record(body, "hunt-scout", text);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Доступ кампании к базе знаний игры: адаптер и ответы охоты и боссов пересоздаются при смене базы, отображаемые имена
    /// кэшируются по языку.
    /// </summary>
    internal static class CampaignKnowledgeSource
    {
        /// <summary>Кэш отображаемых имён; сбрасывается при смене языка или базы знаний.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> names =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        private static string namesLanguage = "";
        /// <summary>
        /// The base that adapter and ports were built from, compared by reference to detect a
        /// change.
        /// </summary>
        private static KnowledgeBase source;
        private static KnowledgeCampaignAdapter adapter;
        /// <summary>
        /// Built together with adapter. It stays null until Adapter first succeeds.
        /// </summary>
        private static CampaignHuntBossKnowledge ports;

        internal static KnowledgeCampaignAdapter Adapter
        {
            get
            {
                try
                {
                    IGameKnowledge live = GameKnowledgeProvider.Current;
                    // Only a provider in Full mode counts. Otherwise null is returned and the
                    // cached source, adapter and ports are left as they are, so HuntBoss can still
                    // return the answers built earlier.
                    KnowledgeBase next = live != null && live.Mode == KnowledgeMode.Full ? live.Base : null;
                    if (next == null) return null;
                    // A rebuild happens when the base is a different object or the adapter is
                    // missing. The name cache is cleared because its entries came from the
                    // previous base.
                    if (!ReferenceEquals(next, source) || adapter == null)
                    {
                        adapter = new KnowledgeCampaignAdapter(next, Localize);
                        ports = new CampaignHuntBossKnowledge(adapter);
                        source = next;
                        names.Clear();
                    }
                    return adapter;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>Ответы охоты и выбора босса для текущей базы знаний.</summary>
        internal static CampaignHuntBossKnowledge HuntBoss
        {
            get
            {
                // Reads Adapter only for its rebuild step, so ports then matches the current Full
                // base when there is one.
                _ = Adapter;
                return ports;
            }
        }

        /// <summary>
        /// Переводит токен в текущем языке; если перевода нет, возвращает сам токен.
        /// </summary>
        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            try
            {
                Localization held = Localization.instance;
                if (held == null) return token;
                string answer = held.Localize(token);
                // An empty translation falls back to the token itself. Pick relies on this: the
                // result equals the token when there is no translation.
                return string.IsNullOrEmpty(answer) ? token : answer;
            }
            catch (Exception)
            {
                return token;
            }
        }

        /// <summary>Показываемое имя по идентификатору: предмет, существо, станция, постройка, место или биом. Незнакомый
        /// идентификатор возвращается как есть.</summary>
        internal static string Name(string id)
        {
            // The cache is keyed by id only, so a change of language clears the whole cache before
            // the lookup.
            if (string.IsNullOrEmpty(id)) return "";
            string language = CompanionLocalization.CurrentLanguage;
            if (language != namesLanguage)
            {
                names.Clear();
                namesLanguage = language;
            }
            if (names.TryGetValue(id, out string cached)) return cached;

            string answer = id;
            try
            {
                // Reads source directly rather than through Adapter. Until Adapter has picked up a
                // base, every id resolves to itself and is cached that way; the cache is cleared
                // again once a rebuild happens.
                KnowledgeBase memory = source;
                if (memory != null)
                {
                    // Lookup order is item, creature, station, piece, location, biome, and the
                    // first table that has the id wins.
                    if (memory.TryGetItem(id, out KbItem item)) answer = Pick(item.Token, item.English, id);
                    else if (memory.TryGetCreature(id, out KbCreature creature)) answer = Pick(creature.Token, creature.English, id);
                    else if (memory.TryGetStation(id, out KbStation station)) answer = Pick(station.Token, station.English, id);
                    else if (memory.TryGetPiece(id, out KbPiece piece)) answer = Pick(piece.Token, piece.English, id);
                    else if (memory.TryGetLocation(id, out KbLocation place)) answer = place.Name.Length > 0 ? place.Name : id;
                    else if (memory.TryGetBiome(id, out KbBiomeInfo biome)) answer = string.IsNullOrEmpty(biome.Name) ? id : biome.Name;
                }
            }
            catch (Exception)
            {
                answer = id;
            }

            // When the cache grows past 512 entries it is emptied entirely before the new entry is
            // added, so it never holds more than 513.
            if (names.Count > 512) names.Clear();
            names[id] = answer;
            return answer;
        }

        /// <summary>
        /// Prefers a real translation (one that differs from the token), then the English name,
        /// then the id. For example, an untranslated token with an empty English name falls back to
        /// the id.
        /// </summary>
        private static string Pick(string token, string english, string id)
        {
            string human = Localize(token);
            if (human.Length > 0 && human != token) return human;
            return english.Length > 0 ? english : id;
        }
    }
}
