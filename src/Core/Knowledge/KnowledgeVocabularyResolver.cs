/*
 * Holds the read-only result of resolving a spoken name: a status, kind, id and optional set type,
 * plus the candidate options and the total match count for ambiguous cases.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public sealed class NameOption
    {
        public NameKind Kind { get; }
        public string Id { get; }
        public string Display { get; }
        public NameOption(NameKind kind, string id, string display) { Kind = kind; Id = id; Display = display; }
    }

    public sealed class NameResolution
    {
        /// <summary>
        /// This is a shared result for no match: status and kind None, an empty id and zero
        /// matches.
        /// </summary>
        public readonly static NameResolution Nothing = new NameResolution(NameStatus.None, NameKind.None, "", null, 0, "");
        public NameStatus Status { get; }
        public NameKind Kind { get; }
        public string Id { get; }
        public string SetType { get; }
        public IReadOnlyList<NameOption> Options { get; }
        public int TotalMatches { get; }
        public NameResolution(NameStatus status, NameKind kind, string id, IEnumerable<NameOption> options, int total, string setType = "")
        { Status = status; Kind = kind; Id = id; Options = Ro.List(options); TotalMatches = total; SetType = setType; }
    }
}
