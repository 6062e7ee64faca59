/*
 * Turns dialogue requests into cooking orders on a companion body: start one, report its progress,
 * or cancel it. Every entry point first checks that the body can act locally. Each one then works
 * through the body's CompanionCooking component. Start creates that component if it is missing,
 * once the ownership, rights and order checks have passed. Status and Cancel only read the
 * component's Snapshot and LastReason, and they reject the request when no component or order
 * exists. Every reply is a DialogueExecutionResult whose text has a Russian and an English form.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public static class CookingOrderRuntime
    {
        /// <summary>
        /// Passes the key along with both language fallbacks, so every message below carries its
        /// Russian and English wording inline.
        /// </summary>
        private static string Text(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);

        /// <summary>
        /// The checks run from the cheapest to the most specific, and the first one that fails
        /// picks the rejection text.
        /// </summary>
        public static DialogueExecutionResult Start(CompanionHumanoid? body, string target, int units)
        {
            if (body == null || !body.CanInteractLocally())
                return DialogueExecutionResult.Rejected(CompanionCooking.ReasonText(CookingReason.NotReady));
            ZNetView? view = body.GetComponent<ZNetView>();
            // Rights are stored as an int in the ZDO and default to 0, then narrowed to a byte
            // before the cast. Only the owner of the network view passes, so a non-owning client
            // gets PermissionOff rather than NotReady.
            if (!view || !view.IsValid() || !view.IsOwner() || !CookingRules.Permitted((CampaignRights)(byte)view.GetZDO().GetInt("lc_campaign_rights", 0), CookingCampaignRegistration.Enabled))
                return DialogueExecutionResult.Rejected(CompanionCooking.ReasonText(CookingReason.PermissionOff));
            // A CookingCommand is built here only to validate the target and amount; an amount
            // outside the range is rejected with the 1 to 64 message.
            if (!new CookingCommand(CookingCommandKind.Start, target, units, true).Valid)
                return DialogueExecutionResult.Rejected(Text("cooking.order.amount", "Назови продукт и количество от 1 до 64", "Name a product and an amount from 1 to 64"));
            // Resolution consults the body's inventory. When several recipes match, the candidate
            // list is added in parentheses only if it is non-empty; any other failure reads as
            // Unsupported.
            if (!CompanionCooking.TryResolveOutput(target, out string? output, out bool ambiguous, out string choices, body.GetInventory()))
                return DialogueExecutionResult.Rejected(ambiguous ? Text("cooking.order.ambiguous", "Уточни продукт: подходит несколько рецептов", "Name the product: several recipes match") + (choices.Length > 0 ? " (" + choices + ")" : "") : CompanionCooking.ReasonText(CookingReason.Unsupported));
            CompanionCooking cooking = body.GetComponent<CompanionCooking>() ?? body.gameObject.AddComponent<CompanionCooking>();
            // The null-forgiving operator relies on a successful resolve having set output. The
            // error text from TryBeginOrder is returned unchanged.
            if (!cooking.TryBeginOrder(Player.m_localPlayer, output!, units, out string error))
                return DialogueExecutionResult.Rejected(error);
            return DialogueExecutionResult.Accepted(Text("cooking.order.started", "Готовлю. Сырьё возьму из своего рюкзака", "I'll cook using the raw food in my pack"));
        }

        /// <summary>
        /// Status and Cancel require CanControlLocally, while Start checks CanInteractLocally.
        /// </summary>
        public static DialogueExecutionResult Status(CompanionHumanoid? body)
        {
            if (body == null || !body.CanControlLocally())
                return DialogueExecutionResult.Rejected(CompanionCooking.ReasonText(CookingReason.NotReady));
            CompanionCooking? cooking = body.GetComponent<CompanionCooking>();
            CookingRecord? record = cooking?.Snapshot;
            if (record == null) return DialogueExecutionResult.Accepted(Text("cooking.order.none", "Поручения готовить нет", "No cooking order"));
            // For example, 3 received out of 10 requested gives "Received in the pack: 3/10".
            string progress = Text("cooking.order.receipts", "Получено в рюкзак:", "Received in the pack:") + " " + record.Received.ToString() + "/" + record.Requested.ToString();
            // A held batch is not progress yet; name it plainly instead of sounding finished.
            string status = record.Pending != null ? CompanionCooking.HeldText : (cooking!.LastReason.Length > 0 ? cooking.LastReason : CompanionCooking.ReasonText(record.Reason));
            // An empty status leaves the progress line on its own, with no trailing separator.
            return DialogueExecutionResult.Accepted(status.Length == 0 ? progress : progress + ". " + status);
        }

        public static DialogueExecutionResult Cancel(CompanionHumanoid? body)
        {
            if (body == null || !body.CanControlLocally())
                return DialogueExecutionResult.Rejected(CompanionCooking.ReasonText(CookingReason.NotReady));
            CompanionCooking? cooking = body.GetComponent<CompanionCooking>();
            if (cooking == null) return DialogueExecutionResult.Rejected(Text("cooking.order.none", "Поручения готовить нет", "No cooking order"));
            // The cases are taken in order: a held batch is recovered first, then a paused
            // explicit order is reported, and only then is an active explicit order interrupted.
            if (cooking.Snapshot?.Pending != null)
            {
                // "Cancel" must mean fetch-back when food is sitting in the rack.
                if (!cooking.RecoverHeld(true))
                    return DialogueExecutionResult.Rejected(cooking.LastReason.Length > 0 ? cooking.LastReason : CompanionCooking.ReasonText(CookingReason.Unverified));
                // On success the reply is whatever LastReason RecoverHeld left behind.
                return DialogueExecutionResult.Accepted(cooking.LastReason);
            }
            // A session without an active explicit order is never interrupted here.
            if (!cooking.ExplicitOrderActive)
            {
                CookingRecord? record = cooking.Snapshot;
                if (record is { ExplicitOrder: true, State: CookingState.Interrupted, SafeToReplace: false })
                    return DialogueExecutionResult.Accepted(Text("cooking.order.paused", "Заказ уже приостановлен: загруженное остаётся в стойке. Повтори его, чтобы закончить.", "The order is already paused: what is loaded stays in the rack. Repeat it to finish."));
                return DialogueExecutionResult.Rejected(Text("cooking.order.none", "Поручения готовить нет", "No cooking order"));
            }
            cooking.Interrupt(CookingReason.Cancelled);
            CookingRecord? withdrawn = cooking.Snapshot;
            // The "nothing left in the rack" wording is used only when the record shows zero
            // outstanding; otherwise the generic Cancelled reason is used.
            return DialogueExecutionResult.Accepted(withdrawn != null && withdrawn.Outstanding == 0 ? Text("cooking.order.cancelled", "Готовка отменена; в стойке ничего моего не осталось.", "Cooking cancelled; nothing of mine is left in the rack.") : CompanionCooking.ReasonText(CookingReason.Cancelled));
        }
    }
}
