/*
 * Declares the shared vocabulary that companion code passes between its parts. Modes and step or
 * result states are small enums, and one plain struct carries live flags, a lease epoch and
 * rights. Three narrow interfaces let rest, gear and give logic work against a world, a body or an
 * NPC through ports instead of touching them directly.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Declaration order fixes each mode's underlying value, with Follow at 0 and Retreat at 10.
    /// Reordering the list changes which mode any stored or compared number maps to.
    /// </summary>
    public enum CompanionMode
    {
        Follow,
        Stay,
        Guard,
        Collect,
        Equip,
        Drop,
        Forage,
        Economy,
        Build,
        Scout,
        Retreat
    }

    public enum FishingRodState
    {
        Missing,
        Broken,
        Unsupported,
        Equipping,
        Ready
    }

    /// <summary>
    /// This is a struct, so every copy is independent. A default instance has every flag false,
    /// LeaseEpoch zero and Rights at its default value.
    /// </summary>
    internal struct CampaignLiveFacts
    {
        public bool UnsafeEnvironment;
        public bool ThreatNear;
        public bool InCombat;
        public bool ConversationOpen;
        public bool LeaseHeld;
        public bool DeathRecoveryActive;
        public bool OtherExecutorBusy;
        public long LeaseEpoch;
        public CampaignRights Rights;
    }

    /// <summary>
    /// These enums are byte-backed, and a fresh field starts at the first name, here Idle.
    /// </summary>
    internal enum AutoSupplyState : byte { Idle, Running, Done, Failed }
    internal enum ActivityHintKind : byte
    {
        /// <summary>
        /// The distinct values run from NoTool = 0 to StrikeObstructed = 6. The two aliases below
        /// reuse 0 and 1, so a switch cannot list both an alias and its target.
        /// </summary>
        NoTool, NoPath, NothingFound, CapacityRefused, Finished,
        StrikeOnTerrain,
        StrikeObstructed,
        // Names callers use for kinds above; the reporter indexes by value, so no new values.
        HarvestIssue = NoTool, BlockedPath = NoPath
    }
    internal enum FieldShelterStep : byte { NotNeeded, Working, Done, Refused }
    internal enum CampStep : byte { Idle, Working, Done, Refused, Waiting }
    internal enum GoalArmResult : byte { Armed, NotReady, Busy, Refused, NeedTool }
    internal enum GoalChestBuild : byte { None, Building, Completed, Failed }
    internal enum CampGatherState : byte { Working, Walking, Finished, Blocked }

    internal interface ICompanionRestWorld
    {
        long World { get; }
        string Npc { get; }
        long Commander { get; }
        double Now { get; }
        string Diagnostics { get; }
        bool ObserveHeatOverlap();
        /// <summary>
        /// The caller owns the observed list and Collect fills it. Whether the result was limited,
        /// and why, comes back through the out parameters.
        /// </summary>
        void Collect(List<RestAnchorRecord> observed,
            IReadOnlyList<RestAnchorRecord> remembered,
            RestAnchorRecord preferred, out bool limited, out string reason);
        bool TryFirePosition(RestAnchorRecord record, out Vector3 position);
        int ComfortLevel(RestAnchorRecord record);
    }
    internal interface IGearBody
    {
        bool Owns(ItemDrop.ItemData item);
        bool Equip(ItemDrop.ItemData item);
        bool Unequip(ItemDrop.ItemData item);
    }
    internal interface IGiveNpcPort
    {
        GiveReason QuoteRefusal(int amount);
        bool PlayerEquipped(ItemDrop.ItemData item);
        bool ScopeCurrent();
        /// <summary>
        /// Inventory travels as byte arrays. SavedInventory and CaptureInventory return snapshots,
        /// and RestoreSaved takes one back.
        /// </summary>
        byte[] SavedInventory();
        byte[] CaptureInventory();
        void Save();
        void RestoreSaved(byte[] bytes);
        void Begin();
        void End();
        float WeightLimit { get; }
    }
}
