using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The obstacle vocabulary in Russian and English.</summary>
public static class ObstacleText
{
    public const string StatusJump = "obstacle.status.jump";
    public const string StatusStep = "obstacle.status.step";
    public const string StatusBreak = "obstacle.status.break";
    public const string StatusWay = "obstacle.status.way";
    public const string StatusFill = "obstacle.status.fill";
    public const string WaitFollow = "obstacle.wait.follow";
    public const string WaitTired = "obstacle.wait.tired";
    public const string WaitStamina = "obstacle.wait.stamina";
    public const string WaitFall = "obstacle.wait.fall";
    public const string WaitCombat = "obstacle.wait.combat";
    public const string AskRight = "obstacle.ask.right";
    public const string AskWay = "obstacle.ask.way";
    public const string AskFill = "obstacle.ask.fill";
    public const string Blocked = "obstacle.blocked";
    public const string Done = "obstacle.done";
    public const string WayDone = "obstacle.way.done";
    public const string FillDone = "obstacle.fill.done";
    public const string FillFailed = "obstacle.fill.failed";
    public const string Report = "obstacle.report";

    /// <summary>The status and ask entries as (key, ru, en).</summary>
    public static IEnumerable<(string Key, string Ru, string En)> Entries() => Table;

    /// <summary>Replaces each {n} with the n-th argument; a null argument becomes an empty string.</summary>
    public static string Format(string template, params string?[] args)
    {
        if (template is null) { return ""; }
        for (int i = 0; i < args.Length; i++) { template = template.Replace("{" + i + "}", args[i] ?? ""); }
        return template;
    }

    private static bool InCatalog(string key)
    {
        foreach (var entry in Table) { if (entry.Key == key) { return true; } }
        return false;
    }

    private static string Lookup(string key, bool english)
    {
        foreach (var entry in Table)
        {
            if (entry.Key == key) { return english ? entry.En : entry.Ru; }
        }
        foreach (var entry in Whys)
        {
            if (entry.Key == key) { return english ? entry.En : entry.Ru; }
        }
        return "";
    }

    public static string Raw(string key, bool english) => Lookup(key, english);

    /// <summary>The template key for a refusal, named from its protection first and its reason second.</summary>
    public static string WhyKey(ObstacleReason reason, ObstacleProtection protection)
    {
        switch (protection)
        {
            case ObstacleProtection.PlayerBuilt: return "obstacle.why.playerbuilt";
            case ObstacleProtection.Warded: return "obstacle.why.warded";
            case ObstacleProtection.Altar: return "obstacle.why.altar";
            case ObstacleProtection.LocationFixed: return "obstacle.why.locationfixed";
            case ObstacleProtection.Dungeon: return "obstacle.why.dungeon";
            case ObstacleProtection.Container: return "obstacle.why.container";
            case ObstacleProtection.ShipOrCart: return "obstacle.why.shiporcart";
            case ObstacleProtection.UniqueProp: return "obstacle.why.uniqueprop";
            case ObstacleProtection.Creature: return "obstacle.why.creature";
            case ObstacleProtection.NearBase: return "obstacle.why.nearbase";
            case ObstacleProtection.Supporting: return "obstacle.why.supporting";
            case ObstacleProtection.Regrowing: return "obstacle.why.regrowing";
            case ObstacleProtection.Unclassified: return "obstacle.why.unclassified";
            case ObstacleProtection.NotNatural: return "obstacle.why.notbreakable";
        }
        switch (reason)
        {
            case ObstacleReason.JumpTooHigh: return "obstacle.why.jumptoohigh";
            case ObstacleReason.JumpTooThick: return "obstacle.why.jumptoothick";
            case ObstacleReason.JumpNoLanding: return "obstacle.why.jumpnolanding";
            case ObstacleReason.JumpLandingUnsafe: return "obstacle.why.jumplandingunsafe";
            case ObstacleReason.JumpTired: return "obstacle.why.jumptired";
            case ObstacleReason.JumpEncumbered: return "obstacle.why.jumpencumbered";
            case ObstacleReason.JumpInWater: return "obstacle.why.jumpinwater";
            case ObstacleReason.JumpNoHeadroom: return "obstacle.why.jumpnoheadroom";
            case ObstacleReason.JumpNoRunUp: return "obstacle.why.jumpnorunup";
            case ObstacleReason.JumpSlippery: return "obstacle.why.jumpslippery";
            case ObstacleReason.JumpBudget: return "obstacle.why.jumpbudget";
            case ObstacleReason.JumpNotFinite: return "obstacle.why.jumpnotfinite";
            case ObstacleReason.ToolMissing: return "obstacle.why.toolmissing";
            case ObstacleReason.ToolTierLow: return "obstacle.why.toolweak";
            case ObstacleReason.ToolWorn: return "obstacle.why.toolworn";
            case ObstacleReason.BreakDisabled: return "obstacle.why.breakdisabled";
            case ObstacleReason.BreakFailedBefore: return "obstacle.why.failedbefore";
            case ObstacleReason.BreakBudget: return "obstacle.why.breakbudget";
            case ObstacleReason.Refused: return "obstacle.why.refused";
            case ObstacleReason.NoSafeStand: return "obstacle.why.nosafestand";
            case ObstacleReason.BreakUnsupported: return "obstacle.why.breakunsupported";
            case ObstacleReason.WayDisabled: return "obstacle.why.waydisabled";
            case ObstacleReason.WayBudget: return "obstacle.why.waybudget";
            case ObstacleReason.WayFailedBefore: return "obstacle.why.wayfailed";
            case ObstacleReason.WayRefused: return "obstacle.why.way.other";
            case ObstacleReason.TerrainRefused: return "obstacle.why.terrain.other";
            default: return "obstacle.why.exhausted";
        }
    }

