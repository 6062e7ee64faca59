using System;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Dialogue orders for the sorting chests (sort, cancel, label), resolved against the sort switch and the
    /// companion's chest sorter, with localized replies.
    /// </summary>
    internal static class ChestSortAdapter
    {
        /// <summary>One chest telling, resolved against the sort switch and the companion's chest sorter.</summary>
        internal static DialogueExecutionResult Order(CompanionHumanoid body)
        {
            CompanionChestSort sorter = body.GetComponent<CompanionChestSort>();
            if (!ChestSortSettings.Enabled)
            {
                return DialogueExecutionResult.Rejected(T("chestsort.off"));
            }
            if (sorter == null)
            {
                return DialogueExecutionResult.Rejected(T("chestsort.nochests"));
            }
            string refusal;
            // On success, the text from Begin is still passed on as the accepted reply. On
            // refusal, an empty text falls back to the no-chests reply.
            if (!sorter.Begin(true, out refusal))
            {
                return DialogueExecutionResult.Rejected(refusal.Length > 0 ? refusal : T("chestsort.nochests"));
            }
            return DialogueExecutionResult.Accepted(refusal);
        }

        /// <summary>Backing out of a running sort; null when this companion had nothing going.</summary>
        internal static DialogueExecutionResult? Cancel(CompanionHumanoid body)
        {
            CompanionChestSort sorter = body.GetComponent<CompanionChestSort>();
            if (sorter == null || !sorter.Active)
            {
                return null;
            }
            sorter.Cancel(0);
            return DialogueExecutionResult.Accepted(T("chestsort.cancelled"));
        }

        /// <summary>
        /// chest.label.*: the intent names the category, and the chest is the one the player is looking at
        /// (hover object) or else the nearest chest within reach.
        /// </summary>
        internal static DialogueExecutionResult Label(CompanionHumanoid body, DialogueIntent intent)
        {
            CompanionChestSort sorter = body.GetComponent<CompanionChestSort>();
            Player player = Player.m_localPlayer;
            if (!ChestSortSettings.Enabled)
            {
                return DialogueExecutionResult.Rejected(T("chestsort.off"));
            }
            if (sorter == null || player == null)
            {
                return DialogueExecutionResult.Rejected(T("chestsort.label.nochest"));
            }
            Container container = ThisChest(player);
            ZNetView view = container == null ? null : ChestSortWorld.ViewOf(container);
            if (container == null || view == null || !view.IsValid())
            {
                return DialogueExecutionResult.Rejected(T("chestsort.label.nochest"));
            }
            ChestSortSkip skip = ChestSortRules.Evaluate(ChestSortWorld.Facts(body, container, ChestSortWorld.SignKeep(container), false));
            // A chest in use can still be labelled; every other skip reason refuses.
            if (skip != ChestSortSkip.None && skip != ChestSortSkip.InUse)
            {
                return DialogueExecutionResult.Rejected(T("chestsort.label.refused", CompanionChestSort.SkipName(skip)));
            }
            // When the resource gives None, the label is cleared and the reply says so.
            ChestSortCategory category = ChestSortWords.FromCode(intent.Resource);
            string key = ChestSortWorld.KeyOf(view);
            // Only this companion's sorter gets the label here, while the label key writes to
            // every companion of the player.
            if (!sorter.SetLabel(key, category))
            {
                return DialogueExecutionResult.Rejected(T("chestsort.label.nochest"));
            }
            if (category == ChestSortCategory.None)
            {
                return DialogueExecutionResult.Accepted(T("chestsort.label.cleared"));
            }
            // The label changes even when the companion lacks the right to act on it; the reply says what is missing.
            string hint = sorter.RightsHint(key, category);
            return DialogueExecutionResult.Accepted(T("chestsort.label.ok", CompanionChestSort.CategoryName(category)) + (hint.Length > 0 ? " " + hint : ""));
        }

        private static string T(string key, params object[] args)
        {
            GatherLimitTexts.Entry entry;
            if (!ChestSortTexts.TryGet(key, out entry))
            {
                // An unknown text key is shown as the key itself.
                return key;
            }
            string text = CompanionLocalization.Text(key, entry.Ru, entry.En);
            try
            {
                // Invariant culture keeps number formatting the same in every language. A text
                // whose placeholders do not fit the arguments is shown unformatted.
                return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        private static Container ThisChest(Player player)
        {
            try
            {
                // Any error reading the hover object falls through to the search around the
                // player.
                GameObject hover = player.GetHoverObject();
                Container fromHover = hover ? hover.GetComponentInParent<Container>() : null;
                if (fromHover)
                {
                    return fromHover;
                }
            }
            catch (Exception)
            {
            }
            Vector3 at = player.transform.position;
            // Searches 4 m around the player, ignoring triggers, and takes the chest whose origin
            // is closest; null when none is found. Several colliders of one chest just repeat it
            // in the list.
            return Physics.OverlapSphere(at, 4f, LayerMask.GetMask("piece", "piece_nonsolid", "Default_small"), QueryTriggerInteraction.Ignore).Select(c => c.GetComponentInParent<Container>()).Where(c => c).OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
        }
    }
}
