/*
 * Runs the companion's night watch while its commander sleeps. Post picks where to stand near the
 * bed. NightGuardSession is updated once per tick with a GuardInput and moves from Off to ToPost
 * and OnPost. Each end returns to Off with a reason and starts a cooldown. GuardWarnings limits
 * how often enemy warnings are spoken during one duty.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep {
 public static class NightGuardRules {
  public const float StartDebounceSeconds=1.5f,EndDebounceSeconds=2f,ArriveMetres=1.6f,PostRadiusMetres=6f,PostFromCommanderMetres=4f; public const double MaximumGuardSeconds=1500,CooldownSeconds=20;
  /// <summary>
  /// A companion within 6 m of the bed guards from where it stands. Otherwise the post is 4 m from
  /// the bed on the companion's side: companion at (10,0) and bed at (0,0) gives length 10 and post
  /// (4,0). A non-finite length falls back to the bed position.
  /// </summary>
  public static void Post(float npcX,float npcZ,float bedX,float bedZ,out float postX,out float postZ){double dx=npcX-bedX,dz=npcZ-bedZ,length=Math.Sqrt(dx*dx+dz*dz); if(double.IsNaN(length)||double.IsInfinity(length)){postX=bedX;postZ=bedZ;return;} if(length<=PostRadiusMetres){postX=npcX;postZ=npcZ;return;} postX=(float)(bedX+dx/length*PostFromCommanderMetres);postZ=(float)(bedZ+dz/length*PostFromCommanderMetres);}
 }
 public sealed class NightGuardSession {
  /// <summary>
  /// since marks when the start conditions began to hold and stays set during duty for the
  /// watchdog. lostSince marks when the commander stopped being in bed and able to sleep. NaN in
  /// either means not counting.
  /// </summary>
  double since=double.NaN,lostSince=double.NaN,cooldownUntil=0,phaseSince=0; public GuardPhase Phase{get;private set;} public GuardEnd LastEnd{get;private set;} public int Duties{get;private set;} public bool Active=>Phase!=GuardPhase.Off;
  /// <summary>
  /// Duties is not cleared, so it keeps counting across resets.
  /// </summary>
  public void Reset(){Phase=GuardPhase.Off;since=lostSince=double.NaN;cooldownUntil=phaseSince=0;LastEnd=GuardEnd.None;}
  static bool Wants(in GuardInput i)=>i.Enabled&&i.Available&&i.CommanderInBed&&i.CanSleep&&!i.CommandChanged;
  /// <summary>
  /// Every ending blocks a new start for 20 s.
  /// </summary>
  GuardDecision End(double now,GuardEnd reason){Phase=GuardPhase.Off;LastEnd=reason;since=lostSince=double.NaN;cooldownUntil=now+NightGuardRules.CooldownSeconds;return new GuardDecision{Action=GuardAction.None,Phase=GuardPhase.Off,Ended=reason};}
  /// <summary>
  /// A non-finite clock leaves all state untouched and reports the current phase.
  /// </summary>
  public GuardDecision Update(in GuardInput i){double now=i.Now;if(double.IsNaN(now)||double.IsInfinity(now))return new GuardDecision{Phase=Phase};
   // The conditions must hold on every tick for 1.5 s. Any failing tick, or a tick inside the
   // cooldown, clears since and restarts the debounce.
   if(Phase==GuardPhase.Off){if(!Wants(i)||now<cooldownUntil){since=double.NaN;return new GuardDecision{Phase=Phase};}if(double.IsNaN(since))since=now;if(now-since<NightGuardRules.StartDebounceSeconds)return new GuardDecision{Phase=Phase};Phase=GuardPhase.ToPost;phaseSince=now;Duties++;lostSince=double.NaN;return new GuardDecision{Action=GuardAction.WalkToPost,Phase=Phase};}
   if(!i.Available)return End(now,GuardEnd.NotAvailable);
   if(i.CommandChanged)return End(now,GuardEnd.Command);
   // since was set at the start of the debounce, so the watchdog fires 1501.5 s after the
   // conditions first held.
   if(!double.IsNaN(since)&&now-since>=NightGuardRules.MaximumGuardSeconds+NightGuardRules.StartDebounceSeconds)return End(now,GuardEnd.Watchdog);
   // A lapse must last 2 s before duty ends. If the commander is still in bed but can no longer
   // sleep, the reason is DayCame; otherwise it is CommanderLeftBed.
   if(i.CommanderInBed&&i.CanSleep)lostSince=double.NaN;else {if(double.IsNaN(lostSince))lostSince=now;if(now-lostSince>=NightGuardRules.EndDebounceSeconds)return End(now,i.CommanderInBed?GuardEnd.DayCame:GuardEnd.CommanderLeftBed);}    
   // Hysteresis: the companion arrives within 1.6 m but only walks back once it is more than 6 m
   // away. A non-finite distance keeps the current phase.
   if(Phase==GuardPhase.ToPost&&BedSleepRules.Finite(i.DistanceToPost)&&i.DistanceToPost<=NightGuardRules.ArriveMetres)Phase=GuardPhase.OnPost;else if(Phase==GuardPhase.OnPost&&BedSleepRules.Finite(i.DistanceToPost)&&i.DistanceToPost>NightGuardRules.PostRadiusMetres)Phase=GuardPhase.ToPost;
   return new GuardDecision{Action=Phase==GuardPhase.ToPost?GuardAction.WalkToPost:GuardAction.Hold,Phase=Phase};
  }
 }
 public sealed class GuardWarnings {
  /// <summary>
  /// lastAt starts at negative infinity, so the first wait counts as infinite.
  /// </summary>
  public const double MinimumIntervalSeconds=40; public const int MaximumPerDuty=6; public const float CloseMetres=12; double lastAt=double.NegativeInfinity; int lastCount,spoken;
  public int Spoken=>spoken; public void Reset(){lastAt=double.NegativeInfinity;lastCount=0;spoken=0;}
  /// <summary>
  /// Zero enemies resets lastCount, so enemies that reappear count as an increase. No more than 6
  /// warnings are spoken per duty.
  /// </summary>
  public bool Next(double now,int enemies,float nearestMetres){ if(enemies<=0){lastCount=0;return false;} if(spoken>=MaximumPerDuty)return false;
   bool increased=enemies>lastCount, close=BedSleepRules.Finite(nearestMetres)&&nearestMetres<=CloseMetres; double waited=now-lastAt;
   // A warning is due for the first one, after 40 s, or after 15 s when the count rose or an enemy
   // is within 12 m. Spoken at t=100 with 3 enemies, 4 enemies at t=118 speaks. lastCount updates
   // even when nothing is said.
   bool due=spoken==0||waited>=MinimumIntervalSeconds||(increased||close)&&waited>=15; lastCount=enemies; if(!due)return false; lastAt=now; spoken++; return true; }
 }
}
