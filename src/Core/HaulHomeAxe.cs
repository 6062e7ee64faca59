/*
 * Decides the next step for getting a usable axe. It waits while an errand runs. While walking, it
 * asks at the target once within 20 m, or gives up past the walk budget. Otherwise it gives up
 * after three tries, waits 30 seconds between tries, and asks where it stands when no usable axe
 * is at hand.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public static class HaulHomeAxe
{
    /// <summary>Дом достигнут.</summary>
    public const float ArrivalMeters=20f;
    public const double BrokenAxeGraceSeconds=20;
    public const int MaximumWalks=2;
    public const int MaximumRepairsPerPart=5;
    public const double WalkExtraSeconds=60;
    public static bool Arrived(float distanceToTarget)
        =>!float.IsNaN(distanceToTarget)&&distanceToTarget>=0&&distanceToTarget<=ArrivalMeters;
    public static bool WorthWalking(float distanceToTarget,int walksUsed)
        =>!float.IsNaN(distanceToTarget)&&!float.IsInfinity(distanceToTarget)&&distanceToTarget>40f&&walksUsed>=0&&walksUsed<MaximumWalks;
    public static bool CutBrokenPortion(bool portionArmed,bool usableAxe,bool errandRunning,double secondsWithoutAxe)
        =>portionArmed&&!usableAxe&&!errandRunning&&!double.IsNaN(secondsWithoutAxe)&&secondsWithoutAxe>=BrokenAxeGraceSeconds;
    public static double WalkBudgetSeconds(float distance)
    {
        double d=float.IsNaN(distance)||float.IsInfinity(distance)||distance<0?0:distance;
        // The walk budget is 60 seconds plus 1.5 times the LongTripRules leg time; a negative or
        // non-finite distance counts as zero.
        return WalkExtraSeconds+1.5*LongTripRules.LegSeconds((float)d);
    }
    public static AxeStep Decide(in AxeFacts f)
    {
        if(f.ErrandRunning)return AxeStep.Wait;
        if(f.Walking)
        {
            if(Arrived(f.DistanceToTarget))return AxeStep.AskAtTarget;
            if(f.WalkSeconds>f.WalkBudgetSeconds)return AxeStep.GiveUp;
            return AxeStep.Walk;
        }
        // A NaN time since the last try counts as already waited, so the first attempt goes ahead
        // at once.
        bool waited=double.IsNaN(f.SecondsSinceTry)||f.SecondsSinceTry>=30;
        if(f.Tries>=3)return AxeStep.GiveUp;
        if(!waited)return AxeStep.Wait;
        if(!f.UsableAxe)return AxeStep.AskHere;
        return AxeStep.Resume;
    }
}
