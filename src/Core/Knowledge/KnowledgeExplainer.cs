/*
 * Turns query results from an injected IGameKnowledge into short localised answer text. Answer
 * resolves a spoken name through the optional name index and rejects empty, unknown or ambiguous
 * input. It then hands the resolution to AnswerFor, which dispatches on the mode string to How,
 * Where, Boss, Danger, ToolText, StationText, FuelText, SetText or NeedText. Each of those asks
 * the knowledge source for one result, returns Unavailable() when that result's status says so,
 * and otherwise builds lines through F, which looks up a template by key and formats it with
 * invariant culture. RouteText, PlaceText, PlaceSuffix, UnknownText and StepText are shared
 * renderers that several answers reuse, and all display names go through the display delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>
    /// The interpretation layer: numbers in, one short spoken sentence out.
    /// It knows nothing about Valheim and nothing about the C# store — display names and
    /// localisations arrive as injected delegates, so the wording, the length limits and the
    /// forbidden claims are all testable without a single game reference.
    /// </summary>
    public sealed class KnowledgeExplainer
    {
        /// <summary>
        /// MaximumRoutes bounds the ranked routes in How and the hints in Where, MaximumSteps
        /// bounds the numbered steps spoken by NeedText, and MaximumList bounds drop, candidate,
        /// extension, place and material lists.
        /// </summary>
        public const int MaximumRoutes = 3;
        public const int MaximumSteps = 12;
        public const int MaximumList = 10;
        public const int MaximumHints = 3;

        /// <summary>
        /// Required; every answer reads its data through this source, and its Mode or per-result
        /// Status decides when the Unavailable line is returned instead.
        /// </summary>
        private readonly IGameKnowledge knowledge;
        /// <summary>
        /// May be null; Answer then uses NameResolution.Nothing instead of resolving the spoken
        /// name.
        /// </summary>
        private readonly KnowledgeNameIndex names;
        /// <summary>
        /// Maps a template key to text. A null return is tolerated: F falls back to the key itself,
        /// and Quote falls back to guillemets.
        /// </summary>
        private readonly Func<string, string> template;
        /// <summary>
        /// Maps a name kind and id to the spoken name; when none is injected, DefaultDisplay reads
        /// names from the loaded base.
        /// </summary>
        private readonly Func<NameKind, string, string> display;
        /// <summary>
        /// Decides whether an order answer ends with the wired line naming the goal or with the
        /// plain order note.
        /// </summary>
        private readonly bool executionWired;

        public KnowledgeExplainer(
            IGameKnowledge knowledge,
            KnowledgeNameIndex names,
            Func<string, string> template,
            Func<NameKind, string, string> display = null,
            bool executionWired = false)
        {
            this.knowledge = knowledge ?? throw new ArgumentNullException(nameof(knowledge));
            // Not null-checked because the index is optional.
            this.names = names;
            this.template = template ?? throw new ArgumentNullException(nameof(template));
            this.executionWired = executionWired;
            this.display = display ?? DefaultDisplay;
        }

        /// <summary>
        /// Without a game binding a display name degrades to the internal id,
        /// and with no data at all to "unknown" rather than to a crash.
        /// This is what the tests bind and what keeps the explainer usable headless.
        /// </summary>
        private string DefaultDisplay(NameKind kind, string id)
        {
            var b = knowledge.Base;
            if (b == null) return id;
            // Starts empty so a failed lookup, or a kind with no case here such as Set or Unknown,
            // falls through to the id below.
            string name = "";
            switch (kind)
            {
                case NameKind.Item: if (b.TryGetItem(id, out var item)) name = item.English; break;
                case NameKind.Creature: if (b.TryGetCreature(id, out var creature)) name = creature.English; break;
                case NameKind.Location: if (b.TryGetLocation(id, out var location)) name = location.Name; break;
                // A piece id is tried as a station first, so a station row's English name wins
                // over a piece row with the same id.
                case NameKind.Piece:
                    if (b.TryGetStation(id, out var station)) name = station.English;
                    else if (b.TryGetPiece(id, out var piece)) name = piece.English;
                    break;
            }
            // An empty English name also falls back to the id.
            return name.Length > 0 ? name : id;
        }

        /// <summary>
        /// Looks up the template and falls back to the raw key when the delegate returns null, so a
        /// missing entry shows its key. If the template has more placeholders than arguments,
        /// string.Format throws FormatException and the unformatted template text is returned. For
        /// example, "{0} and {1}" with one argument comes back exactly as written.
        /// </summary>
        private string F(string key, params object[] args)
        {
            string text = template(key) ?? key;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>
        /// Uses the kb.quote template as a wrapper when it contains {0}. Replace is used rather
        /// than string.Format, so braces inside the quoted name cannot break formatting. With no
        /// usable template the text is wrapped in guillemets.
        /// </summary>
        private string Quote(string text)
        {
            string quote = template("kb.quote") ?? "";
            return quote.Contains("{0}") ? quote.Replace("{0}", text) : "«" + text + "»";
        }

        private string Item(string id) => display(NameKind.Item, id);
        private string Creature(string id) => display(NameKind.Creature, id);
        private string Place(string id) => display(NameKind.Location, id);
        private string PieceName(string id) => display(NameKind.Piece, id);

        /// <summary>
        /// Math.Round defaults to round-half-to-even, so 2.5 gives "2" and 3.5 gives "4". The
        /// result is cast to long, so no decimals or culture separators appear.
        /// </summary>
        private static string Num(double value)
            => ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

        // ------------------------------------------------------------------ answers

        public string Unavailable()
        {
            // Only an UnavailableKnowledge source carries a cause. Any other source, or a cause
            // without a case here, gets the generic kb.unavailable.none line.
            if (knowledge is UnavailableKnowledge un)
            {
                switch (un.Cause)
                {
                    case KnowledgeUnknown.BuildMismatch:
                        // A build mismatch passes both detail strings to its template; a load
                        // failure passes only the first.
                        return F("kb.unavailable.build", un.DetailA, un.DetailB);
                    case KnowledgeUnknown.LoadFailed:
                        return F("kb.unavailable.failed", un.DetailA);
                    case KnowledgeUnknown.Loading:
                        return F("kb.unavailable.loading");
                }
            }
            return F("kb.unavailable.none");
        }

        /// <summary>
        /// "What do you know?" — reports freshness, never claims more than is true. The
        /// fingerprint is only quoted as confirmed here when the caller has actually
        /// recomputed it over the game's own tables; a known-row build without it
        /// is stated as "data complete, content unconfirmed".
        /// </summary>
        public string Status(bool strongFingerprint)
        {
            KnowledgeBase b = knowledge.Base;
            if (b == null)
                return F("kb.status.off", knowledge.UnavailableReason.Length > 0 ? knowledge.UnavailableReason : Unavailable());
            // The fingerprint flag only picks the strong or weak sub-phrase, which is formatted as
            // the third argument of kb.status.full, after the game version and the total row
            // count.
            var text = new StringBuilder(F("kb.status.full", b.Header.GameVersion,
                b.TotalRows.ToString(CultureInfo.InvariantCulture),
                F(strongFingerprint ? "kb.status.strong" : "kb.status.weak")));
            var partial = new List<string>();
            // Scans table indexes 0 to 15 and names each table that IsPartial flags, so TableNames
            // needs at least 16 entries for this loop.
            for (int i = 0; i < 16; i++)
                if (b.IsPartial(i)) partial.Add(KnowledgeBase.TableNames[i]);
            if (partial.Count > 0)
                text.Append('\n').Append(F("kb.status.partial", string.Join(", ", partial)));
            return text.ToString();
        }

        /// <summary>
        /// The consistency check as one spoken line. Only disagreement is
        /// reported; agreement is confidence.
        /// </summary>
        public string ConsistencyLine(RecipeConsistencyReport report)
        {
            // With no report, the answer says the data is unverified rather than verified.
            if (report == null) return F("kb.status.unverified");
            // Disagreement is voiced only once at least 20 recipes were checked. With 3
            // disagreeing out of 12 checked, this falls through to the verified line, which quotes
            // Matched and Checked.
            if (report.Disagreeing != 0 && report.Checked >= 20)
                return F("kb.status.disagree", report.Disagreeing.ToString(CultureInfo.InvariantCulture),
                    report.Checked.ToString(CultureInfo.InvariantCulture),
                    report.MissingInGame.ToString(CultureInfo.InvariantCulture));
            return F("kb.status.verified", report.Matched.ToString(CultureInfo.InvariantCulture),
                report.Checked.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The whole route from a spoken name, with disambiguation when needed.</summary>
        public string Answer(string mode, string spoken, int amount = 1)
        {
            // An unrecognised mode gets the empty answer. Status is answered before the
            // availability check, so it still reports when no data is loaded, and it is always
            // called with false, which gives the weak fingerprint wording.
            if (!KnowledgeModes.IsMode(mode)) return F("kb.empty");
            if (mode == "status") return Status(false);
            if (knowledge.Mode == KnowledgeMode.Unavailable) return Unavailable();
            if (string.IsNullOrWhiteSpace(spoken)) return F("kb.empty");
            // A null index yields NameResolution.Nothing; only the Unresolved and Ambiguous
            // statuses are turned away below.
            NameResolution r = names == null ? NameResolution.Nothing : names.Resolve(spoken);
            if (r.Status == NameStatus.Unresolved) return F("kb.notfound", spoken.Trim());
            // Lists each offered option by its display text, or by its id when that text is empty,
            // separated by semicolons. Matches beyond the offered options are counted as a suffix:
            // 7 matches with 5 options appends "; +2".
            if (r.Status == NameStatus.Ambiguous)
                return F("kb.ambiguous", spoken.Trim(), string.Join("; ", r.Options.Select(o => o.Display.Length > 0 ? o.Display : o.Id))
                    + (r.TotalMatches > r.Options.Count ? "; +" + (r.TotalMatches - r.Options.Count).ToString(CultureInfo.InvariantCulture) : ""));
            return AnswerFor(mode, r, amount);
        }

        /// <summary>The resolved-name path, used by the ask command's own parser and by tests.</summary>
        public string AnswerFor(string mode, NameResolution resolved, int amount = 1)
        {
            // Clamps amount to 1..10000: 0 or a negative value becomes 1, and 25000 becomes 10000.
            amount = Math.Max(1, Math.Min(amount, 10000));
            // Checked again here because AnswerFor is public and can be called without going
            // through Answer.
            if (knowledge.Mode == KnowledgeMode.Unavailable) return Unavailable();
            string id = resolved.Id;

            // A named class ("a pickaxe", "a frying pan" via set) routes to the engine's own
            // membership: any class with positive primitive power satisfies it at runtime even
            // when vanilla names no member, and membership is the same rule the engine uses.
            if (resolved.Kind == NameKind.Set && (mode == "station" || mode == "tool"
                || mode == "where" || mode == "boss"
                || mode == "danger" || mode == "fuel"))
            {
                // A set with no SetType, or with no member of that type, answers with the set
                // listing instead of a route.
                var member = resolved.SetType.Length == 0 ? null
                    : knowledge.SetMembers(resolved.Id).Members.FirstOrDefault(m => m.Type == resolved.SetType);
                if (member == null) return SetText(resolved.Id);
                // Replaces the resolution with the first member of the requested type as a unique
                // item, so the switch below treats it as an ordinary item name.
                resolved = new NameResolution(NameStatus.Unique, NameKind.Item, member.Id, null, 1, "");
                id = member.Id;
            }

            switch (mode)
            {
                case "how":
                    // "how" is not in the list above, so a set still arrives here and is answered
                    // as a plan for one of each target.
                    if (resolved.Kind == NameKind.Set) return NeedText(SetTargets(resolved, 1), false);
                    if (resolved.Kind == NameKind.Item) return How(id);
                    // Creatures and locations answer with their places. Any other kind, such as a
                    // piece or an unknown name, answers with station requirements.
                    if (resolved.Kind == NameKind.Creature || resolved.Kind == NameKind.Location) return Where(id, resolved.Kind);
                    return StationText(id, resolved.Kind);

                case "need":
                case "order":
                    // The order mode reuses the need plan and only adds the closing order line.
                    if (resolved.Kind == NameKind.Set) return NeedText(SetTargets(resolved, amount), mode == "order");
                    if (resolved.Kind == NameKind.Item) return NeedText(new[] { new ItemAmount(id, amount) }, mode == "order");
                    // For a creature, location or piece, need and order re-enter with the "where"
                    // mode. That call reaches Where directly because the kind is not Set, so it
                    // recurses once.
                    return AnswerFor("where", resolved, amount);

                case "where":
                    return Where(id, resolved.Kind);

                case "boss":
                    // Only creatures get the boss gate. An item gets its acquisition route, and
                    // any other kind gets its places.
                    if (resolved.Kind == NameKind.Creature) return Boss(id);
                    if (resolved.Kind == NameKind.Item) return How(id);
                    return Where(id, resolved.Kind);

                case "danger":
                    // Danger is assessed only for creatures; every other kind gets the
                    // unknown-danger line with its display name.
                    return resolved.Kind == NameKind.Creature ? Danger(id) : F("kb.danger.unknown", display(resolved.Kind, id));

                case "tool":
                    return ToolText(id, resolved.Kind);

                case "station":
                    return StationText(id, resolved.Kind);

                case "fuel":
                    return FuelText(id, resolved.Kind);

                case "set":
                    // Only a set name lists members; any other kind gets the unknown-set line.
                    return resolved.Kind == NameKind.Set ? SetText(id) : F("kb.set.unknown", display(resolved.Kind, id));

                default:
                    return F("kb.empty");
            }
        }

        /// <summary>A set as an order target asks for its real-vanilla first member by name when
        /// one exists (explicit and defensible; the pick command then hands over that item), and
        /// otherwise for every member named.</summary>
        private IReadOnlyList<ItemAmount> SetTargets(NameResolution resolved, int amount)
        {
            // Prefers members whose Type matches the resolution's SetType. With no SetType, or no
            // matching member, every member is targeted at the same amount. For example, amount 3
            // over an untyped set of two members gives two ItemAmounts of 3 each.
            var set = knowledge.SetMembers(resolved.Id);
            IEnumerable<KbItem> members = resolved.SetType.Length > 0
                ? set.Members.Where(m => m.Type == resolved.SetType).ToList() : null;
            if (members == null || !members.Any()) members = set.Members.ToList();
            return members.Select(m => new ItemAmount(m.Id, amount)).ToList();
        }

        /// <summary>
        /// Walks a fixed biome order rather than the flag values, so names always come out in that
        /// sequence. Each set flag becomes a kb.biome.&lt;lower-cased enum name&gt; template. Flags
        /// outside these nine are ignored, and no match gives an empty string.
        /// </summary>
        private string BiomeList(KbBiome flags)
        {
            var names2 = new List<string>();
            var order = new[] { KbBiome.Meadows, KbBiome.BlackForest, KbBiome.Swamp, KbBiome.Mountain,
                KbBiome.Plains, KbBiome.Mistlands, KbBiome.AshLands, KbBiome.DeepNorth, KbBiome.Ocean };
            foreach (var b in order) if ((flags & b) != 0) names2.Add(F("kb.biome." + b.ToString().ToLowerInvariant()));
            return string.Join(", ", names2);
        }

        /// <summary>
        /// Every level other than the five listed, including Unknown, gets the unknown-level
        /// wording.
        /// </summary>
        private string Danger(DangerLevel level)
        {
            switch (level)
            {
                case DangerLevel.Harmless: return F("kb.danger.harmless");
                case DangerLevel.Low: return F("kb.danger.low");
                case DangerLevel.Moderate: return F("kb.danger.moderate");
                case DangerLevel.High: return F("kb.danger.high");
                case DangerLevel.Deadly: return F("kb.danger.deadly");
                default: return F("kb.danger.unknown.level");
            }
        }

        /// <summary>
        /// A place hint rendered as words: "in the Black Forest", "meadows, and deep north,
        /// under an open sky", "in a dungeon near the world's middle". Altitudes and distances
        /// are spoken as numbers; the player has a compass and a terrain map.
        /// </summary>
        public string PlaceText(PlaceHint h)
        {
            var parts = new List<string>();
            string biomes = BiomeList(h.Biomes);
            if (biomes.Length > 0) parts.Add(biomes);
            if (h.Dungeon) parts.Add(F("kb.place.dungeon"));
            // The values ±999 act as unbounded altitude markers, and a range is spoken when either
            // end lies inside them. For example, min -1000 and max 50 still formats "-1000" and
            // "50".
            if (h.AltitudeMin > -999f || h.AltitudeMax < 999f)
                parts.Add(F("kb.place.altitude", Num(h.AltitudeMin), Num(h.AltitudeMax)));
            // Zero means no distance bound. Both ends positive gives a band, and one positive end
            // gives just that side.
            if (h.DistanceFromCenterMin > 0f && h.DistanceFromCenterMax > 0f)
                parts.Add(F("kb.place.distance.band", Num(h.DistanceFromCenterMin), Num(h.DistanceFromCenterMax)));
            else if (h.DistanceFromCenterMin > 0f) parts.Add(F("kb.place.distance.min", Num(h.DistanceFromCenterMin)));
            else if (h.DistanceFromCenterMax > 0f) parts.Add(F("kb.place.distance.max", Num(h.DistanceFromCenterMax)));
            // Only an area value exactly equal to Edge or Median is spoken; any other value adds
            // nothing.
            if (h.Areas == KbBiomeArea.Edge) parts.Add(F("kb.place.edge"));
            else if (h.Areas == KbBiomeArea.Median) parts.Add(F("kb.place.median"));
            // Time of day is spoken only when exactly one of day or night is allowed; both or
            // neither adds nothing.
            if (h.AtNight && !h.AtDay) parts.Add(F("kb.place.night"));
            else if (h.AtDay && !h.AtNight) parts.Add(F("kb.place.day"));
            if (h.RequiredGlobalKey.Length > 0) parts.Add(F("kb.place.key", h.RequiredGlobalKey));
            // Returns an empty string when nothing applies; PlaceSuffix skips such hints.
            return string.Join(", ", parts);
        }

        /// <summary>Up to the best two place hints plus any known named places, as one "in ..." tail.</summary>
        private string PlaceSuffix(IReadOnlyList<PlaceHint> hints, IReadOnlyList<string> locations, bool noKnownPlace, bool label = true)
        {
            var words = new List<string>();
            // Only the first two hints are rendered, and a hint whose PlaceText is empty
            // contributes nothing.
            foreach (var h in hints.Take(2))
            {
                string text = PlaceText(h);
                if (text.Length == 0) continue;
                // Text-only when the named place sits right next to it ("«Dvergr Outpost»: in a
                // meadows dungeon"), so two names never fight over one phrase.
                words.Add(label && h.Kind == "location" ? Quote(Place(h.Source)) + ": " + text : text);
            }
            // Up to three named locations are used only when no hint produced any words.
            if (words.Count == 0 && locations.Count > 0)
                words.Add(string.Join(", ", locations.Take(3).Select(Place)));
            // With nothing to say, the unknown-place phrase is returned only when the caller
            // flagged no known place or there were no hints at all. Hints that all rendered empty
            // give an empty tail.
            if (words.Count == 0)
                return (noKnownPlace || hints.Count == 0) ? F("kb.place.unknown") : "";
            return F("kb.place.in", string.Join("; ", words));
        }

        /// <summary>
        /// Only item requirements are listed as amount-and-name pairs; station, tool and other
        /// requirement kinds are skipped.
        /// </summary>
        private string Ingredients(IEnumerable<RouteRequirement> reqs)
            => string.Join(", ", reqs.Where(r => r.Kind == RequirementKind.Item)
                .Select(r => F("kb.word.amount", r.Amount.ToString(CultureInfo.InvariantCulture), Item(r.Id))));

        /// <summary>Drop chance for one item from one creature, in percent; 0 when unknown.</summary>
        private double ChanceOf(string creature, string item)
        {
            // Takes the highest chance among this creature's drop entries for the item. It returns
            // 0 when no base is loaded, the creature is unknown, or no entry matches.
            var b = knowledge.Base;
            if (b == null || !b.TryGetCreature(creature, out var c)) return 0d;
            return c.Drops.Where(d => d.Item == item).Select(d => d.Chance).DefaultIfEmpty(0f).Max();
        }

        public string RouteText(AcquisitionRoute route, string item)
        {
            // An incomplete route keeps its normal wording and gets the blocked marker appended
            // after a space.
            string blocked = route.Complete ? "" : " " + F("kb.route.blocked");
            switch (route.Kind)
            {
                case RouteKind.Pickable:
                    return F("kb.route.pickable", route.Source, PlaceSuffix(route.Hints, route.Locations, route.NoKnownPlace)) + blocked;
                case RouteKind.LocationPickup:
                    return F("kb.route.pickup", string.Join(", ", route.Locations.Take(4).Select(Place))) + blocked;
                case RouteKind.Harvest:
                {
                    // A chosen tool is named alone. Otherwise up to two candidates are joined with
                    // the or-word, and the none-word is appended when there are no candidates at
                    // all.
                    var tool = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Tool);
                    string toolText = tool == null ? ""
                        : F("kb.route.harvest.tool", tool.Chosen.Length > 0 ? Item(tool.Chosen)
                            : string.Join(F("kb.word.or"), tool.Candidates.Take(2).Select(Item)) + (tool.Candidates.Count == 0 ? F("kb.word.none") : ""));
                    return F("kb.route.harvest", route.Source, toolText, PlaceSuffix(route.Hints, route.Locations, route.NoKnownPlace)) + blocked;
                }
                case RouteKind.CreatureDrop:
                {
                    double chance = ChanceOf(route.Source, item);
                    // Odds are spoken only for values strictly between 0 and 1 and are scaled by
                    // 100, so 0.25 reads as 25. A value of 0 or 1 adds no odds phrase.
                    string odds = chance > 0 && chance < 1 ? F("kb.route.hunt.chance", Num(chance * 100)) : "";
                    // Drops tied to a location list up to three place names instead of the hint
                    // tail.
                    string at = route.InLocation
                        ? F("kb.route.hunt.inplace", string.Join(", ", route.Locations.Take(3).Select(Place)))
                        : PlaceSuffix(route.Hints, route.Locations, route.NoKnownPlace);
                    return F("kb.route.hunt", Creature(route.Source), Danger(route.Danger), odds, at) + blocked;
                }
                case RouteKind.BossDrop:
                {
                    var offering = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Offering);
                    // An offering with an empty id or "?" is treated as unknown, and only the boss
                    // name is given.
                    if (offering == null || offering.Id.Length == 0 || offering.Id == "?")
                        return F("kb.route.boss.unknown", Creature(route.Source)) + blocked;
                    // When an altar location is known, it is quoted first and the hint tail
                    // follows unlabelled. That call passes noKnownPlace false, so an empty hint
                    // tail adds nothing after the named place.
                    string where = route.Locations.Count > 0
                        ? " " + Quote(Place(route.Locations[0])) + PlaceSuffix(route.Hints, route.Locations, false, label: false)
                        : PlaceSuffix(route.Hints, route.Locations, true);
                    return F("kb.route.boss", Creature(route.Source), where, offering.Amount.ToString(CultureInfo.InvariantCulture), Item(offering.Id), Danger(route.Danger)) + blocked;
                }
                case RouteKind.Craft:
                {
                    var station = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Station);
                    // A craft with no station requirement uses the free-crafting phrase; otherwise
                    // the station's piece name and required level are given.
                    string where = station == null ? F("kb.route.craft.free") : F("kb.route.craft.at", PieceName(station.Id), station.Level.ToString(CultureInfo.InvariantCulture));
                    return F("kb.route.craft", where, Ingredients(route.Requirements)) + blocked;
                }
                case RouteKind.Convert:
                {
                    var input = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Item);
                    var fuel = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Fuel);
                    // A conversion with no item input is spoken as a free product of the device,
                    // with the trimmed place tail.
                    if (input == null)
                        return F("kb.route.convert.free", PieceName(route.Via), PlaceSuffix(route.Hints, route.Locations, false).Trim()) + blocked;
                    var b = knowledge.Base;
                    // A conversion whose base row has Kind "Plant" gets planting wording; this is
                    // checked only when an input item exists.
                    if (b != null && b.TryGetConversion(route.Source, out var conv) && conv.Kind == "Plant")
                        return F("kb.route.plant", Item(input.Id), PieceName(route.Via), PlaceSuffix(route.Hints, route.Locations, false)) + blocked;
                    return F("kb.route.convert", Item(input.Id), PieceName(route.Via), fuel == null ? "" : F("kb.route.convert.fuel", Item(fuel.Id))) + blocked;
                }
                case RouteKind.LocationLoot:
                    return (route.Locations.Count == 0 ? F("kb.route.loot.world") : F("kb.route.loot", string.Join(", ", route.Locations.Take(4).Select(Place)))) + blocked;
                case RouteKind.Trade:
                {
                    var cost = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.Currency);
                    var key = route.Requirements.FirstOrDefault(r => r.Kind == RequirementKind.GlobalKey);
                    // A missing currency requirement is spoken as a cost of 0; the global-key
                    // phrase is added only when a key requirement exists.
                    return F("kb.route.trade", route.Via, (cost?.Amount ?? 0).ToString(CultureInfo.InvariantCulture),
                        key == null ? "" : F("kb.route.trade.key", key.Id)) + blocked;
                }
                default:
                    // Every route kind without its own case is spoken as something to build.
                    return F("kb.route.build", PieceName(route.Source)) + blocked;
            }
        }

        /// <summary>"How do I get X?" — the step-by-step route for one item.</summary>
        public string How(string item)
        {
            AcquisitionGraph g = knowledge.HowToObtain(item);
            string name = Item(item);
            if (g.Status == KnowledgeStatus.Unavailable) return Unavailable();
            AcquisitionNode root = g.RootNode;
            // No root, no routes at all, or an Unknown status all give the no-route line.
            if (root == null || root.Routes.Count == 0 || g.Status == KnowledgeStatus.Unknown)
                return F("kb.how.noroute", name);
            // Any node state other than the default is treated as blocked. The one-unit expedition
            // plan then supplies the unknowns that are named.
            if (root.State != default(NodeState))
            {
                ExpeditionPlan blocked = knowledge.ExpeditionRequirements(item, 1);
                return F("kb.how.blocked", name, UnknownText(blocked.Unknowns));
            }
            var text = new StringBuilder(F("kb.how.header", name));
            int rank = 1;
            bool haveHints = false;
            // Only complete routes are printed, at most three, ranked from 1.
            foreach (var r in root.Routes.Where(x => x.Complete).Take(MaximumRoutes))
            {
                text.Append('\n').Append(F("kb.route.rank", rank.ToString(CultureInfo.InvariantCulture), RouteText(r, item)));
                haveHints |= r.Hints.Count > 0;
                rank++;
            }
            int shown = MaximumRoutes;
            // shown is always MaximumRoutes, not the number actually printed. So 5 complete routes
            // and 2 omitted give "4 more". With 2 complete and 0 omitted the result is negative
            // and no line is added.
            int alsoComplete = root.Routes.Count(r => r.Complete) - shown + root.OmittedRoutes;
            if (alsoComplete > 0)
                text.Append('\n').Append(F("kb.how.more", alsoComplete.ToString(CultureInfo.InvariantCulture)));
            // Only a Partial result adds the unknowns from the one-unit plan and, when the graph
            // was truncated, the truncation note.
            if (g.Status == KnowledgeStatus.Partial)
            {
                ExpeditionPlan plan = knowledge.ExpeditionRequirements(item, 1);
                if (plan.Unknowns.Count > 0) text.Append('\n').Append(F("kb.how.partial", UnknownText(plan.Unknowns)));
                if (g.Truncated) text.Append('\n').Append(F("kb.how.truncated"));
            }
            // The explore line appears only when at least one printed route carried place hints.
            if (haveHints) text.Append('\n').Append(F("kb.explore"));
            return text.ToString();
        }

        /// <summary>
        /// Each unknown has the form "kind:id", and at most six are rendered. "item:x" becomes the
        /// quoted item name, and "piece:x" becomes the quoted piece name. "place:x" becomes the
        /// unknown-place phrase, stripped of spaces and parentheses, followed by the quoted raw id.
        /// A string with no colon, or with the colon at index 0, is quoted whole.
        /// </summary>
        private string UnknownText(IEnumerable<string> unknowns)
        {
            var words = new List<string>();
            foreach (string u in unknowns.Take(6))
            {
                int at = u.IndexOf(':');
                string kind = at > 0 ? u.Substring(0, at) : "";
                string id = at > 0 ? u.Substring(at + 1) : u;
                words.Add(kind == "item" ? Quote(Item(id))
                    : kind == "piece" ? Quote(PieceName(id))
                    : kind == "place" ? F("kb.place.unknown").Trim(' ', '(', ')') + " " + Quote(id)
                    : Quote(id));
            }
            return string.Join(", ", words);
        }

        /// <summary>Display name for a placement hint's source. Locations are schema-only, but
        /// a spawn hint points at a KbSpawn row and must be worded as its creature — "an
        /// edge biome" with no name was this player's exact confusion.</summary>
        private string HintLabel(PlaceHint hint, string subject)
        {
            var b = knowledge.Base;
            // Location hints are labelled with the place name, spawn hints with the spawned
            // creature, and vegetation hints with the raw prefab string. Anything else, or a
            // failed lookup, falls back to the subject's display name.
            if (hint.Kind == "location") return Place(hint.Source);
            if (b != null && hint.Kind == "spawn" && b.TryGetSpawn(hint.Source, out var spawn))
                return Creature(spawn.Creature);
            if (b != null && hint.Kind == "vegetation" && b.TryGetVegetation(hint.Source, out var veg))
                return veg.Prefab;
            return subject;
        }

        /// <summary>"Where do I find X?" — places that yield the item.</summary>
        public string Where(string id, NameKind kind)
        {
            var p = knowledge.WhereToFind(id);
            if (p.Status == KnowledgeStatus.Unavailable) return Unavailable();
            // An Unknown kind is displayed as an item.
            string name = display(kind == NameKind.Unknown ? NameKind.Item : kind, id);
            if (p.Hints.Count == 0) return F("kb.where.none", name);
            var text = new StringBuilder(F("kb.where.header", name));
            int rank = 1;
            // Up to three hints are printed, each labelled through HintLabel and described by
            // PlaceText.
            foreach (var h in p.Hints.Take(MaximumRoutes))
            {
                string where = HintLabel(h, name);
                text.Append('\n').Append(F("kb.where.line", rank.ToString(CultureInfo.InvariantCulture), where, PlaceText(h)));
                rank++;
            }
            // The explore line is always added once any hint exists.
            text.Append('\n').Append(F("kb.explore"));
            return text.ToString();
        }

        public string Boss(string creature)
        {
            BossGateResult g = knowledge.BossGate(creature);
            if (g.Status == KnowledgeStatus.Unavailable) return Unavailable();
            string name = Creature(creature);
            // An Unknown status means the creature has no boss gate, so the not-a-boss line is
            // returned.
            if (g.Status == KnowledgeStatus.Unknown) return F("kb.boss.notboss", name);
            if (g.Altars.Count == 0) return F("kb.boss.noaltar", name);
            var text = new StringBuilder(F("kb.boss.header", name));
            // Up to two altars are shown, using the same rule as boss routes: a quoted first
            // location with an unlabelled tail, or a tail that may say the place is unknown.
            foreach (var a in g.Altars.Take(2))
            {
                string where = a.Locations.Count > 0
                    ? " " + Quote(Place(a.Locations[0])) + PlaceSuffix(a.Hints, a.Locations, false, label: false)
                    : PlaceSuffix(a.Hints, a.Locations, true);
                text.Append('\n').Append(F("kb.boss.altar", where, a.OfferingAmount.ToString(CultureInfo.InvariantCulture), Item(a.OfferingItem)));
            }
            // For up to two offering items, the first complete route is shown. An offering with no
            // root node or no complete route is skipped without a line.
            foreach (var o in g.OfferingRoutes.Take(2))
            {
                var route = o.RootNode?.Routes.FirstOrDefault(r => r.Complete);
                if (route != null) text.Append('\n').Append(F("kb.boss.offering", Item(o.Root), RouteText(route, o.Root)));
            }
            // The danger line is always added. Drops, capped at MaximumList, and the defeat key
            // are added only when present.
            text.Append('\n').Append(F("kb.boss.danger", Danger(g.Danger)));
            if (g.Drops.Count > 0)
                text.Append('\n').Append(F("kb.boss.drops", string.Join(", ", g.Drops.Take(MaximumList).Select(Item))));
            if (g.DefeatGlobalKey.Length > 0)
                text.Append('\n').Append(F("kb.boss.key", g.DefeatGlobalKey));
            return text.ToString();
        }

        public string Danger(string creature)
        {
            DangerAssessment d = knowledge.DangerOf(creature);
            if (d.Status == KnowledgeStatus.Unavailable) return Unavailable();
            string name = Creature(creature);
            // With no answer, or a level of Unknown, only the unknown-danger line is given.
            if (!d.HasAnswer || d.Level == DangerLevel.Unknown) return F("kb.danger.unknown", name);
            // Written as negated comparisons, so NaN counts as missing. If either health or max
            // damage is positive, both numbers are printed.
            if (!(d.MaxAttackDamage > 0f) && !(d.Health > 0f))
                return F("kb.danger.line", name, Danger(d.Level));
            return F("kb.danger.numbers", name, Danger(d.Level), Num(d.Health), Num(d.MaxAttackDamage));
        }

        public string ToolText(string id, NameKind kind)
        {
            // Checks run in this order: no answer, no tool needed, no candidate tools, and finally
            // the minimum tier with up to MaximumList candidates.
            ToolRequirementResult t = knowledge.ToolRequirement(id);
            if (t.Status == KnowledgeStatus.Unavailable) return Unavailable();
            string name = display(kind == NameKind.Unknown ? NameKind.Item : kind, id);
            if (!t.HasAnswer) return F("kb.tool.unknown", name);
            if (t.NoToolNeeded) return F("kb.tool.any", name);
            if (t.Candidates.Count == 0) return F("kb.tool.none", name);
            return F("kb.tool.line", name, t.MinTier.ToString(CultureInfo.InvariantCulture),
                string.Join(", ", t.Candidates.Take(MaximumList).Select(Item)));
        }

        public string StationText(string id, NameKind kind)
        {
            StationRequirementResult s = knowledge.StationRequirement(id);
            if (s.Status == KnowledgeStatus.Unavailable) return Unavailable();
            string name = display(kind == NameKind.Unknown ? NameKind.Item : kind, id);
            if (!s.HasAnswer) return F("kb.station.unknown", name);
            // An empty station id means the item needs no station.
            if (s.Station.Length == 0) return F("kb.station.free", name);
            var text = new StringBuilder(F("kb.station.line", name, PieceName(s.Station), s.Level.ToString(CultureInfo.InvariantCulture)));
            // An unreachable level takes precedence, and extensions are listed only when the level
            // is reachable and extensions are needed.
            if (!s.LevelReachable)
                text.Append('\n').Append(F("kb.station.unreachable", s.Level.ToString(CultureInfo.InvariantCulture), PieceName(s.Station), s.StationMaxLevel.ToString(CultureInfo.InvariantCulture)));
            else if (s.ExtensionsNeeded > 0)
                text.Append('\n').Append(F("kb.station.ext", s.Level.ToString(CultureInfo.InvariantCulture), s.ExtensionsNeeded.ToString(CultureInfo.InvariantCulture),
                    string.Join(", ", s.Extensions.Take(MaximumList).Select(e => PieceName(e.Piece)))));
            // Build resources are listed in full, with no cap.
            if (s.BuildResources.Count > 0)
                text.Append('\n').Append(F("kb.station.build", string.Join(", ", s.BuildResources.Select(r => F("kb.word.amount", r.Amount.ToString(CultureInfo.InvariantCulture), Item(r.Item))))));
            return text.ToString();
        }

        public string FuelText(string id, NameKind kind)
        {
            FuelResult f = knowledge.FuelFor(id);
            if (f.Status == KnowledgeStatus.Unavailable) return Unavailable();
            // An Unknown kind is displayed as a piece here, unlike the item default in the other
            // answers.
            string name = display(kind == NameKind.Unknown ? NameKind.Piece : kind, id);
            if (!f.HasAnswer) return F("kb.fuel.unknown", name);
            if (f.FuelItem.Length == 0) return F("kb.fuel.none", name);
            // The fuel per product is shown with up to two decimals: 0.5 gives "0.5", 1 gives "1",
            // and 0.333 gives "0.33".
            var text = new StringBuilder(F("kb.fuel.line", PieceName(f.Device), Item(f.FuelItem), f.FuelPerProduct.ToString("0.##", CultureInfo.InvariantCulture)));
            // The null-conditionals let missing fuel routes or a missing root simply omit the
            // acquisition line.
            var route = f.FuelRoutes?.RootNode?.Routes.FirstOrDefault(r => r.Complete);
            if (route != null) text.Append('\n').Append(F("kb.fuel.get", RouteText(route, f.FuelItem)));
            return text.ToString();
        }

        public string SetText(string setName)
        {
            SetResult s = knowledge.SetMembers(setName);
            if (s.Status == KnowledgeStatus.Unavailable) return Unavailable();
            // An unknown set echoes the raw set name, because there is no display lookup for sets.
            if (!s.HasAnswer) return F("kb.set.unknown", setName);
            var text = new StringBuilder(F("kb.set.line", setName, string.Join(", ", s.Members.Select(m => Item(m.Id)))));
            // The incomplete note is added only when the set reports itself incomplete and
            // declares a positive size; it quotes that size and the member count.
            if (!s.Complete && s.DeclaredSize > 0)
                text.Append('\n').Append(F("kb.set.incomplete", s.DeclaredSize.ToString(CultureInfo.InvariantCulture), s.Members.Count.ToString(CultureInfo.InvariantCulture)));
            return text.ToString();
        }

        /// <summary>
        /// A full expedition plan, worst order first: prerequisites before the things that need
        /// them, then travel, then gathering, then crafting. The step list is capped for the
        /// voice; the executor is always against the full list.
        /// </summary>
        public string NeedText(IReadOnlyList<ItemAmount> targets, bool asOrder)
        {
            ExpeditionPlan plan = knowledge.ExpeditionRequirements(targets);
            if (plan.Status == KnowledgeStatus.Unavailable) return Unavailable();
            // Builds the goal phrase, prefixing an amount only above 1, for example "3× " before
            // the name; amounts of 1 show the name alone.
            string goal = string.Join(", ", targets.Select(t => (t.Amount > 1 ? t.Amount.ToString(CultureInfo.InvariantCulture) + "× " : "") + Item(t.Item)));
            // No answer or an empty step list gives the none line, even when other plan sections
            // are filled.
            if (!plan.HasAnswer || plan.Steps.Count == 0)
                return F("kb.need.none", goal);

            var text = new StringBuilder(F("kb.need.header", goal));
            if (plan.Bosses.Count > 0)
                text.Append('\n').Append(F("kb.need.bosses", string.Join("; ", plan.Bosses.Select(b => F("kb.need.boss.item",
                    Creature(b.Boss), b.Locations.Count > 0 ? " " + Quote(Place(b.Locations[0])) : "", b.OfferingAmount.ToString(CultureInfo.InvariantCulture), Item(b.OfferingItem))))));
            if (plan.Locations.Count > 0)
                text.Append('\n').Append(F("kb.need.places", string.Join(", ", plan.Locations.Take(MaximumList).Select(l => plan.Dungeons.Contains(l) ? F("kb.route.dungeon", Place(l)) : Quote(Place(l))))));
            if (plan.Stations.Count > 0)
                text.Append('\n').Append(F("kb.need.stations", string.Join("; ", plan.Stations.Select(s => F("kb.need.station.item", PieceName(s.Station), Math.Max(s.Level, 1).ToString(CultureInfo.InvariantCulture), s.Extensions.Count > 0 ? F("kb.need.station.ext", string.Join(", ", s.Extensions.Select(PieceName))) : "")))));
            if (plan.Tools.Count > 0)
                text.Append('\n').Append(F("kb.need.tools", string.Join("; ", plan.Tools.Select(t => t.Damage == "build"
                    ? F("kb.need.tool.build", t.Chosen.Length > 0 ? Item(t.Chosen) : string.Join(", ", t.Candidates.Take(2).Select(Item)))
                    : F("kb.need.tool.item", F("kb.tool.damage." + t.Damage.Split('/')[0]), t.MinTier.ToString(CultureInfo.InvariantCulture), string.Join(", ", (t.Chosen.Length > 0 ? new[] { t.Chosen } : t.Candidates.Take(3).ToArray()).Select(Item)))))));
            string biomes = BiomeList(plan.Biomes);
            if (biomes.Length > 0) text.Append('\n').Append(F("kb.need.biomes", biomes));
            // The overall danger is added only when the plan's maximum is known.
            if (plan.MaxDanger != DangerLevel.Unknown) text.Append('\n').Append(F("kb.need.danger", Danger(plan.MaxDanger)));
            if (plan.RawMaterials.Count > 0)
                text.Append('\n').Append(F("kb.need.materials", string.Join(", ", plan.RawMaterials.Take(MaximumList).Select(r => F("kb.word.amount", r.Amount.ToString(CultureInfo.InvariantCulture), Item(r.Item))))));
            if (plan.Unknowns.Count > 0)
                text.Append('\n').Append(F("kb.need.unknown", UnknownText(plan.Unknowns)));

            // Numbers the steps from 1 and speaks at most MaximumSteps of them. For example, 15
            // steps give 12 spoken steps plus a "3 more" remark.
            var spoken = plan.Steps.Take(MaximumSteps).Select((s, i) => (i + 1).ToString(CultureInfo.InvariantCulture) + ") " + StepText(s)).ToList();
            string line = string.Join("; ", spoken);
            if (plan.Steps.Count > MaximumSteps)
                line += "; " + F("kb.need.steps.more", (plan.Steps.Count - MaximumSteps).ToString(CultureInfo.InvariantCulture));
            text.Append('\n').Append(F("kb.need.steps", line));
            // One estimated step is enough to add the estimate note.
            if (plan.Steps.Any(s => s.Estimated)) text.Append('\n').Append(F("kb.need.estimated"));
            if (plan.Hints().Any()) text.Append('\n').Append(F("kb.explore"));
            // Only order requests get the closing line, chosen by whether execution is wired.
            if (asOrder)
                text.Append('\n').Append(executionWired ? F("kb.order.wired", goal) : F("kb.order.note"));
            return text.ToString();
        }

        public string StepText(ExpeditionStep s)
        {
            // Amount is formatted once but not used by every step kind: Hunt speaks the number of
            // runs instead, and SummonBoss, Build and Enter speak no count.
            string amount = s.Amount.ToString(CultureInfo.InvariantCulture);
            switch (s.Kind)
            {
                case StepKind.Gather: return F("kb.step.gather", amount, Item(s.Subject));
                case StepKind.Hunt: return F("kb.step.hunt", Creature(s.Source), s.Runs.ToString(CultureInfo.InvariantCulture), Item(s.Subject));
                case StepKind.SummonBoss: return F("kb.step.boss", Creature(s.Source), Item(s.Subject));
                case StepKind.Craft: return F("kb.step.craft", amount, Item(s.Subject));
                case StepKind.Convert: return F("kb.step.convert", amount, Item(s.Subject));
                case StepKind.Build: return F("kb.step.build", PieceName(s.Subject));
                case StepKind.Enter: return F("kb.step.enter", Place(s.Subject));
                // Trade and any other step kind without its own case use the trade wording.
                default: return F("kb.step.trade", amount, Item(s.Subject));
            }
        }
    }
}
