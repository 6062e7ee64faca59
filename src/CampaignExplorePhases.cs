/*
 * Registers an explore executor with the campaign registry when a location-finding world can be
 * built for the companion, and returns whether it did. A null registry throws, while a companion
 * that yields no world gives false and registers nothing.
 */
namespace Altarex.Valheim.LivingCompanion
{
    using System;
    using Altarex.Valheim.LivingCompanion.Core;
    using UnityEngine;

    internal static class CampaignExplorePhases
    {
        internal static bool Register(
            CampaignExecutorRegistry registry,
            GameObject companion)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }
            FindLocationGameWorld world =
                FindLocationGameWorld.TryCreate(companion);
            if (world == null)
            {
                return false;
            }
            // Fits localization lookup to the executor's three-string delegate of a key and its ru
            // and en defaults.
            Func<string, string, string, string> text =
                (key, ru, en) => CompanionLocalization.Text(key, ru, en);
            registry.Register(new ExploreExecutor(
                world,
                text,
                CampaignKnowledgeSource.Name,
                300f));
            return true;
        }
    }
}
