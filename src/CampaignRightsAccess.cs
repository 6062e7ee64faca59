/*
 * Reads, restores and changes the campaign permission flags stored as an integer under one ZDO key
 * on the companion's network object. Every read and restore passes the value through
 * CampaignRightCodes.Clean. Apply changes one right at a time, but only for a locally owned,
 * commanded companion that has a campaign, and it confirms each write by reading it back.
 * Exceptions are caught on every path: Read gives None, RestoreFromSoul gives false, and Apply
 * logs the error and refuses.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Чтение, восстановление и изменение разрешений кампании, хранимых в ZDO напарника.
    /// </summary>
    internal static class CampaignRightsAccess
    {
        /// <summary>
        /// The one ZDO key that Read, RestoreFromSoul and Apply all use.
        /// </summary>
        private const string RightsKey = "lc_campaign_rights";

        /// <summary>
        /// Formats permission texts through PermissionsViewTexts, with the companion localization
        /// as the source of the strings.
        /// </summary>
        private static string Say(string key, params object[] args)
        {
            return PermissionsViewTexts.Format(key, CompanionLocalization.Text, args);
        }

        /// <summary>Есть ли у напарника компонент кампании.</summary>
        internal static bool Present(CompanionHumanoid body)
        {
            try
            {
                return body != null && body.GetComponent<CompanionCampaign>() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Очищенные разрешения кампании из ZDO напарника или <see cref="CampaignRights.None"/>, если их не прочесть.</summary>
        internal static CampaignRights Read(CompanionHumanoid body)
        {
            try
            {
                if (body == null) return CampaignRights.None;
                ZNetView node = body.GetComponent<ZNetView>();
                if (node == null || !node.IsValid()) return CampaignRights.None;
                // A missing key reads as 0 and is then cleaned like any stored value.
                return CampaignRightCodes.Clean(node.GetZDO().GetInt(RightsKey, 0));
            }
            catch (Exception)
            {
                return CampaignRights.None;
            }
        }

        /// <summary>
        /// Восстанавливает ключ разрешений кампании из сохранения в очищенном виде; для других ключей возвращает false.
        /// </summary>
        internal static bool RestoreFromSoul(ZDO zdo, string key, int stored)
        {
            try
            {
                // Any other key returns false without touching the ZDO.
                if (key != RightsKey) return false;
                int clean = (int)CampaignRightCodes.Clean(stored);
                zdo.Set(RightsKey, clean);
                // Success is confirmed by reading the value back, and the -1 default makes a
                // missing value count as failure.
                return zdo.GetInt(RightsKey, -1) == clean;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Выдаёт или снимает одно разрешение кампании и возвращает ответ для диалога.
        /// </summary>
        internal static DialogueExecutionResult Apply(CompanionHumanoid body, CampaignRights right, bool grant)
        {
            try
            {
                string code = CampaignRightCodes.Code(right);
                ZNetView node = body.GetComponent<ZNetView>();
                // Refuses when the right has no code, the network view is missing, invalid or not
                // owned here, there is no commander, there is no campaign component, or the
                // companion cannot be reached locally.
                if (code.Length == 0 || node == null || !node.IsValid() || !node.IsOwner()
                    || body.Commander == 0 || !CampaignRightsAccess.Present(body) || !body.CanInteractLocally())
                {
                    return DialogueExecutionResult.Rejected(Say("perm.campaign.refused"));
                }

                ZDO zdo = node.GetZDO();
                CampaignRights before = CampaignRightCodes.Clean(zdo.GetInt(RightsKey, 0));
                CampaignRights after = CampaignRightCodes.With(before, right, grant);
                // Only the low byte of the new flags is stored, and the read-back is compared with
                // that same byte value.
                zdo.Set(RightsKey, (int)(byte)after);
                if (zdo.GetInt(RightsKey, -1) != (byte)after)
                {
                    return DialogueExecutionResult.Rejected(Say("perm.campaign.refused"));
                }

                CompanionDiagnostics.Record(body, "campaign-rights", code + (grant ? " granted" : " withdrawn") + "; now=" + after);
                // The title key is built from the right's stem as perm.<stem>.title and goes into
                // the on or off message.
                string subject = Say("perm." + CampaignRightCodes.Stem(right) + ".title");
                return DialogueExecutionResult.Accepted(Say(grant ? "perm.campaign.on" : "perm.campaign.off", subject));
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "campaign-rights-error", e.GetType().Name);
                return DialogueExecutionResult.Rejected(Say("perm.campaign.refused"));
            }
        }
    }
}
