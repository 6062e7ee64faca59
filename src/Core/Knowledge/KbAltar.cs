/*
 * Holds one altar record as read-only data. The constructor turns every null string into an empty
 * one, so SummonsBoss and any reader can test lengths without null checks.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public sealed class KbAltar
    {
        public readonly string Id;
        public readonly string SourceKind;
        public readonly string SourceName;
        public readonly string English;
        public readonly string BossItem;
        public readonly string BossPrefab;
        public readonly string BossTrophy;
        public readonly string BossDefeatKey;
        public readonly string SetGlobalKey;
        public readonly int BossItems;
        public readonly bool UseItemStands;

        /// <summary>
        /// Only id is required; the other values default to empty strings, zero items and no item
        /// stands.
        /// </summary>
        public KbAltar(string id, string sourceKind = "prefab", string sourceName = "", string english = "", string bossItem = "", int bossItems = 0,
            string bossPrefab = "", string bossTrophy = "", string bossDefeatKey = "", string setGlobalKey = "", bool useItemStands = false)
        {
            Id = id ?? ""; SourceKind = sourceKind ?? ""; SourceName = sourceName ?? ""; English = english ?? "";
            BossItem = bossItem ?? ""; BossItems = bossItems; BossPrefab = bossPrefab ?? ""; BossTrophy = bossTrophy ?? "";
            BossDefeatKey = bossDefeatKey ?? ""; SetGlobalKey = setGlobalKey ?? ""; UseItemStands = useItemStands;
        }

        /// <summary>
        /// True only when a boss prefab, a summoning item and a positive item count are all set;
        /// with BossItems 0 the result is false even if both names are filled.
        /// </summary>
        public bool SummonsBoss { get { return BossPrefab.Length > 0 && BossItem.Length > 0 && BossItems > 0; } }
    }
}
