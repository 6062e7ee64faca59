/*
 * Holds the master switch for polished movement and a fault counter that turns it off after five
 * faults. It also registers the Russian and English defaults of the movement status lines.
 * Initialize binds the base setting and then every extra movement switch. Enabled is the gate that
 * most extra movement gates combine with their own switch. Register adds each status key with its
 * two texts to the companion localization, together with the swim texts provided by the core
 * library, and Text reads a line back through the same localization.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Master switch for polished movement plus the shared fault count read by the extra gates.
    /// </summary>
    internal static class MovementSettings
    {
        private static ConfigEntry<bool> polished;
        internal const int MaxFaults = 5;
        /// <summary>
        /// Counts reported faults; nothing here resets it, so once it reaches MaxFaults the
        /// polished movement stays off.
        /// </summary>
        internal static int Faults;

        internal static void Initialize(ConfigFile config)
        {
            polished = config.Bind("Movement", "PolishedGait", true,
                "Polished companion movement: walk/run by distance with stamina hysteresis, matching the commander's gait, carrot steering over the native path (no stop-go pulses), graceful stop at the follow band, calm turning. Kill switch: false restores the previous BaseAI.MoveTo movement exactly.");
            MovementExtraSettings.Initialize(config);
        }

        /// <summary>
        /// Defaults to on before Initialize has run; the fifth Fault call turns it false even if
        /// the setting is true.
        /// </summary>
        internal static bool Enabled => (polished?.Value ?? true) && Faults < MaxFaults;
        internal static void Fault() { Faults++; }
    }

    /// <summary>
    /// Default Russian and English texts of the movement status lines.
    /// </summary>
    internal static class MovementTranslationDefaults
    {
        /// <summary>
        /// Keys and their Russian/English defaults come in matching groups, and Register pairs each
        /// key with its two texts.
        /// </summary>
        internal const string Wait = "move.water.wait";
        internal const string Swim = "move.water.swim";
        internal const string Jump = "move.water.jump";
        internal const string Bank = "move.water.bank";
        internal const string Ledge = "move.jump.ledge";
        internal const string CatchUp = "move.catchup";
        internal const string DoorWait = "move.door.wait";
        internal const string DoorWaitRu = "Жду у двери: она закрыта, а открыть её я не могу";
        internal const string DoorWaitEn = "Waiting at the door: it is closed and I may not open it";
        internal const string WaitRu = "Жду на берегу: чтобы переплыть, сейчас не хватает выносливости";
        internal const string WaitEn = "Waiting on the bank: not enough stamina to swim across yet";
        internal const string SwimRu = "Переплываю к тебе: выносливости хватает";
        internal const string SwimEn = "Swimming across to you: the stamina is enough";
        internal const string JumpRu = "Перепрыгиваю ручей, чтобы остаться сухим";
        internal const string JumpEn = "Jumping the stream to stay dry";
        internal const string BankRu = "Плыву к берегу, на который могу выбраться, ближе к тебе";
        internal const string BankEn = "Swimming to a bank I can climb out of, toward you";
        internal const string LedgeRu = "Перепрыгиваю уступ на пути";
        internal const string LedgeEn = "Jumping up a ledge on the way";
        internal const string CatchUpRu = "Застрял и 15 секунд не видел тебя: перехожу к тебе (включена настройка FollowStuckTeleport)";
        internal const string CatchUpEn = "Stuck and out of sight for 15 seconds: moving next to you (the FollowStuckTeleport setting is on)";
        internal const string FarPlan = "move.far.plan";
        internal const string FarWalk = "move.far.walk";
        internal const string FarNone = "move.far.none";
        internal const string FarPlanRu = "прокладываю путь к дальней цели";
        internal const string FarPlanEn = "planning the way to a far target";
        /// <summary>
        /// Format arguments are leg number, leg count and remaining metres, e.g. "leg 2/5, ~120 m
        /// to go".
        /// </summary>
        internal const string FarWalkRu = "иду проложенным путём: участок {0}/{1}, ещё ~{2} м";
        internal const string FarWalkEn = "on the planned way: leg {0}/{1}, ~{2} m to go";
        internal const string FarNoneRu = "обхода по суше не нашёл: иду напрямую";
        internal const string FarNoneEn = "found no way round over land: walking straight on";
        /// <summary>
        /// Registers every movement status key with its defaults, then the swim texts from the core
        /// library, each given as a key, Russian text and English text triple.
        /// </summary>
        internal static void Register()
        {
            CompanionLocalization.RegisterDefaults(Wait, WaitRu, WaitEn);
            CompanionLocalization.RegisterDefaults(Swim, SwimRu, SwimEn);
            CompanionLocalization.RegisterDefaults(Jump, JumpRu, JumpEn);
            CompanionLocalization.RegisterDefaults(Bank, BankRu, BankEn);
            CompanionLocalization.RegisterDefaults(Ledge, LedgeRu, LedgeEn);
            CompanionLocalization.RegisterDefaults(CatchUp, CatchUpRu, CatchUpEn);
            CompanionLocalization.RegisterDefaults(DoorWait, DoorWaitRu, DoorWaitEn);
            CompanionLocalization.RegisterDefaults(FarPlan, FarPlanRu, FarPlanEn);
            CompanionLocalization.RegisterDefaults(FarWalk, FarWalkRu, FarWalkEn);
            CompanionLocalization.RegisterDefaults(FarNone, FarNoneRu, FarNoneEn);
            foreach (var triple in Altarex.Valheim.LivingCompanion.Core.SwimTexts.All())
                CompanionLocalization.RegisterDefaults(triple.Item1, triple.Item2, triple.Item3);
        }
        /// <summary>
        /// Resolves a line through the companion localization, passing both built-in texts for it
        /// to choose from.
        /// </summary>
        internal static string Text(string key, string ru, string en) { return CompanionLocalization.Text(key, ru, en); }
    }
}
