/*
 * Reads a body's base from its ZDO. CampaignBaseRules.Effective chooses between the home point and
 * the campaign's own base and reports whether the home won.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CampaignBaseAccess
    {
        internal const string HomeKey = "lc_home";
        internal const string HasHomeKey = "lc_has_home";

        private static CampaignPoint Read(ZDO zdo, string has, string key)
        {
            // A point counts only when its flag is set; NaN is the default when the vector itself
            // is absent.
            if (zdo == null || !zdo.GetBool(has)) return CampaignPoint.Unknown;
            Vector3 value = zdo.GetVec3(key, new Vector3(float.NaN, float.NaN, float.NaN));
            return new CampaignPoint(value.x, value.y, value.z);
        }

        internal static bool TryGet(ZDO zdo, out Vector3 point, out bool isHome)
        {
            CampaignPoint effective = CampaignBaseRules.Effective(
                Read(zdo, HasHomeKey, HomeKey),
                Read(zdo, "lc_campaign_has_base", "lc_campaign_base"),
                out isHome);
            // No known base yields the zero vector and false, so callers must check the result.
            point = effective.Known ? new Vector3(effective.X, effective.Y, effective.Z) : Vector3.zero;
            return effective.Known;
        }

        internal static bool HasOwn(ZDO zdo)
        {
            return Read(zdo, "lc_campaign_has_base", "lc_campaign_base").Known;
        }
    }
}
