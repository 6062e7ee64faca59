/*
 * Builds the explanation shown when no forage target is available. It picks one message from the
 * scan facts and the search coverage in a fixed priority and always ends with how many of the
 * limit are collected. All numbers are printed with invariant culture.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;

public static class ForagingSearchReport
{
    static string N(int value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    static string Tail(int collected,int limit)
    {
        return "; "+CoreText.Format(ForagingSearchTexts.Collected,N(collected),N(limit));
    }
    public static string NoTarget(ForageScanFacts scan,ForageSearchCoverage search,float radius,int collected,int limit)
    {
        // Math.Round uses banker's rounding, so 12.5 m prints as 12 and 13.5 m as 14.
        var metres=((int)Math.Round(radius)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Priority runs: pending paths, blocked targets while the search is unfinished, no active
        // search, search in progress, blocked after a finished search, nothing visited, complete,
        // partial.
        if(scan.PathPending>0) return CoreText.Text(ForagingSearchTexts.PathPending)+Tail(collected,limit);
        if(scan.PathBlocked>0 && (!search.Active || !search.Finished))
            return CoreText.Format(ForagingSearchTexts.BlockedSearching,N(scan.PathBlocked))+Tail(collected,limit);
        if(!search.Active)
            return CoreText.Text(scan.Saturated?ForagingSearchTexts.Saturated:
                scan.HiddenBeyondPerception>0?ForagingSearchTexts.HiddenBeyond:ForagingSearchTexts.NoneChecked)+
                Tail(collected,limit);
        if(!search.Finished)
            return CoreText.Format(ForagingSearchTexts.Searching,metres,N(search.Visited),N(search.Planned))
                +Tail(collected,limit);
        if(scan.PathBlocked>0) return CoreText.Format(ForagingSearchTexts.BlockedChecked,N(scan.PathBlocked))+
            Tail(collected,limit);
        if(search.Visited==0) return CoreText.Format(ForagingSearchTexts.NotSurveyed,metres)+Tail(collected,limit);
        // Complete only when no point was skipped and the view was not saturated; otherwise the
        // Partial text is used.
        if(search.Skipped==0 && !scan.Saturated)
            return CoreText.Format(ForagingSearchTexts.Complete,metres,N(search.Visited))+Tail(collected,limit);
        // The fourth slot is empty or ", " plus ViewIncomplete, so Partial reads naturally either
        // way.
        return CoreText.Format(ForagingSearchTexts.Partial,N(search.Visited),N(search.Planned),N(search.Skipped),
            scan.Saturated?", "+CoreText.Text(ForagingSearchTexts.ViewIncomplete):"")+Tail(collected,limit);
    }
}