    /// <summary>The template key of a decision's message, naming the structured way or terrain outcome when one of those refused. Falls back to the generic key when no sentence of its own matches.</summary>
    public static string WhyKeyOf(in ObstacleDecision d)
    {
        if (d.Protection == ObstacleProtection.None && d.Reason == ObstacleReason.WayRefused)
        {
            string key = "obstacle.why.way." + ((WayOutcome)d.Detail).ToString().ToLowerInvariant();
            return Raw(key, false).Length > 0 ? key : "obstacle.why.way.other";
        }
        if (d.Protection == ObstacleProtection.None && d.Reason == ObstacleReason.TerrainRefused)
        {
            string key = "obstacle.why.terrain." + ((TerrainOutcome)d.Detail).ToString().ToLowerInvariant();
            return Raw(key, false).Length > 0 ? key : "obstacle.why.terrain.other";
        }
        return WhyKey(d.Reason, d.Protection);
    }

    /// <summary>One full sentence for a refusal: what it is and why it stopped. Passes through the external translation when one is loaded.</summary>
    public static string BlockedText(ObstacleKind kind, ObstacleDecision decision, bool english, string arg,
                                     Func<string, string, string, string>? translate = null)
    {
        string why = Localized(WhyKeyOf(decision), english, translate);
        string tail = "";
        if (decision.JumpWhy != ObstacleReason.None && decision.Protection != ObstacleProtection.None && decision.Protection != ObstacleProtection.NotNatural)
        {
            tail = "; " + (english ? "jumping: " : "прыжок: ") + Localized(WhyKey(decision.JumpWhy, ObstacleProtection.None), english, translate);
        }
        else if (decision.JumpWhy != ObstacleReason.None && decision.Protection == ObstacleProtection.None && decision.Reason != decision.JumpWhy)
        {
            tail = "; " + (english ? "jumping: " : "прыжок: ") + Localized(WhyKey(decision.JumpWhy, ObstacleProtection.None), english, translate);
        }
        string what = ObstacleClassifier.What(kind, english);
        return Format(Localized(Blocked, english, translate), what, Format(why, arg) + tail);
    }

