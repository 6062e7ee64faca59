using HarmonyLib;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The loader's Harmony build (HarmonyX) offers UnpatchSelf; the NuGet Harmony this project builds
    /// with has the same operation as UnpatchAll(id): remove exactly the patches made under this id.
    /// </summary>
    internal static class HarmonyExtensions
    {
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
