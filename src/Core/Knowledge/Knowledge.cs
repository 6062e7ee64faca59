/*
 * Read-only records for loot sources, trader offers, biomes, the knowledge header and the running
 * game's identity. Each constructor replaces null strings with empty ones, so readers can compare
 * or measure fields without null checks. No field can change after construction.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public sealed class KbLoot
    {
        public readonly string Id;
        public readonly string Source;
        public readonly string Prefab;
        public readonly KbDropTable Table;
        public KbLoot(string id, string source, string prefab, KbDropTable table)
        {
            // A null table becomes the shared KbDropTable.Empty, so Table is never null and
            // callers can read drops without checking.
            Id = id ?? ""; Source = source ?? ""; Prefab = prefab ?? ""; Table = table ?? KbDropTable.Empty;
        }
    }

    public sealed class KbTrade
    {
        public readonly string Id;
        public readonly string Trader;
        public readonly string TraderEnglish;
        public readonly string Item;
        public readonly string RequiredGlobalKey;
        public readonly int Stack;
        public readonly int Price;
        public KbTrade(string id, string trader, string item, int stack = 1, int price = 0, string requiredGlobalKey = "", string traderEnglish = "")
        {
            // Stack defaults to 1 and Price to 0; RequiredGlobalKey stays empty when no key gates
            // the offer.
            Id = id ?? ""; Trader = trader ?? ""; TraderEnglish = traderEnglish ?? ""; Item = item ?? ""; Stack = stack; Price = price; RequiredGlobalKey = requiredGlobalKey ?? "";
        }
    }

    public sealed class KbBiomeInfo
    {
        public readonly string Id;
        public readonly string Name;
        public readonly KbBiome Flags;
        public readonly IReadOnlyList<string> Environments;
        /// <summary>
        /// Environments is passed through Ro.List, and the field is typed as a read-only list.
        /// </summary>
        public KbBiomeInfo(string id, string name = "", KbBiome flags = KbBiome.None, IEnumerable<string> environments = null)
        {
            Id = id ?? ""; Name = name ?? ""; Flags = flags; Environments = Ro.List(environments);
        }
    }

    public sealed class KbHeader
    {
        public readonly int SchemaVersion;
        public readonly int DumpSchemaVersion;
        public readonly int GameBuild;
        public readonly int PartialMask;
        public readonly string GameVersion;
        public readonly string GameVersionString;
        public readonly string AssemblySha256;
        public readonly string AssemblyMvid;
        public readonly string DumpLanguage;
        public readonly string Source;
        /// <summary>
        /// Unset values stay recognisable: GameBuild defaults to -1, SchemaVersion to 1, and
        /// DumpSchemaVersion and PartialMask to 0.
        /// </summary>
        public KbHeader(int schemaVersion = 1, string gameVersion = "", int gameBuild = -1, string assemblySha256 = "", string assemblyMvid = "",
            string gameVersionString = "", int dumpSchemaVersion = 0, string dumpLanguage = "", int partialMask = 0, string source = "")
        {
            SchemaVersion = schemaVersion; GameVersion = gameVersion ?? ""; GameBuild = gameBuild; AssemblySha256 = assemblySha256 ?? ""; AssemblyMvid = assemblyMvid ?? "";
            GameVersionString = gameVersionString ?? ""; DumpSchemaVersion = dumpSchemaVersion; DumpLanguage = dumpLanguage ?? ""; PartialMask = partialMask; Source = source ?? "";
        }
    }

    public sealed class KbRuntimeIdentity
    {
        public readonly string GameVersion;
        public readonly string AssemblyMvid;
        public readonly string AssemblySha256;
        public KbRuntimeIdentity(string gameVersion, string assemblyMvid = "", string assemblySha256 = "")
        {
            // The module id and hash are lowercased with the invariant culture, so "AB12" and
            // "ab12" become the same string; GameVersion keeps its case.
            GameVersion = gameVersion ?? ""; AssemblyMvid = (assemblyMvid ?? "").ToLowerInvariant(); AssemblySha256 = (assemblySha256 ?? "").ToLowerInvariant();
        }
    }
}
