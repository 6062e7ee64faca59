namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Why a crossbow reload may not start, in the order CrossbowRules.MayStart checks. None allows it.</summary>
    public enum CrossbowRefusal : byte
    {
        None,
        NotReloadWeapon,
        EitrReload,
        BadNumbers,
        Broken,
        NoAmmo,
        Busy,
        NoStamina
    }
}
