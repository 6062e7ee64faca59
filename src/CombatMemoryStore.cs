/*
 * Lazily loads the companion's combat memory from a ZDO's current and previous byte-array keys,
 * and writes it back on a throttled cadence when the caller owns the ZDO. EnsureLoaded does its
 * work once until Invalidate clears the flag; a repair found while loading, or MarkDirty, makes
 * the next TrySave write.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal sealed class CombatMemoryStore
    {
        internal const string Key = "lc_combat_memory_v1";
        internal const string PreviousKey = "lc_combat_memory_prev_v1";

        internal CombatMemory Memory { get; private set; } = new CombatMemory();
        internal string Note { get; private set; } = "";
        private bool loaded;
        private bool dirty;
        /// <summary>
        /// Starting far below zero lets the first TrySave pass the five-second check at once.
        /// </summary>
        private float lastSave = -100f;

        internal void Invalidate() => loaded = false;
        internal string EnsureLoaded(ZDO zdo)
        {
            if (loaded) return "";
            loaded = true; dirty = false; Note = "";
            if (zdo == null) { Memory = new CombatMemory(); return ""; }
            // Resolve chooses between the current and previous packages, and a requested repair
            // leaves the memory dirty so it gets rewritten.
            Memory = CombatMemoryPackages.Resolve(zdo.GetByteArray(Key), zdo.GetByteArray(PreviousKey), out string decision, out bool repair);
            Note = decision;
            dirty = repair;
            return Note;
        }

        internal void MarkDirty() => dirty = true;
        internal const float SaveInterval = 5f;

        internal bool TrySave(ZDO zdo, bool owner, float now)
        {
            // Fixed cadence prevents the same cognitive frame from being rewritten repeatedly.
            if (!dirty || zdo == null || !owner || now - lastSave < SaveInterval) return false;
            lastSave = now;
            var package = CombatMemoryPackages.PrepareSave(Memory, zdo.GetByteArray(Key), out byte[] previous);
            if (previous != null) zdo.Set(PreviousKey, previous);
            zdo.Set(Key, package);
            var currentBytes = zdo.GetByteArray(Key);
            // Reading the key back confirms the write; if the stored bytes differ, dirty stays set
            // and a retry waits for the next interval.
            dirty = currentBytes == null || !currentBytes.AsSpan().SequenceEqual(package);
            return !dirty;
        }

    }
}
