/*
 * Turns embedded knowledge-base blobs into a usable knowledge source for the running game.
 * KnowledgeLoader reads each blob's header and scores it with KnowledgeFingerprint.Compare against
 * the runtime identity. It ranks the candidates, decodes only the winner and wraps it in a
 * KnowledgeEngine. When no blob fits, it returns an UnavailableKnowledge carrying a
 * KnowledgeUnknown cause instead. KnowledgeCarryOver lets a dump from an earlier listed version
 * serve a later one. Ro gives the record types their read-only lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    // Extra extraction for an expedition plan.
    internal static class ExpeditionPlanExtensions
    {
        /// <summary>
        /// Concatenates the hints of every step, keeping step order and the order within each step.
        /// </summary>
        internal static IEnumerable<PlaceHint> Hints(this ExpeditionPlan plan)
        {
            return plan.Steps.SelectMany(s => s.Hints);
        }
    }

    /// <summary>Compares a knowledge base's header with the running game.</summary>
    public static class KnowledgeFingerprint
    {
        /// <summary>
        /// Checks run in a fixed order: a null argument gives NoBase, then carry-over, then version
        /// equality, then MVID, then SHA-256. An assembly field is compared only when both sides
        /// have it. Match needs at least one compared field to agree; otherwise the result is
        /// WeakMatch. For example, equal versions, an empty header MVID and equal hashes give
        /// Match.
        /// </summary>
        public static KbFingerprintResult Compare(KbHeader header, KbRuntimeIdentity runtime)
        {
            if (header == null || runtime == null) return KbFingerprintResult.NoBase;

            // Carry-over is decided before any assembly check. So header "1.0.17" with running
            // "1.0.20" yields CarriedOver even though the assemblies differ.
            if (runtime.GameVersion.Length != 0
                && !string.Equals(header.GameVersion, runtime.GameVersion, StringComparison.Ordinal)
                && KnowledgeCarryOver.Accepts(header.GameVersion, runtime.GameVersion))
                return KbFingerprintResult.CarriedOver;

            // An empty running version always lands here, even when the header version is empty
            // too.
            if (runtime.GameVersion.Length == 0 || !string.Equals(header.GameVersion, runtime.GameVersion, StringComparison.Ordinal))
                return KbFingerprintResult.VersionMismatch;

            bool verified = false;
            if (header.AssemblyMvid.Length > 0 && runtime.AssemblyMvid.Length > 0)
            {
                if (!string.Equals(header.AssemblyMvid, runtime.AssemblyMvid, StringComparison.Ordinal))
                    return KbFingerprintResult.MvidMismatch;
                verified = true;
            }
            if (header.AssemblySha256.Length > 0 && runtime.AssemblySha256.Length > 0)
            {
                if (!string.Equals(header.AssemblySha256, runtime.AssemblySha256, StringComparison.Ordinal))
                    return KbFingerprintResult.HashMismatch;
                verified = true;
            }
            return verified ? KbFingerprintResult.Match : KbFingerprintResult.WeakMatch;
        }
    }

    /// <summary>Game versions whose game data is declared unchanged from the version a knowledge base was dumped on.</summary>
    public static class KnowledgeCarryOver
    {
        /// <summary>
        /// Only the direction listed in Pairs is accepted. Dumped "1.0.17" on running "1.0.20" is
        /// true, but dumped "1.0.20" on running "1.0.17" is false.
        /// </summary>
        public static bool Accepts(string dumpedVersion, string runningVersion)
        {
            if (string.IsNullOrEmpty(dumpedVersion) || string.IsNullOrEmpty(runningVersion)) return false;
            foreach (string[] pair in Pairs)
            {
                if (string.Equals(pair[0], runningVersion, StringComparison.Ordinal)
                    && string.Equals(pair[1], dumpedVersion, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>Running version, dumped version.</summary>
        private static readonly string[][] Pairs = new string[][] { new string[] { "1.0.20", "1.0.17" } };
    }

    /// <summary>The outcome of loading the knowledge base.</summary>
    public sealed class KnowledgeLoadReport
    {
        public IGameKnowledge Knowledge { get; }
        public KbFingerprintResult Fingerprint { get; }
        public string Message { get; }

        /// <summary>
        /// WeakMatch and CarriedOver bases are loaded and usable, but only Match counts as strong.
        /// </summary>
        public bool Strong { get { return Fingerprint == KbFingerprintResult.Match; } }
        public bool CarriedOver { get { return Fingerprint == KbFingerprintResult.CarriedOver; } }

        public KnowledgeLoadReport(IGameKnowledge knowledge, KbFingerprintResult fingerprint, string message)
        {
            Knowledge = knowledge;
            Fingerprint = fingerprint;
            Message = message;
        }
    }

    /// <summary>Picks the embedded knowledge base that best fits the running game and decodes it.</summary>
    public static class KnowledgeLoader
    {
        public static KnowledgeLoadReport Load(IEnumerable<byte[]> blobs, KbRuntimeIdentity runtime)
        {
            try
            {
                // An empty identity makes every candidate VersionMismatch, so a null runtime ends
                // in BuildMismatch rather than NoBase.
                KbRuntimeIdentity identity = runtime ?? new KbRuntimeIdentity("", "", "");
                var readable = new List<KeyValuePair<KbHeader, byte[]>>();
                var errors = new List<string>();
                int seen = 0;

                // seen counts unreadable blobs too. This keeps "nothing embedded" apart from
                // "everything damaged".
                foreach (byte[] blob in blobs ?? new byte[0][])
                {
                    seen++;
                    KbHeader header;
                    int[] sections;
                    string error;
                    if (KnowledgeCodec.TryReadHeader(blob, out header, out sections, out error))
                        readable.Add(new KeyValuePair<KbHeader, byte[]>(header, blob));
                    else
                        errors.Add(error);
                }

                if (seen == 0)
                    return Off(KnowledgeUnknown.NoKnowledgeBase, "no knowledge base is embedded in this build", "", "", KbFingerprintResult.NoBase);

                // The message quotes at most the first two header errors; detailA keeps the first.
                if (readable.Count == 0)
                    return Off(KnowledgeUnknown.LoadFailed,
                               "every embedded knowledge base is damaged: " + string.Join("; ", errors.Take(2)),
                               errors.FirstOrDefault() ?? "damaged", "", KbFingerprintResult.NoBase);

                // Candidates rank Match, WeakMatch, CarriedOver, then any mismatch. Ties go to the
                // highest GameBuild, then to the ordinally smallest Source, so the pick is
                // deterministic. Indexing [0] cannot fail because readable is non-empty here.
                var best = readable
                    .Select(c => new { c.Key, c.Value, Result = KnowledgeFingerprint.Compare(c.Key, identity) })
                    .OrderBy(x => x.Result == KbFingerprintResult.Match ? 0
                                : x.Result == KbFingerprintResult.WeakMatch ? 1
                                : x.Result == KbFingerprintResult.CarriedOver ? 2 : 3)
                    .ThenByDescending(x => x.Key.GameBuild)
                    .ThenBy(x => x.Key.Source, StringComparer.Ordinal)
                    .ToList()[0];

                // The best candidate being a mismatch means none fits. The message lists every
                // distinct readable version, sorted ordinally.
                if (best.Result != KbFingerprintResult.Match
                    && best.Result != KbFingerprintResult.WeakMatch
                    && best.Result != KbFingerprintResult.CarriedOver)
                {
                    string versions = string.Join(",", readable
                        .Select(c => c.Key.GameVersion)
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(v => v, StringComparer.Ordinal));
                    return Off(KnowledgeUnknown.BuildMismatch,
                               "the knowledge base is for game " + versions + ", the running game is " + identity.GameVersion + " (" + best.Result.ToString() + ")",
                               versions, identity.GameVersion, best.Result);
                }

                // Only the chosen blob is fully decoded; a decode failure returns LoadFailed
                // without trying the next-ranked candidate.
                KnowledgeLoadResult loaded = KnowledgeCodec.Decode(best.Value);
                if (!loaded.Success)
                    return Off(KnowledgeUnknown.LoadFailed, "the knowledge base did not load: " + loaded.Error, loaded.Error, "", best.Result);

                KnowledgeEngine engine = new KnowledgeEngine(loaded.Base);
                // A carried-over base still loads normally but gets a message saying so; its
                // report has CarriedOver true and Strong false.
                if (best.Result == KbFingerprintResult.CarriedOver)
                    return new KnowledgeLoadReport(engine, best.Result,
                        "knowledge base CARRIED OVER: dumped on game " + loaded.Base.Header.GameVersion
                        + ", used on the running game " + identity.GameVersion
                        + " (its game data is declared unchanged; " + loaded.Base.TotalRows.ToString()
                        + " rows; the live recipes are still compared with it). A fresh in-game knowledge dump of this build should replace it");

                return new KnowledgeLoadReport(engine, best.Result,
                    "knowledge base loaded: game " + loaded.Base.Header.GameVersion + ", " + loaded.Base.TotalRows.ToString()
                    + " rows, fingerprint " + best.Result.ToString());
            }
            catch (Exception ex)
            {
                // Any exception during selection or decoding becomes a LoadFailed report naming
                // only the exception type, so Load itself does not throw.
                return Off(KnowledgeUnknown.LoadFailed, "the knowledge base could not be loaded: " + ex.GetType().Name, ex.GetType().Name, "", KbFingerprintResult.NoBase);
            }
        }

        /// <summary>
        /// The same message goes both into the report and into the UnavailableKnowledge. detailA
        /// and detailB carry cause-specific values such as the embedded and running versions.
        /// </summary>
        private static KnowledgeLoadReport Off(KnowledgeUnknown cause, string message, string detailA, string detailB, KbFingerprintResult result)
        {
            return new KnowledgeLoadReport(new UnavailableKnowledge(message, cause, detailA, detailB), result, message);
        }
    }

    /// <summary>Read-only list helper: copies a sequence, or gives an empty list for null.</summary>
    internal static class Ro
    {
        /// <summary>
        /// ToArray takes a snapshot, so later changes to source do not show through. A null source
        /// gives an empty list, so record list fields are never null.
        /// </summary>
        internal static IReadOnlyList<T> List<T>(IEnumerable<T> source)
        {
            if (source != null) return new ReadOnlyCollection<T>(source.ToArray());
            return new ReadOnlyCollection<T>(new T[0]);
        }
    }
}
