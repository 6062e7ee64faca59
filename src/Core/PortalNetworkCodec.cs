/*
 * Turns a portal network into a size-capped binary blob ending in a SHA-256 digest and back again.
 * It also parses player phrases about portal travel and portal building into packed '|'-separated
 * intent strings, and plans whether an NPC walks or crosses a confirmed portal pair. TryDecode
 * checks the digest before reading any field, and publishes the network only after every entry and
 * the exact end of data pass. PortalPhraseParser.TryParse hands cleaned text to
 * PortalBuildPhrase.TryParse first, so build phrases win over travel phrases. Plan ranks pairs by
 * walking cost, probes them in that order and maps each rejection to Walk or Refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Bounded, versioned, trailing-SHA256 portal-network payload. Corrupt input never yields a partial snapshot.</summary>
    public static class PortalNetworkCodec
    {
        /// <summary>
        /// Every payload starts with Magic and then Schema as 32-bit integers, and TryDecode
        /// rejects any other pair, so a layout change needs a new Schema value. MaximumBytes bounds
        /// the whole blob, digest included.
        /// </summary>
        public const int Magic = 0x4E54504C;
        public const int Schema = 1;
        public const int MaximumBytes = 4096;

        /// <summary>
        /// Writes Magic, Schema, the node count and each node's fields in a fixed order, then
        /// appends the 32-byte SHA-256 of everything written so far. The order must mirror the
        /// reads in TryDecode exactly. An empty network encodes to 12 header bytes plus 32 digest
        /// bytes, 44 in total, which is the smallest size TryDecode accepts. The size check runs
        /// after the digest is appended, so an oversized network throws InvalidDataException
        /// instead of returning a blob TryDecode would refuse.
        /// </summary>
        public static byte[] Encode(PortalNetwork network)
        {
            if (network == null) throw new ArgumentNullException("network");
            using (var stream = new MemoryStream())
            {
                // The writer leaves the stream open, so the digest can still be appended after the
                // writer is disposed and has flushed.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Magic);
                    writer.Write(Schema);
                    writer.Write(network.Count);
                    for (int index = 0; index < network.Count; index++)
                    {
                        var node = network[index];
                        writer.Write(node.Id);
                        writer.Write(node.Position.X);
                        writer.Write(node.Position.Y);
                        writer.Write(node.Position.Z);
                        writer.Write(node.Yaw);
                        writer.Write(node.Tag);
                        writer.Write(node.PartnerId);
                        writer.Write(node.SeenSeconds);
                    }
                }
                // Snapshot of the header and entries only; the digest is computed over exactly
                // these bytes, the same range TryDecode hashes.
                byte[] payload = stream.ToArray();
                using (var sha256 = SHA256.Create()) stream.Write(sha256.ComputeHash(payload), 0, 32);
                if (stream.Length > MaximumBytes) throw new InvalidDataException("Portal network too large");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns true with a fully populated network, or false with an empty network and the
        /// exception message in error. Entries go into a local network that is published only after
        /// the last check, so the caller never gets a partly filled one. The listed decode
        /// exceptions are caught by type; any other exception propagates.
        /// </summary>
        public static bool TryDecode(byte[] blob, out PortalNetwork network, out string error)
        {
            network = new PortalNetwork();
            error = "";
            try
            {
                // 44 is the 12-byte header plus the 32-byte digest, the size of an encoded empty
                // network, so nothing shorter can hold both.
                if (blob == null || blob.Length < 44 || blob.Length > MaximumBytes) throw new InvalidDataException("Invalid portal network size");
                using (var sha256 = SHA256.Create())
                {
                    // The digest covers everything but the last 32 bytes. The comparison ORs
                    // together the XOR of all 32 byte pairs and decides only after the loop, so
                    // every byte is inspected even when an earlier one differs.
                    byte[] expected = sha256.ComputeHash(blob, 0, blob.Length - 32);
                    int difference = 0;
                    for (int index = 0; index < 32; index++) difference |= expected[index] ^ blob[blob.Length - 32 + index];
                    if (difference != 0) throw new InvalidDataException("Portal network checksum mismatch");
                }
                // The stream is limited to the bytes before the digest, so a read that runs past
                // the entries raises EndOfStreamException rather than consuming digest bytes as
                // data.
                using (var stream = new MemoryStream(blob, 0, blob.Length - 32, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema) throw new InvalidDataException("Unknown portal network schema");
                    int count = reader.ReadInt32();
                    // A negative or over-24 count fails before any entry is read, so the loop
                    // below runs at most 24 times.
                    if (count < 0 || count > 24) throw new InvalidDataException("Impossible portal count");
                    var value = new PortalNetwork();
                    for (int index = 0; index < count; index++)
                    {
                        // Fields are read in the order Encode writes them; ReadString consumes the
                        // length prefix that BinaryWriter wrote.
                        string id = reader.ReadString();
                        float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle(), yaw = reader.ReadSingle();
                        string tag = reader.ReadString(), partner = reader.ReadString();
                        double seen = reader.ReadDouble();
                        // Bounds are checked on the decoded strings after the whole entry is read:
                        // an id must be 1 to 40 characters, a tag at most 24 and a partner id at
                        // most 40.
                        if (id.Length == 0 || id.Length > 40 || tag.Length > 24 || partner.Length > 40) throw new InvalidDataException("Portal entry out of bounds");
                        var node = new PortalNode(id, new PortalPoint(x, y, z), yaw, tag, partner, seen);
                        // An entry that is not Valid, or that Upsert declines, fails the whole
                        // decode instead of being skipped.
                        if (!node.Valid || !value.Upsert(node)) throw new InvalidDataException("Portal entry invalid");
                    }
                    // Leftover bytes between the last entry and the digest mean the count and the
                    // content disagree, so the blob is rejected even though its digest matched.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing portal network bytes");
                    network = value;
                    return true;
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is EndOfStreamException || exception is ArgumentException || exception is FormatException || exception is IOException)
            {
                // Reset here as well as on entry so the caller sees an empty network on every
                // failure path.
                error = exception.Message;
                network = new PortalNetwork();
                return false;
            }
        }
    }
    /// <summary>Pure parser for saved portal-route language. It never calls chat and never mutates navigation.</summary>

    public static class PortalPhraseParser
    {
        /// <summary>
        /// Mode strings of the packed travel resource. TryUnpack accepts only these three, so a
        /// build resource with a pb-prefixed mode fails there.
        /// </summary>
        public const string ModeCross = "cross";
        public const string ModeGoto = "goto";
        public const string ModeHome = "home";
        public const int MaximumTagWords = 3;
        public const int MaximumTagCharacters = 24;
        /// <summary>
        /// Optional polite lead-in allowed before the Russian verbs; the English patterns have no
        /// equivalent.
        /// </summary>
        private const string Lead = "(?:(?:можешь|давай|пожалуйста) )?";
        /// <summary>
        /// An optional space-led tag of one to three words whose first character is a lowercase
        /// Latin or Cyrillic letter or a digit; TagEn is the Latin-only form. The {0,2} bound keeps
        /// it at three words, the value of MaximumTagWords.
        /// </summary>
        private const string Tag = "(?: (?<tag>[a-zа-я0-9][a-zа-я0-9_\\-]*(?: [a-zа-я0-9_\\-]+){0,2}))?";
        private const string TagEn = "(?: (?<tag>[a-z0-9][a-z0-9_\\-]*(?: [a-z0-9_\\-]+){0,2}))?";
        private const string HomeWord = "(?:домой|на базу|в дом|к дому)";
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Anchors each pattern to the whole input with \A and \z and gives it a 250 ms match
        /// timeout; TryParse turns a timeout into a failed parse.
        /// </summary>
        private static Regex R(string pattern) { return new Regex("\\A" + pattern + "\\z", RegexOptions.CultureInvariant, Limit); }
        /// <summary>
        /// Russian home crossing: a movement verb with the portal phrase and a home word in either
        /// order, or a home word followed by 'порталом'.
        /// </summary>
        private static readonly Regex HomeRu = R(Lead + "(?:иди|пойди|сходи|вернись|возвращайся|шагай|ступай|отправляйся|проходи|пройди|давай|телепортируйся|переместись|перенесись)(?: и)? (?:(?:через|сквозь) порталы? (?:домой|на базу|в дом|к дому)|(?:домой|на базу|в дом|к дому) (?:через|сквозь) порталы?|(?:домой|на базу|в дом|к дому) порталом)");
        private static readonly Regex HomeEn = R("(?:go|walk|return|come|get)(?: back)? (?:(?:home|to base|to the base) (?:through|via|by|using) (?:the |a )?portals?|(?:through|via|by|using) (?:the |a )?portals?(?: back)? (?:home|to base|to the base))");
        private static readonly Regex CrossRu = R(Lead + "(?:иди|пойди|сходи|зайди|войди|заходи|входи|шагни|шагай|ступай|проходи|пройди|прыгай|прыгни|зайти|войти|пройти|пойти|сходить|давай|нырни|сигани|юркни|телепортируйся|переместись|перенесись)(?: и)? (?:в|через|сквозь) портал" + Tag);
        private static readonly Regex GotoRu = R(Lead + "(?:иди|пойди|сходи|подойди|подходи|отправляйся|ступай|шагай|беги|подойти|пойти|сходить)(?: и)? (?:к порталу|до портала)" + Tag);
        private static readonly Regex CrossEn = R("(?:(?:go|walk|step|jump|move)(?: and)? (?:in|into|through)|enter|use|take) (?:the |a )?portal" + TagEn);
        private static readonly Regex GotoEn = R("(?:go|walk|move|run|come)(?: over)? (?:to|towards|toward|up to) (?:the |a )?portal" + TagEn);
        /// <summary>
        /// Matches a coordinating word standing alone between spaces or string ends, which reveals
        /// a tag that actually contains a second clause.
        /// </summary>
        private static readonly Regex Compound = new Regex("(?:\\A| )(?:и|потом|затем|а потом|после этого|then|and|after that|или|or|после|пока)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex HomeTag = new Regex("\\A(?:домой|на базу|в дом|к дому|home|to base)\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Single adverbs or pointer words rather than portal names; a tag that is exactly one of
        /// them makes the parse fail.
        /// </summary>
        private static readonly Regex NotName = new Regex("\\A(?:сейчас|быстро|быстрее|скорее|снова|ещё|еще|опять|now|quickly|again|here|there|тут|там|туда|сюда|рядом|ближайший|ближайшему|nearest|nearby|this|that|этот|этому|тот|тому|ближний|ближнему)\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Example: Pack(ModeCross, "mine") gives "cross|mine", and an empty tag gives "cross|".
        /// </summary>
        public static string Pack(string mode, string tag) { return mode + "|" + tag; }

        /// <summary>
        /// Splits at the first '|', so everything after it, including any further '|', becomes the
        /// tag. A missing separator or an empty mode fails. An unknown mode fails only after mode
        /// and tag have already been assigned.
        /// </summary>
        public static bool TryUnpack(string resource, out string mode, out string tag)
        {
            mode = tag = "";
            if (string.IsNullOrEmpty(resource)) return false;
            int separator = resource.IndexOf('|');
            if (separator <= 0) return false;
            mode = resource.Substring(0, separator);
            tag = resource.Substring(separator + 1);
            return mode == ModeCross || mode == ModeGoto || mode == ModeHome;
        }

        /// <summary>
        /// The patterns list only lowercase letters and no case-insensitive option is set, so
        /// uppercase input does not match.
        /// </summary>
        public static bool TryParse(string normalized, out DialogueParseResult result)
        {
            result = new DialogueParseResult();
            // Cheap substring gate that rejects text containing neither 'порт' nor 'portal' before
            // any regex runs. 'порт' also covers 'портал' and its inflections.
            if (string.IsNullOrWhiteSpace(normalized) || (normalized.IndexOf("порт", StringComparison.Ordinal) < 0 && normalized.IndexOf("portal", StringComparison.Ordinal) < 0)) return false;
            // Quote marks are removed so a quoted portal name reads as a bare tag.
            string text = normalized.Replace("«", "").Replace("»", "").Replace("\"", "").Replace("“", "").Replace("”", "").Replace("„", "").Trim();
            // A bare 'через портал ...' gets a leading verb, because CrossRu requires one.
            if (text.StartsWith("через портал", StringComparison.Ordinal) || text.StartsWith("сквозь портал", StringComparison.Ordinal)) text = "иди " + text;
            text = Regex.Replace(text, " +", " ");
            // Build phrases are tried first on the cleaned text; when one succeeds, the travel
            // patterns never run.
            if (PortalBuildPhrase.TryParse(text, out result)) return true;
            try
            {
                // Home phrases are tested before crossing, and crossing before approach. Once a
                // crossing or approach pattern matches, Finish decides the outcome, so a tag
                // Finish rejects fails the whole parse instead of falling through to the next
                // pattern.
                if (HomeRu.IsMatch(text) || HomeEn.IsMatch(text)) { result = Done(ModeHome, ""); return true; }
                Match m = CrossRu.Match(text); if (m.Success || (m = CrossEn.Match(text)).Success) return Finish(ModeCross, m, out result);
                m = GotoRu.Match(text); if (m.Success || (m = GotoEn.Match(text)).Success) return Finish(ModeGoto, m, out result);
            }
            catch (RegexMatchTimeoutException) { }
            return false;
        }

        /// <summary>
        /// Validates the captured tag and builds the intent. Example: 'иди в портал шахта и назад'
        /// captures 'шахта и назад', Compound finds ' и ' and the parse fails. 'иди в портал домой'
        /// captures 'домой', HomeTag matches and the result becomes ModeHome with an empty tag.
        /// 'иди к порталу домой' is refused because its mode is goto.
        /// </summary>
        private static bool Finish(string mode, Match m, out DialogueParseResult result)
        {
            result = new DialogueParseResult();
            string tag = m.Groups["tag"].Success ? m.Groups["tag"].Value.Trim() : "";
            // A three-word tag can still exceed 24 characters, so length is checked separately
            // from word count.
            if (tag.Length > MaximumTagCharacters) return false;
            if (tag.Length > 0)
            {
                // a coordinator is two or more actions, not part of one tag. Reject "домой и сейчас" — otherwise
                // the first word of the follow-up would silently become a wrong destination. Bounded alternation.
                if (Compound.IsMatch(tag) || NotName.IsMatch(tag)) return false;
                if (HomeTag.IsMatch(tag))
                {
                    // "портал домой" is a home crossing; any other mode with a home tag is hostile/ill-defined.
                    if (mode != ModeCross) return false;
                    result = Done(ModeHome, ""); return true;
                }
            }
            result = Done(mode, tag); return true;
        }

        /// <summary>
        /// All travel intents share DialogueIntentKind.PortalTravel; only the packed resource
        /// string carries the mode and tag.
        /// </summary>
        private static DialogueParseResult Done(string mode, string tag)
        {
            return DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.PortalTravel, 0, Pack(mode, tag), null, 0f, false));
        }
    }

    /// <summary>Pure parser for a player's native phrase to create a portal. Routing/translation still resolves mode.</summary>
    public static class PortalBuildPhrase
    {
        /// <summary>
        /// These modes are disjoint from the travel parser's modes, so the two packed formats
        /// differ on mode alone.
        /// </summary>
        public const string ModeHome = "pbhome";
        public const string ModeHere = "pbhere";
        public const string ModeYes = "pbyes";
        public const string ModeNo = "pbno";
        public const string ModeDismantle = "pbdel";
        public const int MaximumNameCharacters = 20;
        /// <summary>
        /// Same one-to-three-word shape as the travel tag; its length limit, MaximumNameCharacters,
        /// is checked in Finish and TryUnpack.
        /// </summary>
        private const string Name = "(?<name>[a-zа-я0-9][a-zа-я0-9_\\-]*(?: [a-zа-я0-9_\\-]+){0,2})";
        private const string VerbRu = "(?:построй|поставь|сделай|сооруди|возведи|установи|построить|поставить)";
        private const string PortalRu = "(?:портал|телепорт)";
        private const string TempRu = "(?<temp>временный|временно|на время)";
        private const string HomeRu = "(?:отсюда )?(?:обратно )?(?:домой|до дома|к дому|на базу|до базы|к базе)";
        private const string HereRu = "(?:здесь|тут|вот здесь|вот тут|прямо здесь|прямо тут|на этом месте)";
        private const string NamedRu = "(?: (?:с именем|под именем|с названием|под названием|по имени|и назови его|и назови) " + Name + ")?";
        private const string AtHomeRu = "(?:дома|на базе|у базы|у дома|возле базы|возле дома)";
        private const string TempEn = "(?<temp>temporary |temp )?";
        private const string NamedEn = "(?: (?:named|called) " + Name + ")?";
        private const string AtHomeEn = "(?:at home|at the base|at base|by the base|at our base)";
        private static Regex R(string pattern) { return new Regex("\\A" + pattern + "\\z", RegexOptions.CultureInvariant, Limit); }
        private static readonly TimeSpan Limit = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// The temporary marker may come before or after the portal noun; the second copy is
        /// renamed temp2 and Finish treats either as temporary. A trailing 'здесь' or 'тут' after
        /// the home word still counts as a home portal, for example 'построй портал домой здесь'.
        /// </summary>
        private static readonly Regex BuildHomeRu = R("(?:да,? )?" + VerbRu + "(?: мне| нам)?(?: " + TempRu + ")? " + PortalRu + "(?: " + TempRu.Replace("<temp>", "<temp2>") + ")? " + HomeRu + "(?: (?:здесь|тут))?" + NamedRu);
        private static readonly Regex BuildHomeRuHereFirst = R("" + VerbRu + "(?: мне| нам)? (?:здесь|тут)(?: " + TempRu + ")? " + PortalRu + " " + HomeRu + NamedRu);
        private static readonly Regex BuildHereRu = R("" + VerbRu + "(?: мне| нам)?(?: " + TempRu + ")? " + PortalRu + "(?: " + TempRu.Replace("<temp>", "<temp2>") + ")? " + HereRu + NamedRu);
        private static readonly Regex BuildHereRuFirst = R("" + VerbRu + "(?: мне| нам)? " + HereRu + "(?: " + TempRu + ")? " + PortalRu + NamedRu);
        /// <summary>
        /// Confirms the paired portal at home, either by a build verb with an at-home place or by
        /// 'подтверждаю'; it carries no name or temporary flag.
        /// </summary>
        private static readonly Regex YesRu = R("(?:да,? )?(?:ставь|строй|поставь|построй|сделай)(?: (?:парный|второй|ответный))? " + PortalRu + "(?: тоже)? " + AtHomeRu + "|(?:да,? )?подтверждаю (?:портал|постройку портала)(?: " + AtHomeRu + ")?");
        private static readonly Regex NoRu = R("(?:нет,? )?(?:не надо|не нужно|не ставь|не строй)(?: (?:парный|второй))? (?:портал|портала|порталов) " + AtHomeRu + "|(?:нет,? )?без портала " + AtHomeRu + "|портал " + AtHomeRu + " не (?:надо|нужен|ставь|строй)");
        /// <summary>
        /// Dismantle takes an optional name directly after the portal noun, without the naming
        /// keyword the build patterns require.
        /// </summary>
        private static readonly Regex DismantleRu = R(@"(?:разбери|убери|снеси|демонтируй|сломай|разбирай)(?: (?<temp>временный|временные))? (?:портал|порталы|телепорт)(?: " + Name + @")?");
        private static readonly Regex BuildHomeEn = R("(?:yes,? )?(?:build|place|put up|set up|make|erect)(?: me| us)? (?:a |the )?" + TempEn + "portal (?:back )?(?:home|to base|to the base|back to base)(?: (?:here|from here))?" + NamedEn);
        private static readonly Regex BuildHereEn = R("(?:build|place|put up|set up|make|erect)(?: me| us)? (?:a |the )?" + TempEn + "portal (?:here|right here|on this spot)" + NamedEn);
        private static readonly Regex YesEn = R("(?:yes,? )?(?:build|place|put up|set up|make) (?:the |a )?(?:twin |paired |second |home )?portal " + AtHomeEn + "|confirm (?:the )?portal");
        private static readonly Regex NoEn = R("(?:no,? )?(?:do not|don't|dont) (?:build|place|put up) (?:the |a )?(?:twin |paired |second |home )?portal " + AtHomeEn + "|no portal " + AtHomeEn);
        private static readonly Regex DismantleEn = R(@"(?:dismantle|remove|take down|tear down|deconstruct|demolish)(?: the| a| my)?(?<temp> temporary)? portals?" + NamedEn);
        // bounded compound detector and name filter: never admit "домой и здесь".
        private static readonly Regex Compound = new Regex("(?:\\A| )(?:и|потом|затем|а потом|после этого|then|and|after that|или|or|после|пока)(?: |\\z)", RegexOptions.CultureInvariant, Limit);
        private static readonly Regex NotName = new Regex("\\A(?:здесь|тут|там|туда|сюда|рядом|домой|дома|сейчас|быстро|снова|еще|опять|этот|тот|ближайший|here|there|home|now|again|this|that|nearest|nearby)\\z", RegexOptions.CultureInvariant, Limit);
        /// <summary>
        /// Always three fields, even when empty. Example: Pack(ModeHome, true, "") gives
        /// "pbhome|t|", and Pack(ModeHere, false, "mine") gives "pbhere||mine".
        /// </summary>
        public static string Pack(string mode, bool temporary, string name) { return mode + "|" + (temporary ? "t" : "") + "|" + name; }

        public static bool TryUnpack(string resource, out string mode, out bool temporary, out string name)
        {
            mode = name = ""; temporary = false;
            if (string.IsNullOrEmpty(resource)) return false;
            // The split is limited to three parts, so any further '|' stays inside the name, and
            // the length check below still applies to it.
            string[] parts = resource.Split(new[] { '|' }, 3);
            if (parts.Length != 3) return false;
            if (parts[0] != ModeHome && parts[0] != ModeHere && parts[0] != ModeYes && parts[0] != ModeNo && parts[0] != ModeDismantle) return false;
            if (parts[1] != "" && parts[1] != "t") return false;
            // enforce a boring identifier bound at the boundary rather than trusting a forged post-split name.
            if (parts[2].Length > MaximumNameCharacters) return false;
            mode = parts[0]; temporary = parts[1] == "t"; name = parts[2];
            return true;
        }

        /// <summary>
        /// Tries refusals, then confirmations, then home builds, here-builds and dismantle, and
        /// returns at the first pattern that matches; a regex timeout ends in false. It does no
        /// quote or space cleanup of its own.
        /// </summary>
        public static bool TryParse(string text, out DialogueParseResult result)
        {
            result = new DialogueParseResult();
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                Match m;
                // No and Yes return without going through Finish, so they never carry a name or
                // temporary flag.
                if ((m = NoRu.Match(text)).Success || (m = NoEn.Match(text)).Success) return Done(ModeNo, false, "", out result);
                if ((m = YesRu.Match(text)).Success || (m = YesEn.Match(text)).Success) return Done(ModeYes, false, "", out result);
                if ((m = BuildHomeRu.Match(text)).Success || (m = BuildHomeRuHereFirst.Match(text)).Success || (m = BuildHomeEn.Match(text)).Success) return Finish(ModeHome, m, out result);
                if ((m = BuildHereRu.Match(text)).Success || (m = BuildHereRuFirst.Match(text)).Success || (m = BuildHereEn.Match(text)).Success) return Finish(ModeHere, m, out result);
                if ((m = DismantleRu.Match(text)).Success || (m = DismantleEn.Match(text)).Success) return Finish(ModeDismantle, m, out result);
            }
            catch (RegexMatchTimeoutException) { }
            return false;
        }

        private static bool Finish(string mode, Match m, out DialogueParseResult result)
        {
            result = new DialogueParseResult();
            // Either temp group marks the portal temporary, since the Russian patterns can capture
            // temp2 after the portal noun.
            bool temp = m.Groups["temp"].Success || m.Groups["temp2"].Success;
            string name = m.Groups["name"].Success ? m.Groups["name"].Value.Trim() : "";
            if (name.Length > MaximumNameCharacters) return false;
            if (name.Length > 0)
            {
                // reject a destination/marker or follow-up clause rather than silently saving the wrong place.
                if (Compound.IsMatch(name)) return false;
                // Example: 'разбери портал этот' captures 'этот', which dismantle drops and then
                // targets with no name, while 'построй портал здесь с именем тут' fails.
                if (NotName.IsMatch(name))
                {
                    // dismantling is name-or-nearest; a static marker ("этот портал") is only a bare clear.
                    if (mode != ModeDismantle) return false;
                    name = "";
                }
            }
            return Done(mode, temp, name, out result);
        }

        /// <summary>
        /// Always returns true so callers can return it directly; the intent kind is the same
        /// PortalTravel the travel parser uses.
        /// </summary>
        private static bool Done(string mode, bool temporary, string name, out DialogueParseResult result)
        {
            result = DialogueParseResult.Parsed(new DialogueIntent(DialogueIntentKind.PortalTravel, 0, Pack(mode, temporary, name), null, 0f, false));
            return true;
        }
    }
    /// <summary>
    /// Result of Plan. Kind says walk, cross or refuse, Reason says why no portal was used, and
    /// Entry and Exit hold the chosen or rejected pair when planning got that far. Item is never
    /// null.
    /// </summary>
    public readonly struct PortalRoute
    {
        public PortalRouteKind Kind { get; }
        public PortalRouteReason Reason { get; }
        public string Item { get; }
        public PortalNode Entry { get; }
        public PortalNode Exit { get; }
        public float DirectMeters { get; }
        public float WalkToEntry { get; }
        public float WalkFromExit { get; }
        /// <summary>
        /// Recomputed on each read. Example: 20 m to the entry and 15 m from the exit give 20 + 12
        /// + 15 = 47.
        /// </summary>
        public float CostMeters { get { return WalkToEntry + PortalRoutePlanner.CrossingCostMeters + WalkFromExit; } }
        public PortalRoute(PortalRouteKind kind, PortalRouteReason reason, float direct, string item = null, PortalNode entry = new PortalNode(), PortalNode exit = new PortalNode(), float toEntry = 0, float fromExit = 0)
        {
            Kind = kind; Reason = reason; DirectMeters = direct; Item = item ?? ""; Entry = entry; Exit = exit; WalkToEntry = toEntry; WalkFromExit = fromExit;
        }
    }

    public static class PortalRoutePlanner
    {
        /// <summary>
        /// Distances in meters. 60 is the longest walk leg Plan accepts, 12 is the fixed charge for
        /// one crossing, and trips of 25 or less are walked without looking at portals unless
        /// forced.
        /// </summary>
        public const float LegWalkMeters = 60f;
        public const float CrossingCostMeters = 12f;
        public const float ConsiderOnlyBeyondMeters = 25f;
        /// <summary>
        /// A portal counts as clearly shorter only if it costs at most 70% of the walk and also
        /// saves at least 30 m. Example: a 60 m walk needs a cost of at most 30, because 42 passes
        /// the ratio but saves only 18.
        /// </summary>
        public const float ClearlyShorterFactor = 0.7f;
        public const float ClearlyShorterSavingMeters = 30f;
        /// <summary>
        /// Forced travel must leave the NPC at least 10 m closer than the direct distance once it
        /// steps out of the exit.
        /// </summary>
        public const float ForcedProgressMeters = 10f;
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// NaN or infinite inputs make this false, so a non-finite cost never counts as shorter.
        /// </summary>
        public static bool ClearlyShorter(float portalCost, float walk)
        {
            return Finite(portalCost) && Finite(walk) && portalCost <= walk * ClearlyShorterFactor && walk - portalCost >= ClearlyShorterSavingMeters;
        }

        /// <summary>
        /// Order of checks: the short-trip shortcut, candidate collection, probe tests in cost
        /// order, usefulness of the chosen pair, then the world, boss, cargo and transit-interval
        /// blocks. Each failure after that point goes through Refuse, which falls back to Walk when
        /// the trip fits one leg and travel is not forced.
        /// </summary>
        public static PortalRoute Plan(PortalNetwork network, in PortalRouteRequest request, IPortalRouteProbe probe)
        {
            if (network == null) throw new ArgumentNullException("network");
            if (probe == null) throw new ArgumentNullException("probe");
            float direct = PortalPoint.Distance(request.Npc, request.Destination);
            // A non-finite distance can be neither walked nor compared, so it is refused outright.
            if (!Finite(direct)) return new PortalRoute(PortalRouteKind.Refused, PortalRouteReason.NoUsefulPortal, float.PositiveInfinity);
            // canWalk means the direct trip fits in one 60 m leg; force skips the short-trip
            // shortcut and changes what counts as useful below.
            bool canWalk = direct <= LegWalkMeters; bool force = request.ForcePortal;
            if (!force && canWalk && direct <= ConsiderOnlyBeyondMeters) return new PortalRoute(PortalRouteKind.Walk, PortalRouteReason.None, direct);
            // fresh counts nodes whose partner lookup is Confirmed, before the interior and
            // distance filters, so NoFresh is reported only when no confirmed pair exists.
            var candidates = new List<Candidate>(24); int fresh = 0;
            // whole-route rule: if the NPC, the destination or either portal of a pair is in an interior,
            // never choose that pair.
            bool npcInside = PortalFollowRules.InInterior(request.Npc.Y);
            bool destinationInside = PortalFollowRules.InInterior(request.Destination.Y);
            for (int index = 0; index < network.Count; index++)
            {
                PortalNode first = network[index]; PortalNode second;
                if (network.TryPartner(in first, out second) != PortalPairing.Confirmed) continue;
                fresh++;
                // npcInside and destinationInside do not depend on the pair, so either one being
                // true excludes every candidate and leads to NoReachableEntry.
                if (PortalFollowRules.InInterior(first.Position.Y) || PortalFollowRules.InInterior(second.Position.Y) || npcInside || destinationInside) continue;
                float into = PortalPoint.Distance(request.Npc, first.Position), outside = PortalPoint.Distance(second.Position, request.Destination);
                // Each leg must be finite and at most 60 m; a pair reachable only by a longer walk
                // is skipped.
                if (!Finite(into) || !Finite(outside) || into > LegWalkMeters || outside > LegWalkMeters) continue;
                var candidate = new Candidate { A = first, B = second, In = into, Out = outside, Cost = into + CrossingCostMeters + outside };
                int add = candidates.Count; candidates.Add(candidate);
                // Insertion keeps the list in ascending Cost order, and the strict comparison
                // leaves equal-cost candidates in network order.
                while (add > 0 && candidates[add - 1].Cost > candidate.Cost) { candidates[add] = candidates[add - 1]; add--; }
                candidates[add] = candidate;
            }
            if (fresh == 0) return Refuse(PortalRouteReason.NoFresh, null, default(PortalNode), default(PortalNode), canWalk, force, direct);
            if (candidates.Count == 0) return Refuse(PortalRouteReason.NoReachableEntry, null, default(PortalNode), default(PortalNode), canWalk, force, direct);
            bool reachable = false; int chosen = -1;
            // Asks the probe in cost order and stops at the first entry with a path whose exit is
            // loaded. reachable records whether any entry had a path, so the refusal can say
            // ExitNotLoaded instead of NoReachableEntry.
            for (int index = 0; index < candidates.Count; index++)
            {
                if (!probe.PathExists(candidates[index].A.Position)) continue;
                reachable = true;
                if (probe.ExitLoaded(candidates[index].B.Position)) { chosen = index; break; }
            }
            if (chosen < 0) return Refuse(reachable ? PortalRouteReason.ExitNotLoaded : PortalRouteReason.NoReachableEntry, null, default(PortalNode), default(PortalNode), canWalk, force, direct);
            var selected = candidates[chosen];
            var route = new PortalRoute(PortalRouteKind.ViaPortal, PortalRouteReason.None, direct, null, selected.A, selected.B, selected.In, selected.Out);
            // What counts as useful depends on the case. Forced travel checks progress on the exit
            // leg; a trip over 60 m needs any cost below the direct distance; a walkable trip
            // needs ClearlyShorter, or it walks with NotShorter and the pair attached.
            if (force)
            {
                // Example: a direct distance of 50 m and a 45 m exit leg give only 5 m of
                // progress, less than 10, so the forced route is refused.
                if (selected.Out > direct - ForcedProgressMeters) return new PortalRoute(PortalRouteKind.Refused, PortalRouteReason.NoUsefulPortal, direct, null, selected.A, selected.B);
            }
            else if (!canWalk)
            {
                // unreachable direct destinations still choose a shorter portal route when one exists: it
                // advances and retries instead of promising a futile direct walk. A useless portal remains refused.
                if (selected.Cost >= direct) return new PortalRoute(PortalRouteKind.Refused, PortalRouteReason.NoUsefulPortal, direct, null, selected.A, selected.B);
            }
            else if (!ClearlyShorter(selected.Cost, direct)) return new PortalRoute(PortalRouteKind.Walk, PortalRouteReason.NotShorter, direct, null, selected.A, selected.B);
            // Blocks are checked only after a useful pair is chosen, so each reason comes with
            // that pair's nodes; the cargo refusal also passes BlockingItems as Item.
            if (request.WorldBlocks) return Refuse(PortalRouteReason.WorldBlocked, null, selected.A, selected.B, canWalk, force, direct);
            if (request.BossBlocks) return Refuse(PortalRouteReason.BossBlocked, null, selected.A, selected.B, canWalk, force, direct);
            if (!request.CargoOk) return Refuse(PortalRouteReason.Cargo, request.BlockingItems, selected.A, selected.B, canWalk, force, direct);
            // A transit less than 30 seconds ago refuses with Interval; the threshold is the value
            // of ClearlyShorterSavingMeters.
            if (request.SecondsSinceLastTransit < ClearlyShorterSavingMeters) return Refuse(PortalRouteReason.Interval, null, selected.A, selected.B, canWalk, force, direct);
            return route;
        }

        /// <summary>
        /// Returns Walk only when the direct trip is walkable and not forced, and Refused
        /// otherwise; the reason and the pair are kept either way.
        /// </summary>
        private static PortalRoute Refuse(PortalRouteReason reason, string item, PortalNode a, PortalNode b, bool canWalk, bool force, float direct)
        {
            if (!canWalk || force) return new PortalRoute(PortalRouteKind.Refused, reason, direct, item, a, b);
            return new PortalRoute(PortalRouteKind.Walk, reason, direct, item, a, b);
        }
        /// <summary>
        /// A is the entry and B its partner; In and Out are the two walk legs, and Cost is their
        /// sum plus the crossing cost.
        /// </summary>
        private struct Candidate { public PortalNode A, B; public float In, Out, Cost; }
    }

    /// <summary>
    /// Terminal is true for the Refused and Cancelled outcomes and false for every other outcome.
    /// </summary>
    public readonly struct PortalTravelVerdict
    {
        public PortalTravelOutcome Outcome { get; }
        public PortalTravelReason Reason { get; }
        public bool Terminal { get { return Outcome == PortalTravelOutcome.Refused || Outcome == PortalTravelOutcome.Cancelled; } }
        public PortalTravelVerdict(PortalTravelOutcome outcome, PortalTravelReason reason = PortalTravelReason.None) { Outcome = outcome; Reason = reason; }
    }

}
