/*
 * Holds the limits and pure checks for choosing where a harvester stands near a source. They cover
 * how close counts as too close, when to wait for or sidestep another character, which stand
 * candidates to try around an obstacle and in what order, and how many refusals, walks and seconds
 * that search may use. Every input is plain floats, ints, bools or lists, so the rules can be
 * tested without the game.
 */
using System;using System.Collections.Generic;
namespace Altarex.Valheim.LivingCompanion.Core;public static class HarvestStandRules{public const float CharacterWaitSeconds=3f,SidestepSeconds=7f,MaximumCharacterWaitSeconds=45f,MinimumClearance=3.2f,NearSideSlack=.30f,StepOutSeconds=3f,StepOutMargin=.10f,ObstacleBearingStep=30f,ObstacleConfirmSeconds=1.5f,ObstacleWalkSeconds=20f,ObstacleMaximumSeconds=120f,RefusedStandRadius=.6f,LevelTolerance=.15f,MaximumStandDrop=2.5f,FanStepDegrees=4f;public const int ObstacleBearings=12,ObstacleMaximumRefused=24,ObstacleMaximumWalks=4,ObstacleMaximumUnconfirmedWalks=1;public static bool TooCloseToSource(float flatDistance,float standOff)=>!float.IsNaN(flatDistance)&&!float.IsInfinity(flatDistance)&&!float.IsNaN(standOff)&&!float.IsInfinity(standOff)&&standOff>0&&flatDistance>=0&&flatDistance<standOff-NearSideSlack;public static float StepOutDistance(float standOff,float arriveRadius)=>standOff+Math.Max(0,arriveRadius)+StepOutMargin;public static bool CharacterWaitExpired(float waited)=>!(waited<MaximumCharacterWaitSeconds);public static bool ShouldSidestep(float waited,bool sidestepActive)=>!sidestepActive&&waited>=CharacterWaitSeconds;public static bool ClearOfCharacter(float candidateX,float candidateZ,float blockerX,float blockerZ,float clearance){float dx=candidateX-blockerX,dz=candidateZ-blockerZ;return !float.IsNaN(dx)&&!float.IsInfinity(dx)&&!float.IsNaN(dz)&&!float.IsInfinity(dz)&&dx*dx+dz*dz>=clearance*clearance;}public static float TurnBearing(float currentBearing,float offset){float b=(currentBearing+offset)%360f;return b<0?b+360f:b;}
/// <summary>
/// Builds up to four probe points in a fixed order: the center, the center at fromY, the origin at
/// fromY when known and finite, and a point half a unit above minY. FallbackUsesAxis returns its
/// argument unchanged.
/// </summary>
public static List<float[]> ProbeTargets(float centerX,float centerY,float centerZ,float minY,float fromY,float originX,float originZ,bool originKnown){var list=new List<float[]>(4){new[]{centerX,centerY,centerZ},new[]{centerX,fromY,centerZ}};if(originKnown&&!float.IsNaN(originX+originZ)&&!float.IsInfinity(originX+originZ))list.Add(new[]{originX,fromY,originZ});list.Add(new[]{centerX,minY+.5f,centerZ});return list;}public static bool FallbackUsesAxis(bool fromInsideBounds)=>fromInsideBounds;
/// <summary>
/// Folds a difference into 0..180 degrees. For 350 and 10 the remainder is 340, so the result is
/// 360-340=20; for 10 and 350 the remainder is -340, whose absolute value also gives 20.
/// </summary>
public static float AngularDistance(float a,float b){float d=Math.Abs((a-b)%360f);return d>180f?360f-d:d;}
/// <summary>
/// A candidate counts as near, and so refused, when it is within 0.6 of any refused stand.
/// Non-finite coordinates or null lists also count as near, and any extra entries in the longer
/// list are ignored.
/// </summary>
public static bool NearRefusedStand(float x,float z,IReadOnlyList<float> refusedX,IReadOnlyList<float> refusedZ){if(float.IsNaN(x)||float.IsInfinity(x)||float.IsNaN(z)||float.IsInfinity(z)||refusedX==null||refusedZ==null)return true;int n=Math.Min(refusedX.Count,refusedZ.Count);for(int i=0;i<n;i++){float dx=x-refusedX[i],dz=z-refusedZ[i];if(dx*dx+dz*dz<RefusedStandRadius*RefusedStandRadius)return true;}return false;}
public static bool ObstacleWalksLeft(int walks)=>walks>=0&&walks<ObstacleMaximumWalks;
public static bool UnconfirmedWalkAllowed(int walks)=>walks>=0&&walks<ObstacleMaximumUnconfirmedWalks;
/// <summary>
/// A stand is worth walking to only if it is at least 0.6 from the current position, the same
/// radius that marks refused stands.
/// </summary>
public static bool WorthAWalk(float standX,float standZ,float hereX,float hereZ){float dx=standX-hereX,dz=standZ-hereZ;return !float.IsNaN(dx)&&!float.IsInfinity(dx)&&!float.IsNaN(dz)&&!float.IsInfinity(dz)&&dx*dx+dz*dz>=RefusedStandRadius*RefusedStandRadius;}
/// <summary>
/// Counts rays spaced 4 degrees across the attack angle, up to 64. An angle of 90 runs from -45 to
/// 43, giving 23 rays; angles outside 0..180 give zero.
/// </summary>
public static int FanRayCount(float attackAngle){if(float.IsNaN(attackAngle)||float.IsInfinity(attackAngle)||attackAngle<0||attackAngle>180)return 0;int n=0;for(float a=-attackAngle*.5f;a<=attackAngle*.5f&&n<64;a+=FanStepDegrees,n++){}return n;}
/// <summary>
/// The obstacle search goes on only while fewer than 24 stands are refused and fewer than 120
/// seconds have passed; negative inputs end it.
/// </summary>
public static bool ObstacleBudgetLeft(int refusedStands,float elapsedSeconds)=>refusedStands>=0&&refusedStands<ObstacleMaximumRefused&&elapsedSeconds>=0&&elapsedSeconds<ObstacleMaximumSeconds;
public static bool RefusalConfirmed(float deniedSeconds)=>deniedSeconds>=ObstacleConfirmSeconds;
/// <summary>Порядок объезда препятствия: сначала вровень с пнём (встал — и можно рубить, не обходя),
/// внутри группы — ближе к прямой на пень, при равенстве точный порядок. В индексах готового
/// массива кандидатов; что не выполняется — туда не ставим никогда.</summary>
public static List<int> OrderObstacleStands(float currentBearing,float sourceGround,IReadOnlyList<float> bearings,IReadOnlyList<float> grounds,IReadOnlyList<bool> usable){var order=new List<int>();if(bearings==null||grounds==null||usable==null||float.IsNaN(currentBearing)||float.IsInfinity(currentBearing)||float.IsNaN(sourceGround)||float.IsInfinity(sourceGround))return order;int n=Math.Min(bearings.Count,Math.Min(grounds.Count,usable.Count));for(int i=0;i<n;i++)if(usable[i]&&!float.IsNaN(bearings[i])&&!float.IsInfinity(bearings[i])&&!float.IsNaN(grounds[i])&&!float.IsInfinity(grounds[i]))order.Add(i);order.Sort((a,b)=>{int g=LevelClass(grounds[a],sourceGround).CompareTo(LevelClass(grounds[b],sourceGround));if(g!=0)return g;int d=AngularDistance(bearings[a],currentBearing).CompareTo(AngularDistance(bearings[b],currentBearing));return d!=0?d:a.CompareTo(b);});return order;}
/// <summary>
/// Ground more than 0.15 below the source is class 1, so OrderObstacleStands puts it after level or
/// higher stands. Within a class it sorts by angular distance to the current bearing, then by
/// index.
/// </summary>
private static int LevelClass(float ground,float sourceGround)=>ground<sourceGround-LevelTolerance?1:0;
/// <summary>
/// Allows at most 2.5 of height difference, up or down, between the stand ground and the surface.
/// </summary>
public static bool StandHeightOk(float standGround,float surfaceHeight)=>!float.IsNaN(standGround)&&!float.IsInfinity(standGround)&&!float.IsNaN(surfaceHeight)&&!float.IsInfinity(surfaceHeight)&&Math.Abs(standGround-surfaceHeight)<=MaximumStandDrop;
/// <summary>
/// Sidestep bearings alternate sides with widening offsets and end at a full turn-around.
/// </summary>
public static readonly float[] SidestepOffsets=new[]{60f,-60f,100f,-100f,140f,-140f,180f};}
