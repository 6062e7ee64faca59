/*
 * Adds chest labelling to the hover prompt and to a key or gamepad chord. Install patches
 * Container.GetHoverText with a postfix that appends the line HoverLine builds; that line is
 * cached per container for half a second. Poll runs at most once per frame. It reads the keyboard
 * label key or the gamepad chord through ChestLabelPadTracker, checks that the player is taking
 * input and hovering a container, and calls Press. Press cycles the label and writes it to every
 * sorter of the player's companions. Press also drops the hover cache so the next prompt shows the
 * new label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Walking up to a chest: the category word comes up on the hover prompt, below the game's own text,
    /// with the key that changes it. The line is cached briefly and refreshed after a label change.
    /// Another mod fully replacing Container.GetHoverText would hide the line (the label key itself keeps
    /// working).
    /// </summary>
    internal static class ChestLabelKeys
    {
        /// <summary>
        /// Lets Poll ignore a second call in the same frame, so one key press is not handled twice.
        /// </summary>
        private static int handledFrame = -1;
        /// <summary>
        /// A single cache entry for the container hovered last. Press writes 0 here to force a
        /// rebuild.
        /// </summary>
        private static int cacheContainer;
        private static float cacheUntil;
        private static string cacheLine = "";
        /// <summary>
        /// Turns the held states of the three chord buttons into label steps.
        /// </summary>
        private static readonly ChestLabelPadTracker padTracker = new ChestLabelPadTracker();
        private static bool padAnnounced;

        internal static void Install(Harmony harmony)
        {
            try
            {
                // Looks up the parameterless GetHoverText declared on Container. The string return
                // check matches the postfix's ref string parameter.
                MethodInfo method = AccessTools.DeclaredMethod(typeof(Container), "GetHoverText", Type.EmptyTypes, null);
                if (method == null || method.ReturnType != typeof(string))
                {
                    Debug.LogWarning("[LivingCompanion] ChestSort: Container.GetHoverText not found; the chest label line is not shown (the label key still works)");
                    return;
                }
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(ChestLabelKeys), nameof(HoverPostfix)));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LivingCompanion] ChestSort: the chest hover line is off (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>
        /// Exceptions are swallowed so the game's own hover text is never lost. When sorting is off
        /// or the container is gone, the result is left unchanged.
        /// </summary>
        private static void HoverPostfix(Container __instance, ref string __result)
        {
            try
            {
                if (!ChestSortSettings.Enabled || !__instance)
                {
                    return;
                }
                string line = HoverLine(__instance);
                if (line.Length > 0)
                {
                    __result = __result + "\n" + line;
                }
            }
            catch (Exception)
            {
            }
        }

        private static string HoverLine(Container container)
        {
            int id = container.GetInstanceID();
            // A cache hit needs the same container within 0.5 s. For example, hovering chest A at
            // t = 10.0 returns the same line until 10.5; moving to chest B rebuilds the line, and
            // so does coming back to A.
            if (id == cacheContainer && Time.unscaledTime < cacheUntil)
            {
                return cacheLine;
            }
            cacheContainer = id;
            cacheUntil = Time.unscaledTime + 0.5f;
            // The line is cleared before the early returns below, so a chest that fails them
            // caches an empty line for the half second.
            cacheLine = "";
            Player player = Player.m_localPlayer;
            ZNetView view = ChestSortWorld.ViewOf(container);
            if (player == null || view == null || !view.IsValid() || !ChestSortWorld.IsCandidate(container))
            {
                return cacheLine;
            }
            List<CompanionChestSort> sorters = LoadedSorters(player);
            if (sorters.Count == 0)
            {
                return cacheLine;
            }
            string key = ChestSortWorld.KeyOf(view);
            ChestSortCategory signCategory = ChestSortWorld.SignCategory(container);
            // A sign's category takes precedence over any stored label and is shown without the
            // key hint.
            if (signCategory != ChestSortCategory.None)
            {
                return cacheLine = CompanionChestSort.Text("chestsort.hover.sign", CompanionChestSort.CategoryName(signCategory));
            }
            ChestSortCategory current = ReadLabel(sorters, key);
            string categoryText = current == ChestSortCategory.None ? CompanionChestSort.Text("chestsort.hover.none") : CompanionChestSort.CategoryName(current);
            string text;
            // There are three prompt forms: the keyboard key name, the pad chord with button
            // glyphs, or a plain pad text. The plain pad text is used when the chord is off, the
            // gamepad cursor is active, or a glyph is missing.
            if (!PadActive())
            {
                text = CompanionChestSort.Text("chestsort.hover", categoryText, ChestSortSettings.LabelKeyName);
            }
            else
            {
                string alt;
                string next;
                string back;
                if (PadChordActive() && PadGlyphs(out alt, out next, out back))
                {
                    text = CompanionChestSort.Text("chestsort.hover.padkeys", categoryText, alt, next, back);
                }
                else
                {
                    text = CompanionChestSort.Text("chestsort.hover.pad", categoryText);
                }
            }
            // Only the nearest companion's rights are checked. The words index is 1 for SortMe and
            // 0 for any other category.
            if (current != ChestSortCategory.None && !sorters[0].HasRightFor(key, current))
            {
                text += CompanionChestSort.Text("chestsort.hover.right", CompanionChestSort.Words("chestsort.rights", current == ChestSortCategory.SortMe ? 1 : 0));
            }
            return cacheLine = text;
        }

        private static bool PadActive()
        {
            try
            {
                return ZInput.IsGamepadActive();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike PadActive, this also needs the pad option enabled and the gamepad cursor not
        /// active.
        /// </summary>
        private static bool PadChordActive()
        {
            try
            {
                return ChestSortSettings.LabelPadEnabled && ZInput.IsGamepadActive() && !ZInput.IsGamepadMouseActive();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The hover prompt teaches the buttons the player actually uses (Xbox/PS plates, bindings can move).</summary>
        private static bool PadGlyphs(out string alt, out string next, out string back)
        {
            alt = next = back = "";
            try
            {
                ZInput input = ZInput.instance;
                if (input == null)
                {
                    return false;
                }
                // Reads the current bindings. If any glyph is empty, the method returns false and
                // the prompt falls back to the plain pad text.
                alt = input.GetBoundKeyString("JoyAltKeys", true);
                next = input.GetBoundKeyString("JoyDPadRight", true);
                back = input.GetBoundKeyString("JoyDPadLeft", true);
                return alt.Length > 0 && next.Length > 0 && back.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Held(string button)
        {
            try
            {
                return ZInput.GetButton(button);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static ChestLabelPadStep SamplePad(int frame)
        {
            // Resetting the tracker while the chord is inactive keeps half-held buttons from
            // carrying over into a later step.
            if (!PadChordActive())
            {
                padTracker.Idle();
                return ChestLabelPadStep.None;
            }
            return padTracker.Update(frame, Held("JoyAltKeys"), Held("JoyDPadRight"), Held("JoyDPadLeft"));
        }

        private static bool RadialOpen()
        {
            try
            {
                return Hud.InRadial();
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Poll()
        {
            int frame = Time.frameCount;
            if (frame == handledFrame)
            {
                return;
            }
            handledFrame = frame;
            try
            {
                if (!ChestSortSettings.Enabled)
                {
                    // Resets the pad tracker while sorting is off.
                    padTracker.Idle();
                    return;
                }
                ChestLabelPadStep step = SamplePad(frame);
                bool keyboard = Input.GetKeyDown(ChestSortSettings.LabelKey);
                // Returns before the costlier player and hover checks when nothing was pressed.
                if (!keyboard && step == ChestLabelPadStep.None)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                // Ignores the press while dead, while the window is unfocused, or while chat or a
                // menu holds input.
                if (player == null || player.IsDead() || !Application.isFocused || !TakingInput(player))
                {
                    return;
                }
                // An open radial menu blocks only the pad chord; the keyboard key still works.
                if (!keyboard && RadialOpen())
                {
                    return;
                }
                GameObject hover = player.GetHoverObject();
                // The hovered collider can sit on a child object, so the Container is looked up in
                // the parents.
                Container container = hover ? hover.GetComponentInParent<Container>() : null;
                if (container == null)
                {
                    return;
                }
                // On the keyboard, Shift steps backwards; on the pad, the Previous step does.
                bool backwards = keyboard ? (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) : (step == ChestLabelPadStep.Previous);
                Press(player, container, backwards, keyboard ? "key" : "pad");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LivingCompanion] ChestSort: the label key failed (" + ex.GetType().Name + ")");
            }
        }

        /// <summary>
        /// The private Player.TakeInput is found once through reflection.
        /// </summary>
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>Chat and menus that take the mouse must eat the key: the player takes no input while they are open.</summary>
        private static bool TakingInput(Player player)
        {
            try
            {
                // A missing method counts as taking input; a failed call counts as not taking
                // input.
                return TakeInput == null || (bool)TakeInput.Invoke(player, null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Press(Player player, Container container, bool backwards, string source)
        {
            ZNetView view = ChestSortWorld.ViewOf(container);
            if (view == null || !view.IsValid() || !ChestSortWorld.IsCandidate(container))
            {
                return;
            }
            List<CompanionChestSort> sorters = LoadedSorters(player);
            if (sorters.Count == 0)
            {
                Say(player, CompanionChestSort.Text("chestsort.key.nocompanion"));
                return;
            }
            CompanionHumanoid companion = sorters[0].Body;
            string key = ChestSortWorld.KeyOf(view);
            ChestSortCategory sign = ChestSortWorld.SignCategory(container);
            if (sign != ChestSortCategory.None)
            {
                Say(player, CompanionChestSort.Text("chestsort.key.sign", CompanionChestSort.CategoryName(sign)));
                return;
            }
            // InUse does not block labelling, so a chest someone has open can still be labelled.
            // Every other skip refuses with its reason.
            ChestSortSkip skip = ChestSortRules.Evaluate(ChestSortWorld.Facts(companion, container, ChestSortWorld.SignKeep(container), false));
            if (skip != ChestSortSkip.None && skip != ChestSortSkip.InUse)
            {
                Say(player, CompanionChestSort.Text("chestsort.label.refused", CompanionChestSort.SkipName(skip)));
                return;
            }
            ChestSortCategory current = ReadLabel(sorters, key);
            // The next label comes from the current label, the chest contents and the direction.
            ChestSortCategory next = ChestLabelCycle.Press(current, ContentsOf(container), backwards);
            bool written = false;
            foreach (CompanionChestSort sorter in sorters)
            {
                // Non-short-circuit |= calls SetLabel on every sorter, so all companions get the
                // label. The write counts as done if any one of them accepts it.
                written |= sorter.SetLabel(key, next);
            }
            if (!written)
            {
                // If no companion accepted, clearing reports no chest and setting a category
                // reports the full message.
                Say(player, next == ChestSortCategory.None ? CompanionChestSort.Text("chestsort.label.nochest") : CompanionChestSort.Text("chestsort.key.full", 64));
                return;
            }
            // Drops the hover cache so the prompt shows the new label at once.
            cacheContainer = 0;
            Say(player, next == ChestSortCategory.None ? CompanionChestSort.Text("chestsort.label.cleared") : CompanionChestSort.Text("chestsort.label.ok", CompanionChestSort.CategoryName(next)));
            // The label changes even when the companion lacks the right to act on it; the companion then tells
            // its commander what is missing.
            string hint = sorters[0].RightsHint(key, next);
            if (hint.Length > 0)
            {
                try
                {
                    companion.TellCommander(hint);
                }
                catch (Exception)
                {
                }
            }
            Debug.Log("[LivingCompanion] ChestSort: label by " + source + " " + key + " " + current + " -> " + next + (backwards ? " (back)" : "") + ", written to " + sorters.Count + " companion(s)");
            // The pad chord is logged once per session.
            if (source == "pad" && !padAnnounced)
            {
                padAnnounced = true;
                Debug.Log("[LivingCompanion] LC_DIAG chest-label-pad: gamepad chord JoyAltKeys + JoyDPadRight/JoyDPadLeft labelled a chest (the game still zooms the small map with that chord)");
            }
        }

        private static void Say(Player player, string text)
        {
            // Empty texts are not shown.
            if (text.Length > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, text, 0, null);
            }
        }

        private static List<ValueTuple<ChestSortCategory, int>> ContentsOf(Container container)
        {
            List<ValueTuple<ChestSortCategory, int>> counts = new List<ValueTuple<ChestSortCategory, int>>();
            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return counts;
            }
            // Adds one entry with count 1 per inventory slot, not per stack size. For example,
            // three stacks of wood and one of stone give four entries.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                counts.Add(new ValueTuple<ChestSortCategory, int>(ChestSortWorld.CategoryOf(item), 1));
            }
            return counts;
        }

        /// <summary>The companions of this player, nearest first. Several of them read and write one wish list.</summary>
        internal static List<CompanionChestSort> LoadedSorters(Player player)
        {
            List<CompanionChestSort> sorters = new List<CompanionChestSort>();
            long master = player.GetPlayerID();
            foreach (Character character in Character.GetAllCharacters())
            {
                CompanionHumanoid body = character as CompanionHumanoid;
                // Keeps living companions whose Commander is this player's ID and that carry a
                // CompanionChestSort.
                if (body == null || body.Commander != master || body.IsDead())
                {
                    continue;
                }
                CompanionChestSort sorter = body.GetComponent<CompanionChestSort>();
                if (sorter != null)
                {
                    sorters.Add(sorter);
                }
            }
            Vector3 at = player.transform.position;
            // Squared distance sorts in the same order as distance.
            return sorters.OrderBy((CompanionChestSort s) => (s.transform.position - at).sqrMagnitude).ToList();
        }

        private static ChestSortCategory ReadLabel(List<CompanionChestSort> sorters, string key)
        {
            // The first sorter in nearest-first order that has the key wins, so the nearest
            // companion's label shadows different labels held by others. None is returned when no
            // sorter has the key.
            foreach (CompanionChestSort sorter in sorters)
            {
                ChestSortCategory category;
                if (sorter.Labels().TryGetValue(key, out category))
                {
                    return category;
                }
            }
            return ChestSortCategory.None;
        }
    }
}
