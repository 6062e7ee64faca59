/*
 * Holds one soul key's description: its entry kind, group, size limit, allowed range, restore flag
 * and priority, all fixed by the constructor. SoulCodec uses Kind and MaxSize when decoding.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    public sealed class SoulKeyInfo
    {
        public readonly string Key;
        public readonly SoulEntryKind Kind;
        public readonly SoulGroup Group;
        public readonly int MaxSize;
        public readonly long Min;
        public readonly long Max;
        public readonly bool Restore;
        public readonly int Priority;

        /// <summary>
        /// By default the range spans all of long and restore is on.
        /// </summary>
        public SoulKeyInfo(string key, SoulEntryKind kind, SoulGroup group, int maxSize = 0,
            long min = long.MinValue, long max = long.MaxValue, bool restore = true, int priority = 0)
        {
            Key = key;
            Kind = kind;
            Group = group;
            MaxSize = maxSize;
            Min = min;
            Max = max;
            Restore = restore;
            Priority = priority;
        }
    }
}
