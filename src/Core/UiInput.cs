/*
 * Declares the data for the wheel: the actions a wedge can stand for, whether an action is
 * available, why the wheel closed, the facts and per-frame input it reads, and its phases, rings
 * and routes. Every enum is byte-backed and the structs carry only fields, so all behaviour lies
 * with the code that fills them.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// None is zero. The four stances come first, at 1 to 4, then orders from Follow at 5, and
    /// FarTrips is last at 21.
    /// </summary>
    public enum WheelAction : byte
    {
        None,
        StanceBalanced,
        StanceRanged,
        StancePassive,
        StanceMelee,
        Follow,
        Stay,
        Guard,
        Work,
        Recall,
        RestSit,
        Sleep,
        Haul,
        GatherWood,
        GatherStone,
        GatherOre,
        GatherFood,
        Hunt,
        Build,
        Scout,
        MapMarkers,
        FarTrips
    }

    /// <summary>
    /// Ready is zero, so a defaulted availability reads as Ready rather than Disabled.
    /// </summary>
    public enum WheelAvailability : byte { Ready, Disabled }

    /// <summary>
    /// None is zero, and fourteen named exits follow, from Tap at 1 to Cancelled at 14.
    /// </summary>
    public enum WheelExit : byte
    {
        None,
        Tap,
        Chosen,
        Released,
        Escape,
        FocusLost,
        Blocked,
        PlayerDead,
        NpcGone,
        TooFar,
        DialogueOpened,
        Disabled,
        Destroyed,
        Exception,
        Cancelled
    }

    public struct WheelFacts
    {
        public bool MapMarkersOn;
        public bool FarTripsGranted;
        public bool FarTripsConfigEnabled;
        public bool SleepFeatureOn;
        public bool HaulPresent;
        public bool BuildPanelAvailable;
        public CombatStance Stance;
        public bool HasContext;
    }

    public enum WheelHitKind : byte { Outside, Centre, Wedge }

    /// <summary>
    /// Now is a double and Hover holds a WheelHit; the bools are all false in a defaulted frame.
    /// </summary>
    public struct WheelInput
    {
        public double Now;
        public bool KeyHeld;
        public bool Escape;
        public bool Click;
        public bool FocusLost;
        public bool Blocked;
        public bool DialogueOpen;
        public bool PlayerDead;
        public bool NpcGone;
        public bool NpcTooFar;
        public WheelHit Hover;
        public bool Disabled;
    }

    /// <summary>
    /// Closed is zero, so a defaulted phase reads as Closed.
    /// </summary>
    public enum WheelPhase : byte { Closed, Pending, Open }

    public enum WheelRing : byte { Stances, Orders, Work }

    public enum WheelRouteKind : byte { None, Intent, Recall, RestSit, Sleep, Hunt, OpenPanel }
}
