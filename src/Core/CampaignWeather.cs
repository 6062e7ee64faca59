/*
 * Byte-sized weather state, from Clear at zero through Storm.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampaignWeather : byte
    {
        Clear,
        Rain,
        Fog,
        Snow,
        Storm
    }
}
