/*
 * Builds the baseline attack timing book from fixed data. Build creates a new AttackTimingBook and
 * adds one primary-slot entry per creature and item. Each entry holds windup-to-hit, hit-to-end
 * and duration in seconds, plus a sample count. Every call returns a separate book, so changes a
 * caller makes to one result never reach a later build.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Strongly typed copy of the reviewed native-attack timing data.
    /// Source sha256: B11929A262A91313CE6821621039BA27AACFF0E51D6A1A019703A901F18F5C00.
    /// Imported attack timings; regenerate for the next game version.
    /// </summary>
    public static class AttackTimingData
    {
        /// <summary>
        /// Relative path of the JSON these values were generated from; Build never reads it,
        /// because the values below are compiled in.
        /// </summary>
        public const string SourceFile = @"Data\attack-atlas-core.json";
        /// <summary>
        /// Nothing in Build checks this digest against any file.
        /// </summary>
        public const string SourceSha256 = "B11929A262A91313CE6821621039BA27AACFF0E51D6A1A019703A901F18F5C00";
        /// <summary>
        /// Equals the number of Add calls in Build. All 38 entries pass AttackTiming.Valid and use
        /// distinct keys, so the built book's Count is also 38; keep this in step when entries
        /// change.
        /// </summary>
        public const int AttackCount = 38;
        /// <summary>
        /// AttackTimings.InstallShipped calls this on its first install and swaps the result in as
        /// the active source.
        /// </summary>
        public static AttackTimingBook Build()
        {
            var b = new AttackTimingBook();
            // Arguments are windup-to-hit, hit-to-end and duration, then sample count; false
            // selects the primary slot. Duration is often close to the sum of the first two, here
            // 2.4667 + 2.9999 = 5.4666.
            b.Add("Abomination", "Abomination_attack2", false, new AttackTiming(2.4667f, 2.9999f, 5.4666f, 4));
            b.Add("Abomination", "Abomination_attack3", false, new AttackTiming(1.6222f, 2.2f, 3.8221f, 4));
            b.Add("Bat_Swamp", "bat_melee", false, new AttackTiming(0.2222f, 0.7555f, 0.9778f, 4));
            b.Add("Bjorn", "bjorn_bite", false, new AttackTiming(0.7556f, 1.2667f, 2.0222f, 4));
            b.Add("Bjorn", "bjorn_claws", false, new AttackTiming(1f, 1.6277f, 2.6277f, 4));
            b.Add("Bjorn", "bjorn_slam", false, new AttackTiming(1.2444f, 1.1111f, 2.3556f, 4));
            // Duration is stored independently rather than derived: 4.0277 is longer than 0.7777 +
            // 1.7111 = 2.4888.
            b.Add("Bjorn", "bjorn_swipe_combo", false, new AttackTiming(0.7777f, 1.7111f, 4.0277f, 4));
            b.Add("Bjorn", "bjorn_swipe_l", false, new AttackTiming(0.7778f, 1.7166f, 2.4944f, 4));
            b.Add("Bjorn", "bjorn_swipe_r", false, new AttackTiming(0.7777f, 1.7221f, 2.4999f, 4));
            b.Add("Blob", "blob_attack_aoe", false, new AttackTiming(1.0222f, 0.2444f, 1.2667f, 4));
            b.Add("BlobElite", "blobelite_attack_aoe", false, new AttackTiming(1.0124f, 0.2542f, 1.2666f, 4));
            b.Add("BlobTar", "blobtar_attack", false, new AttackTiming(0.2444f, 0.8445f, 1.0889f, 4));
            b.Add("Boar", "boar_base_attack", false, new AttackTiming(0.3778f, 0.95f, 1.3277f, 4));
            b.Add("Draugr", "draugr_axe", false, new AttackTiming(0.7334f, 1.0889f, 1.8223f, 4));
            b.Add("Draugr", "draugr_bow", false, new AttackTiming(1.0222f, 0.6444f, 1.6666f, 4));
            b.Add("Draugr_Elite", "draugr_sword", false, new AttackTiming(0.7333f, 1.0889f, 1.8222f, 4));
            // The same item under a different creature is a separate key, because the key starts
            // with the creature name.
            b.Add("Draugr_Ranged", "draugr_bow", false, new AttackTiming(1.0222f, 0.6444f, 1.6666f, 4));
            b.Add("Ghost", "Ghost_attack", false, new AttackTiming(1.1555f, 2.2054f, 3.361f, 4));
            b.Add("Greydwarf", "Greydwarf_attack", false, new AttackTiming(0.8889f, 0.9778f, 1.8666f, 4));
            b.Add("Greydwarf", "Greydwarf_throw", false, new AttackTiming(0.8444f, 1.6222f, 2.4666f, 4));
            b.Add("Greydwarf_Elite", "Greydwarf_elite_attack", false, new AttackTiming(0.6666f, 1.4444f, 2.1111f, 4));
            b.Add("Greydwarf_Shaman", "Greydwarf_attack", false, new AttackTiming(0.8889f, 0.9778f, 1.8666f, 4));
            b.Add("Greydwarf_Shaman", "Greydwarf_shaman_attack", false, new AttackTiming(1.2444f, 2.1833f, 3.4277f, 4));
            b.Add("Greydwarf_Shaman", "Greydwarf_shaman_heal", false, new AttackTiming(0.8222f, 1.1333f, 1.9555f, 4));
            b.Add("Greyling", "Greyling_attack", false, new AttackTiming(0.8889f, 0.9833f, 1.8722f, 4));
            b.Add("Leech", "Leech_BiteAttack", false, new AttackTiming(0.5333f, 0.5833f, 1.1166f, 4));
            b.Add("Neck", "Neck_BiteAttack", false, new AttackTiming(0.3111f, 0.6222f, 0.9333f, 4));
            b.Add("Skeleton", "skeleton_bow", false, new AttackTiming(1.0222f, 0.6444f, 1.6666f, 4));
            b.Add("Skeleton", "skeleton_sword", false, new AttackTiming(0.7778f, 1.0945f, 1.8722f, 4));
            b.Add("Skeleton_Poison", "skeleton_mace", false, new AttackTiming(1.2f, 1.1778f, 2.3777f, 4));
            b.Add("Surtling", "imp_fireball_attack", false, new AttackTiming(0.6f, 0.5333f, 1.1333f, 4));
            b.Add("TentaRoot_wild", "tentaroot_attack", false, new AttackTiming(1.3333f, 1.2055f, 2.5388f, 4));
            // With these four Troll entries, ShortestWindup("Troll") returns 0.8222 and
            // MeanWindup("Troll") returns (1.2444 + 1.4666 + 1.1111 + 0.8222) / 4 ≈ 1.1611.
            b.Add("Troll", "troll_log_swing_h", false, new AttackTiming(1.2444f, 2.4f, 3.6444f, 4));
            b.Add("Troll", "troll_log_swing_v", false, new AttackTiming(1.4666f, 2.1833f, 3.6499f, 4));
            b.Add("Troll", "troll_punch", false, new AttackTiming(1.1111f, 1.1555f, 2.2666f, 4));
            b.Add("Troll", "troll_throw", false, new AttackTiming(0.8222f, 1.3777f, 2.2f, 4));
            b.Add("Wraith", "wraith_melee", false, new AttackTiming(0.608f, 1.4086f, 2.0167f, 4));
            b.Add("Writhan", "writhan_bite", false, new AttackTiming(1.2666f, 2.1556f, 3.4222f, 4));
            // Add's boolean result is ignored, so an entry rejected by Valid or by the
            // MaximumAttacks cap would simply be absent from the returned book.
            return b;
        }
    }
}
