/*
 * Turns a spoken campaign order (verb, amount, level, free text) into a CampaignResolution that
 * names what must be obtained, built, killed, explored or swept, consulting only an
 * ICampaignKnowledge. Resolve branches on the verb. Sweeps and raid texts go to their own
 * handlers. Otherwise the text is tokenized, stripped of noise, number and level words, and
 * matched against the knowledge names of the categories that verb allows, with items, armour sets
 * and structures falling back on one another. A unique resolution becomes a CampaignRequest
 * through ToRequest, and FreezeRelativeStations must then run on that request to turn relative
 * station levels into absolute ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Resolves what must be DONE (kill the boss, explore the biome, raise the
    /// forge) from packet + knowledge only — no Valheim types, so it runs
    /// without the game.
    ///
    /// Targets resolve against localized DISPLAY names, because the player
    /// names a target as he sees it.
    /// </summary>
    public static class CampaignTargetResolver
    {
        public const int MaximumOptions = 6;
        /// <summary>Relative station level ("upgrade the forge"): Mode = 6.</summary>
        public const byte RelativeStationMode = 6;

        /// <summary>
        /// Words that name a whole armour set rather than one piece
        /// ("iron set", "full armor").
        /// </summary>
        private static readonly string[] SetWords = new[]
        {
            "сет", "комплект", "набор", "set", "armor", "armour", "броня",
            "доспех", "доспехи", "броню", "брони", "доспехов", "полный",
            "full", "outfit"
        };
        /// <summary>
        /// Conversation words that name no target: "craft ME the …", "MY FORGE",
        /// "новый фонарь". Dropping them changes no resolved name.
        /// </summary>
        private static readonly string[] NoiseWords = new[]
        {
            "of", "the", "a", "an", "my", "me", "some", "for",
            "себе", "мне", "мой", "моя", "из", "для", "новый", "новую", "новое",
            "new", "mine"
        };
        /// <summary>
        /// These two fields must stay below SetWords and NoiseWords: static initializers run in
        /// textual order, and moving them up would hand Stems a null array when the type
        /// initializes. Tokens are stemmed again before every lookup, so inflected forms of a
        /// listed word also match.
        /// </summary>
        private static readonly HashSet<string> SetStems = Stems(SetWords);
        private static readonly HashSet<string> NoiseStems = Stems(NoiseWords);

        /// <summary>
        /// Stems each word with the same CraftNameResolver.Stem used on tokens, so set membership
        /// is a plain ordinal comparison of stems.
        /// </summary>
        private static HashSet<string> Stems(IEnumerable<string> words)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string word in words) set.Add(CraftNameResolver.Stem(word));
            return set;
        }

        /// <summary>
        /// Null arguments throw. Every unresolved path returns the fresh result, whose Packet is
        /// set and whose Targets stay empty. Callers read Status, or Unique, to tell a match from a
        /// miss or an ambiguity.
        /// </summary>
        public static CampaignResolution Resolve(CampaignOrderPacket packet, ICampaignKnowledge kb)
        {
            if (packet == null) throw new ArgumentNullException("packet");
            if (kb == null) throw new ArgumentNullException("kb");
            CampaignResolution result = new CampaignResolution { Packet = packet };
            if (packet.Verb == CampaignVerb.Sweep)
                return Sweep(result, packet, kb);
            // A Get order whose text reads as a raid is handed whole to FulingRaidOrders before
            // any tokenizing.
            if (packet.Verb == CampaignVerb.Get && FulingRaidOrders.IsRaidText(packet.Text))
                return FulingRaidOrders.Resolve(result, packet, kb);
            // An empty order, or one longer than ten folded tokens, is left unresolved instead of
            // being matched.
            List<string> tokens = CraftNameResolver.Tokens(packet.Text);
            if (tokens.Count == 0 || tokens.Count > 10) return result;
            // The set-word test runs over all tokens before filtering, because the filters below
            // remove those words from rest.
            bool setWord = tokens.Any(t => SetStems.Contains(CraftNameResolver.Stem(t)));
            // One pass, two parallel lists: folded tokens decide WHICH positions
            // stay; the SPOKEN twins survive for the reply.
            List<string> spoken = CraftNameResolver.LiteralTokens(packet.Text);
            // rest drops set words, noise, all-digit tokens and level words. Each kept position
            // contributes its spoken token, or the folded one when the literal list is shorter.
            // For tokens "iron set", rest is "iron" and serves the armour-set lookup.
            List<string> keep = tokens.Select((t, i) => new { T = t, S = i < spoken.Count ? spoken[i] : t })
                .Where(p => !SetStems.Contains(CraftNameResolver.Stem(p.T))
                    && !NoiseStems.Contains(CraftNameResolver.Stem(p.T))
                    && !IsNumber(p.T) && !IsLevelWord(p.T))
                .Select(p => p.S).ToList();
            string rest = string.Join(" ", keep);
            // whole keeps the set words, so an item whose own name contains one ("full plate") can
            // still match by its full name.
            string whole = string.Join(" ",
                tokens.Select((t, i) => new { T = t, S = i < spoken.Count ? spoken[i] : t })
                    .Where(p => !NoiseStems.Contains(CraftNameResolver.Stem(p.T))
                        && !IsNumber(p.T) && !IsLevelWord(p.T))
                    .Select(p => p.S));

            switch (packet.Verb)
            {
                case CampaignVerb.Defeat:
                    // Bosses and ordinary creatures are searched together. Single marks either
                    // kind as a Boss target, and AsHunt then rewrites a non-boss creature into a
                    // hunt.
                    CampaignResolution foe = Single(result, whole, kb,
                        new[] { CampaignNameCategory.Boss, CampaignNameCategory.Creature },
                        CampaignKind.BossDefeat, CampaignTargetKind.Boss);
                    // A creature is not finished at the kill: its meat belongs
                    // in the haul too ("убей лося" IS the hunt objective).
                    return foe.Unique ? AsHunt(foe, tokens, whole, kb) : foe;
                case CampaignVerb.Explore:
                    return Single(result, whole, kb, new[] { CampaignNameCategory.Biome },
                        CampaignKind.ExploreBiome, CampaignTargetKind.Biome);
                case CampaignVerb.Build:
                    CampaignResolution built = Single(result, whole, kb,
                        new[] { CampaignNameCategory.Station, CampaignNameCategory.Piece,
                            CampaignNameCategory.Structure },
                        CampaignKind.Structure, CampaignTargetKind.Structure);
                    // FixStationKind runs only on a unique match, which guarantees exactly one
                    // target.
                    if (built.Unique) FixStationKind(built, kb);
                    // Item fallback: build(item) means obtain the item. Skipped
                    // when the order names a set.
                    if (built.Status == CampaignResolveStatus.None && !setWord)
                        return ItemOrSet(result, whole, rest, false, kb, packet.Verb);
                    return built;
                case CampaignVerb.Upgrade:
                    CampaignResolution upgraded = Single(result, whole, kb,
                        new[] { CampaignNameCategory.Station, CampaignNameCategory.Piece },
                        CampaignKind.Structure, CampaignTargetKind.Structure);
                    // An ambiguous or unmatched name is returned as Single produced it.
                    if (!upgraded.Unique) return upgraded;
                    FixStationKind(upgraded, kb);
                    // Only a station has levels to upgrade.
                    if (upgraded.Kind != CampaignKind.StationLevel)
                    {
                        // A plain piece is reset to an empty, unresolved resolution. Options still
                        // hold what matched, for the reply.
                        upgraded.Status = CampaignResolveStatus.None;
                        upgraded.Targets.Clear();
                        upgraded.Display = "";
                        return upgraded;
                    }
                    // Relative: the station already standing is the measure;
                    // the level is fixed when the request freezes.
                    upgraded.Targets[0].Mode = RelativeStationMode;
                    return upgraded;
                case CampaignVerb.Stock:
                    // "Набей 5 рун": obtain, then keep in the chest.
                    CampaignResolution stocked = ItemOrSet(result, whole, rest, false, kb, packet.Verb);
                    // Only a single-target unique result becomes a stock. Amount is copied from
                    // the packet without the minimum of 1 that ItemOrSet applies.
                    if (stocked.Unique && stocked.Targets.Count == 1)
                    {
                        stocked.Kind = CampaignKind.ResourceStock;
                        stocked.Targets[0].Kind = CampaignTargetKind.Stock;
                        stocked.Targets[0].Amount = packet.Amount;
                        stocked.Targets[0].Mode = 3;
                    }
                    else if (stocked.Unique)
                    {
                        // A unique result with several targets, such as an armour set reached
                        // through an ambiguous match, cannot be stocked and is cleared back to
                        // unresolved.
                        stocked.Status = CampaignResolveStatus.None;
                        stocked.Targets.Clear();
                    }
                    return stocked;
                default:
                    // Covers Get, Make and every other verb. Here the set word is honoured, so
                    // "iron set" can resolve to all pieces of a set.
                    CampaignResolution item = ItemOrSet(result, whole, rest, setWord, kb, packet.Verb);
                    if (item.Status == CampaignResolveStatus.None)
                    {
                        // No item by that name: the order may name a structure.
                        CampaignResolution structure = Single(result, whole, kb,
                            new[] { CampaignNameCategory.Station, CampaignNameCategory.Piece,
                                CampaignNameCategory.Structure },
                            CampaignKind.Structure, CampaignTargetKind.Structure);
                        if (structure.Unique) FixStationKind(structure, kb);
                        if (structure.Status != CampaignResolveStatus.None) return structure;
                    }
                    return item;
            }
        }

        /// <summary>A Crafting-category piece is a station even without the crafting flag.</summary>
        private static void FixStationKind(CampaignResolution built, ICampaignKnowledge kb)
        {
            // A resolution with zero or several targets is left unchanged.
            if (built.Targets.Count != 1) return;
            CampaignTarget target = built.Targets[0];
            bool station;
            // A piece counts as a station if the knowledge lists a station under its id, or if its
            // piece category is "Crafting" in any letter case.
            if (kb.Station(target.Item) != null)
                station = true;
            else
            {
                CkPiece piece = kb.Piece(target.Item);
                station = piece != null && string.Equals(piece.Category, "Crafting", StringComparison.OrdinalIgnoreCase);
            }
            if (!station) return;
            built.Kind = CampaignKind.StationLevel;
            target.Kind = CampaignTargetKind.Station;
            // The packet level is applied with a floor of 1. The display gains the level only
            // above 1: "build forge 3" shows the name followed by " 3", with Level 3.
            target.Level = Math.Max(1, built.Packet.Level);
            if (built.Packet.Level > 1)
                built.Display = built.Display + " " + built.Packet.Level.ToString(CultureInfo.InvariantCulture);
        }

        private static IEnumerable<CraftNameEntry> Entries(IEnumerable<CampaignNameEntry> names, bool alternate)
        {
            // Entries with an empty id, or whose chosen spelling is empty once noise is removed,
            // are skipped. An entry without an alternate spelling therefore never takes part in
            // the alternate pass.
            return names.Where(n => n.Id.Length > 0)
                .Select(n => new CraftNameEntry(n.Id, WithoutNoise(alternate ? n.Alternate : n.Display)))
                .Where(e => e.Display.Length > 0);
        }

        /// <summary>Drops the conversation words from a display name as well.</summary>
        private static string WithoutNoise(string display)
        {
            // Removing noise needs folded and literal tokens in step, since the folded token at
            // each index decides the literal one. When the counts differ, or no noise word is
            // present, the name is returned as given.
            if (display.Length == 0) return display;
            List<string> folded = CraftNameResolver.Tokens(display);
            List<string> literal = CraftNameResolver.LiteralTokens(display);
            if (folded.Count != literal.Count || !folded.Any(t => NoiseStems.Contains(CraftNameResolver.Stem(t))))
                return display;
            return string.Join(" ", literal.Where((t, i) => !NoiseStems.Contains(CraftNameResolver.Stem(folded[i]))));
        }

        /// <summary>
        /// Matches only these four Russian forms of one word, after trimming and lowercasing. A
        /// longer phrase containing the word does not match.
        /// </summary>
        public static bool SlimeWord(string whole)
        {
            string word = (whole ?? "").Trim().ToLowerInvariant();
            return word == "слизь" || word == "слизи" || word == "слизью" || word == "слизей";
        }

        /// <summary>
        /// Main spelling first, then the alternate one, then a phrase naming a
        /// tree's item, then the translated query.
        /// </summary>
        private static CraftNameMatch Match(IReadOnlyList<CampaignNameEntry> names, string query)
        {
            // The first pass that is not NoMatch wins, even an ambiguous one. A main-spelling
            // ambiguity therefore hides a unique alternate-spelling match.
            CraftNameMatch match = CraftNameResolver.Resolve(query, Entries(names, false));
            if (match.Status != CraftNameStatus.NoMatch) return match;
            match = CraftNameResolver.Resolve(query, Entries(names, true));
            if (match.Status != CraftNameStatus.NoMatch) return match;
            // The tree phrase yields a unique match only when it equals the id of an entry in the
            // Item category. Otherwise matching moves on to translation.
            string phrased = TreeKindRules.ItemOfPhrase(query);
            if (phrased.Length > 0)
            {
                foreach (CampaignNameEntry entry in names)
                {
                    if (entry.Id == phrased && entry.Category == CampaignNameCategory.Item)
                        return new CraftNameMatch
                        {
                            Status = CraftNameStatus.Unique, Prefab = phrased, TotalMatches = 1,
                            Options = new List<CraftNameEntry> { new CraftNameEntry(phrased, entry.Display) }
                        };
                }
            }
            string translated = Knowledge.KnowledgeVocabulary.Translate(query);
            // With no translation, the NoMatch from the alternate pass is returned.
            if (translated.Length == 0) return match;
            match = CraftNameResolver.Resolve(translated, Entries(names, false));
            if (match.Status == CraftNameStatus.NoMatch)
                return CraftNameResolver.Resolve(translated, Entries(names, true));
            return match;
        }

        private static List<CampaignNameEntry> NamedExactly(IReadOnlyList<CampaignNameEntry> names, string query)
        {
            // Compares stem sets, so word order and repeated words do not matter. A query that
            // stems to nothing matches no entry.
            HashSet<string> wanted = CraftNameResolver.StemSet(query);
            if (wanted.Count == 0) return new List<CampaignNameEntry>();
            return names.Where(n => n.Id.Length > 0
                && (n.Display.Length > 0 && CraftNameResolver.StemSet(WithoutNoise(n.Display)).SetEquals(wanted)
                    || n.Alternate.Length > 0 && CraftNameResolver.StemSet(WithoutNoise(n.Alternate)).SetEquals(wanted)))
                .ToList();
        }

        /// <summary>The spelling the player used: the alternate one when the main one lacks his words.</summary>
        private static string DisplayOf(CampaignNameEntry entry, string query)
        {
            // The alternate spelling is chosen when the main name's stems do not cover every query
            // stem and an alternate exists. Otherwise the main name is used.
            HashSet<string> wanted = CraftNameResolver.StemSet(query);
            if (!CraftNameResolver.StemSet(entry.Display).IsSupersetOf(wanted) && entry.Alternate.Length != 0)
                return entry.Alternate;
            return entry.Display;
        }

        private static CampaignResolution Single(CampaignResolution result, string query, ICampaignKnowledge kb,
            CampaignNameCategory[] categories, CampaignKind kind, CampaignTargetKind targetKind)
        {
            // Only names in the given categories take part. Each option from the matcher is mapped
            // back to its knowledge entry by id.
            List<CampaignNameEntry> names = kb.Names.Where(n => categories.Contains(n.Category)).ToList();
            CraftNameMatch match = Match(names, query);
            // On no match, result is returned without any change, which lets the callers fall back
            // on another search with the same object.
            if (match.Status == CraftNameStatus.NoMatch) return result;
            result.Options = match.Options.Select(o => names.First(n => n.Id == o.Prefab)).ToList();
            if (match.Status == CraftNameStatus.Ambiguous)
            {
                result.Status = CampaignResolveStatus.Ambiguous;
                return result;
            }
            CampaignNameEntry chosen = names.First(n => n.Id == match.Prefab);
            result.Status = CampaignResolveStatus.Unique;
            result.Kind = kind;
            result.Display = DisplayOf(chosen, query);
            // A unique match yields one target of amount 1. A Boss or Creature entry always
            // becomes a Boss target, whatever targetKind was passed.
            CampaignTarget target = new CampaignTarget { Item = chosen.Id, Amount = 1, Kind = targetKind };
            if (chosen.Category == CampaignNameCategory.Boss || chosen.Category == CampaignNameCategory.Creature)
                target.Kind = CampaignTargetKind.Boss;
            result.Targets.Add(target);
            return result;
        }

        private static CampaignResolution ItemOrSet(CampaignResolution result, string whole, string rest,
            bool setWord, ICampaignKnowledge kb, CampaignVerb verb = CampaignVerb.Get)
        {
            // Order of attempts: an exact item name that contains a set word, then an armour set
            // from rest, then the slime word, then ordinary item matching on whole.
            List<CampaignNameEntry> items = kb.Names.Where(n => n.Category == CampaignNameCategory.Item).ToList();
            // A set word inside an item's own name ("full plate") names that item, not a set.
            List<CampaignNameEntry> exact = setWord ? NamedExactly(items, whole) : new List<CampaignNameEntry>();
            bool exactItem = false;
            // An item beats a set only when it alone matches whole by stems and the regular
            // matcher also picks it uniquely.
            if (exact.Count == 1)
            {
                CraftNameMatch direct = Match(items, whole);
                exactItem = direct.Status == CraftNameStatus.Unique && direct.Prefab == exact[0].Id;
            }
            if (setWord && !exactItem)
            {
                CampaignResolution set = ResolveSet(result, rest, kb);
                // A set search that finds nothing falls through to item matching, so "iron set"
                // can still land on a single item.
                if (set.Status != CampaignResolveStatus.None) return set;
            }
            // The slime word goes straight to the item with id "Ooze" when the knowledge lists it,
            // bypassing the name matcher.
            CampaignNameEntry slime = SlimeWord(whole) ? items.FirstOrDefault(n => n.Id == "Ooze") : null;
            if (slime != null)
            {
                result.Options = new List<CampaignNameEntry> { slime };
                CkItem ooze = kb.Item(slime.Id);
                result.Status = CampaignResolveStatus.Unique;
                result.Display = DisplayOf(slime, whole);
                result.Kind = ooze != null && ooze.IsConsumable ? CampaignKind.Consumable : CampaignKind.SingleItem;
                result.Targets.Add(new CampaignTarget { Item = slime.Id, Amount = Math.Max(1, result.Packet.Amount), Kind = CampaignTargetKind.Item });
                return result;
            }
            CraftNameMatch match = Match(items, whole);
            if (match.Status == CraftNameStatus.NoMatch) return result;
            result.Options = match.Options.Select(o => items.First(n => n.Id == o.Prefab)).ToList();
            string matched = match.Prefab;
            // An ambiguous match can still end as a set, as a single makeable item, or as an
            // ambiguous result with narrowed options.
            if (match.Status == CraftNameStatus.Ambiguous)
            {
                // Every piece of one set matched: the name is the set's.
                List<SetGroup> sets = SetsOf(result.Options.Select(o => o.Id), kb);
                // Becomes a set only if every option is armour of one and the same set, that set
                // has at least two members, and the total match count equals the member count. For
                // example, four matches of a four-piece set qualify, while three of four do not.
                if (sets.Count == 1 && sets[0].Members.Count >= 2 && match.TotalMatches == sets[0].Members.Count)
                    return FromSet(result, sets[0].Name, sets[0].Members, result.Options, rest);
                // For Make, options that nothing can craft or convert are dropped. Exactly one
                // survivor is chosen. Several survivors only narrow the options, and the result
                // stays ambiguous.
                if (verb == CampaignVerb.Make)
                {
                    List<CampaignNameEntry> makeable = result.Options.Where(o => CanMake(kb, o.Id)).ToList();
                    if (makeable.Count == 1)
                    {
                        result.Options = makeable;
                        matched = makeable[0].Id;
                    }
                    else if (makeable.Count > 1 && makeable.Count < result.Options.Count)
                        result.Options = makeable;
                }
                if (matched.Length == 0)
                {
                    result.Status = CampaignResolveStatus.Ambiguous;
                    return result;
                }
            }
            CampaignNameEntry chosen = items.First(n => n.Id == matched);
            CkItem made = kb.Item(chosen.Id);
            result.Status = CampaignResolveStatus.Unique;
            result.Display = DisplayOf(chosen, whole);
            // Consumable is checked before tool. An item unknown to the knowledge counts as
            // SingleItem.
            result.Kind = made != null && made.IsConsumable ? CampaignKind.Consumable
                : made != null && made.IsTool ? CampaignKind.Tool : CampaignKind.SingleItem;
            result.Targets.Add(new CampaignTarget { Item = chosen.Id, Amount = Math.Max(1, result.Packet.Amount), Kind = CampaignTargetKind.Item });
            return result;
        }

        /// <summary>
        /// Tokens are compared as given, without stemming, so each inflected form is listed here.
        /// NamesOwnAnimal catches other forms by prefix.
        /// </summary>
        private static readonly HashSet<string> OwnWords = new HashSet<string>(new[]
        {
            "свой", "своего", "свою", "свое", "своя", "свои", "своих", "своему",
            "мой", "моя", "мое", "мои", "мою", "моего", "моих", "моему",
            "pet", "pets", "my", "own", "your", "tame", "tamed", "tamable"
        }, StringComparer.Ordinal);

        /// <summary>
        /// The owner's pets are his FOLLOWERS, not game — «свой кабан».
        /// </summary>
        private static bool NamesOwnAnimal(IEnumerable<string> tokens)
        {
            // A single possessive or tame word is enough for AsHunt to refuse the order.
            foreach (string stem in tokens)
                if (OwnWords.Contains(stem)
                    || stem.StartsWith("ручн", StringComparison.Ordinal)
                    || stem.StartsWith("приручен", StringComparison.Ordinal)
                    || stem.StartsWith("питомц", StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// The creature's YIELD: an item that only this creature drops and that
        /// nothing makes. A certain drop leads, then the most per kill, then the
        /// meat, then the ordinal id.
        /// </summary>
        private static bool TryPreyDrop(ICampaignKnowledge kb, string creature, out string item, out double perKill)
        {
            // A candidate qualifies only if every source of it is this creature dropping this very
            // item. Any other source excludes it.
            item = "";
            perKill = 0;
            bool leadDrop = false;
            bool leadMeat = false;
            foreach (CkItem candidate in kb.Items)
            {
                if (candidate.Id.Length == 0) continue;
                double total = 0;
                bool drops = false;
                bool alone = true;
                foreach (CkSource source in kb.Sources(candidate.Id))
                {
                    // An item with no sources at all keeps alone true but a total of 0, so the
                    // check after the loop still rejects it.
                    if (source.Kind != CkSourceKind.Creature || source.Id != creature || source.Item != candidate.Id)
                    { alone = false; break; }
                    if (source.ChancePermille > 0)
                    {
                        // Expected yield per kill sums yield times chance, with the chance clamped
                        // to 0–1000 permille. Yield 2 at 500 permille adds 1.0, and a chance of
                        // 1000 or more also marks a certain drop.
                        total += source.Yield * Math.Max(0, Math.Min(1000, source.ChancePermille)) / 1000.0;
                        if (source.ChancePermille >= 1000) drops = true;
                    }
                }
                if (!alone || total <= 0) continue;
                // Anything a non-upgrade recipe with inputs produces, or any conversion produces
                // from an input, is excluded, so only pure drops remain.
                if (kb.Recipes(candidate.Id).Any(r => !r.IsUpgrade && r.Inputs.Count > 0)) continue;
                // Eaten or traded raw.
                if (kb.Conversions(candidate.Id).Any(c => c.Input.Length > 0)) continue;
                bool meat = candidate.Id.IndexOf("meat", StringComparison.OrdinalIgnoreCase) >= 0;
                // Ranking: a certain drop first, then the higher yield per kill (within 1e-9),
                // then an id containing "meat", then the ordinally smaller id. The first candidate
                // always takes the lead.
                bool better = item.Length == 0
                    || (drops != leadDrop ? drops
                    : Math.Abs(total - perKill) > 1e-9 ? total > perKill
                    : meat != leadMeat ? meat
                    : string.CompareOrdinal(candidate.Id, item) < 0);
                if (better) { item = candidate.Id; perKill = total; leadDrop = drops; leadMeat = meat; }
            }
            return item.Length > 0;
        }

        private static CampaignResolution AsHunt(CampaignResolution defeat, IReadOnlyList<string> tokens,
            string query, ICampaignKnowledge kb)
        {
            // Called only on a unique Defeat, so Targets[0] exists. An unknown creature, or a
            // boss, stays a plain defeat.
            CampaignTarget target = defeat.Targets[0];
            CkCreature creature = kb.Creature(target.Item);
            if (creature == null || creature.IsBoss)
                return defeat;
            CampaignResolution unresolved = new CampaignResolution { Packet = defeat.Packet };
            // A pet or a creature with no qualifying drop gives a new, empty resolution, so the
            // order fails instead of falling back to a plain kill.
            if (NamesOwnAnimal(tokens)) return unresolved;
            string item;
            double perKill;
            if (!TryPreyDrop(kb, creature.Id, out item, out perKill)) return unresolved;
            int kills = Math.Max(1, defeat.Packet.Amount);
            // Needed items equal kills times yield per kill, rounded up and clamped to 1–100000.
            // Three kills at 0.5 per kill give 2. The small epsilon keeps an exact product such as
            // 2.0 from rounding up to 3 through float error.
            int amount = (int)Math.Min(100000.0, Math.Max(1.0, Math.Ceiling(kills * perKill - 1e-9)));
            CampaignNameEntry named = kb.Names.FirstOrDefault(
                n => n.Id == creature.Id && n.Category == CampaignNameCategory.Creature);
            string name = named != null ? DisplayOf(named, query) : defeat.Display;
            CkItem made = kb.Item(item);
            // The copied packet sets ForSelf, so ToRequest gives the hunt Keep delivery instead of
            // Commander.
            CampaignOrderPacket product = new CampaignOrderPacket
            {
                Verb = defeat.Packet.Verb, ForSelf = true,
                Level = defeat.Packet.Level, Amount = defeat.Packet.Amount, Text = defeat.Packet.Text
            };
            return new CampaignResolution
            {
                Packet = product,
                Status = CampaignResolveStatus.Unique,
                Options = defeat.Options,
                Display = kills > 1
                    ? name + " ×" + kills.ToString(CultureInfo.InvariantCulture)
                    : name,
                Kind = made != null && made.IsConsumable ? CampaignKind.Consumable
                    : made != null && made.IsTool ? CampaignKind.Tool : CampaignKind.SingleItem,
                Targets =
                {
                    new CampaignTarget { Item = item, Amount = amount, Kind = CampaignTargetKind.Item, Mode = 1 },
                    new CampaignTarget { Item = creature.Id, Amount = Math.Min(kills, 100000), Kind = CampaignTargetKind.Creature }
                }
            };
        }

        private static bool CanMake(ICampaignKnowledge kb, string id)
        {
            // Made by a recipe or by a conversion.
            return kb.Recipes(id).Any(r => !r.IsUpgrade) ||
                kb.Conversions(id).Any(c => c.Input.Length > 0);
        }

        /// <summary>
        /// One armour set: its name and its member ids as the knowledge lists them.
        /// </summary>
        private sealed class SetGroup
        {
            public string Name = "";
            public List<string> Members = new List<string>();
        }

        private static List<SetGroup> SetsOf(IEnumerable<string> itemIds, ICampaignKnowledge kb)
        {
            Dictionary<string, SetGroup> groups = new Dictionary<string, SetGroup>(StringComparer.Ordinal);
            foreach (string id in itemIds)
            {
                CkItem item = kb.Item(id);
                if (item == null || !item.IsArmor || item.SetName.Length == 0)
                    return new List<SetGroup>();
                SetGroup group;
                // Members are loaded once per set name, and groups are sorted by name so sets[0]
                // does not depend on input order.
                if (!groups.TryGetValue(item.SetName, out group))
                    groups[item.SetName] = group = new SetGroup
                    {
                        Name = item.SetName,
                        Members = kb.SetMembers(item.SetName).ToList()
                    };
            }
            return groups.Values.OrderBy(g => g.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// "Craft the iron set": the name resolves among armour pieces; when they
        /// all belong to one set, the request carries every member of it.
        /// </summary>
        private static CampaignResolution ResolveSet(CampaignResolution result, string rest,
            ICampaignKnowledge kb)
        {
            // An empty rest means only set or noise words were spoken, and no set lookup is made.
            if (rest.Length == 0) return result;
            // Only armour items that carry a set name are eligible.
            List<CampaignNameEntry> armor = kb.Names.Where(n =>
            {
                if (n.Category != CampaignNameCategory.Item) return false;
                CkItem item = kb.Item(n.Id);
                return item != null && item.IsArmor && item.SetName.Length > 0;
            }).ToList();
            CraftNameMatch match = Match(armor, rest);
            if (match.Status == CraftNameStatus.NoMatch) return result;
            List<CampaignNameEntry> matched = match.Options.Select(
                o => armor.First(n => n.Id == o.Prefab)).ToList();
            List<SetGroup> sets = SetsOf(matched.Select(o => o.Id), kb);
            if (sets.Count == 0) return result;
            // Exactly one set expands to its members. Pieces from several sets leave an ambiguous
            // result that lists the matched pieces.
            if (sets.Count == 1) return FromSet(result, sets[0].Name, sets[0].Members, matched, rest);
            result.Options = matched;
            result.Status = CampaignResolveStatus.Ambiguous;
            return result;
        }

        private static CampaignResolution FromSet(CampaignResolution result, string setName,
            List<string> members, List<CampaignNameEntry> matched, string query)
        {
            result.Status = CampaignResolveStatus.Unique;
            result.Kind = CampaignKind.ArmorSet;
            result.Options = matched;
            // At most eight members become targets, one of each. The display is the order text as
            // spoken, not a knowledge name.
            foreach (string member in members.Take(8))
                result.Targets.Add(new CampaignTarget { Item = member, Amount = 1, Kind = CampaignTargetKind.Item });
            result.Display = result.Packet.Text;
            return result;
        }

        /// <summary>
        /// Relative station levels ("upgrade the forge") fix to an absolute level
        /// before the request freezes, against the level the world actually holds.
        /// </summary>
        public static void FreezeRelativeStations(CampaignRequest request, Func<string, int> currentLevel)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (currentLevel == null) throw new ArgumentNullException("currentLevel");
            // Only Station targets still in mode 6 are changed. Mode is reset to 0, so a second
            // call leaves them alone.
            foreach (CampaignTarget target in request.Targets)
            {
                if (target.Kind != CampaignTargetKind.Station || target.Mode != RelativeStationMode) continue;
                // A missing station counts 0; the result is clamped to an achievable level.
                int raised = Math.Max(0, currentLevel(target.Item)) + Math.Max(1, target.Level);
                target.Level = Math.Min(16, raised);
                target.Mode = 0;
                string tag = " " + target.Level.ToString(CultureInfo.InvariantCulture);
                // The confirmation line names the absolute target; a level of 1
                // is not named.
                if (target.Level > 1 && !request.TargetName.EndsWith(tag, StringComparison.Ordinal)
                    && request.TargetName.Length + tag.Length <= 160)
                    request.TargetName += tag;
            }
        }

        public static CampaignRequest ToRequest(CampaignResolution resolution, long owner, int generation,
            long createdUtcTicks, string id = "")
        {
            // Only a unique resolution is accepted. Anything else throws ArgumentException.
            if (resolution == null || !resolution.Unique) throw new ArgumentException("An unresolved target cannot become a request.", "resolution");
            return new CampaignRequest
            {
                Id = id, Generation = generation, Owner = owner, Kind = resolution.Kind,
                TargetName = resolution.Display.Length > 160 ? resolution.Display.Substring(0, 160) : resolution.Display,
                CreatedUtcTicks = createdUtcTicks,
                Targets = resolution.Targets.Select(t => new CampaignTarget { Item = t.Item, Amount = t.Amount, Kind = t.Kind, Mode = t.Mode, Level = t.Level }).ToList(),
                Delivery = resolution.Kind == CampaignKind.ResourceStock ? CampaignDelivery.Chest
                    : resolution.Packet.ForSelf ? CampaignDelivery.Keep : CampaignDelivery.Commander
            };
        }

        /// <summary>
        /// char.IsDigit accepts any Unicode decimal digit, not only ASCII ones.
        /// </summary>
        private static bool IsNumber(string token) => token.Length > 0 && token.All(char.IsDigit);
        private static bool IsLevelWord(string token)
        {
            string stem = CraftNameResolver.Stem(token);
            // Besides the stems meaning "level", bare ordinal endings are caught when they appear
            // as separate tokens.
            return stem == "уровн" || stem == "level" || stem == "lvl" || stem == "ур"
                || token == "ого" || token == "го" || token == "-го";
        }

        private static CampaignResolution Sweep(CampaignResolution result,
            CampaignOrderPacket packet, ICampaignKnowledge kb)
        {
            string text = packet.Text.Trim();
            string avenge = "";
            // The text splits at the first " за " or, failing that, at " for ". The part after the
            // split names an item to avenge. A Russian split wins when both words are present.
            int cut = text.IndexOf(" за ", StringComparison.Ordinal);
            int cutEn = text.IndexOf(" for ", StringComparison.Ordinal);
            if (cut > 0) { avenge = text.Substring(cut + 4).Trim(); text = text.Substring(0, cut).Trim(); }
            else if (cutEn > 0) { avenge = text.Substring(cutEn + 5).Trim(); text = text.Substring(0, cutEn).Trim(); }
            bool def;
            // def marks a generic dungeon word. A null kind with no generic word leaves the order
            // unresolved.
            DungeonSweepKind kind = DungeonSweepOrders.KindOfWord(text, out def);
            if (kind == null && !def) return result;
            // Language is judged from the full text: any Cyrillic letter picks the Russian names.
            bool en = !HasCyrillic(packet.Text);
            // A specific kind uses the first of its location ids that the knowledge knows. If none
            // is known, the order is unresolved.
            string prefab = def ? "dungeon:any" : DungeonSweepOrders.FirstKnown(kind, id => kb.Location(id) != null);
            if (prefab.Length == 0) return result;
            string name = def ? (en ? "dungeon" : "подземелье") : (en ? kind.En : kind.Ru);
            CampaignTarget backpass = null;
            if (avenge.Length > 0)
            {
                // The avenge phrase is resolved recursively as a Get. An unmatched or ambiguous
                // answer is returned carrying the sweep's packet.
                CampaignResolution a = Resolve(new CampaignOrderPacket { Verb = CampaignVerb.Get, Amount = packet.Amount, Text = avenge }, kb);
                if (!a.Unique) { a.Packet = packet; return a; }
                // Only a single item target can be carried back. A set, a hunt or a structure
                // leaves the sweep unresolved.
                if (a.Targets.Count != 1 || a.Targets[0].Kind != CampaignTargetKind.Item)
                    return result;
                backpass = new CampaignTarget { Item = a.Targets[0].Item, Amount = Math.Max(1, packet.Amount),
                    Kind = CampaignTargetKind.Item, Mode = 1 };
                name = name + " (" + a.Display + ")";
            }
            result.Status = CampaignResolveStatus.Unique;
            result.Kind = CampaignKind.DungeonSweep;
            result.Display = (en ? "sweep: " : "зачистка: ") + name;
            // The dungeon target takes Mode 1 when nothing is carried back and 0 when an item
            // target follows it.
            result.Targets.Add(new CampaignTarget { Item = prefab, Amount = 1, Kind = CampaignTargetKind.Dungeon, Mode = (byte)(backpass == null ? 1 : 0) });
            if (backpass != null) result.Targets.Add(backpass);
            return result;
        }

        private static bool HasCyrillic(string text)
        {
            // Checks only the basic Cyrillic block, U+0400 to U+04FF.
            foreach (char c in text)
                if (c >= '\u0400' && c <= '\u04FF') return true;
            return false;
        }

    }
}