    public static string AskWayText(ObstacleKind kind, bool english, string detail, Func<string, string, string, string>? translate = null)
        => Format(Localized(AskWay, english, translate), ObstacleClassifier.What(kind, english), detail);

    public static string AskFillText(ObstacleKind kind, bool english, string detail, Func<string, string, string, string>? translate = null)
        => Format(Localized(AskFill, english, translate), ObstacleClassifier.What(kind, english), detail);

    public static string AskText(ObstacleKind kind, bool english, string toolClause, Func<string, string, string, string>? translate = null)
        => Format(Localized(AskRight, english, translate), ObstacleClassifier.What(kind, english), toolClause);

    public static string Localized(string key, bool english, Func<string, string, string, string>? translate)
    {
        string ru = Lookup(key, false), en = Lookup(key, true);
        if (translate is null || !InCatalog(key)) { return english ? en : ru; }
        return translate(key, ru, en);
    }

    // Status and ask lines.
    private static readonly (string Key, string Ru, string En)[] Table =
    {
        (StatusJump, "Перепрыгиваю: {0}", "Jumping over: {0}"),
        (StatusStep, "Переступаю: {0}", "Stepping over: {0}"),
        (StatusBreak, "Ломаю {0} ({1}): другого пути нет", "Breaking {0} ({1}): there is no other way"),
        (WaitFollow, "Жду твоего маршрута: путь перегораживает {0}", "Waiting for your route: {0} blocks the way"),
        (WaitTired, "Перевожу дух перед прыжком: {0}", "Catching my breath before the jump: {0}"),
        (WaitStamina, "Жду, пока восстановятся силы для работы: {0}", "Waiting for my strength to recover for the work: {0}"),
        (WaitFall, "Жду безопасного места: дерево может упасть на меня или на постройку ({0})", "Waiting for a safe spot: the tree could fall on me or on a building ({0})"),
        (WaitCombat, "Сейчас не до препятствий: рядом опасность ({0})", "No time for obstacles now: danger is near ({0})"),
        (AskRight, "Дорогу перегораживает {0}. Могу сломать ({1}), но без твоего разрешения не буду: дай мне право кампаний (фраза «разрешаю кампании») или добудь это сам",
         "{0} blocks the way. I can break it ({1}) but not without your permission: grant me the campaign right (say \"allow campaigns\") or clear it yourself"),
        (Blocked, "Не могу пройти: {0}: {1}", "I cannot get through: {0}: {1}"),
        (Done, "Путь свободен: {0} убран", "The way is clear: {0} is gone"),
        (StatusWay, "Строю лестницу через {0}: {1} ступ. ({2})", "Building stairs over {0}: {1} steps ({2})"),
        (WayDone, "Лестница готова: путь открыт", "The stairs are ready: the way is open"),
        (AskWay, "Путь перегораживает {0}. Могу построить лестницу ({1}), но без твоего разрешения не буду: дай мне право строить",
         "{0} blocks the way. I can build stairs ({1}) but not without your permission: give me the build right"),
        (Report, "Заблокированные пути ({0}): ", "Blocked routes ({0}): "),
    };

