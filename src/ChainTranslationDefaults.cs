/*
 * Registers the default Russian and English texts for the crafting-chain replies, each under a
 * "chain." key, through CompanionLocalization.RegisterDefaults.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Math = System.Math;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class ChainTranslationDefaults
    {
        /// <summary>
        /// Each call passes the key first, then the Russian text, then the English text, in the
        /// same order that CompanionLocalization.Text takes elsewhere.
        /// </summary>
        internal static void Register()
        {
            CompanionLocalization.RegisterDefaults("chain.not_ready",
                "Модуль цепочки изготовления ещё не готов: состояние NPC или хозяйства не восстановлено.",
                "The crafting chain is not ready yet: NPC or economy state has not been restored.");
            CompanionLocalization.RegisterDefaults("chain.presence_gate",
                "Подойди ближе (до 3 м, с прямой видимостью): без этого цепочку изготовления не принимаю.",
                "Come closer (within 3 m, in line of sight): I will not take a crafting chain otherwise.");
            CompanionLocalization.RegisterDefaults("chain.catalog_missing",
                "Данные рецептов игры ещё не загружены; ничего не запущено.",
                "The game's recipe data is not loaded yet; nothing was started.");
            // The {0} slot takes the item name as the player said it; the text tells them that
            // nothing was started.
            CompanionLocalization.RegisterDefaults("chain.not_found",
                "Не нашёл предмет «{0}» среди рецептов этой игры. Назови его так, как он называется в игре; ничего не запущено.",
                "I found no item \"{0}\" among this game's recipes. Say it the way the game names it; nothing was started.");
            // The format slots are {0} for the spoken name, {1} for the list of matching items and
            // {2} for one suggested name used in the example command.
            CompanionLocalization.RegisterDefaults("chain.ambiguous",
                "«{0}» подходит к нескольким предметам: {1}. Скажи точнее, например «создай {2}». Ничего не запущено.",
                "\"{0}\" matches several items: {1}. Be more exact, for example \"craft {2}\". Nothing was started.");
            // The text promises that already crafted items stay in the inventory and that only the
            // remaining steps are dropped.
            CompanionLocalization.RegisterDefaults("chain.cancelled",
                "Цепочка изготовления отменена. Уже сделанное остаётся в инвентаре; оставшиеся этапы не выполняются.",
                "The crafting chain is cancelled. What was already made stays in my inventory; the remaining steps will not run.");
            CompanionLocalization.RegisterDefaults("chain.none_to_cancel",
                "Нет цепочки изготовления, которую можно отменить.",
                "There is no crafting chain to cancel.");
            CompanionLocalization.RegisterDefaults("chain.confirmed",
                "Подтверждено.",
                "Confirmed.");
            CompanionLocalization.RegisterDefaults("chain.resumed",
                "Продолжаю.",
                "Resuming.");
            // The text states that results are counted by items actually held.
            CompanionLocalization.RegisterDefaults("chain.result_note",
                "Результат считаю только по фактическим предметам.",
                "I count the result only by the items I actually hold.");
        }
    }
}
