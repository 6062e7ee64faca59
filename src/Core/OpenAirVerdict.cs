/*
 * Usable is 0; the other values name what rules open air out.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum OpenAirVerdict : byte
    {
        Usable = 0,
        WeatherUnknown = 1,
        Rain = 2,
        Freezing = 3,
    }
}
