/*
 * Chooses which swing to use. HarvestSwingChoiceRules keeps stamina reserves for each swing kind
 * and models a vertical fan of rays to test whether a swing reaches a target's height band. It
 * picks primary or secondary from reach, futility and a small memory of targets.
 * CombatSwingChoiceRules makes the same choice against enemies, HarvestSwingGuardRules lists
 * blocking hits counted as harmless, and HarvestSwingTrialRules caps the trial swings a
 * guard-denied stroke may use.
 */
using System;using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core;
public readonly struct SwingFan
{public readonly bool Exists,Vertical;public readonly float Range,AngleDegrees,OriginHeight,RayWidth,MaxYAngleDegrees,Stamina,DamageMultiplier;
public SwingFan(bool exists,bool vertical,float range,float angleDegrees,float originHeight,float rayWidth,float maxYAngleDegrees,float stamina,float damageMultiplier)
{Exists=exists;Vertical=vertical;Range=range;AngleDegrees=angleDegrees;OriginHeight=originHeight;RayWidth=rayWidth;MaxYAngleDegrees=maxYAngleDegrees;Stamina=stamina;DamageMultiplier=damageMultiplier;}}
public static class HarvestSwingChoiceRules
{
    public const float RayStepDegrees=4f;
    public const int FutilePrimaryLimit=2,RememberedTargets=16;
    public const float PrimaryReserveMinimum=8f,PrimaryReserveFraction=.20f,SecondaryReserveMinimum=12,SecondaryReserveFraction=.25f;
    private static bool Fin(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
    /// <summary>
    /// The reserve is the larger of the floor and a share of max stamina. With 100 max, primary
    /// keeps max(8,20)=20 and secondary max(12,25)=25; a non-finite max leaves only the floors.
    /// </summary>
    public static float PrimaryReserve(float maxStamina)=>Math.Max(PrimaryReserveMinimum,(Fin(maxStamina)?maxStamina:0)*PrimaryReserveFraction);
    public static float SecondaryReserve(float maxStamina)=>Math.Max(SecondaryReserveMinimum,(Fin(maxStamina)?maxStamina:0)*SecondaryReserveFraction);
    public static float ReserveOf(HarvestSwingKind kind,float maxStamina)=>kind==HarvestSwingKind.Secondary?SecondaryReserve(maxStamina):PrimaryReserve(maxStamina);
    /// <summary>Урон на единицу выносливости замаха. Без стамины или урона замах не оценивается.</summary>
    public static float DamagePerStamina(in SwingFan fan,float toolDamage)=>fan.Exists&&Fin(fan.Stamina)&&fan.Stamina>0&&Fin(toolDamage)&&Fin(fan.DamageMultiplier)?toolDamage*fan.DamageMultiplier/fan.Stamina:0;
    /// <summary>
    /// Clamps the aim pitch into ±MaxYAngleDegrees, where a missing or non-positive limit clamps it
    /// to 0. A non-vertical fan then returns that one pitch; a vertical fan returns a pitch every 4
    /// degrees across its angle. Aim 10 with limit 30 and angle 20 gives 0, 4, 8, 12, 16, 20.
    /// </summary>
    public static List<float> RayPitches(in SwingFan fan,float aimPitchDegrees)
    {
        var list=new List<float>();
        if(!fan.Exists||!Fin(aimPitchDegrees))return list;
        float aim=Fin(fan.MaxYAngleDegrees)&&fan.MaxYAngleDegrees>0?fan.MaxYAngleDegrees:0;
        float p=aimPitchDegrees<-aim?-aim:(aimPitchDegrees>aim?aim:aimPitchDegrees);
        if(!fan.Vertical||!Fin(fan.AngleDegrees)){list.Add(p);return list;}
        float half=Math.Min(180f,Math.Max(0,fan.AngleDegrees))*.5f;
        for(float a=-half;a<=half+1e-4f;a+=RayStepDegrees)list.Add(p+a);
        return list;
    }
    /// <summary>
    /// Projects each ray out to the horizontal distance and skips rays whose slanted length goes
    /// past the range. It succeeds if the height there, widened by RayWidth on both sides, overlaps
    /// the target's low-to-high band. At 60 degrees, a target 2 ahead needs 2/0.5=4 of range.
    /// </summary>
    public static bool FanTouches(in SwingFan fan,float aimPitchDegrees,float distance,float originY,float targetLowY,float targetHighY)
    {
        if(!fan.Exists||!Fin(distance)||distance<0||!Fin(originY)||!Fin(targetLowY)||!Fin(targetHighY)||!(fan.Range>0))return false;
        float half=Fin(fan.RayWidth)&&fan.RayWidth>0?fan.RayWidth:0;
        var pitches=RayPitches(in fan,aimPitchDegrees);
        foreach(var pitch in pitches)
        {
            double rad=pitch*Math.PI/180;
            double c=Math.Cos(rad);
            if(c<.05)continue; // луч вертикален/назад: по горизонтали замах не дотянется
            if(distance/c>fan.Range+1e-4f)continue;
            float y=originY+(float)(distance*Math.Tan(rad));
            if(y+half>=targetLowY&&y-half<=targetHighY)return true;
        }
        return false;
    }
    /// <summary>
    /// Secondary is chosen only when it exists and either the target is remembered, or the target
    /// is lying and primary has failed twice or cannot reach where secondary can. Anything else
    /// falls back to primary, and why records the reason.
    /// </summary>
    public static HarvestSwingKind Choose(bool secondaryExists,bool lying,bool primaryTouches,bool secondaryTouches,int futilePrimarySwings,bool remembered,out HarvestSwingWhy why)
    {
        why=HarvestSwingWhy.Default;
        if(!secondaryExists){why=HarvestSwingWhy.SecondaryUnavailable;return HarvestSwingKind.Primary;}
        if(remembered){why=HarvestSwingWhy.Remembered;return HarvestSwingKind.Secondary;}
        if(lying&&futilePrimarySwings>=FutilePrimaryLimit){why=HarvestSwingWhy.PrimaryFutile;return HarvestSwingKind.Secondary;}
        if(lying&&!primaryTouches&&secondaryTouches){why=HarvestSwingWhy.PrimaryCannotReach;return HarvestSwingKind.Secondary;}
        return HarvestSwingKind.Primary;
    }
    /// <summary>
    /// Unlike Choose, this checks that each swing is clear. A preferred secondary wins when clear,
    /// then a present and clear primary, then a clear secondary. False means neither can be used,
    /// and kind is left as Primary.
    /// </summary>
    public static bool TryPick(bool preferSecondary,bool primaryExists,bool primaryClear,bool secondaryExists,bool secondaryClear,out HarvestSwingKind kind,out HarvestSwingWhy why)
    {
        kind=HarvestSwingKind.Primary;why=HarvestSwingWhy.Default;
        bool p=primaryExists&primaryClear,s=secondaryExists&secondaryClear;
        if(preferSecondary&&s){kind=HarvestSwingKind.Secondary;why=HarvestSwingWhy.Remembered;return true;}
        if(p)return true;
        if(s){kind=HarvestSwingKind.Secondary;why=HarvestSwingWhy.PrimaryDeniedSecondaryClear;return true;}
        return false;
    }
    /// <summary>
    /// Keeps up to 16 distinct ids in insertion order and drops the oldest when full; duplicates
    /// and a null list change nothing.
    /// </summary>
    public static void Remember(List<long> memory,long id){if(memory==null||memory.Contains(id))return;if(memory.Count>=RememberedTargets)memory.RemoveAt(0);memory.Add(id);}
}

public static class CombatSwingChoiceRules
{
    /// <summary>
    /// A non-enemy is always refused. Primary is used when it fits, is paid for and avoids friends;
    /// otherwise overhead is used if it exists, fits, is paid for and avoids friends.
    /// </summary>
    public static CombatSwingKind Choose(bool enemy,bool primaryFits,bool primaryPaid,bool primaryFriend,bool overheadExists,bool overheadFits,bool overheadPaid,bool overheadFriend)
    {
        if(!enemy)return CombatSwingKind.Refuse;
        bool primaryOk=primaryPaid&&!primaryFriend,overheadOk=overheadExists&overheadFits&overheadPaid&&!overheadFriend;
        if(primaryFits&&primaryOk)return CombatSwingKind.Primary;
        return overheadOk?CombatSwingKind.Overhead:CombatSwingKind.Refuse;
    }
}

public static class HarvestSwingGuardRules
{
    public const float BaseEpsilon=.35f,MaximumEpsilon=.60f;
    /// <summary>
    /// Epsilon starts at 0.35 and grows by 0.1 per unit of half thickness, up to 0.6. Half
    /// thickness 1 gives 0.45 and 3 gives 0.6; an invalid thickness gives 0.35.
    /// </summary>
    public static float Epsilon(float halfThickness)=>float.IsNaN(halfThickness)||float.IsInfinity(halfThickness)||halfThickness<=0?BaseEpsilon:Math.Min(MaximumEpsilon,BaseEpsilon+.10f*halfThickness);
    /// <summary>
    /// Each harmless rule fails when pickaxeSpecial is set. A terrain hit counts as harmless here
    /// only when it lies within epsilon of the target.
    /// </summary>
    public static bool EmbeddedTerrainHarmless(bool pickaxeSpecial,bool hitIsTerrain,float distanceToTarget,float epsilon)=>!pickaxeSpecial&hitIsTerrain&&!float.IsNaN(distanceToTarget)&&!float.IsInfinity(distanceToTarget)&&distanceToTarget>=0&&distanceToTarget<=epsilon;
    public static bool NeighbourLogHarmless(bool pickaxeSpecial,bool hitIsLog,bool targetIsLog,bool hitIsPlayerBuilt)=>!pickaxeSpecial&hitIsLog&targetIsLog&!hitIsPlayerBuilt;
    public static bool NeighbourOrderSourceHarmless(bool pickaxeSpecial,bool inPlace,bool hitIsLyingOrderSource,bool hitIsPlayerBuilt,bool hitIsStandingTree,bool otherActorWorksIt)=>!pickaxeSpecial&inPlace&hitIsLyingOrderSource&!hitIsPlayerBuilt&!hitIsStandingTree&!otherActorWorksIt;
    public static bool InPlaceGroundHarmless(bool pickaxeSpecial,bool inPlace,bool hitIsTerrain)=>!pickaxeSpecial&inPlace&hitIsTerrain;
}

public static class HarvestSwingTrialRules
{public const int MaximumTrials=3;public const float ReachSlack=.35f;
/// <summary>
/// Checks in this order: not denied, denied by something other than terrain or reach, more than
/// 0.35 beyond tool range, then the trial budget. A last trial that cost health allows another try
/// even after three trials.
/// </summary>
public static HarvestTrialVerdict Decide(bool guardDenied,bool deniedByTerrainOrReach,float distanceToSource,float toolRange,int trialsUsed,bool lastTrialLandedHealthLoss)
{if(!guardDenied)return HarvestTrialVerdict.NotDenied;if(!deniedByTerrainOrReach)return HarvestTrialVerdict.ProtectedObstacle;if(float.IsNaN(distanceToSource)||float.IsNaN(toolRange)||distanceToSource>toolRange+ReachSlack)return HarvestTrialVerdict.NotInReach;if(lastTrialLandedHealthLoss)return HarvestTrialVerdict.Allowed;if(trialsUsed>=MaximumTrials)return HarvestTrialVerdict.BudgetSpent;return HarvestTrialVerdict.Allowed;}
/// <summary>
/// Gives up only after three trials with no health loss at all.
/// </summary>
public static bool GiveUp(int trialsUsed,bool anyHealthLoss)=>trialsUsed>=MaximumTrials&&!anyHealthLoss;}
