/*
 * Decides how a hungry companion gets breakfast and composes its short morning report after sleep
 * or guard duty. Decide tests hunger, permission, its own food and then a nearby chest, in that
 * order. The resulting BreakfastPlan feeds Compose, which picks one breakfast sentence from it.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core.BedSleep {
 public static class BreakfastRules {
  public const float ChestMaxMetres=30f;
  public static BreakfastPlan Decide(in BreakfastInput i){
   if(!i.Hungry)return BreakfastPlan.NotNeeded;
   if(!i.EatPermitted)return BreakfastPlan.NoPermission;
   if(i.EdibleUnits>0)return BreakfastPlan.EatsOwn;
   // A chest is chosen only when the option is on, the chest is known, there is no threat and the
   // distance is finite and between 0 and 30 m. A chest 31 m away falls through to AskForFood.
   if(i.ChestOption&&i.ChestKnown&&!i.Threat&&BedSleepRules.Finite(i.ChestDistance)&&i.ChestDistance>=0f&&i.ChestDistance<=ChestMaxMetres)return BreakfastPlan.FromChest;
   return BreakfastPlan.AskForFood;
  }
 }
 public static class MorningReportRules {
  public const double MinimumSleepSeconds=20; public const int MaximumCharacters=300;
  /// <summary>
  /// Both branches need at least 20 s of sleep, so a 19 s guard duty gives no report.
  /// </summary>
  public static bool ShouldReport(in MorningFacts f)=>(f.Slept&&f.SleptSeconds>=MinimumSleepSeconds)||(f.Guarded&&f.SleptSeconds>=MinimumSleepSeconds);
  public static string Compose(in MorningFacts f,Func<string,string,string,string> translate){
   string result="";
   // Each key's Russian and English texts are passed to translate, which returns the format
   // string. Formatting uses the invariant culture, so a threat count is written the same in any
   // locale. Sentences are joined with single spaces.
   void add(string key,params object[] args){string ru=BedSleepTexts.Text(key,true),en=BedSleepTexts.Text(key,false);string line=string.Format(System.Globalization.CultureInfo.InvariantCulture,translate(key,ru,en),args);result+=(result.Length>0?" ":"")+line;}
   add(f.Guarded?"bed.morning.guarded":"bed.morning.hello");
   if(f.ThreatEvents>0)add("bed.morning.threats",f.ThreatEvents);else add("bed.morning.calm");
   if(f.Damaged)add("bed.morning.damage");
   // NotNeeded and NoPermission add no breakfast sentence.
   if(f.Breakfast==BreakfastPlan.EatsOwn)add("bed.morning.hungry_food");
   else if(f.Breakfast==BreakfastPlan.FromChest)add("bed.morning.hungry_chest");
   else if(f.Breakfast==BreakfastPlan.AskForFood)add("bed.morning.hungry_nofood");
   add("bed.morning.news");
   // Text over 300 characters is cut at exactly 300, even mid-sentence.
   return result.Length<=MaximumCharacters?result:result.Substring(0,MaximumCharacters);
  }
 }
 /// <summary>
 /// A null previous name is stored as an empty string.
 /// </summary>
 public readonly struct BedClaimRecord {public long PreviousOwner{get;}public string PreviousName{get;}public BedClaimRecord(long previousOwner,string previousName){PreviousOwner=previousOwner;PreviousName=previousName??"";}}
}
