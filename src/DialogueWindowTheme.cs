/*
 * Builds a complete IMGUI look for a dialogue window from a baseline GUISkin. It copies the skin,
 * draws every background texture pixel by pixel, and exposes the finished GUIStyles and textures
 * as readonly fields for drawing code to use. All of this happens in the constructor, in a fixed
 * order: fonts are looked up first, text styles are created, then fonts are assigned, and then
 * buttons, inputs, bubbles, scrollbar and toggle are restyled on the copied skin. Each helper that
 * makes a texture records it in a private list, so Dispose can destroy those textures together
 * with the skin copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Owns the copied skin and every generated texture. Its styles keep pointing at those textures, so
/// a theme must not be drawn with after Dispose.
/// </summary>
internal sealed class DialogueWindowTheme : IDisposable
{
    internal readonly GUISkin Skin;
    internal readonly Texture2D Shade;
    internal readonly Texture2D Shadow;
    internal readonly Texture2D Frame;
    internal readonly Texture2D Card;
    internal readonly Texture2D Gold;
    internal readonly Texture2D Divider;
    internal readonly Texture2D Track;
    internal readonly Texture2D Health;
    internal readonly Texture2D Stamina;
    internal readonly Texture2D Food;
    internal readonly Texture2D Danger;
    internal readonly Texture2D Warn;
    internal readonly Texture2D Diamond;
    internal readonly Texture2D Glow;
    internal readonly GUIStyle Title;
    internal readonly GUIStyle Eyebrow;
    internal readonly GUIStyle Rune;
    internal readonly GUIStyle Body;
    internal readonly GUIStyle Muted;
    internal readonly GUIStyle Hint;
    internal readonly GUIStyle Value;
    internal readonly GUIStyle Section;
    internal readonly GUIStyle Intro;
    internal readonly GUIStyle Close;
    internal readonly GUIStyle Tab;
    internal readonly GUIStyle SelectedTab;
    internal readonly GUIStyle Input;
    internal readonly GUIStyle Primary;
    internal readonly GUIStyle Choice;
    internal readonly GUIStyle Link;
    internal readonly GUIStyle PlayerBubble;
    internal readonly GUIStyle CompanionBubble;
    internal readonly GUIStyle FrameStyle;
    internal readonly GUIStyle ShadowStyle;
    internal readonly GUIStyle CardStyle;
    internal readonly GUIStyle RoleButtonOpen;
    internal readonly GUIStyle StripStyle;
    internal readonly GUIStyle InsetStyle;
    internal readonly GUIStyle RoleButton;
    internal readonly GUIStyle RoleButtonActive;
    internal readonly GUIStyle SmallButton;
    internal readonly GUIStyle Chip;
    internal readonly GUIStyle SwitchStyle;
    internal readonly GUIStyle Heading;
    internal readonly GUIStyle HeadlineStatus;
    internal readonly GUIStyle Gold14;
    internal readonly GUIStyle TooltipStyle;
    internal readonly GUIStyle SuggestionRow;
    internal readonly GUIStyle SuggestionRowSelected;
    internal readonly GUIStyle StatusLine;
    internal readonly Font HeadingFont;
    internal readonly Font BodyFont;
    /// <summary>
    /// Static, so it holds the font lookup result of the most recent construction only; it stays
    /// empty until a theme is first built.
    /// </summary>
    internal static string FontReport = "";
    /// <summary>
    /// Every texture made by Flat, Panel, Rounded, DiamondTexture and SwitchTexture is added here,
    /// and only this list is destroyed on Dispose.
    /// </summary>
    private readonly List<Texture2D> textures = [];

    internal DialogueWindowTheme(GUISkin baseline)
    {
        // The instantiated copy takes the label, button, textField, toggle, scrollbar and settings
        // changes below, so the baseline skin passed in stays untouched; new styles are still
        // cloned from baseline, not from this copy.
        Skin = UnityEngine.Object.Instantiate(baseline);
        // Fonts are resolved here but applied only later, after the text styles exist, because
        // ApplyFonts reads those style fields.
        ResolveFonts(out HeadingFont, out BodyFont);
        Shade = Flat(new Color(0.02f, 0.014f, 0.009f, 0.46f));
        Shadow = Rounded(new Color(0f, 0f, 0f, 0.55f), 14f);
        // The 64-pixel ornate panel pairs with FrameStyle's 17-pixel border below, so the corner
        // diamonds (reaching 10 pixels in) sit inside the fixed corner slices and are not
        // stretched.
        Frame = Panel(new Color(0.105f, 0.077f, 0.052f, 0.99f), 64, 17, ornate: true);
        // For plain panels the border argument has no effect, because Panel uses it only to limit
        // the ornate corner diamonds.
        Card = Panel(new Color(0.08f, 0.058f, 0.04f, 0.94f), 32, 4, ornate: false);
        FrameStyle = new GUIStyle(baseline.box) { border = new RectOffset(17, 17, 17, 17) };
        FrameStyle.normal.background = Frame;
        // A radius-14 corner on a 32-pixel texture needs a slice border of at least 14; 18 keeps
        // the whole curve out of the stretched middle.
        ShadowStyle = new GUIStyle(baseline.box) { border = new RectOffset(18, 18, 18, 18) };
        ShadowStyle.normal.background = Shadow;
        CardStyle = new GUIStyle(baseline.box)
        {
            border = new RectOffset(6, 6, 6, 6),
            padding = new RectOffset(14, 14, 10, 10),
            margin = new RectOffset(0, 0, 0, 10)
        };
        CardStyle.normal.background = Card;
        StripStyle = new GUIStyle(baseline.box) { border = new RectOffset(8, 8, 8, 8) };
        StripStyle.normal.background = Panel(new Color(0.15f, 0.11f, 0.07f, 0.98f), 32, 7, ornate: false);
        InsetStyle = new GUIStyle(baseline.box) { border = new RectOffset(6, 6, 6, 6) };
        InsetStyle.normal.background = Panel(new Color(0.06f, 0.044f, 0.031f, 0.96f), 32, 5, ornate: false);
        Gold = Flat(new Color(0.8f, 0.64f, 0.34f));
        Divider = Flat(new Color(0.7f, 0.58f, 0.34f, 0.28f));
        Track = Flat(new Color(0.045f, 0.034f, 0.024f));
        Glow = Flat(new Color(1f, 0.86f, 0.5f, 0.1f));
        Health = Flat(new Color(0.58f, 0.76f, 0.34f));
        Stamina = Flat(new Color(0.94f, 0.73f, 0.28f));
        Food = Flat(new Color(0.82f, 0.5f, 0.24f));
        Danger = Flat(new Color(0.83f, 0.26f, 0.2f));
        Warn = Flat(new Color(0.93f, 0.6f, 0.18f));
        Diamond = DiamondTexture(new Color(0.86f, 0.69f, 0.38f));

        Color cream = new Color(0.96f, 0.9f, 0.76f);
        Color muted = new Color(0.76f, 0.69f, 0.56f);
        Color brass = new Color(0.93f, 0.73f, 0.4f);
        Color quiet = new Color(0.74f, 0.68f, 0.55f);
        // Every text style starts from Text with word wrap on; single-line styles such as Title,
        // Value and StatusLine switch it back off after creation.
        Body = Text(baseline.label, 16, cream);
        Muted = Text(baseline.label, 15, muted);
        Hint = Text(baseline.label, 12, quiet);
        Title = Text(baseline.label, 24, cream);
        Title.fontStyle = FontStyle.Bold;
        Title.wordWrap = false;
        Eyebrow = Text(baseline.label, 12, brass);
        Eyebrow.fontStyle = FontStyle.Bold;
        Eyebrow.wordWrap = false;
        Section = Text(baseline.label, 20, brass);
        Section.fontStyle = FontStyle.Bold;
        Section.margin = new RectOffset(0, 0, 5, 8);
        Heading = Text(baseline.label, 17, brass);
        Heading.fontStyle = FontStyle.Bold;
        Heading.wordWrap = false;
        Intro = Text(baseline.label, 25, cream);
        Rune = Text(baseline.label, 40, brass);
        Rune.alignment = TextAnchor.MiddleCenter;
        Value = Text(baseline.label, 14, cream);
        Value.alignment = TextAnchor.UpperRight;
        Value.wordWrap = false;
        HeadlineStatus = Text(baseline.label, 16, cream);
        HeadlineStatus.fontStyle = FontStyle.Bold;
        HeadlineStatus.wordWrap = false;
        StatusLine = Text(baseline.label, 13, muted);
        StatusLine.wordWrap = false;
        StatusLine.clipping = TextClipping.Clip;
        Gold14 = Text(baseline.label, 13, brass);
        Gold14.wordWrap = false;
        // Must run after all thirteen styles it touches are assigned; called earlier, it would hit
        // null fields.
        ApplyFonts(HeadingFont, BodyFont);

        // Replacing the copy's label style makes a plain GUI.Label drawn with this skin use Body's
        // size and colour.
        Skin.label = Body;
        Texture2D buttonNormal = Button(Rounded(
            new Color(0.20f, 0.145f, 0.085f), 5f,
            new Color(0.46f, 0.37f, 0.20f), new Color(0.34f, 0.26f, 0.14f)));
        Texture2D buttonHover = Button(Rounded(
            new Color(0.31f, 0.22f, 0.11f), 5f,
            new Color(0.9f, 0.72f, 0.38f), new Color(0.46f, 0.34f, 0.17f)));
        Texture2D buttonPressed = Button(Rounded(
            new Color(0.13f, 0.095f, 0.058f), 5f,
            new Color(0.95f, 0.78f, 0.42f), new Color(0.13f, 0.095f, 0.058f)));
        Button(Rounded(
            new Color(0.13f, 0.105f, 0.08f), 5f,
            new Color(0.30f, 0.25f, 0.16f), new Color(0.13f, 0.105f, 0.08f)));
        // ButtonStyle leaves the on-states to the baseline clone, so onNormal is set here so that
        // a button shown as switched on draws the pressed face.
        Skin.button = ButtonStyle(baseline.button, buttonNormal, buttonHover, buttonPressed, cream, 15);
        Skin.button.onNormal.background = buttonPressed;
        // Cloned from Skin.button, so Choice and SmallButton inherit the custom faces and the
        // onNormal face set just above.
        Choice = new GUIStyle(Skin.button) { fontSize = 14, padding = new RectOffset(10, 10, 6, 6), margin = new RectOffset(0, 6, 0, 6) };
        SmallButton = new GUIStyle(Skin.button) { fontSize = 14, padding = new RectOffset(4, 4, 2, 2), margin = new RectOffset(0, 4, 0, 0), wordWrap = false };
        // Tabs get their own dim normal face and muted text but share the hover and pressed faces
        // with ordinary buttons.
        Tab = ButtonStyle(baseline.button,
            Button(Rounded(new Color(0.12f, 0.09f, 0.06f, 0.85f), 5f, new Color(0.30f, 0.24f, 0.14f), new Color(0.12f, 0.09f, 0.06f, 0.85f))),
            buttonHover, buttonPressed, muted, 15);
        Tab.wordWrap = false;
        Tab.margin = new RectOffset(0, 0, 0, 0);
        Tab.padding = new RectOffset(6, 6, 6, 6);
        SelectedTab = ButtonStyle(baseline.button,
            Button(Rounded(new Color(0.40f, 0.28f, 0.12f), 5f, new Color(0.95f, 0.76f, 0.40f), new Color(0.56f, 0.40f, 0.18f))),
            buttonHover, buttonPressed, new Color(1f, 0.9f, 0.62f), 15);
        SelectedTab.fontStyle = FontStyle.Bold;
        SelectedTab.margin = new RectOffset(0, 0, 0, 0);

        RoleButton = ButtonStyle(baseline.button, buttonNormal, buttonHover, buttonPressed, cream, 19);
        RoleButton.fontStyle = FontStyle.Bold;
        RoleButton.wordWrap = false;
        RoleButton.margin = new RectOffset(0, 0, 0, 0);
        RoleButton.padding = new RectOffset(8, 8, 6, 6);
        // Cloned before its faces are replaced, so layout settings match RoleButton exactly; the
        // dark text colour stays readable on the light gold faces.
        RoleButtonActive = new GUIStyle(RoleButton);
        Texture2D rolePressed = Button(Rounded(
            new Color(0.62f, 0.44f, 0.16f), 6f,
            new Color(1f, 0.86f, 0.52f), new Color(0.78f, 0.58f, 0.24f)));
        RoleButtonActive.normal.background = rolePressed;
        RoleButtonActive.hover.background = Button(Rounded(
            new Color(0.72f, 0.52f, 0.2f), 6f,
            new Color(1f, 0.92f, 0.62f), new Color(0.84f, 0.64f, 0.28f)));
        RoleButtonActive.active.background = buttonPressed;
        RoleButtonActive.focused.background = rolePressed;
        RoleButtonActive.normal.textColor = RoleButtonActive.hover.textColor =
            RoleButtonActive.active.textColor = RoleButtonActive.focused.textColor = new Color(0.10f, 0.07f, 0.03f);
        // Like the active variant, it keeps RoleButton's layout but uses a darker face with a
        // bright gold rim and pale gold text.
        RoleButtonOpen = new GUIStyle(RoleButton);
        Texture2D roleOpen = Button(Rounded(
            new Color(0.27f, 0.19f, 0.09f), 6f,
            new Color(1f, 0.86f, 0.52f), new Color(0.36f, 0.26f, 0.12f)));
        RoleButtonOpen.normal.background = roleOpen;
        RoleButtonOpen.hover.background = buttonHover;
        RoleButtonOpen.active.background = buttonPressed;
        RoleButtonOpen.focused.background = roleOpen;
        RoleButtonOpen.normal.textColor = RoleButtonOpen.hover.textColor =
            RoleButtonOpen.active.textColor = RoleButtonOpen.focused.textColor = new Color(1f, 0.9f, 0.62f);
        // Built from SmallButton so it keeps the small padding and zero side margins, but with a
        // larger glyph.
        Close = new GUIStyle(SmallButton) { fontSize = 22, wordWrap = false, padding = new RectOffset(0, 0, 0, 3) };

        Primary = ButtonStyle(baseline.button,
            Button(Rounded(new Color(0.76f, 0.58f, 0.27f), 6f, new Color(1f, 0.88f, 0.58f), new Color(0.88f, 0.70f, 0.36f))),
            Button(Rounded(new Color(0.88f, 0.70f, 0.36f), 6f, new Color(1f, 0.94f, 0.68f), new Color(0.96f, 0.80f, 0.46f))),
            buttonPressed, new Color(0.10f, 0.075f, 0.035f), 17);
        Primary.fontStyle = FontStyle.Bold;
        Primary.padding = new RectOffset(10, 10, 3, 3);
        Primary.wordWrap = false;
        Primary.margin = new RectOffset(0, 0, 0, 0);
        // Clones Tab, then gives the normal state a fully transparent 1x1 texture, so a link shows
        // a face only on hover or press.
        Link = new GUIStyle(Tab)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 14,
            padding = new RectOffset(8, 8, 5, 5),
            margin = new RectOffset(0, 0, 0, 4)
        };
        Link.normal.background = Flat(Color.clear);
        Chip = new GUIStyle(Choice) { fontSize = 13, wordWrap = false, padding = new RectOffset(10, 10, 3, 3), margin = new RectOffset(0, 6, 0, 0) };

        // The focused face differs from the normal one only in a slightly lighter fill and a
        // bright brass rim.
        Texture2D inputNormal = Button(Rounded(new Color(0.055f, 0.040f, 0.028f), 5f, new Color(0.40f, 0.32f, 0.18f), new Color(0.055f, 0.040f, 0.028f)));
        Texture2D inputFocused = Button(Rounded(new Color(0.075f, 0.055f, 0.037f), 5f, new Color(0.93f, 0.74f, 0.40f), new Color(0.075f, 0.055f, 0.037f)));
        Input = new GUIStyle(baseline.textField)
        {
            fontSize = 17,
            richText = false,
            padding = new RectOffset(13, 13, 8, 6),
            border = new RectOffset(6, 6, 6, 6),
            alignment = TextAnchor.MiddleLeft
        };
        Input.normal.background = inputNormal;
        Input.normal.textColor = cream;
        Input.focused.background = inputFocused;
        Input.focused.textColor = cream;
        Input.hover.background = inputNormal;
        Input.hover.textColor = cream;
        Input.active.background = inputFocused;
        Input.active.textColor = cream;
        // Assigning the style to the skin copy makes GUI.TextField calls that use this skin pick
        // up the dark input look without passing a style.
        Skin.textField = Input;
        Skin.settings.cursorColor = cream;
        Skin.settings.selectionColor = new Color(0.55f, 0.40f, 0.16f, 0.75f);

        // CompanionBubble's 60-pixel right margin and PlayerBubble's 80-pixel left margin push the
        // two kinds of bubble toward opposite sides of a vertical layout.
        CompanionBubble = new GUIStyle(baseline.box) { padding = new RectOffset(14, 14, 10, 12), margin = new RectOffset(0, 60, 0, 0), border = new RectOffset(6, 6, 6, 6) };
        CompanionBubble.normal.background = Rounded(new Color(0.165f, 0.12f, 0.072f), 6f, new Color(0.4f, 0.31f, 0.17f), new Color(0.165f, 0.12f, 0.072f));
        PlayerBubble = new GUIStyle(CompanionBubble) { margin = new RectOffset(80, 0, 0, 0) };
        PlayerBubble.normal.background = Rounded(new Color(0.26f, 0.185f, 0.09f), 6f, new Color(0.62f, 0.48f, 0.24f), new Color(0.26f, 0.185f, 0.09f));
        Skin.verticalScrollbar.fixedWidth = 9;
        Skin.verticalScrollbar.normal.background = Track;
        Skin.verticalScrollbarThumb.normal.background = Rounded(new Color(0.52f, 0.42f, 0.24f), 3f);
        Skin.verticalScrollbarThumb.hover.background = Rounded(new Color(0.78f, 0.62f, 0.34f), 3f);
        Skin.verticalScrollbarUpButton.fixedHeight = 0f;
        Skin.verticalScrollbarDownButton.fixedHeight = 0f;

        // The texture is 32 pixels wide and the 30-pixel left slice holds the whole drawn box,
        // which spans x 3 to 24. The stretched remainder is the transparent right columns, and the
        // 38-pixel left padding starts the label just past the box. fixedHeight 28 matches the
        // texture height.
        SwitchStyle = new GUIStyle(baseline.toggle)
        {
            fontSize = 15,
            wordWrap = false,
            richText = false,
            alignment = TextAnchor.MiddleLeft,
            fixedHeight = 28f,
            border = new RectOffset(30, 0, 0, 0),
            padding = new RectOffset(38, 4, 2, 2),
            margin = new RectOffset(0, 0, 3, 3),
            overflow = new RectOffset(0, 0, 0, 0)
        };
        Texture2D switchOffNormal = SwitchTexture(on: false, hover: false);
        Texture2D switchOffHover = SwitchTexture(on: false, hover: true);
        Texture2D switchOnNormal = SwitchTexture(on: true, hover: false);
        Texture2D switchOnHover = SwitchTexture(on: true, hover: true);
        // The on-states are used while the toggle's value is true, so the four off textures and
        // four on textures split along that line.
        SwitchStyle.normal.background = switchOffNormal;
        SwitchStyle.hover.background = switchOffHover;
        SwitchStyle.active.background = switchOffHover;
        SwitchStyle.focused.background = switchOffNormal;
        SwitchStyle.onNormal.background = switchOnNormal;
        SwitchStyle.onHover.background = switchOnHover;
        SwitchStyle.onActive.background = switchOnHover;
        SwitchStyle.onFocused.background = switchOnNormal;
        foreach (GUIStyleState state in new[] { SwitchStyle.normal, SwitchStyle.hover, SwitchStyle.active, SwitchStyle.focused,
                     SwitchStyle.onNormal, SwitchStyle.onHover, SwitchStyle.onActive, SwitchStyle.onFocused })
        {
            state.textColor = cream;
        }
        // From here, GUI.Toggle with this skin draws the switch box instead of the baseline
        // checkbox.
        Skin.toggle = SwitchStyle;

        TooltipStyle = new GUIStyle(baseline.box) { border = new RectOffset(6, 6, 6, 6) };
        TooltipStyle.normal.background = Panel(new Color(0.055f, 0.040f, 0.028f, 0.985f), 32, 5, ornate: false);
        SuggestionRow = new GUIStyle(Choice)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 15,
            wordWrap = false,
            margin = new RectOffset(0, 0, 0, 1),
            padding = new RectOffset(12, 8, 3, 3)
        };
        // Cloned from SelectedTab, so the highlighted row keeps the bold pale gold text and strong
        // rim of a selected tab.
        SuggestionRowSelected = new GUIStyle(SelectedTab)
        {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 15,
            wordWrap = false,
            margin = new RectOffset(0, 0, 0, 1),
            padding = new RectOffset(12, 8, 3, 3)
        };
        // The unselected row's normal face becomes the input field face, so the list of
        // suggestions blends with the text box it belongs to.
        SuggestionRow.normal.background = inputNormal;
        SuggestionRow.normal.textColor = cream;
    }

    // Looks up the game's Norse and Averia Serif fonts; styles keep the skin font when none fits.
    private static void ResolveFonts(out Font heading, out Font body)
    {
        // Assigned before the try so that, if the lookup throws, both outputs stay null and the
        // styles keep the skin's font.
        heading = body = null;
        try
        {
            Font norseBold = null, norse = null, averia = null, averiaBold = null;
            // Names are compared in lower case. Norse fonts must match exactly, and Averia Serif
            // fonts match by prefix. A bold Averia match is replaced by each later one, but the
            // first non-bold match is kept.
            foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (font == null || string.IsNullOrEmpty(font.name)) continue;
                string name = font.name.ToLowerInvariant();
                if (name == "norsebold") norseBold = font;
                else if (name == "norse") norse = font;
                else if (name.StartsWith("averiaserif") && name.Contains("bold")) averiaBold = font;
                else if (name.StartsWith("averiaserif") && averia == null) averia = font;
            }
            // Priority runs left to right: for headings NorseBold, then Norse, then bold Averia;
            // for body text regular Averia, then bold Averia.
            heading = FirstWithGlyphs(norseBold, norse, averiaBold);
            body = FirstWithGlyphs(averia, averiaBold);
            // The report names the chosen fonts, or "none (skin font)", and lists every candidate
            // that was found, whether or not it passed the glyph check.
            FontReport = "fonts heading=" + (heading != null ? heading.name : "none (skin font)")
                + " body=" + (body != null ? body.name : "none (skin font)")
                + " found=" + (norseBold != null ? "NorseBold " : "") + (norse != null ? "Norse " : "")
                + (averia != null ? "Averia " : "") + (averiaBold != null ? "AveriaBold" : "");
        }
        catch (Exception exception)
        {
            // Only the exception's type name is kept; both fonts remain null.
            FontReport = "fonts unavailable: " + exception.GetType().Name;
        }
    }

    // A candidate must carry both Cyrillic and Latin letters.
    private static Font FirstWithGlyphs(params Font[] candidates)
    {
        // Candidates are tried in argument order, and the first one passing all four glyph checks
        // wins; null entries are skipped.
        foreach (Font font in candidates)
        {
            try
            {
                // Any exception from HasCharacter just skips that candidate; if none passes, the
                // caller gets null.
                if (font != null && font.HasCharacter('Ж') && font.HasCharacter('я')
                    && font.HasCharacter('A') && font.HasCharacter('z'))
                    return font;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// A null font leaves its whole group on the baseline font. Buttons, the input field and other
    /// styles not listed here never receive either font.
    /// </summary>
    private void ApplyFonts(Font heading, Font body)
    {
        if (body != null)
        {
            foreach (GUIStyle style in new[] { Body, Muted, Hint, Value, StatusLine })
                style.font = body;
        }
        if (heading != null)
        {
            foreach (GUIStyle style in new[] { Title, Eyebrow, Section, Heading, HeadlineStatus, Rune, Intro, Gold14 })
                style.font = heading;
        }
    }

    /// <summary>
    /// Zero padding and a 3/7 vertical margin give stacked labels consistent spacing; rich text is
    /// off, so markup in text is shown literally.
    /// </summary>
    private static GUIStyle Text(GUIStyle baseline, int size, Color color)
    {
        return new GUIStyle(baseline)
        {
            fontSize = size,
            wordWrap = true,
            richText = false,
            alignment = TextAnchor.UpperLeft,
            padding = new RectOffset(),
            margin = new RectOffset(0, 0, 3, 7),
            normal = { textColor = color }
        };
    }

    /// <summary>
    /// Returns the texture it is given, unchanged.
    /// </summary>
    private static Texture2D Button(Texture2D texture)
    {
        return texture;
    }

    /// <summary>
    /// The focused state reuses the hover face, so a keyboard-focused button looks like a hovered
    /// one; on-states are left as cloned from baseline.
    /// </summary>
    private static GUIStyle ButtonStyle(GUIStyle baseline, Texture2D normal, Texture2D hover, Texture2D pressed, Color color, int size)
    {
        return new GUIStyle(baseline)
        {
            fontSize = size,
            richText = false,
            wordWrap = true,
            padding = new RectOffset(13, 13, 10, 10),
            margin = new RectOffset(0, 6, 0, 8),
            border = new RectOffset(7, 7, 7, 7),
            alignment = TextAnchor.MiddleCenter,
            normal = { background = normal, textColor = color },
            hover = { background = hover, textColor = color },
            active = { background = pressed, textColor = color },
            focused = { background = hover, textColor = color }
        };
    }

    /// <summary>
    /// A 1x1 texture stretches to any rect as a solid colour. After Apply with makeNoLongerReadable
    /// the pixel data lives only on the GPU, so it cannot be read or changed later.
    /// </summary>
    private Texture2D Flat(Color color)
    {
        Texture2D texture = new(1, 1, TextureFormat.RGBA32, false);
        texture.SetPixel(0, 0, color);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        textures.Add(texture);
        return texture;
    }

    // A softly varied fill with a dark outer edge; ornate panels add brown, gold and dark
    // rules and a diamond near each corner.
    private Texture2D Panel(Color color, int size, int border, bool ornate)
    {
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[size * size];
        Color gold = new(0.72f, 0.57f, 0.30f, 0.95f);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The two sine terms shift each channel by at most 0.014 (0.008 + 0.006), giving
                // faint streaks; red takes the full shift, green 85 percent and blue 60 percent.
                float drift = Mathf.Sin((x * 1.9f) + Mathf.Sin(y * 0.21f) * 1.3f) * 0.008f
                    + Mathf.Sin(x * 0.53f) * 0.006f;
                Color fill = new(color.r + drift, color.g + (drift * 0.85f), color.b + (drift * 0.6f), color.a);
                // Distance in pixels to the nearest edge; for example, on a 64-pixel panel pixel
                // (3, 40) has inset 3.
                int inset = Math.Min(Math.Min(x, size - 1 - x), Math.Min(y, size - 1 - y));
                // Rows from the edge: 0 dark edge, 1 brown rule (lighter on plain panels),
                // 4 gold rule and 5 dark line on ornate panels.
                if (inset == 0) fill = Color.Lerp(fill, new Color(0.02f, 0.014f, 0.009f, color.a), 0.9f);
                else if (ornate && inset == 1) fill = Color.Lerp(fill, new Color(0.34f, 0.26f, 0.14f, color.a), 0.7f);
                else if (ornate && inset == 4) fill = Color.Lerp(fill, gold, 0.85f);
                else if (!ornate && inset == 1) fill = Color.Lerp(fill, new Color(0.40f, 0.31f, 0.17f, color.a), 0.45f);
                else if (ornate && inset == 5) fill = Color.Lerp(fill, new Color(0f, 0f, 0f, color.a), 0.25f);
                // The diamond is drawn only where inset is below border. On the 17-pixel frame
                // that covers its full reach of inset 4 to 10, while a border of 10 or less would
                // clip it.
                if (ornate && inset < border)
                {
                    // Folding x and y to their distance from the nearest edge mirrors the same
                    // corner pattern into all four corners.
                    int fx = Math.Min(x, size - 1 - x);
                    int fy = Math.Min(y, size - 1 - y);
                    // Small diamond centred seven pixels in from each corner.
                    if (Math.Abs(fx - 7) + Math.Abs(fy - 7) <= 3)
                        fill = Color.Lerp(fill, new Color(0.95f, 0.78f, 0.42f, 1f), Math.Abs(fx - 7) + Math.Abs(fy - 7) <= 1 ? 1f : 0.7f);
                }
                // Unity reads this array left to right and bottom row first, so y = 0 is the
                // bottom edge.
                pixels[(y * size) + x] = fill;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        textures.Add(texture);
        return texture;
    }

    private Texture2D Rounded(Color color, float radius)
    {
        return Rounded(color, radius, color, color);
    }

    private Texture2D Rounded(Color color, float radius, Color borderColor, Color bottomColor)
    {
        const int size = 32;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // dx and dy measure how far the pixel centre lies beyond the inner square from
                // radius to size minus radius, and are 0 inside it. For radius 5, pixel (0,0)
                // gives 4.5 and 4.5 for a distance of 6.36, so its alpha is clamp(5.5 - 6.36) = 0.
                float dx = Mathf.Max(radius - x - 0.5f, x + 0.5f - (size - radius), 0f);
                float dy = Mathf.Max(radius - y - 0.5f, y + 0.5f - (size - radius), 0f);
                float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                Color fill = color;
                // Blend from the bottom color into the fill over the lower part of the texture.
                float vertical = (float)y / (size - 1);
                // With y = 0 at the bottom, the bottom colour shows at the lowest row and fades
                // into the fill by y = 20, where vertical * 1.6 reaches 1.
                fill = Color.Lerp(bottomColor, fill, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(vertical * 1.6f)));
                // Pixels near the curve take the border colour fully. Straight edge pixels blend
                // 60 percent toward it; for example, (2,2) at radius 5 has distance 3.54, above
                // 3.5, so it is fully border.
                if (distance > radius - 1.5f || x == 0 || y == 0 || x == size - 1 || y == size - 1)
                {
                    fill = Color.Lerp(fill, borderColor, distance > radius - 1.5f ? 1f : 0.6f);
                }
                // The alpha falls from 1 to 0 over the last pixel beyond the radius, giving an
                // anti-aliased corner.
                fill.a *= Mathf.Clamp01(radius + 0.5f - distance);
                pixels[(y * size) + x] = fill;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        textures.Add(texture);
        return texture;
    }

    // A soft-edged diamond.
    private Texture2D DiamondTexture(Color color)
    {
        const int size = 16;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Manhattan distance from the texture centre; alpha is full up to 7 and fades to
                // zero at 8. For example, (1,7) gives 7, which is opaque, and (0,7) gives 8, which
                // is clear.
                float arm = Mathf.Abs(x - 7.5f) + Mathf.Abs(y - 7.5f);
                Color fill = color;
                fill.a = Mathf.Clamp01(8f - arm);
                pixels[(y * size) + x] = fill;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        textures.Add(texture);
        return texture;
    }

    private Texture2D SwitchTexture(bool on, bool hover)
    {
        // The box is 22 by 20 pixels, placed 3 pixels from the left and 4 from the bottom, leaving
        // the remaining pixels transparent; hover changes only the rim colour.
        Texture2D texture = new(32, 28, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] pixels = new Color[32 * 28];
        Color border = hover ? new Color(1f, 0.84f, 0.50f) : new Color(0.62f, 0.50f, 0.28f);
        Color fill = on ? new Color(0.78f, 0.58f, 0.24f) : new Color(0.070f, 0.052f, 0.036f);
        for (int y = 0; y < 28; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                Color pixel = new(0f, 0f, 0f, 0f);
                int bx = x - 3;
                int by = y - 4;
                if (bx >= 0 && bx < 22 && by >= 0 && by < 20)
                {
                    bool rim = bx == 0 || bx == 21 || by == 0 || by == 19;
                    pixel = rim ? border : fill;
                    // The four rim corner pixels are made 40 percent opaque to soften the square
                    // corners.
                    if ((bx == 0 || bx == 21) && (by == 0 || by == 19)) pixel.a = 0.4f;
                    // The on-state adds a dark 12 by 10 mark inside the gold fill.
                    if (on && !rim && bx >= 5 && bx <= 16 && by >= 5 && by <= 14)
                        pixel = new Color(0.11f, 0.075f, 0.030f);
                }
                pixels[(y * 32) + x] = pixel;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        textures.Add(texture);
        return texture;
    }

    /// <summary>
    /// Stretches the given texture over rect; the flat textures such as Divider or Gold work as
    /// solid rules of any size.
    /// </summary>
    internal void Line(Rect rect, Texture2D color)
    {
        GUI.DrawTexture(rect, color);
    }

    // A divider line with a diamond at its centre.
    internal void Ornament(Rect rect)
    {
        // A 1-pixel rule runs across the full width at the vertical centre, and the 16-pixel
        // diamond texture is scaled to 12 by 12 and centred on it.
        GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height / 2f, rect.width, 1f), Divider);
        GUI.DrawTexture(new Rect(rect.x + rect.width / 2f - 6, rect.y + rect.height / 2f - 6, 12f, 12f), Diamond);
    }

    public void Dispose()
    {
        // Destroys only the textures recorded by the helpers and the skin copy; the baseline skin
        // handed to the constructor is left alone.
        foreach (Texture2D texture in textures)
        {
            UnityEngine.Object.Destroy(texture);
        }
        textures.Clear();
        UnityEngine.Object.Destroy(Skin);
    }
}
