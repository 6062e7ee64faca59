/*
 * Handles the spoken order that grants, extends or revokes this NPC's take or deposit rights on
 * one chest next to the local player. Order runs a fixed series of checks: the player is the NPC's
 * commander, the intent decodes, the economy is ready, a chest lies within 3 m, and its current
 * grant can be read. Only then does it either revoke the chest or merge the requested items into
 * the existing grant with ChestRightMerge.Plan and store the result through
 * CompanionEconomy.GrantContainer. Every early exit returns a localized rejection before any
 * rights are written. Replies list the chest's resulting rights and up to eight item names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Chest-right vocabulary: by voice the owner lets this NPC take from or deposit into
    // one specific chest, or takes this NPC's rights to that chest back.
    internal static class ChestRightVoice
    {
        /// <summary>
        /// This radius is used both for the distance check on an aimed chest and for the overlap
        /// sphere, so it must stay in step with the "3 m" in the reply texts.
        /// </summary>
        private const float ReachMeters = 3f;
        /// <summary>
        /// A reply lists at most this many item names and adds a "(+n)" count for the rest.
        /// </summary>
        private const int MaximumNamedItems = 8;

        /// <summary>
        /// The checks run in a fixed order, and any failure returns a rejection before
        /// CompanionEconomy is touched. Only the Forbid and Grant branches at the end change
        /// anything.
        /// </summary>
        internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent)
        {
            Player player = Player.m_localPlayer;
            if (player == null || body == null)
            {
                return Refuse("chestright.noplayer",
                    "Нужен живой командир рядом; права не изменены.",
                    "The living commander must be next to me; rights unchanged.");
            }
            // Only the player whose ID equals the NPC's Commander may change rights. Another
            // player next to the NPC is refused.
            if (player.GetPlayerID() != body.Commander)
            {
                return Refuse("chestright.owner",
                    "Права меняет только владелец, лично и рядом со мной.",
                    "Only the owner changes rights, in person and next to me.");
            }
            ChestRightAction action;
            ChestRightResource resource;
            if (!TryReadIntent(intent, out action, out resource))
            {
                return Refuse("chestright.unknown",
                    "Не понял, какое право дать этому сундуку; права не изменены.",
                    "I did not understand which chest right to set; rights unchanged.");
            }
            CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
            if (economy == null || !economy.ReadyForControl)
            {
                return Refuse("chestright.noeconomy",
                    "Хозяйство сейчас недоступно; права не изменены.",
                    "Supplies are unavailable now; rights unchanged.");
            }
            string refusal;
            Container container = ChestInReach(player, out refusal);
            if (container == null)
            {
                return DialogueExecutionResult.Rejected(refusal);
            }
            // When the container has a root object override, the network view and therefore the
            // chest's ZDOID are taken from that object rather than from the container itself.
            ZNetView view = container.m_rootObjectOverride != null
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
            // A chest without a valid network view gets the same "no chest" reply as finding none
            // at all.
            if (view == null || !view.IsValid())
            {
                return Refuse("chestright.none",
                    "Рядом нет сундука в пределах 3 м: посмотри на сундук или подойди ближе; права не изменены.",
                    "No chest within 3 m: look at a chest or come closer; rights unchanged.");
            }
            ZDOID id = view.GetZDO().m_uid;

            EconomyGrant grant;
            // TryReadGrant separates "no grant" from "state unreadable". It returns true with a
            // null grant when the chest simply has no rights, and false only when the stored state
            // cannot be read.
            if (!TryReadGrant(body, id, out grant))
            {
                return Refuse("chestright.unreadable",
                    "Не могу прочитать текущие права этого сундука; ничего не изменено.",
                    "I cannot read this chest's current rights; nothing changed.");
            }

            if (action == ChestRightAction.Forbid)
            {
                // Forbidding a chest that holds no rights counts as accepted, not rejected,
                // because the wanted end state already holds.
                if (grant == null)
                {
                    return DialogueExecutionResult.Accepted(Text("chestright.forbid.none",
                        "У этого сундука нет моих прав; закрывать нечего.",
                        "I hold no rights to this chest; nothing to close."));
                }
                if (!economy.RevokeContainer(player, id))
                {
                    return Refuse("chestright.revoke",
                        "Права не сняты: проверь, что сундук рядом и не занят.",
                        "Rights not removed: check that the chest is near and not in use.");
                }
                return DialogueExecutionResult.Accepted(Text("chestright.forbid.ok",
                    "Этот сундук закрыт для меня: права сняты.",
                    "This chest is closed to me: its rights are removed."));
            }

            // Everything means a wildcard. No item list is built, and Plan receives wildcard as
            // true with an empty list.
            bool wildcard = resource == ChestRightResource.Everything;
            List<string> requested = wildcard ? new List<string>() : ItemsFor(resource);
            // An empty list means none of the resource's items exist as item prefabs in this game,
            // so nothing is granted.
            if (!wildcard && requested.Count == 0)
            {
                return Refuse("chestright.noitems",
                    "В этой игре нет таких предметов; права не изменены.",
                    "No such items exist in this game; rights unchanged.");
            }

            // Forbid has already returned above, so here Deposit maps to the Deposit right and
            // Grant maps to Take.
            EconomyContainerRights verb = action == ChestRightAction.Deposit
                ? EconomyContainerRights.Deposit : EconomyContainerRights.Take;
            // With no existing grant, Plan starts from no rights and no items. Its verdict, merged
            // rights, names and any-item flags drive every step below.
            ChestRightMerge merge = ChestRightMerge.Plan(
                grant != null ? grant.Rights : EconomyContainerRights.None,
                grant != null ? grant.Items : null,
                verb,
                wildcard,
                requested);
            // If the chest already holds rights for other items, the order is refused rather than
            // broadened, and the player is sent to the Rules tab.
            if (merge.Verdict == ChestRightMergeVerdict.Widen)
            {
                return Refuse("chestright.widen",
                    "У этого сундука уже есть права на другие вещи. Чтобы не расширить их случайно, "
                        + "настрой его во вкладке «Правила».",
                    "This chest already has rights for other items. To avoid widening them by accident, "
                        + "set it up in the Rules tab.");
            }
            if (merge.Verdict == ChestRightMergeVerdict.TooMany)
            {
                return Refuse("chestright.toomany",
                    "Для одного сундука разрешено не больше 32 предметов; права не изменены. "
                        + "Скажи «клади всё в этот сундук» или отметь «любые вещи» во вкладке «Правила».",
                    "At most 32 items can be allowed for one chest; rights unchanged. "
                        + "Say \"put everything in this chest\" or tick \"any item\" in the Rules tab.");
            }

            string rightsText = RightsOf(merge.Rights, merge.TakeAny, merge.DepositAny);
            // A request that is already covered is answered without writing anything. When the
            // chest had no grant, the code falls through and the grant is stored.
            if (merge.AlreadyCovered && grant != null)
            {
                return DialogueExecutionResult.Accepted(CompanionLocalization.Format(
                    "chestright.already.any",
                    "Это право у сундука уже действует для любых вещей; менять нечего. Права сундука: {0}.",
                    "This chest already has this right for any item; nothing to change. Chest rights: {0}.",
                    rightsText));
            }
            // An existing grant keeps its reserve; a new grant starts with a reserve of 1.
            int reserve = grant != null ? grant.Reserve : 1;
            if (!economy.GrantContainer(player, container, merge.Rights,
                new List<string>(merge.Names).ToArray(), reserve, merge.TakeAny, merge.DepositAny))
            {
                return Refuse("chestright.rejected",
                    "Права не выданы: контейнер занят, закрыт или недоступен; права не изменены.",
                    "Rights not granted: the container is busy, locked or unavailable; rights unchanged.");
            }
            // Wildcard replies show no item list, only the chest's resulting rights.
            if (wildcard)
            {
                return DialogueExecutionResult.Accepted(action == ChestRightAction.Deposit
                    ? CompanionLocalization.Format("chestright.deposit.any",
                        "Разрешил складывать в этот сундук любые вещи. Права сундука: {0}.",
                        "Deposit into this chest allowed for any item. Chest rights: {0}.", rightsText)
                    : CompanionLocalization.Format("chestright.take.any",
                        "Разрешил брать из этого сундука любые вещи. Права сундука: {0}.",
                        "Taking from this chest allowed for any item. Chest rights: {0}.", rightsText));
            }
            string means = NamesOf(merge.Names);
            return DialogueExecutionResult.Accepted(action == ChestRightAction.Deposit
                ? CompanionLocalization.Format("chestright.deposit.ok",
                    "Разрешил складывать в этот сундук: {0}. Права сундука: {1}.",
                    "Deposit into this chest allowed: {0}. Chest rights: {1}.", means, rightsText)
                : CompanionLocalization.Format("chestright.take.ok",
                    "Разрешил брать из этого сундука: {0}. Права сундука: {1}.",
                    "Taking from this chest allowed: {0}. Chest rights: {1}.", means, rightsText));
        }

        /// <summary>
        /// The action arrives in intent.Amount as the enum's numeric value and the resource in
        /// intent.Resource as a name. Enum.TryParse also accepts numeric strings such as "99", so
        /// IsDefined rejects values that have no named member. On any failure the outputs stay at
        /// None and Any.
        /// </summary>
        private static bool TryReadIntent(DialogueIntent intent, out ChestRightAction action,
            out ChestRightResource resource)
        {
            action = ChestRightAction.None;
            resource = ChestRightResource.Any;
            if (intent.Amount != (int)ChestRightAction.Grant
                && intent.Amount != (int)ChestRightAction.Deposit
                && intent.Amount != (int)ChestRightAction.Forbid)
            {
                return false;
            }
            action = (ChestRightAction)intent.Amount;
            return Enum.TryParse(intent.Resource, out resource)
                && Enum.IsDefined(typeof(ChestRightResource), resource);
        }

        // The aimed container wins over anything nearby (it was named by sight) but must be
        // within reach; otherwise the nearest container within reach.
        private static Container ChestInReach(Player player, out string refusal)
        {
            refusal = "";
            Container aimed = null;
            // Any exception from reading the hovered object is treated as having no aimed object,
            // which leads to the nearby search.
            try
            {
                GameObject hover = player.GetHoverObject();
                aimed = hover != null ? hover.GetComponentInParent<Container>() : null;
            }
            catch (Exception)
            {
                aimed = null;
            }
            // A chest that is aimed at but too far is refused outright. The code does not fall
            // back to a nearer chest, so the player never gets rights on a chest they did not
            // mean.
            if (aimed != null)
            {
                if (Vector3.Distance(player.transform.position, aimed.transform.position) <= ReachMeters)
                {
                    return aimed;
                }
                refusal = Text("chestright.far",
                    "Этот сундук дальше 3 м: подойди ближе; права не изменены.",
                    "This chest is more than 3 m away: come closer; rights unchanged.");
                return null;
            }
            Container nearest = null;
            float nearestDistance = float.MaxValue;
            // Only these layers are searched.
            int mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small");
            // Trigger colliders are skipped. Several colliders of one chest simply re-test the
            // same distance.
            foreach (Collider collider in Physics.OverlapSphere(player.transform.position, ReachMeters, mask,
                QueryTriggerInteraction.Ignore))
            {
                Container candidate = collider.GetComponentInParent<Container>();
                if (candidate == null)
                {
                    continue;
                }
                // Distance is measured to the container's transform, not to the collider hit. This
                // can exceed the sphere's radius while still winning.
                float distance = Vector3.Distance(candidate.transform.position, player.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }
            // The refusal text is set only when nothing was found. On success it stays an empty
            // string.
            if (nearest == null)
            {
                refusal = Text("chestright.none",
                    "Рядом нет сундука в пределах 3 м: посмотри на сундук или подойди ближе; права не изменены.",
                    "No chest within 3 m: look at a chest or come closer; rights unchanged.");
            }
            return nearest;
        }

        /// <summary>
        /// Reads the NPC's saved economy state straight from its ZDO. This needs a valid view owned
        /// by this client and a running ZNet. The stored bytes, the world UID and the NPC's "lc_id"
        /// string all go into EconomyCodec.Load, and any exception from it counts as unreadable.
        /// </summary>
        private static bool TryReadGrant(CompanionHumanoid body, ZDOID id, out EconomyGrant grant)
        {
            grant = null;
            ZNetView view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null
                || ZNet.instance == null)
            {
                return false;
            }
            try
            {
                EconomyState state = EconomyCodec.Load(
                    view.GetZDO().GetByteArray("lc_economy_v1", null), ZNet.instance.GetWorldUID(),
                    view.GetZDO().GetString("lc_id", ""));
                // A grant matches the chest only when both the UserID and the ID of the chest's
                // ZDOID agree. If none matches, grant stays null while the read still succeeds.
                grant = state.Grants.FirstOrDefault(g => g.User == id.UserID && g.Id == id.ID);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only names that ObjectDB knows as item prefabs and drops duplicates with ordinal
        /// comparison.
        /// </summary>
        private static List<string> ItemsFor(ChestRightResource resource)
        {
            return ChestRightGoods.ForResource(resource)
                .Where(IsItemPrefab).Distinct(StringComparer.Ordinal).ToList();
        }

        private static bool IsItemPrefab(string prefab)
        {
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        /// <summary>
        /// For example, 11 prefabs give eight localized names followed by " (+3)".
        /// </summary>
        private static string NamesOf(IReadOnlyList<string> prefabs)
        {
            string text = string.Join(", ", prefabs.Take(MaximumNamedItems).Select(NameOf));
            if (prefabs.Count > MaximumNamedItems)
            {
                text += " (+" + (prefabs.Count - MaximumNamedItems).ToString(CultureInfo.InvariantCulture) + ")";
            }
            return text;
        }

        /// <summary>
        /// Falls back to the raw prefab name when ObjectDB or Localization is missing or the prefab
        /// has no ItemDrop.
        /// </summary>
        private static string NameOf(string prefab)
        {
            ItemDrop drop = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            if (drop == null || Localization.instance == null)
            {
                return prefab;
            }
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Words appear in the order deposit, take, production, and only deposit and take can carry
        /// the "any item" mark. For example, Deposit plus Take with takeAny gives "deposit, take
        /// (any item)"; no flags give "none".
        /// </summary>
        private static string RightsOf(EconomyContainerRights rights, bool takeAny, bool depositAny)
        {
            List<string> words = new List<string>();
            string wild = " (" + Text("chestright.word.any", "любые вещи", "any item") + ")";
            if ((rights & EconomyContainerRights.Deposit) != 0)
            {
                words.Add(Text("chestright.word.deposit", "складывать", "deposit") + (depositAny ? wild : ""));
            }
            if ((rights & EconomyContainerRights.Take) != 0)
            {
                words.Add(Text("chestright.word.take", "брать", "take") + (takeAny ? wild : ""));
            }
            if ((rights & EconomyContainerRights.Production) != 0)
            {
                words.Add(Text("chestright.word.production", "производство", "production"));
            }
            return words.Count == 0 ? Text("chestright.word.none", "нет", "none") : string.Join(", ", words);
        }

        private static string Text(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        private static DialogueExecutionResult Refuse(string key, string ru, string en)
        {
            return DialogueExecutionResult.Rejected(CompanionLocalization.Text(key, ru, en));
        }
    }
}
