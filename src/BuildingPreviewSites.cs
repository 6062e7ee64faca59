using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): test seam for deterministic blocked preview-site searches. The production geometry is never altered.
/// </summary>
internal static class BuildingPreviewSites
{
    /// <summary>
    /// These are pure pass-throughs, so the seam reads the same limit, offset and geometry the
    /// production search uses.
    /// </summary>
    internal static int AttemptLimit => BuildingSiteSearch.AttemptLimit;
    internal static float MaximumOffset => BuildingSiteSearch.MaximumOffset;
    internal static void Offset(int attempt, float yaw, out float x, out float z)
    {
        BuildingSiteSearch.Offset(attempt, yaw, out x, out z);
    }
}
