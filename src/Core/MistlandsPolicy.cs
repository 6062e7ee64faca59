/*
 * Lists why a Mistlands task is refused, which method gathers the item, the overall verdict and a
 * single preparation step. Each enum is a byte with its None or Go case at 0, so default values
 * mean no refusal or go.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum MistlandsRefusal : byte
    {
        None = 0,
        NotMistlandsItem,
        NoWispLight,
        UnknownGear,
        NightOrWounded,
        PickaxeTier,
        AxeTier,
        NoBuildRight,
        NoCollectorKit,
        NoDungeonRight,
        DvergrWatching,
    }

    public enum MistlandsMethod : byte
    {
        None = 0,
        TapSap,
        MineGiantRemains,
        BreakDvergrProps,
        InfestedMine,
        PickMushroom,
        ChopYggdrasil,
        HuntSeeker,
    }

    public enum MistlandsVerdict : byte
    {
        Go = 0,
        PrepareSelf,
        Wait,
        Refuse,
    }

    public enum MistStep : byte
    {
        Go = 0,
        EquipWispLight,
        Refuse,
    }
}
