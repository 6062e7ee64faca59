namespace Altarex.Valheim.LivingCompanion.Core
{
    using System.Globalization;

    /// <summary>
    /// Pure interruption rule for motion toward home: a direct stop holds the NPC, and at base the hold
    /// lasts for a twenty-second grace.
    /// </summary>
    public static class ToolReturnGate
    {
        /// <summary>Direct stop at base must outlast twenty seconds before auto-return is no longer suppressed.</summary>
        public const double StopGraceSeconds = 20.0;

        /// <summary>
        /// True while an automated return must hold still: a stop away from home always holds, and a stop
        /// at home holds until twenty seconds have passed since the command, or while that time is unknown.
        /// </summary>
        public static bool HoldAutoReturn(bool stopped, bool atHome, double sinceCommand)
        {
            if (!stopped)
            {
                return false;
            }

            if (!atHome)
            {
                return true;
            }

            // An unknown elapsed time keeps the hold; exactly 20 seconds releases it, and a
            // negative elapsed time still holds.
            return double.IsNaN(sinceCommand) || sinceCommand < StopGraceSeconds;
        }

        /// <summary>
        /// Ledger text for resuming an interrupted return of a borrowed tool:
        /// bt1|3|chest|prefab|job|attempts|bound, or "" when the ledger is missing or not returning.
        /// </summary>
        public static string UsingTextAfterInterruption(BorrowedToolLedger ledger)
        {
            if (ledger == null || ledger.State != BorrowState.Returning)
            {
                return "";
            }

            // The second field is always 3 for this resume text, and JobBound is written as "1" or
            // "0".
            return "bt1|" + 3.ToString(CultureInfo.InvariantCulture) + "|" +
                ledger.ChestKey + "|" + ledger.Prefab + "|" +
                ledger.Job.ToString(CultureInfo.InvariantCulture) + "|" +
                ledger.ReturnAttempts.ToString(CultureInfo.InvariantCulture) + "|" +
                (ledger.JobBound ? "1" : "0");
        }
    }
}
