/*
 * Guarded bridges from structure code to live game data: resource rows from the active knowledge
 * base, the biome name at a point, and the best harvest tool tiers a companion holds. Each call
 * catches exceptions and returns a neutral value instead.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class StructureReachLive
    {
        /// <summary>
        /// Records which knowledge base the cached adapter wraps, so the adapter is rebuilt only
        /// when the active base object changes.
        /// </summary>
        private static KnowledgeBase adapterFor;
        private static KnowledgeBaseResourceRows adapter;

        /// <summary>
        /// Returns null unless knowledge is in Base mode, or when anything throws. Rows are copied
        /// into a new list on each call.
        /// </summary>
        internal static IReadOnlyList<NativeKnowledgeRow> RowsFor(string item)
        {
            try
            {
                IGameKnowledge knowledge = GameKnowledgeProvider.Current;
                KnowledgeBase active = knowledge.Mode == KnowledgeMode.Base ? knowledge.Base : null;
                if (active == null)
                {
                    return null;
                }
                if (!ReferenceEquals(adapterFor, active) || adapter == null)
                {
                    adapter = new KnowledgeBaseResourceRows(active);
                    adapterFor = active;
                }
                return new List<NativeKnowledgeRow>(adapter.RowsFor(item));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the biome's enum name, or an empty string if the lookup throws.
        /// </summary>
        internal static string BiomeAt(Vector3 position)
        {
            try
            {
                Heightmap.Biome biome = Heightmap.FindBiome(position);
                return biome.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each tier stays -1 when no usable, known axe or pickaxe is held, and otherwise holds the
        /// highest tier of that skill. An exception keeps whatever tiers were found before it.
        /// </summary>
        internal static void HeldTiers(CompanionHumanoid body, out int axe, out int pickaxe)
        {
            axe = -1;
            pickaxe = -1;
            try
            {
                foreach (NativeToolFact tool in NativeResourceLive.HeldTools(body.GetInventory()))
                {
                    if (!tool.Usable || !NativeToolGate.IsKnownHarvestTool(tool.Skill, tool.Prefab))
                    {
                        continue;
                    }
                    if (tool.Skill == NativeToolSkill.Axes)
                    {
                        axe = Math.Max(axe, tool.Tier);
                    }
                    else if (tool.Skill == NativeToolSkill.Pickaxes)
                    {
                        pickaxe = Math.Max(pickaxe, tool.Tier);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    internal static class StructureTranslationDefaults
    {
        /// <summary>
        /// Registers Russian and English defaults for every structure text, then for every base
        /// fort text.
        /// </summary>
        internal static void Register()
        {
            foreach (StructureTexts.Entry entry in StructureTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
            foreach (BaseFortTexts.Entry entry in BaseFortTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
