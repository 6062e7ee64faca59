/*
 * Decides whether and how much fuel a companion should add to each fireplace, from observed facts
 * about the fireplace and the companion's stock. Gate checks the facts in a fixed order and
 * returns the first refusal. Quote builds on Gate to work out a due time, a reason and a unit
 * count, and returns them in a BaseKeepingQuote. Schedule quotes every station once to sort them,
 * then quotes each one again with a shared held count per fuel item, so that several fireplaces
 * cannot plan to spend the same stock. BaseKeepingS2Texts holds fixed bilingual status lines keyed
 * by message id.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
using System;using System.Collections.Generic;using System.Linq;
/// <summary>
/// Ready needs both no refusal and at least one unit. Priority is 0 near a bed, 1 near work and 2
/// otherwise, and Schedule sorts lower values first. A null fact key is stored as an empty string.
/// </summary>
public sealed class BaseKeepingQuote{public BaseKeepingReason Reason{get;}public bool Ready=>Reason==BaseKeepingReason.None&&Units>0;public string Key{get;}public BaseKeepingSpec Spec{get;}public int Units{get;}public float FuelBefore{get;}public double DueAt{get;}public int Priority{get;}internal BaseKeepingQuote(BaseKeepingSpec spec,in BaseKeepingFacts f,BaseKeepingReason reason,int units,double due){Spec=spec;Key=f.Key??"";FuelBefore=f.Fuel;Reason=reason;Units=units;DueAt=due;Priority=f.NearBed?0:f.NearWork?1:2;}}
public readonly struct BaseKeepingStation{public BaseKeepingSpec Spec{get;}public BaseKeepingFacts Facts{get;}public BaseKeepingStation(BaseKeepingSpec spec,BaseKeepingFacts facts){Spec=spec;Facts=facts;}}
/// <summary>
/// ToArray copies the list, so later changes to the caller's list do not show in Entries.
/// </summary>
public sealed class BaseKeepingSchedule{public System.Collections.Generic.IReadOnlyList<BaseKeepingQuote> Entries{get;}internal BaseKeepingSchedule(System.Collections.Generic.List<BaseKeepingQuote> entries)=>Entries=Array.AsReadOnly(entries.ToArray());}
/// <summary>
/// Refusals from Gate or from bad arguments return zero units, due at the clamped time. A fire that
/// is burning is due only once its remaining burn time falls to the horizon. For example, fuel 3 at
/// 300 seconds per fuel burns 900 s, so with a 600 s horizon it is due at now+300 and gets
/// EnoughFuel. Wood always keeps at least 2 in reserve. For example, with a maximum of 10, fuel 7.2
/// and 5 wood held, capacity is 10−8=2, available is 5−2=3, and one requested unit gives 1.
/// </summary>
public static class BaseKeepingRules{public static BaseKeepingQuote Quote(BaseKeepingSpec spec,in BaseKeepingFacts f,int requested=1,double horizonSeconds=600){var reason=Gate(spec,in f);double now=StorageBudget.Finite(f.Now)&&f.Now>=0?f.Now:0;if(reason==BaseKeepingReason.None&&(requested<1||requested>32||!StorageBudget.Finite(horizonSeconds)||horizonSeconds<0||horizonSeconds>86400))reason=BaseKeepingReason.Invalid;if(reason!=BaseKeepingReason.None)return new(spec,in f,reason,0,now);if(f.Burning)now+=Math.Max(0,f.Fuel*spec.SecondsPerFuel-horizonSeconds);if(Math.Ceiling(f.Fuel)>=spec.MaximumFuel)return new(spec,in f,BaseKeepingReason.Full,0,now);if(f.Burning&&f.Fuel*spec.SecondsPerFuel>horizonSeconds)return new(spec,in f,BaseKeepingReason.EnoughFuel,0,now);int reserve=Math.Max(f.Reserve,spec.FuelItem=="Wood"?2:0);int available=Math.Max(0,f.Held-reserve);if(available==0)return new(spec,in f,f.Held==0?BaseKeepingReason.NoStock:BaseKeepingReason.Reserve,0,now);int capacity=Math.Max(0,(int)Math.Ceiling(spec.MaximumFuel-Math.Ceiling(f.Fuel)));int units=Math.Min(requested,Math.Min(capacity,available));return new(spec,in f,units>0?BaseKeepingReason.None:BaseKeepingReason.Full,units,now);}
/// <summary>
/// The order of the checks decides the reason: a disabled or forbidden station reports that before
/// any invalid data is checked. Facts older than 30 seconds are Stale. A fire farther than 2.5 away
/// counts as NotVisible.
/// </summary>
public static BaseKeepingReason Gate(BaseKeepingSpec spec,in BaseKeepingFacts f){if(!f.Enabled)return BaseKeepingReason.Disabled;if(!f.RefuelRight)return BaseKeepingReason.Forbidden;if(spec==null||!spec.Valid||!StorageBudget.Key(f.Key)||!StorageBudget.Finite(f.ObservedAt)||!StorageBudget.Finite(f.Now)||f.ObservedAt<0||f.Now<f.ObservedAt||float.IsNaN(f.Fuel)||float.IsInfinity(f.Fuel)||f.Fuel<0||f.Fuel>spec.MaximumFuel||float.IsNaN(f.Distance)||float.IsInfinity(f.Distance)||f.Distance<0||f.Held<0||f.Held>1000000||f.Reserve<0||f.Reserve>1000000)return BaseKeepingReason.Invalid;if(!spec.Buildable||!spec.EnabledPiece||!spec.CanRefill||spec.Infinite)return BaseKeepingReason.Unsupported;if(f.Now-f.ObservedAt>30)return BaseKeepingReason.Stale;if(!f.Owned)return BaseKeepingReason.NotOwned;if(!f.Visible||f.Distance>2.5f)return BaseKeepingReason.NotVisible;if(!f.GameAccess)return BaseKeepingReason.AccessDenied;if(!f.InventoryReady)return BaseKeepingReason.Busy;if(f.Danger)return BaseKeepingReason.Danger;if(!f.Attended)return BaseKeepingReason.Unattended;if(!f.SafeFireArea)return BaseKeepingReason.UnsafeFireArea;return BaseKeepingReason.None;}
/// <summary>
/// A null list or more than 32 stations yields an empty schedule. Stations with no Spec are
/// dropped. This first quote only sets the order: earliest due first, then priority, then ordinal
/// key.
/// </summary>
public static BaseKeepingSchedule Schedule(System.Collections.Generic.IReadOnlyList<BaseKeepingStation> stations,int requested=1,double horizonSeconds=600){var list=new List<BaseKeepingQuote>();if(stations==null||stations.Count>32)return new(list);var ordered=stations.Where(s=>s.Spec!=null).Select(s=>(S:s,Q:Quote(s.Spec,s.Facts,requested,horizonSeconds))).OrderBy(s=>s.Q.DueAt).ThenBy(s=>s.Q.Priority).ThenBy(s=>s.Q.Key,StringComparer.Ordinal).ToArray();
// Fireplaces of each fuel type share one worst-case held count and the
// strictest reserve. A repeated Fireplace is quoted only once, so it does not
// decrement that count again.
var debits=new Dictionary<string,int>(StringComparer.Ordinal);var accepted=new HashSet<string>(StringComparer.Ordinal);var reserveByItem=new Dictionary<string,int>(StringComparer.Ordinal);var fuelByItem=new Dictionary<string,int>(StringComparer.Ordinal);
// The first pass finds, for each fuel item, the lowest held count and the highest reserve seen
// among the stations.
for(int i=0;i<ordered.Length;i++){fuelByItem[ordered[i].S.Spec.FuelItem]=fuelByItem.TryGetValue(ordered[i].S.Spec.FuelItem,out int fuel)?Math.Min(fuel,ordered[i].S.Facts.Held):ordered[i].S.Facts.Held;reserveByItem[ordered[i].S.Spec.FuelItem]=reserveByItem.TryGetValue(ordered[i].S.Spec.FuelItem,out int reserve)?Math.Max(reserve,ordered[i].S.Facts.Reserve):ordered[i].S.Facts.Reserve;}
// The first station in sorted order wins each key. Only a ready quote adds to the debit. For
// example, two wood fires with held counts 5 and 6 share a pool of 5. The first takes 1, so the
// second is quoted with 4.
for(int i=0;i<ordered.Length;i++){if(!accepted.Add(ordered[i].Q.Key))continue;var f=ordered[i].S.Facts;f.Held=Math.Max(0,fuelByItem[ordered[i].S.Spec.FuelItem]-(debits.TryGetValue(ordered[i].S.Spec.FuelItem,out int used)?used:0));f.Reserve=reserveByItem[ordered[i].S.Spec.FuelItem];var q=Quote(ordered[i].S.Spec,in f,requested,horizonSeconds);list.Add(q);if(q.Ready)debits[ordered[i].S.Spec.FuelItem]=used+q.Units;}
return new(list);}}


public readonly struct BaseKeepingS2Entry{public readonly string Key,Ru,En;public BaseKeepingS2Entry(string key,string ru,string en){Key=key;Ru=ru;En=en;}}
/// <summary>
/// Entries lists the rows in ordinal key order. TryGet returns false for an unknown key.
/// </summary>
public static class BaseKeepingS2Texts{static readonly System.Collections.Generic.Dictionary<string,(string Ru,string En)> rows=new(){["basekeeping.cook.approach"]=("Иду к разрешённому огню для готовки; топливо проверю на месте.","Going to the permitted cooking fire; I will recheck its fuel on arrival."),["basekeeping.cook.fetch"]=("Иду за топливом из разрешённого сундука; готовые продукты ещё не подтверждены.","Fetching fuel from a permitted chest; finished products are not confirmed yet."),["basekeeping.cook.retry"]=("Топливо только что не удалось получить; повторю чуть позже.","Getting the fuel just failed; I will try again shortly."),["basekeeping.cook.recheck"]=("Топливо получено и сохранено. Снова проверю очаг перед заправкой.","Fuel was received and saved. I will recheck the fire before refuelling it."),["basekeeping.home.wait"]=("Ожидаю подтверждённый результат текущей готовки или варки.","Waiting for the current cooking or brewing executor's verified result."),["basekeeping.home.done"]=("Готовые продукты подтверждены исполнителем и лежат в обычном инвентаре.","The executor confirmed finished products in the ordinary inventory."),["basekeeping.home.stock"]=("Нужная готовая еда уже наблюдается в инвентаре; производство не начиналось.","The required ready food is already observed in inventory; production did not start."),["basekeeping.home.blocked"]=("Обслуживание базы остановлено: проверь разрешение, материалы и журнал текущего исполнителя.","Base service stopped: check permission, materials and the current executor's journal.")};public static System.Collections.Generic.IEnumerable<BaseKeepingS2Entry> Entries=>rows.OrderBy(r=>r.Key,StringComparer.Ordinal).Select(r=>new BaseKeepingS2Entry(r.Key,r.Value.Ru,r.Value.En));public static bool TryGet(string key,out (string Ru,string En) value)=>rows.TryGetValue(key,out value);}
