/*
 * Decides when walking toward a target or retrying a refused swing has stalled long enough to give
 * up. ObserveApproach is fed once per frame while walking. It opens a fresh 12-second window each
 * time the best distance improves by 0.4 or travel reaches 3, and it quits when that window runs
 * out or the whole approach goes over a budget set by the starting distance. Arrival and swing
 * events end the approach, so the next ObserveApproach starts again from the current distance.
 * Denied swings build up a separate timer, which a landed swing or standing more than 1.5 away
 * clears.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
public sealed class HarvestProgressWatch
{
    public const float ApproachWindowSeconds=12f,ApproachImprovement=.4f,ApproachTravel=3f,SwingDeniedSeconds=8f,StreakResetDistance=1.5f,ApproachBudgetBase=25f,ApproachBudgetPerMeter=2.5f;
    private float windowElapsed,bestDistance,windowStartDistance,travel,approachElapsed,deniedElapsed,initialDistance;
    private bool approaching;
    public const float StandSearchExhaustedShare=.5f;
    public void Reset()
    {
        windowElapsed=travel=approachElapsed=deniedElapsed=0f;
        bestDistance=windowStartDistance=initialDistance=float.PositiveInfinity;
        approaching=false;
    }
    private static bool Bad(float value)=>float.IsNaN(value)||float.IsInfinity(value);
    public bool ObserveApproach(float dt,float distance,float displacement)
    {
        if(Bad(dt)||dt<0||Bad(distance)||distance<0)return true;
        // Each step counts for at most 0.2 seconds, so one long frame cannot use up a window by
        // itself.
        dt=System.Math.Min(dt,.2f);
        if(distance>StreakResetDistance)deniedElapsed=0f;
        if(!approaching)
        {
            approaching=true;
            windowElapsed=travel=approachElapsed=0f;
            bestDistance=windowStartDistance=initialDistance=distance;
        }
        windowElapsed+=dt;
        approachElapsed+=dt;
        if(!Bad(displacement)&&displacement>0)travel+=displacement;
        if(distance<bestDistance)bestDistance=distance;
        if(windowStartDistance-bestDistance>=ApproachImprovement||travel>=ApproachTravel)
        {
            windowElapsed=0f;
            travel=0f;
            windowStartDistance=bestDistance;
        }
        // The budget grows with the starting distance, capped at 200. From 10 it is 25+25=50
        // seconds; from 300 it is 25+500=525.
        if(approachElapsed>ApproachBudgetBase+ApproachBudgetPerMeter*System.Math.Min(initialDistance,200f))return true;
        return windowElapsed>=ApproachWindowSeconds;
    }
    public void ObserveArrived(){approaching=false;windowElapsed=travel=approachElapsed=0f;}
    public void ObserveSwingStarted(){approaching=false;windowElapsed=travel=approachElapsed=0f;}
    public void ObserveSwingLanded(){deniedElapsed=0f;approaching=false;windowElapsed=travel=approachElapsed=0f;}
    public bool ObserveSwingRefusedAtTrigger()
    {
        // Each refusal adds 8/3 seconds, so three refusals in a row come to about 8. The 7.999
        // threshold lets that sum count despite float rounding.
        deniedElapsed+=SwingDeniedSeconds/3f;
        return deniedElapsed>=7.999f;
    }
    public bool ObserveSwingDenied(float dt)
    {
        if(Bad(dt)||dt<0)return true;
        deniedElapsed+=System.Math.Min(dt,.2f);
        return deniedElapsed>=SwingDeniedSeconds;
    }
    /// <summary>
    /// Gives up half the denied-swing allowance, 4 of 8 seconds, at once, and never lowers a larger
    /// total.
    /// </summary>
    public void ObserveStandSearchExhausted()=>deniedElapsed=System.Math.Max(deniedElapsed,SwingDeniedSeconds*StandSearchExhaustedShare);
    public void ObserveNeutral(){}
}
