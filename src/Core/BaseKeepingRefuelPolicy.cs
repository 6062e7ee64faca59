/*
 * Pure decisions used around a refuel operation: which mode to run in, when a Prepared record may
 * be abandoned, which phases are final, and how a visit ends after a refusal.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
using System;
/// <summary>
/// A disabled feature with a pending record still runs in RecoveryOnly mode. Fuel counts as one
/// unit higher within 0.001, so 4 to 5.0005 passes. An abort needs the observed fuel to equal
/// FuelBefore exactly.
/// </summary>
public static class BaseKeepingRecovery{public static BaseKeepingMode Mode(bool enabled,bool pending)=>enabled?BaseKeepingMode.Enabled:(pending?BaseKeepingMode.RecoveryOnly:BaseKeepingMode.Disabled);public static bool CanAbortPrepared(BaseKeepingReceipt? receipt,bool liveBefore,bool savedBefore,bool fireOwned,float observedFuel)=>receipt?.Phase==BaseKeepingPhase.Prepared&&liveBefore&&savedBefore&&fireOwned&&!float.IsNaN(observedFuel)&&!float.IsInfinity(observedFuel)&&observedFuel==receipt.FuelBefore;public static bool Terminal(BaseKeepingPhase phase)=>phase==BaseKeepingPhase.Verified||phase==BaseKeepingPhase.RolledBack;public static bool FuelRoseByOneUnit(float before,float after)=>!float.IsNaN(before)&&!float.IsInfinity(before)&&!float.IsNaN(after)&&!float.IsInfinity(after)&&before>=0&&Math.Abs((double)after-before-1d)<=0.001d;public static bool HeldIsProvenApplied(BaseKeepingReceipt? receipt)=>receipt?.Phase==BaseKeepingPhase.Held&&receipt.NativeDelta;
}
public static class BaseKeepingRoundRules{public static bool LeavesRecordUnsaved(BaseKeepingReason? refusal)=>refusal==BaseKeepingReason.Pending||refusal==BaseKeepingReason.NotSaved||refusal==BaseKeepingReason.NoNativeDelta;
 /// <summary>
 /// Pending, NotSaved and NoNativeDelta end the visit unsaved. Any other refusal, or fewer units
 /// taken than steps, continues. Otherwise the visit is done.
 /// </summary>
 public static BaseKeepingVisitEnd AfterVisit(BaseKeepingReason? refusal,int taken,int steps)=>LeavesRecordUnsaved(refusal)?BaseKeepingVisitEnd.EndUnsaved:refusal.HasValue||taken<steps?BaseKeepingVisitEnd.Continue:BaseKeepingVisitEnd.EndDone;}
