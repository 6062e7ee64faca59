/*
 * Runs a radial command wheel for the companion shown on the HUD, opened by holding the
 * point-command key or the Use key. Each tick, TickPointCommand packs keys, focus and player and
 * companion state into a WheelInput, lets the wheel state machine advance, and then acts on the
 * step it returns. Opening stores a camera raycast aim and its classification in fields.
 * DrawPointWheel reads those fields, and FinishPointWheel and RouteWheel use them to turn a tap,
 * the centre disc or a chip into a runtime command behind gate and availability checks.
 * ClosePointWheelState then clears them.
 */
using System;
using System.Linq;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The finally clears the remote-pointer flag even when ClosePanel throws, so a disabled
        /// object never leaves the wheel thinking a remote pointer is live.
        /// </summary>
        private void OnDisable()
        {
            try { if (Panel != null) ClosePanel(); }
            finally { remotePointerActive = false; }   // an object disabling clears no native state, so the wheel must not survive it
        }

        /// <summary>
        /// Teardown sits in the finally, so a ClosePanel that throws still lets the modules shut
        /// down and the patches come off.
        /// </summary>
        private void OnDestroy()
        {
            try { if (Panel != null) ClosePanel(); }
            finally
            {
                remotePointerActive = false;   // the plugin object is destroyed outside OnDisable, so the flag is cleared here too
                LanguageModuleHost.Shutdown();   // the language module must not outlive the game
                FishingSettings.Shutdown();
                talkTheme?.Dispose();   // release the dialogue box textures before the plugin goes away
                // Removes only the patches applied through this plugin's Harmony instance; if it
                // was never created, the null-conditional skips it.
                harmony?.UnpatchSelf();
            }
        }

        /// <summary>
        /// One wheel tick. It opens a deferred panel, pumps pending commands, checks whether the
        /// wheel may run, builds the input snapshot, advances the state machine, and handles open
        /// and close in that order.
        /// </summary>
        private void TickPointCommand()
        {
            // A talk panel queued while Use was held opens only after Use is released; the field
            // is nulled so the panel opens once.
            if (PanelOnRelease != null && !UseHeld()) { OpenPanel(PanelOnRelease); PanelOnRelease = null; }
            // Pending commands are pumped before the enabled check, so they keep progressing while
            // the wheel is disabled or the remote talk box is open.
            PointCommandRuntime.PumpPending();
            // While disabled or covered by the remote talk box, the wheel is aborted with no
            // action on every tick and no input is read.
            if (!PointCommandSettings.Enabled || RemoteTalkBoxOpen) { AbortPointWheel(WheelExit.Disabled); return; }
            // Attaches the drawing component once, reusing one already on the object.
            if (wheelGui == null) wheelGui = gameObject.GetComponent<PointWheelGui>() ?? gameObject.AddComponent<PointWheelGui>();

            // Interact counts as held when it was stamped within the last 0.25 s of unscaled time:
            // a stamp at 10.0 is held at 10.2 and not at 10.3.
            bool interactHeld = Time.unscaledTime - PointInteractHoldAt < 0.25f;
            // The source latches to interact only while the wheel is fully closed and not waiting
            // for a release, so a wheel in progress keeps tracking the key it started with.
            if (!wheelFromInteract && interactHeld && wheel.Phase == WheelPhase.Closed && !wheel.AwaitingRelease) wheelFromInteract = true;
            // Once latched to interact, holding is read from the Use buttons; otherwise it is read
            // from the configured key.
            bool keyHeld = wheelFromInteract ? UseHeld()
                         : Input.GetKey(PointCommandSettings.Key);
            // With nothing held and the wheel idle, the latch resets and the tick ends before any
            // snapshot or raycast.
            if (!keyHeld && wheel.Phase == WheelPhase.Closed && !wheel.AwaitingRelease) { wheelFromInteract = false; return; }

            Player player = Player.m_localPlayer;
            CompanionHumanoid body = hudCompanion;
            // A companion that cannot be viewed remotely counts as absent, which later sets
            // NpcGone on an open wheel.
            if (body != null && !body.CanViewRemotely()) body = null;
            bool dialogueOpen = Panel != null;

            // Blocked is true with no player, with no native HUD, or when a remote pointer is
            // active while this wheel is not open (&& binds before ||). Click and Hover are read
            // only while Open, so WheelHoverNow changes the selection only then. NpcTooFar trips
            // past 70 units of distance.
            WheelInput input = new WheelInput
            {
                Now = Time.unscaledTimeAsDouble,
                KeyHeld = keyHeld,
                // Escape or the right mouse button cancels.
                Escape = Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1),
                Click = wheel.Phase == WheelPhase.Open && (Input.GetMouseButtonDown(0)
                        || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                        || Input.GetKeyDown(KeyCode.JoystickButton0)),   // A / cross confirms, like every other game menu
                FocusLost = !Application.isFocused,
                Blocked = player == null || !NativeHudAvailable() || remotePointerActive && !pointWheelOpen,
                DialogueOpen = dialogueOpen,
                PlayerDead = player == null || player.IsDead(),
                NpcGone = wheel.Phase != WheelPhase.Closed && body == null,
                NpcTooFar = body != null && player != null
                    && Vector3.Distance(body.transform.position, player.transform.position) > 70f,
                Hover = wheel.Phase == WheelPhase.Open ? WheelHoverNow() : WheelHit.Outside
            };

            // The step starts as default, so if the guarded update never assigns it, Opened and
            // Closed both stay false.
            WheelStep step = default;
            // A false result from Guarded is handled as an exception exit: the wheel closes and
            // nothing is executed.
            if (!wheel.Guarded(() => { step = wheel.Update(in input); }))
            {
                AbortPointWheel(WheelExit.Exception);
                return;
            }
            // Opened is handled before Closed, so the captured aim exists for any close that
            // follows in the same tick.
            if (step.Opened) OpenPointWheel(body, player);
            if (step.Closed)
            {
                // The flags drop before the action runs, so a FinishPointWheel that fails cannot
                // leave the wheel marked open.
                pointWheelOpen = false;
                wheelFromInteract = false;
                // A tap acts even without a focused body; the other exits need one.
                if (player != null && (body != null || step.Exit == WheelExit.Tap)) wheel.Guarded(() => FinishPointWheel(step, body, player));
                // Runs after FinishPointWheel because that method reads wheelAim; clearing first
                // would turn every centre choice into a refusal.
                ClosePointWheelState();
            }
        }

        // Called from a safety path: close the wheel with NO action (release is the consent; an
        // uncertain body state must not be acted on). Idempotent.
        internal void AbortPointWheel(WheelExit reason)
        {
            // Closes with an empty hit, so no chip or centre counts as chosen.
            wheel.Close(reason, default(WheelHit));
            pointWheelOpen = false;
            wheelFromInteract = false;
            ClosePointWheelState();
        }

        // Whether the "Use" key (keyboard or gamepad) is held.
        private static bool UseHeld()
        {
            // Any exception from ZInput reads as not held.
            try { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); } catch (Exception) { return false; }
        }

        /// <summary>
        /// A tap does a fresh raycast at release time. Without a camera the aim stays null and is
        /// still passed to ExecuteFor.
        /// </summary>
        private void ExecuteContextTap(CompanionHumanoid body, Player player)
        {
            PointAim aim = null;
            GameCamera camera = GameCamera.instance;
            if (camera != null) PointCommandAim.TryRaycast(
                camera.transform.position, camera.transform.forward,
                PointCommandSettings.MaxDistance, player, out aim);
            PointCommandRuntime.ExecuteFor(body, player, aim);
        }

        // The hold prompt: names what releasing right now would do (button reads stay on Update).
        private static void ShowPointHint(CompanionHumanoid body, Player player)
        {
            // Every failure is swallowed, so the hint can never break the caller.
            try
            {
                GameCamera camera = GameCamera.instance;
                if (camera == null || Chat.instance == null) return;
                PointAim aim;
                PointCommandAim.TryRaycast(camera.transform.position, camera.transform.forward,
                    PointCommandSettings.MaxDistance, player, out aim);
                string line = PointCommandRuntime.DescribeHint(aim);
                // An empty description falls back to the refusal text with the range rounded to
                // whole units, for example 30.4 shown as "30".
                if (line.Length == 0) line = PointCommandRuntime.T("pointcmd.refuse.nothing",
                    PointCommandSettings.MaxDistance.ToString("0"));
                Chat.instance.SetNpcText(body.gameObject, Vector3.up * 2.1f, 20f, 0.6f, "",
                    PointCommandRuntime.T("pointcmd.hint.hold", PointCommandSettings.KeyName, line), false);
            }
            catch (Exception) { }
        }

        // Legibility scales gently with the screen — never below 80% on a 1080p+ display.
        internal static float WheelScale { get { return Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.2f); } }

        // The geometry scaled for the current screen: rings and chips share one factor, so the disc
        // stays exactly where hit-testing believes it is.
        private static WheelGeometry ScaledGeometry()
        {
            WheelGeometry g = WheelGeometry.Default;
            // Screen height 720 gives 0.667, clamped to 0.8; 1440 gives 1.333, clamped to 1.2;
            // 1080 gives exactly 1.
            float s = WheelScale;
            return new WheelGeometry(g.Centre * s, g.StancesEnd * s, g.OrdersEnd * s, g.WorkEnd * s);
        }

        // Reads the game facts the wheel shows; a failure leaves the defaults.
        private static WheelFacts ReadWheelFacts(CompanionHumanoid body)
        {
            // With no body the defaults come back. On an exception, the fields assigned before the
            // throw are kept and the rest keep their defaults.
            WheelFacts facts = new WheelFacts();
            if (body == null) return facts;
            try
            {
                facts.MapMarkersOn = MapMarkerSettings.Enabled;
                facts.FarTripsGranted = ActiveWorldRights.Granted(body);
                facts.FarTripsConfigEnabled = ActiveWorldConfig.Settings.Enabled;
                // Sleep is shown only when the setting is on and the body has a BedSleep
                // component.
                facts.SleepFeatureOn = BedSleepSettings.Enabled && body.BedSleep != null;
                facts.HaulPresent = body.GetComponent<CompanionHaul>() != null;
                facts.BuildPanelAvailable = true;   // the Build tab is always reachable now
                facts.Stance = body.Stance;
            }
            catch (Exception) { }
            return facts;
        }

        private void OpenPointWheel(CompanionHumanoid body, Player player)
        {
            wheelOpenedAt = Time.unscaledTime;
            PanelOnRelease = null;   // the use key held became the wheel, not a talk
            // The wheel is centred on the screen, and hover hit-testing measures offsets from this
            // point.
            wheelCentre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // Sets the mouse baseline, so the cursor must move at least 3 px after opening before
            // it takes the hover.
            lastMouse = Input.mousePosition;
            wheelStickActive = false;
            wheelFacts = ReadWheelFacts(body);
            wheelAim = null;
            wheelContext = null;
            GameCamera camera = GameCamera.instance;
            // Opened from the use key, nothing is aimed: the chips still show without a context.
            PointAim aim;
            // An aim is captured only when the wheel was not opened from interact, a camera and
            // player exist, and the raycast yields a non-null aim.
            if (!wheelFromInteract && camera != null && player != null && PointCommandAim.TryRaycast(
                    camera.transform.position, camera.transform.forward,
                    PointCommandSettings.MaxDistance, player, out aim) && aim != null)
            {
                wheelAim = aim;
                // The classification drives the initial selection, the chip outline, the centre
                // text and RouteWheel's shortcut to the aimed target.
                wheelContext = PointCommandRules.Classify(aim.Hit);
            }
            wheelSelected = PointWheelRules.InitialSelection(wheelContext);
            pointWheelOpen = true;
        }

        /// <summary>
        /// Only the aim and selection state is reset; wheelFacts and wheelCentre are replaced on
        /// the next open.
        /// </summary>
        private void ClosePointWheelState()
        {
            wheelAim = null;
            wheelContext = null;
            wheelSelected = WheelHit.Outside;
            wheelStickActive = false;
        }

        /// <summary>
        /// Hover priority is stick, then mouse, then keys. An arrow or Tab press in the same call
        /// overrides both.
        /// </summary>
        private WheelHit WheelHoverNow()
        {
            WheelGeometry geo = ScaledGeometry();
            // Gamepad stick takes the hover when deflected; otherwise the mouse, dead-zoned to 3px
            // of movement.
            try
            {
                if (ZInput.IsGamepadActive())
                {
                    // The stick's Y is negated so its sign matches the screen-down y that HitTest
                    // receives for the mouse.
                    WheelHit s = PointWheelRules.FromStick(ZInput.GetJoyLeftStickX(), -ZInput.GetJoyLeftStickY(), 0.35f);
                    // A stick reading that is not a wedge drops the stick latch, so the next mouse
                    // move can take the hover again.
                    if (s.Kind == WheelHitKind.Wedge) { wheelSelected = s; wheelStickActive = true; }
                    else if (wheelStickActive) wheelStickActive = false;   // release the stick → mouse may reclaim
                }
            }
            catch (Exception) { }
            Vector2 mouse = Input.mousePosition;
            // The move is compared squared against 9: a move of (2,2) gives 8 and is ignored,
            // while (3,0) gives 9 and is taken.
            if (!wheelStickActive && (mouse - lastMouse).sqrMagnitude >= 9f)
            {
                lastMouse = mouse;
                // Input.mousePosition has its origin at the bottom left and GUI coordinates at the
                // top left, so y is flipped before taking the offset from the centre.
                wheelSelected = PointWheelRules.HitTest(geo,
                    mouse.x - wheelCentre.x, (Screen.height - mouse.y) - wheelCentre.y);
            }
            // The arrow keys step through the chips from the current selection; Tab jumps to the next ring.
            int directionalStep = Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.DownArrow) ? 1
                : Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
            // With no wedge selected, stepping and ring jumps start from Follow.
            if (directionalStep != 0)
                wheelSelected = new WheelHit(WheelHitKind.Wedge,
                    PointWheelRules.Next(wheelSelected.Kind == WheelHitKind.Wedge
                        ? wheelSelected.Action : WheelAction.Follow, directionalStep));
            else if (Input.GetKeyDown(KeyCode.Tab))
                wheelSelected = new WheelHit(WheelHitKind.Wedge,
                    PointWheelRules.NextRing(wheelSelected.Kind == WheelHitKind.Wedge
                        ? wheelSelected.Action : WheelAction.Follow));
            return wheelSelected;
        }

        /// <summary>
        /// Only Tap and Chosen exits act; every other exit closes silently.
        /// </summary>
        private void FinishPointWheel(WheelStep step, CompanionHumanoid body, Player player)
        {
            switch (step.Exit)
            {
                case WheelExit.Tap:
                    ExecuteContextTap(body, player);
                    break;
                case WheelExit.Chosen:
                    // A chosen chip or centre needs a body, unlike a tap.
                    if (body == null) break;
                    if (step.Chosen.Kind == WheelHitKind.Centre)
                    {
                        // The centre executes the aim captured on open; without one it refuses.
                        if (wheelAim != null) PointCommandRuntime.ExecuteFor(body, player, wheelAim);
                        else PointCommandRuntime.Report(player, body, false, "pointcmd.refuse.nothing",
                            PointAction.None, PointCommandRuntime.T("pointcmd.refuse.nothing",
                                PointCommandSettings.MaxDistance.ToString("0")));
                    }
                    else if (step.Chosen.Kind == WheelHitKind.Wedge)
                    {
                        RouteWheel(body, player, step.Chosen.Action);
                    }
                    break;
            }
        }

        // Entry point from outside the wheel: no captured aim, routed and safety-wrapped like a
        // wheel choice.
        public PointOutcome ExecuteWheelAction(CompanionHumanoid body, Player player, WheelAction action)
        {
            // Clears any aim captured by an open wheel, so the aimed-context shortcut in
            // RouteWheel cannot fire for an outside call.
            wheelAim = null;
            wheelContext = null;
            return RouteWheel(body, player, action);
        }

        /// <summary>
        /// Check order: facts and route are read first, Recall returns early, then the gate, then
        /// availability, then the aimed-context shortcut, then the route switch. Any exception is
        /// recorded and reported as an error outcome.
        /// </summary>
        private PointOutcome RouteWheel(CompanionHumanoid body, Player player, WheelAction action)
        {
            try
            {
                WheelFacts facts = ReadWheelFacts(body);
                WheelRoute route = PointWheelRules.RouteOf(action, in facts);
                string label = WheelLabel(action);
                // Recall returns before the gate and availability checks.
                if (route.Kind == WheelRouteKind.Recall)
                    return PointCommandRuntime.Recall(body, player, false);
                PointGateFacts gateFacts = PointCommandRuntime.ReadFacts(body, player, true, 0f, false);
                PointGateResult gate = PointCommandGate.CheckAim(in gateFacts);
                // A silent gate result returns Quiet without reporting anything to the player.
                if (gate.Silent) return PointOutcome.Quiet;
                if (!gate.Allowed) return PointCommandRuntime.GateRefusal(player, body, gate, PointAction.None);
                // Disabled chips stay selectable; choosing one reports the off state and does
                // nothing else.
                if (PointWheelRules.AvailabilityOf(action, in facts) == WheelAvailability.Disabled)
                    return PointCommandRuntime.Report(player, body, false, "pointcmd.wheel.off_state",
                        PointAction.None, label + ": " + PointCommandRuntime.T("pointcmd.wheel.off_state"));

                // A row matching the aimed context executes that aim rather than a fresh raycast.
                if (wheelAim != null && wheelContext.HasValue && wheelContext.Value.Accepted
                    && PointWheelRules.ForContext(wheelContext.Value.Action,
                        wheelContext.Value.Resource) == action)
                    return PointCommandRuntime.ExecuteFor(body, player, wheelAim);

                // Reached only when the aim shortcut did not apply.
                switch (route.Kind)
                {
                    case WheelRouteKind.RestSit:
                        return PointCommandRuntime.RestHere(body, player);
                    case WheelRouteKind.Sleep:
                        return PointCommandRuntime.SleepNearest(body, player);
                    case WheelRouteKind.OpenPanel:
                        OpenPanel(body);
                        requestedTab = 2;   // Build/inventory chooser — opening is not a build action
                        return PointCommandRuntime.Report(player, body, true, "pointcmd.wheel.build_open",
                            PointAction.None, PointCommandRuntime.T("pointcmd.wheel.build_open"));
                    case WheelRouteKind.Hunt:
                    {
                        // The hunt intent carries amount 0 and an empty resource.
                        DialogueIntent hunt = new DialogueIntent(route.Intent, 0, "");
                        DialogueExecutionResult result = Dispatch(body, hunt);
                        NoteWheelOrder(body, hunt, result.Success);
                        // On success the message is the no_hunt text followed by the dispatch
                        // message; on failure it is the dispatch message alone.
                        return PointCommandRuntime.Report(player, body, result.Success, "pointcmd.wheel.no_hunt",
                            PointAction.Hunt, result.Success ? PointCommandRuntime.T("pointcmd.wheel.no_hunt") + " " + result.Message : result.Message);
                    }
                    case WheelRouteKind.Intent:
                    {
                        DialogueIntent intent = new DialogueIntent(route.Intent, route.Amount, route.Resource);
                        DialogueExecutionResult result = Dispatch(body, intent);
                        NoteWheelOrder(body, intent, result.Success);
                        // The report key is built from the enum name, so Follow gives
                        // "pointcmd.wheel.Follow".
                        return PointCommandRuntime.Report(player, body, result.Success, "pointcmd.wheel." + action,
                            PointAction.None, label + ": " + result.Message);
                    }
                    default:
                        return PointCommandRuntime.Report(player, body, false, "pointcmd.refuse.unknown",
                            PointAction.None, PointCommandRuntime.T("pointcmd.refuse.unknown", label));
                }
            }
            catch (Exception e)
            {
                // Records the exception type and message under "pointwheel-error" before a generic
                // refusal is reported.
                CompanionDiagnostics.Record(body, "pointwheel-error", e.GetType().Name + ": " + e.Message);
                return PointCommandRuntime.Report(player, body, false, "pointcmd.refuse.error", PointAction.None,
                    PointCommandRuntime.T("pointcmd.refuse.error"));
            }
        }

        // An accepted wheel order is recorded in the companion's memory as the talk box records one.
        private static void NoteWheelOrder(CompanionHumanoid body, DialogueIntent intent, bool accepted)
        {
            // Rejected orders write nothing to memory.
            if (!accepted) return;
            try
            {
                CompanionDialogue dialogue = body.GetComponent<CompanionDialogue>();
                // Each event gets a fresh GUID in "N" format, 32 hex digits without hyphens. The
                // note is also told whether the body cannot be controlled locally.
                dialogue?.RecordVerifiedGameEvent(Guid.NewGuid().ToString("N"),
                    MemoryGameEvent.CommandAccepted, body.Commander, CompanionDialogue.AcceptedNote(intent.Kind, !body.CanControlLocally()));
                dialogue?.Flush();
                CampaignDialogueAdapter.NoteAccepted(body, intent);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the localized label only when both the slot lookup and the text lookup succeed;
        /// otherwise it returns the enum name.
        /// </summary>
        internal static string WheelLabel(WheelAction action)
        {
            WheelSlot slot;
            string key, english;
            return PointWheelRules.TryGet(action, out slot)
                && PointCommandTexts.TryGet(slot.LabelKey, out key, out english)
                    ? CompanionLocalization.Text(slot.LabelKey, key, english) : action.ToString();
        }

        // The wheel: chips over three rings around a centre disc, drawn with the talk box theme.
        internal void DrawPointWheel()
        {
            // Draws only while the wheel is Open.
            if (wheel.Phase != WheelPhase.Open) return;
            // The theme is created from the current skin on first draw and reused after that;
            // OnDestroy disposes it.
            talkTheme = talkTheme ?? new DialogueWindowTheme(GUI.skin);
            DialogueWindowTheme theme = talkTheme;
            // The GUI state is saved here and restored in the finally, so a failed draw cannot
            // leak matrix, skin, colour or depth changes into other IMGUI drawing.
            Matrix4x4 previousMatrix = GUI.matrix;
            GUISkin previousSkin = GUI.skin;
            bool previousEnabled = GUI.enabled;
            int previousDepth = GUI.depth;
            Color previousColour = GUI.color;
            try
            {
                // The identity matrix draws in raw screen pixels, the same space WheelHoverNow
                // hit-tests in.
                GUI.matrix = Matrix4x4.identity;
                GUI.skin = theme.Skin;
                GUI.depth = -60;
                GUI.enabled = true;
                GUI.color = Color.white;
                EnsureWheelStyles(theme);
                PointWheelArt art = PointWheelArt.Get();
                float scale = WheelScale;
                WheelGeometry geo = ScaledGeometry();
                Vector2 c = wheelCentre;
                // A shade covers the whole screen behind the wheel.
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), theme.Shade);
                // Rings first, outermost to innermost, so the chips draw on top.
                foreach (float radius in new float[] { geo.WorkEnd, geo.OrdersEnd, geo.StancesEnd })
                {
                    // Each ring draws its disc at 92% alpha and then an opaque rim over it.
                    GUI.color = new Color(1f, 1f, 1f, 0.92f);
                    GUI.DrawTexture(new Rect(c.x - radius, c.y - radius, radius * 2f, radius * 2f), art.Disc);
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(c.x - radius, c.y - radius, radius * 2f, radius * 2f), art.Rim);
                }
                WheelHit sel = wheelSelected;
                foreach (WheelSlot slot in PointWheelRules.Slots)
                {
                    float left, top, width, height;
                    // ChipRect gives offsets from the centre, which are then added to the wheel
                    // centre.
                    PointWheelRules.ChipRect(geo, slot, scale, out left, out top, out width, out height);
                    Rect r = new Rect(c.x + left, c.y + top, width, height);
                    bool selected = sel.Kind == WheelHitKind.Wedge && sel.Action == slot.Action;
                    bool disabled = PointWheelRules.AvailabilityOf(slot.Action, in wheelFacts)
                        == WheelAvailability.Disabled;
                    // Outline the chip that matches the aimed context.
                    bool matchesContext = wheelContext.HasValue && wheelContext.Value.Accepted
                        && PointWheelRules.ForContext(wheelContext.Value.Action,
                            wheelContext.Value.Resource) == slot.Action;
                    // Disabled chips draw at 42% alpha.
                    GUI.color = disabled ? new Color(1f, 1f, 1f, 0.42f) : Color.white;
                    string caption = WheelLabel(slot.Action);
                    // Toggle chips get an on or off suffix; only chips that are not toggles can
                    // get the current-stance dot.
                    if (slot.Toggle) caption += "  " + PointCommandRuntime.T(
                        PointWheelRules.ToggleState(slot.Action, in wheelFacts)
                            ? "pointcmd.wheel.on" : "pointcmd.wheel.off");
                    else if (PointWheelRules.IsCurrentStance(slot.Action, in wheelFacts)) caption = "● " + caption;
                    GUI.Box(r, caption, selected ? wheelChipSelected : wheelChip);
                    // The context outline is skipped on the selected chip, whose own style already
                    // marks it.
                    if (matchesContext && !selected)
                    {
                        GUI.color = Color.white;
                        DrawOutline(theme, r, 2f);
                    }
                }
                GUI.color = Color.white;
                // The centre disc draws after the chips; its rim brightens when the centre is
                // hovered.
                float rc = geo.Centre;
                Rect cr = new Rect(c.x - rc, c.y - rc, rc * 2f, rc * 2f);
                GUI.DrawTexture(cr, art.Disc);
                GUI.DrawTexture(cr, sel.Kind == WheelHitKind.Centre ? art.RimBright : art.Rim);
                // The centre describes the aim only when both an aim and a context were captured;
                // otherwise it shows the title.
                string centreLine = wheelAim != null && wheelContext.HasValue
                    ? ContextLine(wheelContext.Value, wheelAim)
                    : PointCommandRuntime.T("pointcmd.wheel.title");
                GUI.Label(new Rect(c.x - rc + 4f, c.y - rc + 4f, rc * 2f - 8f, rc * 2f - 8f),
                    centreLine, wheelCentreText);
                // The line below the outer ring names the hovered wedge or repeats the centre
                // text, and is empty when the pointer is outside.
                string selectedLabel = sel.Kind == WheelHitKind.Wedge ? WheelLabel(sel.Action)
                    : sel.Kind == WheelHitKind.Centre ? centreLine : "";
                GUI.Label(new Rect(c.x - 260f * scale, c.y + geo.WorkEnd + 12f * scale, 520f * scale, 26f * scale),
                    selectedLabel, wheelTitle);
                GUI.Label(new Rect(c.x - 260f * scale, c.y + geo.WorkEnd + 38f * scale, 520f * scale, 22f * scale),
                    PointCommandRuntime.T("pointcmd.wheel.hint"), wheelSmall);
            }
            finally
            {
                GUI.matrix = previousMatrix;
                GUI.skin = previousSkin;
                GUI.color = previousColour;
                GUI.enabled = previousEnabled;
                GUI.depth = previousDepth;
            }
        }

        // The short line the centre disc shows: what the aimed thing would be.
        private static string ContextLine(PointDecision decision, PointAim aim)
        {
            return PointCommandRuntime.DescribeHint(aim);
        }

        /// <summary>
        /// Draws four gold strips of thickness t inside the rect's edges; the corners overlap.
        /// </summary>
        private void DrawOutline(DialogueWindowTheme theme, Rect r, float t)
        {
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), theme.Gold);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), theme.Gold);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), theme.Gold);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), theme.Gold);
        }

        private void EnsureWheelStyles(DialogueWindowTheme theme)
        {
            // All five styles are built together, so a non-null wheelChip means every style
            // exists.
            if (wheelChip != null) return;
            wheelChip = new GUIStyle(theme.Choice);
            wheelChip.alignment = TextAnchor.MiddleCenter;
            wheelChip.wordWrap = false;
            wheelChip.fontSize = 14;
            wheelChip.padding = new RectOffset(4, 4, 2, 2);
            wheelChip.margin = new RectOffset(0, 0, 0, 0);
            wheelChip.clipping = TextClipping.Clip;
            wheelChipSelected = new GUIStyle(theme.RoleButtonActive);
            wheelChipSelected.alignment = TextAnchor.MiddleCenter;
            wheelChipSelected.wordWrap = false;
            wheelChipSelected.fontSize = 15;
            wheelChipSelected.padding = new RectOffset(4, 4, 2, 2);
            wheelChipSelected.margin = new RectOffset(0, 0, 0, 0);
            wheelChipSelected.clipping = TextClipping.Clip;
            // The selected chip uses the same background in every state, so hovering or pressing
            // does not change its look.
            wheelChipSelected.active.background = wheelChipSelected.focused.background = wheelChipSelected.normal.background;
            wheelChipSelected.hover.background = wheelChipSelected.normal.background;
            wheelCentreText = new GUIStyle(theme.Body);
            wheelCentreText.alignment = TextAnchor.MiddleCenter;
            wheelCentreText.wordWrap = true;
            wheelCentreText.fontSize = 13;
            wheelCentreText.clipping = TextClipping.Clip;
            wheelSmall = new GUIStyle(theme.Hint);
            wheelSmall.alignment = TextAnchor.MiddleCenter;
            wheelSmall.wordWrap = false;
            wheelTitle = new GUIStyle(theme.HeadlineStatus);
            wheelTitle.alignment = TextAnchor.MiddleCenter;
        }

        // Called by the Update patch while only the remote talk box is open, so the cursor stays
        // free for it.
        internal static void ReleaseCursorForTalk()
        {
            ReleaseDialogueCursor();
        }

        // True while an IME is composing text, so its confirm/cancel keys are left to it.
        private static bool ImeComposing()
        {
            // A read that throws counts as not composing.
            try { return !string.IsNullOrEmpty(Input.compositionString); }
            catch (Exception) { return false; }
        }
    }
}
