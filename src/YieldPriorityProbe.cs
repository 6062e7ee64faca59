using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): test and telemetry seam for the yield-priority decision: the autoruns force the effect on and read the
/// per-session outcome counters through this static seam. Production never calls the force: the effective setting stays the
/// player's own configuration value.
/// </summary>
public static class YieldPriorityProbe
{
    /// <summary>
    /// //Входы (Russian): разрешает (true) или запрещает (false) приоритет отдачи, игнорируя файл конфигурации; null возвращает игроку управление. Только для автотестов: тестовая сессия не может переключить настройку через меню, а игровая логика всегда читает здесь итоговую эффективную настройку. / English: forces the effective yield priority on or off, ignoring the configuration file; null returns control to the player. Test-only: a test session cannot flip the setting through the menu, and the game logic always reads this single effective value.
    /// </summary>
    public static void ForceEnabled(bool? value)
    {
        // Enabled reads this override before the configuration, so any non-null value wins until
        // null is set again.
        YieldPrioritySettings.EnabledOverride = value;
    }

    /// <summary>
    /// //Входы (Russian): итоговый принудительный режим; null, если настройку использует обычная игра. / English: the forced mode in force; null when the normal game is reading the real setting.
    /// </summary>
    public static bool? CurrentOverride => YieldPrioritySettings.EnabledOverride;

    /// <summary>
    /// //Входы (Russian): счётчики решений приоритета отдачи за сессию (пропуски, попутные сборы, страховки) и последняя строка решения. / English: the session counters of yield-priority decisions (skips, on-the-way picks, fail-safes) and the last decision line.
    /// </summary>
    public static bool TryRead(CompanionHumanoid body, out int skipped, out int onTheWay, out int failSafes, out string line)
    {
        // The outs are set before the early return, so a false result still leaves zero counts and
        // an empty line.
        skipped = onTheWay = failSafes = 0;
        line = "";
        CompanionForaging foraging = body == null ? null : body.GetComponent<CompanionForaging>();
        if (foraging == null)
        {
            return false;
        }

        YieldPriorityBoard board = foraging.YieldBoard;
        skipped = board.Skipped;
        onTheWay = board.OnTheWayPicks;
        failSafes = board.FailSafes;
        // A null line is reported as "" so callers never receive null.
        line = board.Line ?? "";
        return true;
    }

    /// <summary>
    /// //Входы (Russian): приёмочный отсчёт свободно лежащих предметов: всего и сколько объяснено причиной учёта. / English: the acceptance count of loose items: total counted, how many are explained, and the reasons.
    /// </summary>
    public static bool TryReadLoose(CompanionHumanoid body, out int loose, out int explained, out string reasons)
    {
        // As in TryRead, the outs hold zero and "" when false is returned.
        loose = explained = 0;
        reasons = "";
        CompanionForaging foraging = body == null ? null : body.GetComponent<CompanionForaging>();
        if (foraging == null)
        {
            return false;
        }

        YieldLooseLedger ledger = foraging.YieldBoard.Loose;
        loose = ledger.Total;
        explained = ledger.Explained;
        // The reasons text comes from the ledger's own Describe, unchanged.
        reasons = ledger.Describe();
        return true;
    }
}
