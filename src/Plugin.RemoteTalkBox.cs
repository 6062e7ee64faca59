using System;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The remote talk box: the talk key opens a one-line field, Enter sends the phrase to the
    /// addressed companion through RemoteTalkRuntime, Esc closes it. While it is open the game's
    /// input, camera and cursor are held by RemoteTalkInputBlock.
    /// </summary>
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void TickRemoteTalk()
        {
            if (!RemoteTalkBoxOpen)
            {
                // The key opens the box only where the HUD would take input and no panel is open.
                if (!RemoteTalkSettings.Enabled || Panel != null || !NativeHudAvailable()) return;
                if (!Input.GetKeyDown(RemoteTalkSettings.Key)) return;
                Player player = Player.m_localPlayer;
                talkBoxTarget = RemoteTalkRuntime.DefaultTargetName(RemoteTalkRuntime.Companions(player, true));
                talkBoxText = "";
                talkBoxNotice = "";
                talkBoxOpenedFrame = Time.frameCount;
                RemoteTalkBoxOpen = true;
                if (player != null)
                {
                    // The key that opened the box must not also start a walk.
                    player.m_autoRun = false;
                    player.SetMoveDir(Vector3.zero);
                    player.SetRun(false);
                }
                ReleaseDialogueCursor();
                return;
            }
            // Switched off, a panel opened, or the player died or left: the box closes.
            Player local = Player.m_localPlayer;
            if (!RemoteTalkSettings.Enabled || Panel != null || local == null || local.IsDead() || !Application.isFocused)
            {
                CloseRemoteTalkBox();
                return;
            }
            // Esc closes unless an IME is composing, where Esc cancels the composition instead.
            if (Input.GetKeyDown(KeyCode.Escape) && !ImeComposing())
            {
                CloseRemoteTalkBox();
                return;
            }
            ReleaseDialogueCursor();
        }

        private void CloseRemoteTalkBox()
        {
            RemoteTalkBoxOpen = false;
            talkBoxText = "";
            talkBoxClosedFrame = Time.frameCount;
            if (Panel == null && GameCamera.instance != null) GameCamera.instance.UpdateMouseCapture();
        }

        private void DrawRemoteTalkBox()
        {
            if (!RemoteTalkBoxOpen) return;
            talkTheme = talkTheme ?? new DialogueWindowTheme(GUI.skin);
            DialogueWindowTheme theme = talkTheme;
            Event e = Event.current;
            // The key press that opened the box (and its character event) belongs to the opening
            // frame and is not typed into the field.
            if (Time.frameCount - talkBoxOpenedFrame <= 1 && (e.type == EventType.KeyDown || e.type == EventType.KeyUp))
            {
                e.Use();
                return;
            }
            bool send = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                && !ImeComposing();
            if (send) e.Use();
            Matrix4x4 oldMatrix = GUI.matrix;
            GUISkin oldSkin = GUI.skin;
            int oldDepth = GUI.depth;
            try
            {
                float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.15f);
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                GUI.skin = theme.Skin;
                GUI.depth = -50;
                float width = 520f;
                float x = (Screen.width / scale - width) * 0.5f;
                float y = Screen.height / scale - 220f;
                GUI.Box(new Rect(x, y, width, 112f), GUIContent.none, theme.FrameStyle);
                string to = talkBoxTarget.Length > 0 ? talkBoxTarget : RemoteTalkRuntime.T("rtalk.err.nocompanion");
                GUI.Label(new Rect(x + 12f, y + 8f, width - 24f, 20f), RemoteTalkRuntime.T("rtalk.box.to", to), theme.Eyebrow);
                GUI.SetNextControlName("lc_remote_talk");
                talkBoxText = GUI.TextField(new Rect(x + 12f, y + 32f, width - 24f, 30f), talkBoxText ?? "", RemoteTalkRules.MaxPhraseCharacters, theme.Input);
                GUI.FocusControl("lc_remote_talk");
                if (string.IsNullOrEmpty(talkBoxText))
                    GUI.Label(new Rect(x + 18f, y + 37f, width - 36f, 20f), RemoteTalkRuntime.T("rtalk.box.hint"), theme.Hint);
                GUI.Label(new Rect(x + 12f, y + 68f, width - 24f, 18f),
                    talkBoxNotice.Length > 0 ? talkBoxNotice : RemoteTalkRuntime.T("rtalk.box.keys"), theme.Hint);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.skin = oldSkin;
                GUI.depth = oldDepth;
            }
            // OnGUI runs once per event, so one Enter is sent once per frame at most.
            if (!send || talkBoxSubmitFrame == Time.frameCount) return;
            talkBoxSubmitFrame = Time.frameCount;
            string phrase = talkBoxText ?? "";
            // A phrase without a name goes to the box's addressee.
            if (talkBoxTarget.Length > 0 && !phrase.TrimStart().StartsWith(talkBoxTarget, StringComparison.OrdinalIgnoreCase))
                phrase = talkBoxTarget + ", " + phrase.Trim();
            RemoteTalkSubmit result = RemoteTalkRuntime.Submit(phrase);
            if (result == RemoteTalkSubmit.Refused)
            {
                // A refused phrase stays in the box with the reason under it, so it can be mended.
                talkBoxNotice = RemoteTalkRuntime.LastNotice;
                return;
            }
            CloseRemoteTalkBox();
        }
    }
}