    private static readonly (string Key, string Ru, string En)[] Whys =
    {
        (StatusFill, "Засыпаю {0}: до {1} ударов мотыгой, камня до {2}", "Filling {0}: up to {1} hoe strokes, up to {2} stone"),
        (FillDone, "Ров засыпан: путь открыт ({0})", "The ditch is filled: the way is open ({0})"),
        (FillFailed, "Ров засыпать не вышло: {0}", "I could not fill the ditch: {0}"),
        (AskFill, "Путь перегораживает {0}. Могу засыпать ({1}), но без твоего разрешения не буду: дай мне право строить",
         "{0} blocks the way. I can fill it ({1}) but not without your permission: give me the build right"),
        ("obstacle.why.jumptoohigh", "слишком высоко для прыжка", "too high to jump"),
        ("obstacle.why.jumptoothick", "слишком широкое, не перепрыгнуть", "too wide to jump"),
        ("obstacle.why.jumpnolanding", "за ним нет места для приземления", "there is no landing spot behind it"),
        ("obstacle.why.jumplandingunsafe", "за ним небезопасно приземляться (обрыв, вода или крутой склон)", "landing behind it is unsafe (a drop, water or a steep slope)"),
        ("obstacle.why.jumptired", "не хватает сил на прыжок", "not enough stamina for the jump"),
        ("obstacle.why.jumpencumbered", "я перегружен и не могу прыгать", "I am overloaded and cannot jump"),
        ("obstacle.why.jumpinwater", "в воде не прыгнуть", "cannot jump in water"),
        ("obstacle.why.jumpnoheadroom", "над головой нет места для прыжка", "no headroom for a jump"),
        ("obstacle.why.jumpnorunup", "нет разбега", "no run-up"),
        ("obstacle.why.jumpslippery", "скользко, приземление ненадёжно", "it is slippery, the landing is unreliable"),
        ("obstacle.why.jumpbudget", "прыжки уже пробовал", "I already tried jumping"),
        ("obstacle.why.jumpnotfinite", "не удалось измерить препятствие", "could not measure the obstacle"),
        ("obstacle.why.playerbuilt", "это построено игроком, такое я не ломаю", "a player built it, I never break such things"),
        ("obstacle.why.warded", "это под защитой оберега", "it is under a ward"),
        ("obstacle.why.altar", "это алтарь или камень-знак, их не трогаю", "it is an altar or a rune stone, I leave those alone"),
        ("obstacle.why.locationfixed", "это часть древней постройки, её не ломаю", "it is part of an old structure, I do not break it"),
        ("obstacle.why.dungeon", "в подземелье ничего не ломаю", "I break nothing inside a dungeon"),
        ("obstacle.why.container", "это ящик или хранилище", "it is a container"),
        ("obstacle.why.shiporcart", "это корабль или телега", "it is a ship or a cart"),
        ("obstacle.why.uniqueprop", "это особый предмет, его не трогаю", "it is a unique prop, I leave it"),
        ("obstacle.why.creature", "это существо, а не препятствие", "it is a creature, not an obstacle"),
        ("obstacle.why.nearbase", "рядом твоя постройка: в радиусе защиты ничего не ломаю", "something you built is near: I break nothing inside the protection radius"),
        ("obstacle.why.supporting", "на нём держится постройка", "a building rests on it"),
        ("obstacle.why.regrowing", "он снова вырастет, ломать нет смысла", "it grows back, breaking it is pointless"),
        ("obstacle.why.unclassified", "не понимаю, что это, поэтому не трогаю", "I do not know what it is, so I leave it"),
        ("obstacle.why.notbreakable", "его нельзя сломать", "it cannot be broken"),
        ("obstacle.why.toolmissing", "нет подходящего инструмента ({0})", "I carry no suitable tool ({0})"),
        ("obstacle.why.toolweak", "инструмент слишком слабый, нужен уровень {0}", "my tool is too weak, tier {0} is needed"),
        ("obstacle.why.toolworn", "инструмент слишком изношен, сломается раньше", "my tool is too worn and would break first"),
        ("obstacle.why.breakdisabled", "ломать препятствия запрещено настройкой", "breaking obstacles is switched off in the settings"),
        ("obstacle.why.failedbefore", "ломал уже, не вышло", "I tried already and it did not work"),
        ("obstacle.why.breakbudget", "на эту цель я уже сломал достаточно", "I already broke enough for this goal"),
        ("obstacle.why.refused", "ты уже отказал", "you already said no"),
        ("obstacle.why.nosafestand", "нет безопасного места, где стоять при падении дерева", "no safe spot to stand while the tree falls"),
        ("obstacle.why.exhausted", "все способы исчерпаны", "every way is exhausted"),
        ("obstacle.why.breakunsupported", "отсюда и сейчас я его сломать не могу", "I cannot break it from here and now"),
        ("obstacle.why.waydisabled", "строить пути запрещено настройкой", "building ways is switched off in the settings"),
        ("obstacle.why.waybudget", "на эту цель я уже строил путь", "I already built a way for this goal"),
        ("obstacle.why.wayfailed", "лестницу строил, но путь всё равно закрыт", "I built stairs and the way is still closed"),
        ("obstacle.why.way.needright", "нет права строить", "no right to build"),
        ("obstacle.why.way.needhammer", "нет молота", "no hammer"),
        ("obstacle.why.way.needmaterials", "не хватает досок", "not enough wood"),
        ("obstacle.why.way.needstation", "рядом нет верстака", "no workbench near"),
        ("obstacle.why.way.nopieces", "нет подходящей детали лестницы", "no suitable stair piece"),
        ("obstacle.why.way.tootall", "обрыв слишком высокий для лестницы", "the drop is too tall for stairs"),
        ("obstacle.why.way.wet", "под лестницей была бы вода", "there would be water under the stairs"),
        ("obstacle.why.way.blocked", "на месте лестницы стоит препятствие", "something stands where the stairs would go"),
        ("obstacle.why.way.nostabledesign", "лестница не получилась бы устойчивой", "the stairs would not be stable"),
        ("obstacle.why.way.siteforbidden", "здесь строить нельзя (оберег, запретная зона)", "building is forbidden here (ward, no-build place)"),
        ("obstacle.why.way.unsupported", "не удалось измерить местность", "could not measure the ground"),
        ("obstacle.why.way.notneeded", "лестница не нужна", "stairs are not needed"),
        ("obstacle.why.way.other", "лестницу построить нельзя", "stairs cannot be built"),
        ("obstacle.why.terrain.notavailable", "земляные работы я пока не умею выполнять", "I cannot do earth-works yet"),
        ("obstacle.why.terrain.noright", "нет права на земляные работы", "no right for earth-works"),
        ("obstacle.why.terrain.notool", "нет мотыги", "no hoe"),
        ("obstacle.why.terrain.toolworn", "мотыга слишком изношена", "the hoe is too worn"),
        ("obstacle.why.terrain.nostone", "не хватает камня", "not enough stone"),
        ("obstacle.why.terrain.nostation", "рядом нет верстака", "no workbench near"),
        ("obstacle.why.terrain.nearbuilding", "рядом постройка игрока: землю там не трогаю", "a player building is near: I do not touch the ground there"),
        ("obstacle.why.terrain.warded", "это под защитой оберега", "it is under a ward"),
        ("obstacle.why.terrain.location", "это часть древней постройки", "it is part of an old structure"),
        ("obstacle.why.terrain.dungeon", "в подземелье землю не трогаю", "I do not touch the ground in a dungeon"),
        ("obstacle.why.terrain.toodeep", "канава слишком глубокая", "the ditch is too deep"),
        ("obstacle.why.terrain.toolong", "канава слишком длинная", "the ditch is too long"),
        ("obstacle.why.terrain.wet", "на дне вода", "there is water at the bottom"),
        ("obstacle.why.terrain.tired", "не хватает сил на работу", "not enough stamina for the work"),
        ("obstacle.why.terrain.combat", "рядом опасность", "danger is near"),
        ("obstacle.why.terrain.budget", "слишком много работы для одного захода", "too much work for one go"),
        ("obstacle.why.terrain.disabled", "засыпка канав выключена в настройках ([Obstacles] FillDitch)", "filling ditches is switched off in the settings ([Obstacles] FillDitch)"),
        ("obstacle.why.terrain.wrongmode", "в этом режиме земляными работами не занимаюсь", "I do not do ground work in this mode"),
        ("obstacle.why.terrain.alreadytried", "эту канаву уже засыпал, путь всё равно закрыт", "I already worked this ditch and the way is still closed"),
        ("obstacle.why.terrain.other", "землю тут исправить нельзя", "the ground cannot be fixed here"),
    };
}
