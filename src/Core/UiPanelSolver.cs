namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>Per-element metrics fed to the solver from renderer-owned real text heights. NaN/0 means unknown: use documented fallbacks.</summary>
    public sealed class UiMetrics
    {
        public float Title;
        public float Eyebrow;
        public float Hint;
        public float Heading;
        public float Headline;
        public float Value;
        public float Gold;
        public float Muted;
        public float SmallButton;
        public float Close;
        public float Tab;
        public float Role;
        public float Input;
        public float Send;

        /// <summary>Upper bound for a measured single line before it is fitted into a layout block.</summary>
        public const float MaximumLine = 120f;

        /// <summary>Clamps a measured line height into a layout block, never below the authored minimum.</summary>
        public static float Fit(float measured, float minimum)
        {
            // One pixel is added to a real measurement: 18 becomes 19. Unknown or invalid values
            // fall back to the minimum.
            float bounded = float.IsNaN(measured) || float.IsInfinity(measured) || measured <= 0f
                ? 0f
                : Math.Min(measured, MaximumLine) + 1f;
            return Math.Max(minimum, bounded);
        }

        /// <summary>
        /// True when no measured height was supplied (every value zero or less), so the documented fallbacks apply.
        /// </summary>
        public bool IsBaseline => Title <= 0f && Eyebrow <= 0f && Hint <= 0f && Heading <= 0f && Headline <= 0f
            && Value <= 0f && Gold <= 0f && Muted <= 0f && SmallButton <= 0f && Close <= 0f
            && Tab <= 0f && Role <= 0f && Input <= 0f && Send <= 0f;

        /// <summary>
        /// All fields are zero, so every Fit call against it returns its authored minimum.
        /// </summary>
        public static readonly UiMetrics Baseline = new UiMetrics();
    }

    /// <summary>
    /// Every element's hard pixel position for one frame. Click tests and rendering read the same plan, so drawn
    /// controls and clickable areas never disagree.
    /// </summary>
    public sealed class UiPanelLayout
    {
        public UiRect Window;

        // — Header —
        public UiRect Header;
        public UiRect DragHandle;
        public UiRect HeaderTitle;
        public UiRect Close;
        public UiRect ScaleDown;
        public UiRect ScaleUp;
        public float HeaderEyebrowY;
        public float HeaderEyebrowHeight;
        public float HeaderKeysY;
        public float HeaderKeysHeight;

        // — Status: identity | three bars | activity —
        public UiRect Status;
        public UiRect StatusIdentity;
        public UiRect StatusBars;
        public UiRect StatusActivity;
        public UiRect IdentityEyebrow;
        public UiRect IdentityName;
        public UiRect IdentityPack;
        public UiRect IdentityIcons;
        public UiRect[] BarRows = new UiRect[0];
        public UiRect ActivityEyebrow;
        public UiRect ActivityHeadline;
        public UiRect ActivityText;

        // — Selections / content —
        public UiRect Roles;
        public UiRect[] RoleButtons = new UiRect[0];
        public UiRect TabBar;
        public UiRect[] Tabs = new UiRect[0];
        public UiRect Content;

        // — Conversation —
        public UiRect Input;
        public UiRect InputField;
        public UiRect InputSend;

        public bool Compact;

        /// <summary>True when tabs were squeezed below the minimum width and panels should keep their short tab name.</summary>
        public bool TabsNeedShortLabels;
        public float Scale;
        public float LogicalWidth;
        public float LogicalHeight;

        /// <summary>Named rectangles of the main regions.</summary>
        public IEnumerable<KeyValuePair<string, UiRect>> Regions()
        {
            yield return new KeyValuePair<string, UiRect>("header", Header);
            yield return new KeyValuePair<string, UiRect>("status", Status);
            yield return new KeyValuePair<string, UiRect>("roles", Roles);
            yield return new KeyValuePair<string, UiRect>("tabs", TabBar);
            yield return new KeyValuePair<string, UiRect>("content", Content);
            yield return new KeyValuePair<string, UiRect>("input", Input);
        }
    }

    /// <summary>
    /// Pure, engine-free construction of the companion window for any logical screen size. It never rejects a screen:
    /// the result always fits in its logical coordinate system, with tab fitting and window compaction.
    /// </summary>
    public static class UiPanelSolver
    {
        public const float Pad = 14f;
        public const float Gap = 8f;
        public const float TabGap = 6f;
        public const float HeaderHeight = 34f;
        public const float StatusHeight = 102f;

        /// <summary>Status height in the compact layout.</summary>
        public const float StatusHeightCompact = 98f;
        public const float RolesHeight = 52f;
        public const float RolesHeightCompact = 42f;
        public const float TabHeight = 34f;
        public const float InputHeight = 46f;

        /// <summary>Below this available window height the presentation above the input compacts.</summary>
        public const float CompactBelowHeight = 560f;

        /// <summary>Intended minimum height of a tab's content between the tab strip and the conversation input.</summary>
        public const float MinimumContentHeight = 120f;

        /// <summary>Minimum comfortable width of a single tab; narrower tabs use short labels.</summary>
        public const float MinTabWidth = 84f;

        /// <summary>Widest a single tab grows.</summary>
        public const float MaximumTabWidth = 176f;

        public const int RoleCount = 4;

        /// <param name="fractionX">Horizontal placement fraction 0=left .. 1=right of the movable area; NaN centres.</param>
        /// <param name="fractionY">Vertical placement fraction 0=top .. 1=bottom; NaN centres. Resizes keep the fraction stable.</param>
        public static UiPanelLayout Solve(int screenWidth, int screenHeight, float scale, int tabCount, float fractionX = float.NaN, float fractionY = float.NaN, UiMetrics metrics = null)
        {
            UiMetrics m = metrics ?? UiMetrics.Baseline;
            if (screenWidth <= 0 || screenHeight <= 0)
            {
                // Only a non-positive size is replaced, with at least 320x240; a valid small size
                // is left as it is.
                screenWidth = Math.Max(screenWidth, 320);
                screenHeight = Math.Max(screenHeight, 240);
            }

            // The negated comparison also catches NaN.
            if (!(scale > 0f) || float.IsInfinity(scale))
            {
                scale = 1f;
            }

            tabCount = Math.Max(1, Math.Min(tabCount, 12));
            UiPanelLayout layout = new UiPanelLayout { Scale = scale, LogicalWidth = screenWidth / scale, LogicalHeight = screenHeight / scale };

            // Desired design size, bounded by the screen and never below the minimum window width.
            float margin = UiScaleRules.ScreenMargin;
            float desiredWidth = Math.Min(UiScaleRules.DesignWidth, layout.LogicalWidth - 2f * margin);
            float desiredHeight = Math.Min(UiScaleRules.DesignHeight, layout.LogicalHeight - 2f * margin);
            float minimumWidth = Math.Min(UiScaleRules.MinimumWindowWidth, layout.LogicalWidth);
            // The minimum width overrides the margin. At a logical width of 600, the desired 584
            // is raised to 600 and the window spans the whole screen.
            desiredWidth = Math.Max(Math.Min(desiredWidth, layout.LogicalWidth), minimumWidth);

            // Compact when the available height is below the threshold; decided before any vertical element is sized.
            layout.Compact = desiredHeight < CompactBelowHeight;
            bool compact = layout.Compact;

            float innerWidth = desiredWidth - 2f * Pad;

            float headerTitleHeight = UiMetrics.Fit(m.Title, 32f);
            float smallButtonHeight = Math.Max(30f, Math.Max(UiMetrics.Fit(m.SmallButton, 0f), UiMetrics.Fit(m.Close, 0f)));
            // The header fits the title plus 2 and the buttons plus 4, and is never below 34.
            float headerHeight = Math.Max(HeaderHeight, Math.Max(headerTitleHeight + 2f, smallButtonHeight + 4f));

            float identityEyebrow = UiMetrics.Fit(m.Eyebrow, 16f);
            float identityName = UiMetrics.Fit(m.Heading, 24f);
            float identityPack = UiMetrics.Fit(m.Hint, 16f);
            float iconStrip = compact ? 0f : 26f;
            float identityBlock = identityEyebrow + identityName + identityPack + 2f + iconStrip;

            float barLine = UiMetrics.Fit(Math.Max(m.Hint, m.Value), 18f) + 8f;
            float barRowGap = compact ? 3f : 5f;
            float barsBlock = 2f + 3f * barLine + 2f * barRowGap;

            float activityEyebrow = UiMetrics.Fit(Math.Max(m.Eyebrow, m.Gold), 16f);
            float activityHeadline = UiMetrics.Fit(m.Headline, 22f);

            // The roomy layout gives the activity text about two lines; the compact one a single line.
            float activityText = compact ? 20f : Math.Max(44f, 2f * UiMetrics.Fit(m.Muted, 20f) + 4f);
            float activityBlock = activityEyebrow + activityHeadline + 2f + activityText;

            // The tallest status column gets 12 extra pixels, which is the 6-pixel inset above and
            // below used for the columns.
            float statusHeight = Math.Max(compact ? StatusHeightCompact : StatusHeight, Math.Max(identityBlock, Math.Max(barsBlock, activityBlock)) + 12f);

            float rolesHeight = Math.Max(compact ? RolesHeightCompact : RolesHeight, UiMetrics.Fit(m.Role, 0f));
            float tabHeight = Math.Max(TabHeight, UiMetrics.Fit(m.Tab, 0f));
            float inputHeight = Math.Max(34f, Math.Max(UiMetrics.Fit(m.Input, 0f), UiMetrics.Fit(m.Send, 0f)));
            float inputStrip = inputHeight + 12f;

            // This is the baseline vertical stack. The window grows only by how much the measured
            // stack exceeds it. With baseline metrics both sums are 336, so the desired height
            // stands.
            float roomyHeaderHeight = 56f;
            float roomyElements = roomyHeaderHeight + (compact ? StatusHeightCompact : StatusHeight) + Gap
                + (compact ? RolesHeightCompact : RolesHeight) + Gap + 34f + Gap + Gap + InputHeight + Pad;
            float measuredHeight = Pad + headerHeight + Gap + statusHeight + Gap + rolesHeight + Gap + tabHeight + Gap + Gap + inputStrip + Pad;
            float windowHeight = Math.Min(desiredHeight + Math.Max(0f, measuredHeight - roomyElements), layout.LogicalHeight - 2f * margin);
            // The lower bound is applied last, so a 460-pixel minimum wins over the margin when
            // the screen allows it.
            windowHeight = Math.Max(Math.Min(windowHeight, layout.LogicalHeight), Math.Min(UiScaleRules.MinimumWindowHeight, layout.LogicalHeight));

            // Only the window is in screen coordinates. Every rectangle below is relative to the
            // window origin.
            layout.Window = new UiRect(PlaceAxis(layout.LogicalWidth, desiredWidth, fractionX), PlaceAxis(layout.LogicalHeight, windowHeight, fractionY), desiredWidth, windowHeight);

            // — Surface stack inside the window —
            float cursor = Pad;
            layout.Header = new UiRect(Pad, cursor, innerWidth, headerHeight);

            float controlY = cursor + (headerHeight - smallButtonHeight) / 2f;
            // Placed right to left: close, scale up, then scale down, 4 pixels apart, all
            // vertically centred in the header.
            layout.Close = new UiRect(layout.Header.Right - smallButtonHeight, controlY, smallButtonHeight, smallButtonHeight);
            float scaleButtonWidth = Math.Max(smallButtonHeight, 38f);
            layout.ScaleUp = new UiRect(layout.Close.X - 4f - scaleButtonWidth, controlY, scaleButtonWidth, smallButtonHeight);
            layout.ScaleDown = new UiRect(layout.ScaleUp.X - 4f - scaleButtonWidth, controlY, scaleButtonWidth, smallButtonHeight);
            // The drag area ends 8 pixels before the scale buttons and collapses to zero width
            // rather than going negative.
            layout.DragHandle = new UiRect(layout.Header.X, cursor, Math.Max(0f, layout.ScaleDown.X - 8f - layout.Header.X), headerHeight);

            layout.HeaderTitle = new UiRect(layout.DragHandle.X + 22f, cursor + (headerHeight - headerTitleHeight) / 2f,
                Math.Min(Math.Max(0f, layout.DragHandle.Width - 22f), Math.Min(innerWidth * 0.34f, 300f)), headerTitleHeight);
            layout.HeaderEyebrowHeight = identityEyebrow;
            layout.HeaderEyebrowY = cursor + (headerHeight - identityEyebrow) / 2f;
            layout.HeaderKeysHeight = identityPack;
            layout.HeaderKeysY = cursor + (headerHeight - identityPack) / 2f;
            cursor += headerHeight + Gap;

            // Identity | bars | activity.
            layout.Status = new UiRect(Pad, cursor, innerWidth, statusHeight);
            // Inner widths under 700 use narrower identity and bar columns.
            float columnContent = innerWidth < 700f ? 150f : 200f;
            float barsWidth = innerWidth < 700f ? 190f : 250f;
            // Status columns start at 22, which is Pad plus 8, and are inset 6 pixels vertically.
            layout.StatusIdentity = new UiRect(22f, cursor + 6f, columnContent, statusHeight - 12f);
            layout.StatusBars = new UiRect(layout.StatusIdentity.Right + 8f, cursor + 6f, barsWidth, statusHeight - 12f);
            // Activity takes the remaining width up to 8 pixels before the inner right edge, or
            // zero when the fixed columns use it all.
            layout.StatusActivity = new UiRect(layout.StatusBars.Right + 8f, cursor + 6f, Math.Max(0f, Pad + innerWidth - 8f - layout.StatusBars.Right - 8f), statusHeight - 12f);

            UiRect identity = layout.StatusIdentity;
            layout.IdentityEyebrow = new UiRect(identity.X, identity.Y, identity.Width, identityEyebrow);
            layout.IdentityName = new UiRect(identity.X, identity.Y + identityEyebrow, identity.Width, identityName);
            layout.IdentityPack = new UiRect(identity.X, identity.Y + identityEyebrow + identityName, identity.Width, identityPack);
            layout.IdentityIcons = new UiRect(identity.X, identity.Y + identityEyebrow + identityName + identityPack + 2f, identity.Width, iconStrip);

            layout.BarRows = new UiRect[3];
            for (int row = 0; row < 3; row++)
            {
                layout.BarRows[row] = new UiRect(layout.StatusBars.X, layout.StatusBars.Y + 2f + row * (barLine + barRowGap), barsWidth, barLine);
            }

            UiRect activity = layout.StatusActivity;
            layout.ActivityEyebrow = new UiRect(activity.X, activity.Y, activity.Width, activityEyebrow);
            layout.ActivityHeadline = new UiRect(activity.X, activity.Y + activityEyebrow, activity.Width, activityHeadline);
            // The activity text fills down to the column bottom, so extra status height goes to
            // it.
            layout.ActivityText = new UiRect(activity.X, activity.Y + activityEyebrow + activityHeadline + 2f, activity.Width, Math.Max(0f, activity.Bottom - (activity.Y + activityEyebrow + activityHeadline + 2f)));
            cursor += statusHeight + Gap;

            // Four role selections.
            layout.Roles = new UiRect(Pad, cursor, innerWidth, rolesHeight);
            // Four buttons share the inner width with three gaps. The literal 8 below equals Gap.
            float roleWidth = (innerWidth - 3f * Gap) / RoleCount;
            layout.RoleButtons = new UiRect[RoleCount];
            for (int i = 0; i < RoleCount; i++)
            {
                layout.RoleButtons[i] = new UiRect(Pad + i * (roleWidth + 8f), cursor, roleWidth, rolesHeight);
            }

            cursor += rolesHeight + Gap;

            // Tab strip spanning the inner width.
            layout.TabBar = new UiRect(Pad, cursor, innerWidth, tabHeight);
            layout.Tabs = TabStrip(layout.TabBar, tabCount, out bool shortLabels);
            layout.TabsNeedShortLabels = shortLabels;
            cursor += tabHeight + Gap;

            // Fixed conversation input at the bottom.
            float contentBottom = windowHeight - Pad - inputStrip;
            layout.Input = new UiRect(Pad, contentBottom, innerWidth, inputStrip);
            // Send is a fixed 128 wide on the right. The field takes the rest, less one gap.
            layout.InputSend = new UiRect(layout.Input.Right - 128f, contentBottom + 6f, 128f, inputHeight);
            layout.InputField = new UiRect(Pad, contentBottom + 6f, layout.InputSend.X - Gap - Pad, inputHeight);

            // Content height is zero rather than negative when the stack above reaches the input.
            layout.Content = new UiRect(Pad, cursor, innerWidth, Math.Max(0f, contentBottom - Gap - cursor));
            return layout;
        }

        /// <summary>Places a window axis inside the slack between visible content and screen edges from a 0..1 fraction of that slack.</summary>
        private static float PlaceAxis(float logicalLength, float length, float fraction)
        {
            float slack = Math.Max(0f, logicalLength - length);
            float pos = float.IsNaN(fraction) || float.IsInfinity(fraction) ? 0.5f : Math.Max(0f, Math.Min(1f, fraction));
            // The offset is a share of the free space. A logical width of 1920, a window of 980
            // and a fraction of 0.25 give 235. With no free space the window sits at 0.
            return Math.Max(0f, Math.Min(slack, slack * pos));
        }

        /// <summary>The 0..1 fraction of the available slack that a window edge at the given position represents.</summary>
        public static float FractionFor(float logicalLength, float length, float position)
        {
            float slack = logicalLength - length;
            // This is the inverse of PlaceAxis. Slack of half a pixel or less reports the centre
            // so the stored fraction stays finite.
            return slack > 0.5f ? Math.Max(0f, Math.Min(1f, position / slack)) : 0.5f;
        }

        /// <summary>
        /// Tab rectangles for a strip that shares the bar width, up to the maximum tab width, in one row.
        /// <paramref name="needShortLabels"/> reports whether tabs fell below the minimum comfortable width.
        /// </summary>
        public static UiRect[] TabStrip(UiRect bar, int count, out bool needShortLabels)
        {
            count = Math.Max(1, count);
            float preferredWidth = (bar.Width - TabGap * (count - 1)) / count;
            // Short labels depend on the unclamped width. Six tabs on a 952-wide bar get (952 -
            // 30) / 6 ≈ 153.7 each, so full labels are used.
            needShortLabels = preferredWidth < MinTabWidth;
            // Widths are capped at 176, so few tabs leave the strip's right side empty: three tabs
            // on 952 use 540.
            float tabWidth = Math.Min(MaximumTabWidth, Math.Max(1f, preferredWidth));

            UiRect[] tabs = new UiRect[count];
            float used = tabWidth * count + TabGap * (count - 1);
            for (int i = 0; i < count; i++)
            {
                tabs[i] = new UiRect(bar.X + i * (tabWidth + TabGap), bar.Y, tabWidth, bar.Height);
            }

            if (used <= bar.Width + 0.001f)
            {
                return tabs;
            }

            // The strip does not fit: share the width equally.
            return FitTabs(bar, count);
        }

        private static UiRect[] FitTabs(UiRect bar, int count)
        {
            float perRow = Math.Max(1f, (bar.Width - TabGap * (count - 1)) / count);
            UiRect[] tabs = new UiRect[count];
            for (int i = 0; i < count; i++)
            {
                tabs[i] = new UiRect(bar.X + i * (perRow + TabGap), bar.Y, perRow, bar.Height);
            }

            return tabs;
        }

        /// <summary>
        /// Equal-width grid of cells within <paramref name="area"/>, at least the minimum cell width wide, filling the available
        /// width left to right and top to bottom. Rows are exactly <paramref name="columns"/> wide.
        /// </summary>
        public static UiRect[] Grid(UiRect area, int itemCount, float minCellWidth, float cellHeight, float gap, out int columns, out float usedHeight)
        {
            itemCount = Math.Max(0, itemCount);
            minCellWidth = Math.Max(24f, minCellWidth);
            gap = Math.Max(0f, gap);
            // Columns are as many minimum-width cells as fit with gaps, but never more than there
            // are items. Width 300, minimum 90 and gap 10 give floor(310 / 100) = 3 columns.
            columns = Math.Max(1, (int)Math.Floor((area.Width + gap) / (minCellWidth + gap)));
            columns = Math.Min(columns, Math.Max(1, itemCount));

            // Cells stretch to fill the row: (300 - 20) / 3 ≈ 93.3 wide.
            float cellWidth = (area.Width - gap * (columns - 1)) / columns;
            UiRect[] cells = new UiRect[itemCount];
            for (int i = 0; i < itemCount; i++)
            {
                int row = i / columns;
                int column = i % columns;
                cells[i] = new UiRect(area.X + column * (cellWidth + gap), area.Y + row * (cellHeight + gap), cellWidth, cellHeight);
            }

            int rows = itemCount == 0 ? 0 : (itemCount + columns - 1) / columns;
            // There is no trailing gap: 5 items in 3 columns with height 40 and gap 10 use 2 * 40
            // + 10 = 90.
            usedHeight = rows == 0 ? 0f : rows * cellHeight + (rows - 1) * gap;
            return cells;
        }

        /// <summary>Splits a region into two columns with a fixed first width; falls back to two stacked halves when too narrow.</summary>
        public static UiRect[] Columns(UiRect area, float firstWidth, float gap, float minSecond)
        {
            if (area.Width < firstWidth + gap + minSecond)
            {
                // When stacked, each half loses half a gap so the pair spans the full height with
                // one gap between.
                return new[]
                {
                    new UiRect(area.X, area.Y, area.Width, area.Height / 2f - gap / 2f),
                    new UiRect(area.X, area.Y + area.Height / 2f + gap / 2f, area.Width, area.Height / 2f - gap / 2f)
                };
            }

            return new[]
            {
                new UiRect(area.X, area.Y, firstWidth, area.Height),
                new UiRect(area.X + firstWidth + gap, area.Y, area.Width - firstWidth - gap, area.Height)
            };
        }

        /// <summary>Clamps a logical window rectangle so it stays visible on the logical screen.</summary>
        public static UiRect ClampWindow(UiRect window, float logicalWidth, float logicalHeight)
        {
            // A window larger than the screen is pinned to the top-left edge.
            float x = Math.Max(0f, Math.Min(window.X, Math.Max(0f, logicalWidth - window.Width)));
            float y = Math.Max(0f, Math.Min(window.Y, Math.Max(0f, logicalHeight - window.Height)));
            return new UiRect(x, y, window.Width, window.Height);
        }
    }
}
