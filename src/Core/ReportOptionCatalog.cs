namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The standard question a problem report asks, with its options, when the reporting code set
    /// none of its own. Only Blocked and NeedsHelp reports get one; the rest are told, not asked.
    /// </summary>
    public static class ReportOptionCatalog
    {
        public static void Attach(ReportEvent e)
        {
            if (e == null || e.KeepOptions || !ReportEvent.IsBlockKind(e.Kind)) return;
            var cancel = new ReportOption(ReportOptionRole.Cancel, new DialogueIntent(DialogueIntentKind.Cancel), "report.opt.cancel");
            switch (e.Reason)
            {
                case ReportReason.NoTool:
                    // The player hands over a tool, then the work goes on.
                    e.CatalogAsk = "report.catalog.notool";
                    e.Yes = new ReportOption(ReportOptionRole.Yes, new DialogueIntent(DialogueIntentKind.Resume), "report.opt.resume");
                    e.Cancel = cancel;
                    break;
                case ReportReason.CapacityRefused:
                    e.CatalogAsk = "report.catalog.capacity";
                    e.Yes = new ReportOption(ReportOptionRole.Yes, new DialogueIntent(DialogueIntentKind.ReturnHome), "report.opt.home");
                    e.Cancel = cancel;
                    break;
                case ReportReason.NoPath:
                case ReportReason.Stuck:
                    e.CatalogAsk = "report.catalog.stuck";
                    e.Yes = new ReportOption(ReportOptionRole.Yes, new DialogueIntent(DialogueIntentKind.Follow), "report.opt.follow");
                    e.Cancel = cancel;
                    break;
            }
        }
    }
}
