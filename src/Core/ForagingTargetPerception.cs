/*
 * Classifies forage candidates by scope, visibility and distance, scores them and checks whether a
 * found path truly ends at the target. The same 8-second path window is used by the reachability
 * tracker to settle failed paths as Blocked.
 */
namespace Altarex.Valheim.LivingCompanion.Core;


public static class ForagingTargetPerception
{
    public const float PerceptionRadius=20f;
    public const float HiddenPenalty=6f;
    public const int ProbesPerScan=2;
    public const float PathPendingSeconds=8f;
    public const int MaximumHidden=24;
    static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
    public static ForageSelection Classify(bool inScope,bool visible,float actorDistance)
    {
        // Scope and a finite, non-negative distance are checked first. A visible target is then
        // accepted at any distance, while a hidden one only within 20 m.
        if(!inScope || !Finite(actorDistance) || actorDistance<0) return ForageSelection.Rejected;
        if(visible) return ForageSelection.Visible;
        return actorDistance<=PerceptionRadius ? ForageSelection.HiddenNearby : ForageSelection.Rejected;
    }
    public static float Score(float distance,bool looseDrop,ForageSelection selection)
    {
        // For example, a visible loose drop at 10 m scores 10, and a hidden target that is not a
        // loose drop at 10 m scores 10 + 15 + 6 = 31.
        return distance+(looseDrop?0f:15f)+(selection==ForageSelection.HiddenNearby?HiddenPenalty:0f);
    }
    /// A full path whose final point lies within a small tolerance of the target.
    public static bool PathEndsAtTarget(int corners,float endDistance,float tolerance=2.5f)
    {
        // Needs 1 to 64 corners. With the default tolerance, an end 2.4 m away passes and one 3 m
        // away fails.
        return corners>0 && corners<=64 && Finite(endDistance) && endDistance>=0f && endDistance<=tolerance;
    }
}
