/*
 * Gives the UI code one place to reach the shared theme, metrics, texts, window scale and text
 * fitting held by Plugin, and helps draw scaled IMGUI windows. BeginScaled saves the current GUI
 * state into a GuiScope, applies the scale, depth and theme skin, and reports the screen size in
 * scaled units; disposing the scope restores the saved state, so drawing done between the two sees
 * the scaled state.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CompanionUi
    {
        internal static DialogueWindowTheme Theme => Plugin.SharedTheme();
        internal static UiMetrics Metrics => Plugin.SharedMetrics();
        internal static string Text(string key) => Plugin.UiShell(key);
        internal static string Text(string key, params object[] args) => Plugin.UiShellF(key, args);
        internal static float WindowScale => Plugin.SharedWindowScale();
        /// <summary>
        /// Derived from the current screen height on every read, independently of WindowScale.
        /// </summary>
        internal static float OverlayScale => UiHudRules.Scale(Screen.height);
        internal static string Fit(string site, string text, float width, GUIStyle style) => Plugin.SharedFit(site, text, width, style);

        internal readonly struct GuiScope : IDisposable
        {
            readonly Matrix4x4 matrix; readonly GUISkin skin; readonly Color color; readonly bool enabled; readonly int depth;
            internal GuiScope(Matrix4x4 matrix, GUISkin skin, Color color, bool enabled, int depth)
            { this.matrix = matrix; this.skin = skin; this.color = color; this.enabled = enabled; this.depth = depth; }
            /// <summary>
            /// Writes back all five saved values; the GUI properties are global, so without this,
            /// later IMGUI drawing would stay scaled and skinned.
            /// </summary>
            public void Dispose() { GUI.matrix = matrix; GUI.skin = skin; GUI.color = color; GUI.enabled = enabled; GUI.depth = depth; }
        }
        internal static GuiScope BeginScaled(float scale, int depth, out float logicalWidth, out float logicalHeight)
        {
            var state = new GuiScope(GUI.matrix, GUI.skin, GUI.color, GUI.enabled, GUI.depth);
            // Scales of 0.05 or less, and NaN, fall back to 1, so the matrix never collapses or
            // flips.
            scale = scale > 0.05f ? scale : 1f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.depth = depth; GUI.color = Color.white; GUI.enabled = true;
            DialogueWindowTheme theme = Theme; if (theme != null) GUI.skin = theme.Skin;
            // With a 1920×1080 screen and a scale of 1.5, the logical size is 1280×720, the area
            // available in scaled coordinates.
            logicalWidth = Screen.width / scale; logicalHeight = Screen.height / scale;
            return state;
        }

        internal static void Frame(DialogueWindowTheme theme, Rect rect)
        {
            // The shadow box is drawn first, 6 to the left, 2 lower, 14 wider and 16 taller than
            // the frame, so the frame covers most of it.
            GUI.Box(new Rect(rect.x - 6f, rect.y + 2f, rect.width + 14f, rect.height + 16f), GUIContent.none, theme.ShadowStyle);
            GUI.Box(rect, GUIContent.none, theme.FrameStyle);
        }

        /// <summary>Draws the theme's own ornaments around the given rectangle.</summary>
        internal static void Ornament(DialogueWindowTheme theme, Rect rect) => theme.Ornament(rect);
    }

    /// <summary>Dialogue-map panel extension seam: draw actions appended here are
    /// drawn with the current theme.</summary>
    internal static class CompanionUiExtensions
    {
        internal static readonly System.Collections.Generic.List<System.Action<DialogueWindowTheme>> MapTab =
            new System.Collections.Generic.List<System.Action<DialogueWindowTheme>>();
    }
}
