using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void Spawn(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            // Spawning needs the host with zero peer connections, which is a single-player world,
            // and a loaded prefab.
            if (player == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.GetPeerConnections() != 0 ||
                Prefab == null)
            {
                args.Context.AddString(PluginText.T("plugin.a_singleplayer_world_and_a_loaded_area_nearby"));
                return;
            }

            var companions = new List<ZDO>();
            var index = 0;
            // The iterative scan returns false until it has walked every object, so this loops to
            // completion and also finds companions outside loaded areas.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, companions, ref index)) { }
            // One companion per player ID; archived dead companions don't block a new spawn.
            if (companions.Any(z => z.GetLong("lc_commander", 0L) == player.GetPlayerID() &&
                                   !z.GetBool("lc_dead_archived_v1", false)))
            {
                args.Context.AddString(PluginText.T("plugin.this_character_already_has_a_companion_in_the"));
                return;
            }

            var site = BedRespawn.Choose(player, out var bedPosition);
            var spawnPosition = site.Kind == Core.BedSleep.BedRespawnKind.AtBed
                ? bedPosition
                : player.transform.position + player.transform.forward * 3f + Vector3.up;
            var body = UnityEngine.Object.Instantiate(Prefab, spawnPosition, Quaternion.identity);
            body.SetActive(true);
            body.GetComponent<CompanionHumanoid>().Initialize(player.GetPlayerID());
            args.Context.AddString(PluginText.T("plugin.the_companion_appeared_with_an_empty_inventory"));
        }

        /// <summary>
        /// True while the player's conversation window is open on this companion; its behaviours
        /// hold still and stay quiet then.
        /// </summary>
        internal static bool IsConversationOpenFor(CompanionHumanoid body)
        {
            return body != null && Panel != null && ReferenceEquals(Panel, body);
        }

        /// <summary>
        /// A visible threat or an unsafe place ends the conversation with this companion at once;
        /// the reason goes to the player's messages.
        /// </summary>
        internal static void InterruptConversation(CompanionHumanoid body, string reason)
        {
            if (Instance == null || !IsConversationOpenFor(body)) return;
            Instance.ClosePanel();
            if (!string.IsNullOrEmpty(reason)) body.TellCommander(reason);
        }

        internal void OpenPanel(CompanionHumanoid body)
        {
            RemotePanel = false;
            if (Panel == null)
            {
                // Save the cursor state only when no panel is open, so switching companions keeps
                // the state from before the first panel rather than the released dialogue cursor.
                previousLock = Cursor.lockState;
                previousCursor = ZCursor.IsRequested;
            }

            // Switching to a different Companion restarts the present turn.
            if (Panel != body)
            {
                BeginConversation(body);
            }

            Panel = body;
            ConfigureDialogue(body);
            ReleaseDialogueCursor();
            var player = Player.m_localPlayer;
            if (player != null)
            {
                player.m_autoRun = false;
                player.SetMoveDir(Vector3.zero);
                player.SetRun(false);
            }
        }

        private static void ConfigureDialogue(CompanionHumanoid body)
        {
            var dialogue = body.GetComponent<Dialogue.CompanionDialogue>();
            if (dialogue == null)
            {
                return;
            }

            dialogue.SupportedCapabilities =
                PluginText.T("plugin.capabilities_a") + " " +
                PluginText.T("plugin.capabilities_b");
            dialogue.Dispatch = intent => Dispatch(body, intent);
            ConfigureLanguageModule(body, dialogue);
        }

        /// <summary>
        /// A companion spoken to from afar (remote talk) may never have had its panel opened, so its
        /// dialogue has no dispatcher yet: set it up the same way the panel does.
        /// </summary>
        internal static void EnsureDialogueDispatch(CompanionHumanoid body)
        {
            var dialogue = body != null ? body.GetComponent<Dialogue.CompanionDialogue>() : null;
            if (dialogue != null && dialogue.Dispatch == null)
            {
                ConfigureDialogue(body);
            }
        }

        /// <summary>
        /// The language module answers after the turn that asked. Its reply goes into the open panel
        /// of this companion, else to the commander's messages; its request carries the panel's
        /// last turns with this companion.
        /// </summary>
        private static void ConfigureLanguageModule(CompanionHumanoid body, Dialogue.CompanionDialogue dialogue)
        {
            dialogue.DeferredReply = text =>
            {
                if (Instance != null && Panel == body) Instance.AddReply(text);
                else if (body != null) body.TellCommander(text);
            };
            dialogue.RecentTurns = () =>
            {
                if (Instance == null || Panel != body || Instance.talkView == null)
                {
                    return new Core.LanguageTurn[0];
                }
                return Instance.talkView.History
                    .Select(turn => new Core.LanguageTurn(
                        turn.Speaker == Core.ConversationSpeaker.Player ? Core.LanguageSpeaker.Player : Core.LanguageSpeaker.Companion,
                        turn.Text))
                    .ToArray();
            };
        }
    }
}
