/*
 * Builds a name index over a knowledge base and resolves a spoken phrase to one or more named
 * records. The constructor turns items, creatures, locations, pieces, stations without a matching
 * piece, and named sets into Entry records. Each non-set Entry holds a display name, a lowercase
 * alphanumeric form of its id, stem sets of its English and localized names, and an identity stem
 * set taken from its id. Resolve tokenizes the phrase and drops filler words. It compares the
 * query's stem sets against every entry for exact or superset matches and breaks exact ties by
 * literal spelling. If nothing matches exactly it falls back to set keys, then to partial matches.
 * Result packs the winners into a NameResolution. The entries list is filled only in the
 * constructor, and Resolve only reads it.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public sealed class KnowledgeNameIndex
    {
        /// <summary>
        /// Caps how many options Result lists; the hit count it reports is still the full total.
        /// </summary>
        public const int MaximumOptions = 6;
        /// <summary>
        /// Counted on the tokens before filler removal; a longer phrase resolves to Nothing.
        /// </summary>
        public const int MaximumQueryTokens = 8;
        private readonly KnowledgeBase kb;
        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<string, HashSet<string>> setKeys = new Dictionary<string, HashSet<string>>(System.StringComparer.Ordinal);

        public KnowledgeNameIndex(KnowledgeBase knowledge, Func<string, string> localize = null)
        {
            kb = knowledge ?? throw new ArgumentNullException("knowledge");
            // Groups items that have an English name, compared ordinally, so same-named items can
            // be found when deciding which to index.
            ILookup<string, KbItem> sameEnglish = kb.Items
                .Where(i => i.English.Length > 0)
                .ToLookup(i => i.English, System.StringComparer.Ordinal);
            // True when any recipe, conversion, pickable, destructible, creature drop, loot table,
            // piece or trade refers to the item's id.
            bool AppearsElsewhere(KbItem i)
            {
                if (kb.RecipesFor(i.Id).Count > 0 || kb.ConversionsFor(i.Id).Count > 0
                    || kb.PickablesOf(i.Id).Count > 0 || kb.DestructiblesDropping(i.Id).Count > 0
                    || kb.CreaturesDropping(i.Id).Count > 0 || kb.LootWith(i.Id).Count > 0
                    || kb.PartsLootingItem(i.Id).Count > 0 || kb.PartsReferencing(i.Id).Count > 0
                    || kb.TradesFor(i.Id).Count > 0)
                    return true;
                return false;
            }
            // Returns "" when there is no localizer, the token is empty, the localizer throws or
            // returns null, or it returns the token unchanged. Callers therefore treat "" as
            // having no runtime name.
            string LocalizeToken(string token)
            {
                if (localize == null || token.Length == 0) return "";
                try
                {
                    string v = localize(token);
                    return v == null || v == token ? "" : v;
                }
                catch (Exception) { return ""; }
            }
            foreach (KbItem i in kb.Items)
            {
                // Drops an item only when nothing references it and another item with the same
                // English name is referenced. If two items share a name and only one is used in a
                // recipe, the unused one is skipped so the name is not ambiguous. If neither is
                // referenced, both are kept.
                if (i.English.Length > 0 && !AppearsElsewhere(i) && sameEnglish[i.English].Any(o => !ReferenceEquals(o, i) && AppearsElsewhere(o)))
                    continue;
                Add(NameKind.Item, i.Id, i.English, LocalizeToken(i.Token));
            }
            foreach (KbCreature c in kb.Creatures) Add(NameKind.Creature, c.Id, c.English, LocalizeToken(c.Token));
            // Locations carry no localization token, so only their Name is indexed.
            foreach (KbLocation l in kb.Locations) Add(NameKind.Location, l.Id, l.Name, "");
            foreach (KbPiece p in kb.Pieces) Add(NameKind.Piece, p.Id, p.English, LocalizeToken(p.Token));
            // A station whose id is already indexed as a piece is skipped so it does not appear
            // twice.
            foreach (KbStation s in kb.Stations)
            {
                if (!kb.TryGetPiece(s.Id, out _))
                    Add(NameKind.Piece, s.Id, s.English, LocalizeToken(s.Token));
            }
            // A set's key is the stems of the set name, plus the stems shared by all members'
            // English names, plus the stems shared by all members' localized names, minus slot and
            // set words.
            foreach (string name in kb.SetNames)
            {
                IReadOnlyList<KbItem> members = kb.SetItems(name);
                HashSet<string> membersStems = null;
                HashSet<string> membersTokens = null;
                foreach (KbItem i in members)
                {
                    HashSet<string> s = StemSet(i.English);
                    // The first member seeds each intersection, and every later member narrows it.
                    membersStems = membersStems == null ? s : new HashSet<string>(membersStems.Intersect(s), System.StringComparer.Ordinal);
                    HashSet<string> t = StemSet(LocalizeToken(i.Token));
                    membersTokens = membersTokens == null ? t : new HashSet<string>(membersTokens.Intersect(t), System.StringComparer.Ordinal);
                }
                var key = new HashSet<string>(StemSet(name), System.StringComparer.Ordinal);
                if (membersStems != null) key.UnionWith(membersStems);
                if (membersTokens != null) key.UnionWith(membersTokens);
                // Slot and set words are removed here because Resolve strips them from the query
                // before testing whether the remaining stems fall inside a set's identity.
                key.RemoveWhere(k => KnowledgeVocabulary.SlotOf(k).Length > 0 || KnowledgeVocabulary.IsSetWord(k));
                setKeys[name] = key;
                // Set entries get no Sets or Compact. Resolve's main loop skips them, so they are
                // reached only through the subset checks on Identity.
                entries.Add(new Entry
                {
                    Kind = NameKind.Set,
                    Id = name,
                    Display = name,
                    Names = new[] { name },
                    Identity = key
                });
            }
        }

        /// <summary>
        /// Display prefers the localized name, then the English name, then the raw id. Names keeps
        /// only the non-empty forms, so an entry can have zero, one or two names.
        /// </summary>
        private void Add(NameKind kind, string id, string english, string runtime)
        {
            var e = new Entry
            {
                Kind = kind,
                Id = id,
                Display = runtime.Length > 0 ? runtime : english.Length > 0 ? english : id,
                Compact = Compact(id)
            };
            e.Names = new[] { english, runtime }.Where(n => n.Length > 0).ToArray();
            // Identity lets a query match the id's words even when neither display name contains
            // them.
            e.Identity = StemSet(SplitCamel(id));
            // Literals and Folded store each name re-joined from its literal and folded tokens.
            // Resolve compares them with the query joined the same way to break ties between exact
            // hits.
            e.Literals = e.Names.Select(n => string.Join(" ", CraftNameResolver.LiteralTokens(n))).ToArray();
            e.Folded = e.Names.Select(n => string.Join(" ", CraftNameResolver.Tokens(n))).ToArray();
            foreach (string n in e.Names) e.Sets.Add(StemSet(n));
            entries.Add(e);
        }

        internal static HashSet<string> StemSet(string text) => CraftNameResolver.StemSet(text ?? "");

        /// <summary>
        /// Keeps only letters and digits, lowercased; for example "Iron_Sword-2" becomes
        /// "ironsword2".
        /// </summary>
        private static string Compact(string text)
        {
            var b = new StringBuilder();
            foreach (char c in text)
                if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a lowercase letter or digit, and
        /// before the first digit of a run. It also turns '_', '-' and '#' into spaces.
        /// "SwordIron2_b" becomes "Sword Iron 2 b", while "ABC" is left unchanged.
        /// </summary>
        private static string SplitCamel(string id)
        {
            var b = new StringBuilder(id.Length + 4);
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                if (i > 0 && ((char.IsUpper(c) && (char.IsLower(id[i - 1]) || char.IsDigit(id[i - 1])))
                    || (char.IsDigit(c) && !char.IsDigit(id[i - 1]))))
                    b.Append(' ');
                b.Append(c == '_' || c == '-' || c == '#' ? ' ' : c);
            }
            return b.ToString();
        }

        public NameResolution Resolve(string spoken)
        {
            if (string.IsNullOrWhiteSpace(spoken)) return NameResolution.Nothing;
            List<string> raw = CraftNameResolver.Tokens(spoken);
            // Zero tokens, or more than MaximumQueryTokens, yields Nothing.
            if (raw.Count == 0 || raw.Count > MaximumQueryTokens) return NameResolution.Nothing;
            List<string> core = raw.Where(t => !KnowledgeVocabulary.IsFiller(t)).ToList();
            // Literal forms are built only when no filler was removed, because otherwise they
            // would contain filler and never equal a name. An empty string switches off the
            // spelling tie-break.
            string literalYo = core.Count == raw.Count ? string.Join(" ", CraftNameResolver.LiteralTokens(spoken)) : "";
            string literalFold = core.Count == raw.Count ? string.Join(" ", raw) : "";
            // If every token is filler, the unfiltered tokens are kept so the search still has
            // something to match.
            if (core.Count > 0) raw = core;
            List<string> stems = raw.Select(CraftNameResolver.Stem).ToList();
            // Each token is replaced by the stem of its English vocabulary equivalent when one
            // exists, otherwise by its own stem. Both the spoken and normalized sets are tried, so
            // either wording matches.
            List<string> norm = raw.Select((t, i) =>
            {
                string e = KnowledgeVocabulary.English(t);
                return e.Length > 0 ? CraftNameResolver.Stem(e) : stems[i];
            }).ToList();
            var spokenSet = new HashSet<string>(stems, System.StringComparer.Ordinal);
            var normSet = new HashSet<string>(norm, System.StringComparer.Ordinal);
            // The first slot word found, preferring normalized tokens. Result reports it only for
            // a unique set hit.
            string dimension = norm.Select(KnowledgeVocabulary.SlotOf).FirstOrDefault(x => x.Length > 0)
                ?? stems.Select(KnowledgeVocabulary.SlotOf).FirstOrDefault(x => x.Length > 0) ?? "";
            bool sets = stems.Any(KnowledgeVocabulary.IsSetWord) || norm.Any(KnowledgeVocabulary.IsSetWord);
            var exact = new List<Entry>();
            var partial = new List<Entry>();
            // The compact form comes from the whole phrase, including filler, and is checked
            // against each entry's compact id. "iron sword" exactly matches id "IronSword".
            string compact = Compact(spoken);
            foreach (Entry e in entries)
            {
                if (e.Kind == NameKind.Set) continue;
                if (compact.Length > 0 && e.Compact == compact) { exact.Add(e); continue; }
                bool isExact = false;
                bool isPartial = false;
                foreach (HashSet<string> ns in e.Sets)
                    foreach (HashSet<string> sw in new[] { spokenSet, normSet })
                    {
                        // Exact when a name's stem set equals a query set. Partial when the name
                        // contains every query stem plus more; query {a,b} is partial for name
                        // {a,b,c}.
                        if (ns.Count > 0 && ns.SetEquals(sw)) isExact = true;
                        else if (ns.Count > 0 && sw.Count > 0 && ns.IsSupersetOf(sw)) isPartial = true;
                    }
                foreach (HashSet<string> sw in new[] { spokenSet, normSet })
                {
                    if (e.Identity.Count > 0 && e.Identity.SetEquals(sw)) isExact = true;
                    else if (e.Identity.Count > 0 && sw.Count > 0 && e.Identity.IsSupersetOf(sw)) isPartial = true;
                }
                if (isExact) exact.Add(e);
                else if (isPartial) partial.Add(e);
            }
            // With several exact hits, keep those whose name spells the query literally, or
            // failing that in folded form. Compact-id matches are also kept. If neither spelling
            // matches anything, all exact hits stay.
            if (exact.Count > 1 && literalYo.Length > 0)
            {
                List<Entry> spelled = exact.Where(e => Array.IndexOf(e.Literals, literalYo) >= 0).ToList();
                if (spelled.Count == 0) spelled = exact.Where(e => Array.IndexOf(e.Folded, literalFold) >= 0).ToList();
                if (spelled.Count > 0) exact = exact.Where(e => spelled.Contains(e) || (compact.Length > 0 && e.Compact == compact)).ToList();
            }
            exact = ItemOverItsPlacedForm(exact);
            // Ordering is by kind enum value, then shorter display name, then ordinal id.
            if (exact.Count > 0) return Result(exact.OrderBy(e => (int)e.Kind).ThenBy(e => e.Display.Length).ThenBy(e => e.Id, System.StringComparer.Ordinal).ToList(), dimension);
            // The set fallback runs only with a set word and no exact hit. All remaining non-slot,
            // non-set stems must lie inside a set's identity.
            if (sets)
            {
                var rest = new HashSet<string>(norm.Where(s => !KnowledgeVocabulary.IsSetWord(s) && KnowledgeVocabulary.SlotOf(s).Length == 0), System.StringComparer.Ordinal);
                var restSpoken = new HashSet<string>(stems.Where(s => !KnowledgeVocabulary.IsSetWord(s) && KnowledgeVocabulary.SlotOf(s).Length == 0), System.StringComparer.Ordinal);
                if (rest.Count > 0 || restSpoken.Count > 0)
                {
                    List<Entry> completes = entries.Where(e => e.Kind == NameKind.Set && e.Identity.Count > 0
                        && ((rest.Count > 0 && rest.IsSubsetOf(e.Identity)) || (restSpoken.Count > 0 && restSpoken.IsSubsetOf(e.Identity)))).OrderBy(e => e.Id, System.StringComparer.Ordinal).ToList();
                    if (completes.Count > 0) return Result(completes, dimension);
                }
            }
            List<Entry> narrowed;
            if (partial.Count == 0)
            {
                // With no partial hits either, a slot word alone triggers the same set search
                // before giving up.
                if (dimension.Length > 0)
                {
                    var rest = new HashSet<string>(norm.Where(s => KnowledgeVocabulary.SlotOf(s).Length == 0 && !KnowledgeVocabulary.IsSetWord(s)), System.StringComparer.Ordinal);
                    var restSpoken = new HashSet<string>(stems.Where(s => KnowledgeVocabulary.SlotOf(s).Length == 0 && !KnowledgeVocabulary.IsSetWord(s)), System.StringComparer.Ordinal);
                    if (rest.Count > 0 || restSpoken.Count > 0)
                    {
                        List<Entry> completes = entries.Where(e => e.Kind == NameKind.Set && e.Identity.Count > 0
                            && ((rest.Count > 0 && rest.IsSubsetOf(e.Identity)) || (restSpoken.Count > 0 && restSpoken.IsSubsetOf(e.Identity)))).OrderBy(e => e.Id, System.StringComparer.Ordinal).ToList();
                        if (completes.Count > 0) return Result(completes, dimension);
                    }
                }
                return NameResolution.Nothing;
            }
            // Partial hits get the same item-over-piece filter and ordering as exact hits.
            narrowed = partial;
            narrowed = ItemOverItsPlacedForm(narrowed);
            return Result(narrowed.OrderBy(e => (int)e.Kind).ThenBy(e => e.Display.Length).ThenBy(e => e.Id, System.StringComparer.Ordinal).ToList(), dimension);
        }

        /// <summary>
        /// Removes a piece hit when an item hit has the same id. Lists with fewer than two hits, or
        /// without a piece, pass through unchanged.
        /// </summary>
        private static List<Entry> ItemOverItsPlacedForm(List<Entry> hits)
        {
            if (hits.Count < 2 || !hits.Any(e => e.Kind == NameKind.Piece)) return hits;
            List<Entry> itemsOnly = hits.Where(e => e.Kind != NameKind.Piece || !hits.Any(o => o.Kind == NameKind.Item && string.Equals(o.Id, e.Id, System.StringComparison.Ordinal))).ToList();
            return itemsOnly.Count > 0 ? itemsOnly : hits;
        }

        /// <summary>
        /// Exactly one hit gives Unique with its id, and the slot is passed only when that hit is a
        /// set. Otherwise the result is Ambiguous with an empty id, the first hit's kind and the
        /// full hit count.
        /// </summary>
        private NameResolution Result(List<Entry> hits, string slot)
        {
            var options = hits.Take(MaximumOptions).Select(h => new NameOption(h.Kind, h.Id, h.Display)).ToList();
            if (hits.Count == 1)
                return new NameResolution(NameStatus.Unique, hits[0].Kind, hits[0].Id, options, 1,
                    hits[0].Kind == NameKind.Set ? slot : "");
            return new NameResolution(NameStatus.Ambiguous, hits[0].Kind, "", options, hits.Count, "");
        }

        private sealed class Entry
        {
            internal NameKind Kind;
            internal string Id = "";
            internal string Display = "";
            internal string[] Names = new string[0];
            internal string[] Literals = new string[0];
            internal string[] Folded = new string[0];
            internal List<HashSet<string>> Sets = new List<HashSet<string>>();
            internal HashSet<string> Identity = new HashSet<string>(System.StringComparer.Ordinal);
            internal string Compact = "";
        }
    }
}
