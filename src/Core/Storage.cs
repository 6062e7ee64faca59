/*
 * Keeps a bounded record of chest contents observed under per-chest grants, reports where an item
 * was last seen, and plans sorting moves. StorageBook.Observe validates an observed item list and
 * merges it into a StorageSnapshot keyed by grant key. It replaces older snapshots and evicts the
 * oldest chest once 32 are held. Confirm checks a transfer receipt against the current snapshot
 * and rewrites that snapshot through Observe using the receipt's sequence. Query and
 * StorageTexts.Where turn snapshots into counts and a short English or Russian summary, with
 * freshness judged against a 180-second window. StorageSort.Plan reads fresh snapshots to propose
 * deposit moves, sharing each target's free capacity across all moves.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text;
public sealed class StorageBook {
 /// <summary>
 /// One snapshot per grant key, compared ordinally; Observe keeps the count at or below
 /// MaximumChests.
 /// </summary>
 readonly Dictionary<string,StorageSnapshot> chests=new Dictionary<string,StorageSnapshot>(StringComparer.Ordinal);
 /// <summary>
 /// Confirmed transfers, oldest first; Confirm keeps at most MaximumEvents of them and rejects a
 /// receipt whose id is still among them.
 /// </summary>
 readonly Queue<StorageEvent> events=new Queue<StorageEvent>();
 public int Count=>chests.Count;
 /// <summary>
 /// A sorted copy, so callers see a stable key order and cannot change the dictionary.
 /// </summary>
 public IReadOnlyList<StorageSnapshot> Snapshots=>Array.AsReadOnly(chests.Values.OrderBy(c=>c.Grant.Key,StringComparer.Ordinal).ToArray());
 public IReadOnlyList<StorageEvent> Events=>Array.AsReadOnly(events.ToArray());
 public StorageSnapshot Find(string key)=>key!=null&&chests.TryGetValue(key,out var c)?c:null;
 public bool Revoke(string key)=>key!=null&&chests.Remove(key);
 public void Clear(){chests.Clear();events.Clear();}
 /// <summary>
 /// Returns false and stores nothing when any input fails validation, so an observation is applied
 /// whole or not at all.
 /// </summary>
 public bool Observe(StorageGrant grant,IReadOnlyList<StorageItem> observed,double at,long sequence=0){
  if(grant==null||!grant.Valid||observed==null||observed.Count>StorageBudget.MaximumItems||!StorageBudget.Finite(at)||at<0||sequence<0)return false;
  // A snapshot earlier in time or in sequence than the stored one is refused; equal values pass,
  // so a re-observation at the same moment replaces it.
  var old=Find(grant.Key); if(old!=null&&(at<old.ObservedAt||sequence<old.Sequence))return false;
  var merged=new SortedDictionary<string,StorageItem>(StringComparer.Ordinal);
  foreach(var item in observed){ if(item==null||!StorageBudget.Text(item.Prefab,128)||item.Units<0||item.Units>StorageBudget.MaximumUnits||!Enum.IsDefined(typeof(StorageCategory),item.Category))return false;
   // Disallowed and zero-unit entries are dropped. Repeated prefabs are summed with their flags
   // OR'd, so 400 and 700 become 1100. A sum over MaximumUnits or a category clash rejects the
   // whole call.
   if(!grant.Allows(item.Prefab)||item.Units==0)continue; if(merged.TryGetValue(item.Prefab,out var e)){long n=e.Units+item.Units;if(n>StorageBudget.MaximumUnits||e.Category!=item.Category)return false;merged[item.Prefab]=new StorageItem(item.Prefab,(int)n,item.Category,e.Equipped||item.Equipped,e.Quest||item.Quest);}else merged.Add(item.Prefab,new StorageItem(item.Prefab,item.Units,item.Category,item.Equipped,item.Quest)); }
  // Only a new key can trigger eviction; the chest with the smallest ObservedAt goes first, with
  // ties broken by key.
  if(old==null&&chests.Count==StorageBudget.MaximumChests)chests.Remove(chests.Values.OrderBy(c=>c.ObservedAt).ThenBy(c=>c.Grant.Key,StringComparer.Ordinal).First().Grant.Key);
  // The merged items come out sorted by prefab with one entry each, which Count relies on.
  chests[grant.Key]=new StorageSnapshot(grant,merged.Values.ToArray(),at,sequence); return true; }
 public StorageQuery Query(string prefab,double now){
  var hits=new List<StorageHit>(); long total=0,fresh=0;bool stale=false;
  if(StorageBudget.Text(prefab,128)&&StorageBudget.Finite(now)&&now>=0)foreach(var chest in chests.Values.OrderBy(c=>c.Grant.Key,StringComparer.Ordinal)){
   // A chest observed after now is Unknown and skipped. Every other hit adds to KnownUnits, only
   // Fresh ones add to FreshUnits, and any Stale hit sets HasStale.
   int u=chest.Count(prefab); var k=chest.Confidence(now); if(u<=0||k==StorageConfidence.Unknown)continue; hits.Add(new StorageHit(chest,u,now));total+=u;if(k==StorageConfidence.Fresh)fresh+=u;else stale=true; }
  return new StorageQuery(hits.ToArray(),total,fresh,stale); }
 public bool Confirm(StorageReceipt r){
  if(r==null||!StorageBudget.Text(r.Id,64)||!StorageBudget.Text(r.Prefab,128)||!StorageBudget.Finite(r.At)||r.At<0||r.Sequence<=0||!r.InventoryAcknowledged||!r.ContainerAcknowledged||r.Requested<1||r.Requested>1000)return false;
  // Any direction other than Deposit or Take maps to no right and is rejected by the next check.
  var chest=Find(r.ChestKey);EconomyContainerRights right=r.Direction==StorageDirection.Deposit?EconomyContainerRights.Deposit:r.Direction==StorageDirection.Take?EconomyContainerRights.Take:0;
  // The receipt must not be older than the snapshot, its sequence must be strictly greater, and
  // its ChestBefore must equal the stored count.
  if(chest==null||right==0||!chest.Grant.Allows(right,r.Prefab)||r.At<chest.ObservedAt||r.Sequence<=chest.Sequence||chest.Count(r.Prefab)!=r.ChestBefore)return false;
  foreach(var v in new[]{r.ChestBefore,r.ChestAfter,r.ActorBefore,r.ActorAfter}) if(v<0||v>StorageBudget.MaximumUnits)return false;
  // The actor must lose what the chest gains. Take example: chest 10→4 and actor 2→8 give delta
  // -6, which needs Requested ≥ 6, ActorBefore−ActorAfter = -6, and Reserve ≤ 4.
  int delta=r.ChestAfter-r.ChestBefore;if((chest.Grant.Rights&right)==0||delta==0||Math.Abs(delta)>r.Requested||(long)r.ActorBefore-r.ActorAfter!=delta
   ||(r.Direction==StorageDirection.Deposit?delta<0:delta>0)||(r.Direction==StorageDirection.Take&&r.ChestAfter<chest.Grant.Reserve)||events.Any(e=>e.Id==r.Id))return false;
  // Rebuilds the item list with this prefab set to ChestAfter, keeping its old category and flags,
  // or Other if the prefab was absent.
  var items=chest.Items.Where(i=>i.Prefab!=r.Prefab).ToList(); var old=chest.Items.FirstOrDefault(i=>i.Prefab==r.Prefab);
  if(r.ChestAfter>0)items.Add(new StorageItem(r.Prefab,r.ChestAfter,old==null?StorageCategory.Other:old.Category,old==null?false:old.Equipped,old==null?false:old.Quest));
  // Observe keeps the old ObservedAt, so the snapshot's age stays the same and only its sequence
  // advances. The oldest event is dropped before enqueueing.
  if(!Observe(chest.Grant,items,chest.ObservedAt,r.Sequence))return false;while(events.Count>=StorageBudget.MaximumEvents)events.Dequeue();events.Enqueue(new StorageEvent(r,delta));return true; } }
public static class StorageBudget {public const int MaximumChests=32,MaximumItems=128,MaximumEvents=128,MaximumMoves=32,MaximumUnits=1000000;public const double FreshSeconds=180;
 public static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
 public static bool Text(string value,int limit)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=limit&&value.IndexOf('\0')<0;
 /// <summary>
 /// Accepts only a canonical "zone:id" with one colon, a nonzero long zone and a nonzero unsigned
 /// id. "-5:12" passes, while "05:12", "+5:12" and " 5:12" fail the round-trip comparison.
 /// </summary>
 public static bool Key(string value){if(!Text(value,64)) return false;var s=value.IndexOf(':');long zone;uint id;return s>0&&s==value.LastIndexOf(':')&&long.TryParse(value.Substring(0,s),NumberStyles.Integer,CultureInfo.InvariantCulture,out zone)&&zone!=0&&uint.TryParse(value.Substring(s+1),NumberStyles.None,CultureInfo.InvariantCulture,out id)&&id!=0&&value==zone.ToString(CultureInfo.InvariantCulture)+":"+id.ToString(CultureInfo.InvariantCulture);}}
public sealed class StorageItem { public string Prefab{get;} public int Units{get;} public StorageCategory Category{get;} public bool Equipped{get;} public bool Quest{get;} public StorageItem(string prefab,int units,StorageCategory category=StorageCategory.Other,bool equipped=false,bool quest=false){Prefab=prefab??"";Units=units;Category=category;Equipped=equipped;Quest=quest;}}
/// <summary>
/// If any allowed item is malformed, Valid becomes false and the set is emptied, so every Allows
/// check then fails.
/// </summary>
public sealed class StorageGrant { readonly HashSet<string> allowed; public string Key{get;} public string Label{get;} public EconomyContainerRights Rights{get;} public int Reserve{get;} public HaulPoint Point{get;} public bool Valid{get;} public StorageGrant(string key,string label,EconomyContainerRights rights,int reserve,HaulPoint point,IReadOnlyList<string> items){Key=key??"";Label=label??"";Rights=rights;Reserve=reserve;Point=point;allowed=new HashSet<string>(StringComparer.Ordinal);Valid=StorageBudget.Key(Key)&&Label.Length<=96&&Label.IndexOf('\0')<0&&reserve>=0&&reserve<=1000&&point.Finite&&rights!=0&&(rights&~EconomyContainerRights.All)==0&&items!=null&&items.Count>0&&items.Count<=32;if(!Valid)return;foreach(var item in items){if(!StorageBudget.Text(item,128)){Valid=false;allowed.Clear();return;}allowed.Add(item);}}
 public bool TakesAny=>Valid&&EconomyGrantItems.CoversAny(allowed,Rights,EconomyContainerRights.Take); public bool DepositsAny=>Valid&&EconomyGrantItems.CoversAny(allowed,Rights,EconomyContainerRights.Deposit);
 public bool Allows(string item)=>Valid&&EconomyGrantItems.AllowsAnyRight(allowed,Rights,item);public bool Allows(EconomyContainerRights right,string item)=>Valid&&EconomyGrantItems.Allows(allowed,Rights,right,item);public bool AllowsTake(string item)=>Allows(EconomyContainerRights.Take,item);public bool AllowsDeposit(string item)=>Allows(EconomyContainerRights.Deposit,item);}
public sealed class StorageSnapshot { readonly StorageItem[] items; public StorageGrant Grant{get;} public IReadOnlyList<StorageItem> Items=>Array.AsReadOnly(items); public double ObservedAt{get;} public long Sequence{get;} internal StorageSnapshot(StorageGrant grant,StorageItem[] items,double at,long sequence){Grant=grant;this.items=items;ObservedAt=at;Sequence=sequence;}
 /// <summary>
 /// Age at most FreshSeconds counts as Fresh: observed at 100, now 280 is Fresh and 281 is Stale. A
 /// now that is non-finite or earlier than the observation is Unknown.
 /// </summary>
 public int Count(string prefab){foreach(var item in items)if(item.Prefab==prefab)return item.Units;return 0;} public StorageConfidence Confidence(double now)=>StorageBudget.Finite(now)&&now>=ObservedAt?(now-ObservedAt<=StorageBudget.FreshSeconds?StorageConfidence.Fresh:StorageConfidence.Stale):StorageConfidence.Unknown;}
public sealed class StorageHit{public StorageSnapshot Chest{get;}public int Units{get;}public double AgeSeconds{get;}public StorageConfidence Confidence{get;}internal StorageHit(StorageSnapshot chest,int units,double now){Chest=chest;Units=units;AgeSeconds=now-chest.ObservedAt;Confidence=chest.Confidence(now);}}
public sealed class StorageQuery{public IReadOnlyList<StorageHit> Hits{get;}public long KnownUnits{get;}public long FreshUnits{get;}public bool HasStale{get;}internal StorageQuery(StorageHit[] hits,long total,long fresh,bool stale){Hits=Array.AsReadOnly(hits);KnownUnits=total;FreshUnits=fresh;HasStale=stale;}}
public sealed class StorageReceipt{public string Id="";public string ChestKey="";public string Prefab="";public StorageDirection Direction;public int Requested;public int ChestBefore;public int ChestAfter;public int ActorBefore;public int ActorAfter;public double At;public long Sequence;public bool InventoryAcknowledged;public bool ContainerAcknowledged;}
public sealed class StorageEvent{public string Id{get;}public string ChestKey{get;}public string Prefab{get;}public int Delta{get;}public double At{get;}internal StorageEvent(StorageReceipt r,int delta){Id=r.Id;ChestKey=r.ChestKey;Prefab=r.Prefab;Delta=delta;At=r.At;}}
public sealed class StorageSortTarget {public HaulChest Chest{get;} public StorageCategory Category{get;} public StorageSortTarget(HaulChest chest,StorageCategory category){Chest=chest;Category=category;}}
/// <summary>
/// An empty Source marks a move out of the backpack; otherwise the move first needs a take from
/// that chest.
/// </summary>
public sealed class StorageMove{public string Source{get;}public string Destination{get;}public string Prefab{get;}public int Units{get;}public bool RequiresTake=>Source.Length>0;internal StorageMove(string source,string destination,string prefab,int units){Source=source;Destination=destination;Prefab=prefab;Units=units;}}
public sealed class StorageSortPlan{public IReadOnlyList<StorageMove> Moves{get;}public bool RequiresNativeAdapter=>Moves.Count>0;internal StorageSortPlan(List<StorageMove> moves){Moves=Array.AsReadOnly(moves.ToArray());}}
public static class StorageSort {
 /// <summary>
 /// Returns an empty plan when sorting is not allowed or any argument is out of range.
 /// </summary>
 public static StorageSortPlan Plan(StorageBook book,IReadOnlyList<StorageItem> backpack,IReadOnlyList<StorageSortTarget> targets,double now,bool allowed,int backpackReserve=2){
  var moves=new List<StorageMove>();if(!allowed||book==null||backpack==null||backpack.Count>StorageBudget.MaximumItems||targets==null||targets.Count>StorageBudget.MaximumChests||!StorageBudget.Finite(now)||now<0||backpackReserve<0||backpackReserve>1000)return new StorageSortPlan(moves);
  // Targets count only with a valid key, usable deposit access, a finite distance of 0–40 and a
  // Fresh snapshot. They are sorted by key, which sets the order Move fills them.
  var destinations=targets.Where(t=>t!=null&&t.Chest!=null&&StorageBudget.Key(t.Chest.Key)&&t.Chest.Usable&&t.Chest.DepositRight&&!float.IsNaN(t.Chest.Distance)&&!float.IsInfinity(t.Chest.Distance)&&t.Chest.Distance>=0&&t.Chest.Distance<=40&&book.Find(t.Chest.Key)!=null&&book.Find(t.Chest.Key).Confidence(now)==StorageConfidence.Fresh).OrderBy(t=>t.Chest.Key,StringComparer.Ordinal).ToArray();
  // Duplicate target keys or duplicate backpack prefabs make the plan empty.
  if(destinations.GroupBy(t=>t.Chest.Key,StringComparer.Ordinal).Any(g=>g.Count()>1)||backpack.Where(i=>i!=null).GroupBy(i=>i.Prefab,StringComparer.Ordinal).Any(g=>g.Count()>1))return new StorageSortPlan(moves);var remaining=new Dictionary<string,int>(StringComparer.Ordinal);var captured=new HashSet<string>(StringComparer.Ordinal);
  // Free capacity is keyed "chestKey|prefab" and is only recorded for chests whose grant carries
  // the Deposit right; Move deducts from it.
  foreach(var t in destinations) if(captured.Add(t.Chest.Key)&&book.Find(t.Chest.Key).Grant.Rights.HasFlag(EconomyContainerRights.Deposit))foreach(var e in t.Chest.Free) if(StorageBudget.Text(e.Key,128)&&e.Value>=0&&e.Value<=StorageBudget.MaximumUnits)remaining[t.Chest.Key+"|"+e.Key]=e.Value;
  // Equipped, quest and malformed items stay. The rest offer their units above backpackReserve, so
  // 7 units with reserve 2 offer 5.
  var collect=new HashSet<string>(StringComparer.Ordinal);foreach(var item in backpack.OrderBy(i=>i?.Prefab,StringComparer.Ordinal)) {if(item==null||item.Equipped||item.Quest||!collect.Add(item.Prefab)||!StorageBudget.Text(item.Prefab,128)||item.Units<1||item.Units>StorageBudget.MaximumUnits||!Enum.IsDefined(typeof(StorageCategory),item.Category))continue;int surplus=Math.Max(0,item.Units-backpackReserve);Move("",item,surplus);}
  // An item already sitting in a target of its own category in the same chest is left in place,
  // and each chest keeps its grant's Reserve.
  foreach(var source in book.Snapshots){if(source.Confidence(now)!=StorageConfidence.Fresh||!source.Grant.Rights.HasFlag(EconomyContainerRights.Take))continue;foreach(var item in source.Items){if(item.Equipped||item.Quest||!source.Grant.AllowsTake(item.Prefab)||destinations.Any(t=>t.Chest.Key==source.Grant.Key&&t.Category==item.Category))continue;Move(source.Grant.Key,item,Math.Max(0,item.Units-source.Grant.Reserve));}}
  return new StorageSortPlan(moves);
  // Fills destinations in key order, each capped by remaining capacity and 1000 per move. Example:
  // 5 units with A free 3 and B free 10 yield A 3 and B 2. Planning stops at MaximumMoves.
  void Move(string source,StorageItem item,int units){foreach(var target in destinations){if(units<=0||moves.Count==StorageBudget.MaximumMoves)break;if(target.Category!=item.Category||target.Chest.Key==source||!target.Chest.Allows(item.Prefab)||!book.Find(target.Chest.Key).Grant.AllowsDeposit(item.Prefab))continue;string key=target.Chest.Key+"|"+item.Prefab;if(!remaining.TryGetValue(key,out int free))continue;int t=Math.Min(1000,Math.Min(units,free));if(t<=0)continue;moves.Add(new StorageMove(source,target.Chest.Key,item.Prefab,t));remaining[key]=free-t;units-=t;}}}}
/// <summary>
/// Every move is refused with a reason, so a plan can be built but not carried out through this
/// adapter.
/// </summary>
public sealed class StorageReadOnlyAdapter : IStorageTransferAdapter {public bool TryQueue(StorageMove move,out string reason){reason="Storage snapshot adapter is read-only; no transfer was queued.";return false;}}
public static class StorageTexts { public const int MaximumCharacters=384;
 public static string Where(string itemName,StorageQuery query,bool english=false){
  // A name that fails the 96-character text check shows as "?"; english selects English text,
  // otherwise Russian.
  string n=StorageBudget.Text(itemName,96)?itemName:"?";if(query==null||query.Hits.Count==0)return english?"No permitted chest snapshot contains "+n+".":"В снимках разрешённых сундуков не найдено: "+n+".";var b=new StringBuilder(english?"Last observed: ":"Последний снимок: ");b.Append(n).Append(" — ").Append(query.KnownUnits.ToString(CultureInfo.InvariantCulture)).Append(english?" units. ":" шт. ");
  // Once a chest entry would push the text past 300 characters, an ellipsis is appended instead
  // and the rest are left out.
  foreach(var h in query.Hits){string label=h.Chest.Grant.Label.Length>0?h.Chest.Grant.Label:h.Chest.Grant.Key;string part=label+": "+h.Units.ToString(CultureInfo.InvariantCulture)+" ("+Math.Floor(h.AgeSeconds).ToString(CultureInfo.InvariantCulture)+(english?" s ago); ":" с назад); ");if(b.Length+part.Length>300){b.Append("… ");break;}b.Append(part);}
  if(query.HasStale)b.Append(english?"Some snapshots are old; check the chest.":"Часть снимков устарела; нужно проверить сундук.");
  // Text over 384 characters is cut to 383 plus an ellipsis; shorter text only loses its trailing
  // space.
  return b.Length>MaximumCharacters?b.ToString(0,MaximumCharacters-1)+"…":b.ToString().TrimEnd();}}
/// <summary>
/// Plain mutable data with no validation of its own.
/// </summary>
public sealed class SurveyWaypoint{public float X;public float Y;public float Z;public SurveyWaypointState State;public SurveySkip Skip;}
