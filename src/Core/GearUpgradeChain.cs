/*
 * Lets progression plans treat upgrading a gear piece as crafting a pseudo-item whose id is the
 * prefab, '@' and the next quality. GearUpgradeCatalog wraps another recipe catalog and answers
 * upgrade ids itself. It asks a facts callback about the piece and builds the single upgrade
 * recipe through RecipeOf, and it sends every other query to the inner catalog. Assess then sorts
 * a plan for the upgrade into a sourcing verdict, and WorkSummary lists the gathering and crafting
 * that plan would take.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; namespace Altarex.Valheim.LivingCompanion.Core { public readonly struct GearUpgradeAssessment { public readonly GearUpgradeSourcing Sourcing; readonly string[] items; public System.Collections.Generic.IReadOnlyList<string> Items{get{return items??Array.Empty<string>();}} public string Item{get{return items==null||items.Length==0?"":items[0];}} public readonly string Detail; public GearUpgradeAssessment(GearUpgradeSourcing sourcing,System.Collections.Generic.IEnumerable<string> items=null,string detail=null){Sourcing=sourcing;Detail=detail??"";this.items=items==null?null:items.Where(i=>!string.IsNullOrEmpty(i)).Distinct(StringComparer.Ordinal).ToArray();} public static GearUpgradeAssessment Unfit(string detail=null)=>new GearUpgradeAssessment(GearUpgradeSourcing.Unfit,null,detail); }
 /// <summary>
 /// Upgrade facts for one gear piece. A StationFound of zero or less makes Assess report NoStation
 /// instead of StationLow.
 /// </summary>
 public sealed class GearUpgradeFacts { public const int MaximumMaterials=32,MaximumAmount=10000; public string Prefab{get;} public int Quality{get;} public int MaxQuality{get;} public string Station{get;} public int StationLevel{get;} public int StationFound{get;} public IReadOnlyList<ProgressionIngredient> Materials{get;} public bool Worn{get;} public int Pieces{get;}
  /// <summary>
  /// Materials are copied into new ingredients, with null entries dropped and null names made
  /// empty, so Valid can measure them without null checks.
  /// </summary>
  public GearUpgradeFacts(string prefab,int quality,int maxQuality,string station,int stationLevel,int stationFound,IEnumerable<ProgressionIngredient> materials,bool worn,int pieces){Prefab=prefab??"";Quality=quality;MaxQuality=maxQuality;Station=station??"";StationLevel=stationLevel;StationFound=stationFound;Worn=worn;Pieces=pieces;Materials=(materials??Array.Empty<ProgressionIngredient>()).Where(m=>m!=null).Select(m=>new ProgressionIngredient(m.Item??"",m.Amount)).ToArray();}
  /// <summary>
  /// A Sword at quality 2 has Id "Sword@3". Used is true when the piece is worn or is the only one,
  /// and Assess rejects pieces that are not Used.
  /// </summary>
  public int NextQuality=>Quality+1; public string Id=>GearUpgradeChain.IdOf(Prefab,NextQuality); public bool Used=>Worn||Pieces==1;
  /// <summary>
  /// Requires room to upgrade: Quality below MaxQuality and the next quality at most 64. It also
  /// requires a station name whenever a level is set, and 1 to 32 distinct materials of 1 to 10000
  /// each, none of them the prefab itself.
  /// </summary>
  public bool Valid{get{return GearUpgradeChain.ValidPrefab(Prefab)&&Quality>=1&&Quality<MaxQuality&&NextQuality<=GearUpgradeChain.MaximumQuality&&Pieces>=1&&Station.Length<=160&&(Station.Length>0||StationLevel==0)&&StationLevel>=0&&StationFound>=0&&Materials.Count>=1&&Materials.Count<=MaximumMaterials&&Materials.All(m=>m.Item.Length>0&&m.Item.Length<=128&&m.Item!=Prefab&&m.Amount>=1&&m.Amount<=MaximumAmount)&&Materials.Select(m=>m.Item).Distinct(StringComparer.Ordinal).Count()==Materials.Count;}} }
 public static class GearUpgradeChain { public const char Mark='@'; public const string RecipePrefix="upgrade:",OfferReason="Жду подтверждения: это моё предложение улучшить снаряжение"; public const int MaximumQuality=64;
  /// <summary>
  /// Excluding '@' keeps every upgrade id splittable at exactly one mark. ':', whitespace and
  /// control characters are refused as well.
  /// </summary>
  public static bool ValidPrefab(string name){ return !string.IsNullOrEmpty(name)&&name.Length<=100&&name.All(c=>c!=Mark&&c!=':'&&!char.IsControl(c)&&!char.IsWhiteSpace(c)); }
  public static string IdOf(string prefab,int quality){return prefab+Mark+quality.ToString(CultureInfo.InvariantCulture);}
  /// <summary>
  /// Needs exactly one '@' that is neither first nor last, a valid prefab before it, and one or two
  /// digits without a leading zero after it, with a value from 2 to 64. "Sword@3" gives Sword and
  /// 3, while "Sword@1", "Sword@03" and "a@b@2" return false with prefab empty and quality zero.
  /// </summary>
  public static bool TryParse(string id,out string prefab,out int quality){prefab="";quality=0;if(string.IsNullOrEmpty(id)||id.Length>128)return false;int at=id.IndexOf(Mark);if(at<=0||at!=id.LastIndexOf(Mark)||at>=id.Length-1)return false;string p=id.Substring(0,at),q=id.Substring(at+1);if(!ValidPrefab(p)||q.Length>2||q[0]=='0'||q.Any(c=>c<'0'||c>'9'))return false;var offset=int.Parse(q,CultureInfo.InvariantCulture);if(offset<2||offset>MaximumQuality)return false;prefab=p;quality=offset;return true;}
  public static bool IsUpgradeId(string id){string p;int q;return TryParse(id,out p,out q);} public static string RecipeId(string upgradeId){return RecipePrefix+upgradeId;}
  /// <summary>
  /// Returns null for missing or invalid facts, or when the built recipe fails its own Valid check,
  /// so callers get either a usable recipe or none.
  /// </summary>
  public static ProgressionRecipe RecipeOf(GearUpgradeFacts facts){if(facts==null||!facts.Valid)return null;var r=new ProgressionRecipe{Id=RecipeId(facts.Id),Kind=ProgressionRecipeKind.Craft,Output=facts.Id,OutputAmount=1,Station=facts.Station,StationLevel=facts.StationLevel,Inputs=facts.Materials.Select(m=>new ProgressionIngredient(m.Item,m.Amount)).ToList()};return r.Valid?r:null;}
  public static bool IsOffer(ChainRun run){return run!=null&&run.Phase==ChainPhase.AwaitingConfirm&&run.Reason.StartsWith(OfferReason,StringComparison.Ordinal);}
  /// <summary>
  /// The first check that applies decides the verdict. Unfit comes from a plan for another item, a
  /// plan whose status is Invalid, Unsupported or BudgetExceeded (its Reason becomes Detail), or a
  /// piece that is not Used. Next, a NeedStation step gives NoStation or StationLow. NeedHelp steps
  /// give Hunt if all are SourceNotAutomatable and Blocked otherwise, and Scout steps give Gather.
  /// The blocker then sees each step except deliveries and inventory stock. With no blocking
  /// reason, the plan is Offer if it needs any harvesting, smelting, intermediate crafting or
  /// outside stock, and Stocked otherwise.
  /// </summary>
  public static GearUpgradeAssessment Assess(ProgressionPlan plan,GearUpgradeFacts facts,Func<ProgressionStep,string> blocker=null){if(plan==null||facts==null||!facts.Valid||plan.Goal==null||plan.Goal.Item!=facts.Id)return GearUpgradeAssessment.Unfit();if(plan.Status==ProgressionStatus.Invalid||plan.Status==ProgressionStatus.Unsupported||plan.Status==ProgressionStatus.BudgetExceeded)return GearUpgradeAssessment.Unfit(plan.Reason);if(!facts.Used)return GearUpgradeAssessment.Unfit();var station=plan.Steps.FirstOrDefault(s=>s.Kind==ProgressionStepKind.NeedStation);if(station!=null)return new GearUpgradeAssessment(facts.StationFound<=0?GearUpgradeSourcing.NoStation:GearUpgradeSourcing.StationLow,new[]{station.Where},station.Reason);var need=plan.Steps.Where(s=>s.Kind==ProgressionStepKind.NeedHelp).ToList();if(need.Count>0)return new GearUpgradeAssessment(need.All(s=>s.Block==ProgressionBlock.SourceNotAutomatable)?GearUpgradeSourcing.Hunt:GearUpgradeSourcing.Blocked,need.Select(s=>s.Item),need[0].Reason);var scout=plan.Steps.Where(s=>s.Kind==ProgressionStepKind.Scout).ToList();if(scout.Count>0)return new GearUpgradeAssessment(GearUpgradeSourcing.Gather,scout.Select(s=>s.Item),scout[0].Reason);if(blocker!=null)foreach(var s in plan.Steps){if(s.Kind==ProgressionStepKind.Deliver||(s.Kind==ProgressionStepKind.UseExistingStock&&(s.Where.Length==0||s.Where=="inventory")))continue;var reason=blocker(s);if(reason!=null)return new GearUpgradeAssessment(GearUpgradeSourcing.Blocked,new[]{s.Item},reason);}bool work=plan.Steps.Any(s=>s.Kind==ProgressionStepKind.Harvest||s.Kind==ProgressionStepKind.Smelt||(s.Kind==ProgressionStepKind.Craft&&s.Item!=facts.Id)||(s.Kind==ProgressionStepKind.UseExistingStock&&s.Where.Length>0&&s.Where!="inventory"));return new GearUpgradeAssessment(work?GearUpgradeSourcing.Offer:GearUpgradeSourcing.Stocked);}
  /// <summary>
  /// Sums the amounts of the steps Assess counts as work, per item in first-seen order, using long
  /// totals. Steps with no item or a non-positive amount are skipped. At least one entry is shown.
  /// For example, Harvest Wood 10, Smelt Bronze 2 and Harvest Wood 5 with maximumItems 1 give "15×
  /// Wood, …".
  /// </summary>
  public static string WorkSummary(ProgressionPlan plan,string upgradeId,Func<string,string> name=null,int maximumItems=6){if(plan==null)return "";Func<string,string> rename=name??(x=>x);var order=new List<string>();var sums=new Dictionary<string,long>(StringComparer.Ordinal);foreach(var s in plan.Steps){bool fetch=s.Kind==ProgressionStepKind.UseExistingStock&&s.Where.Length>0&&s.Where!="inventory";bool make=s.Kind==ProgressionStepKind.Harvest||s.Kind==ProgressionStepKind.Smelt||(s.Kind==ProgressionStepKind.Craft&&s.Item!=upgradeId);if((fetch||make)&&s.Item.Length>0&&s.Amount>0){if(!sums.ContainsKey(s.Item)){sums[s.Item]=0;order.Add(s.Item);}sums[s.Item]+=s.Amount;}}var parts=order.Take(Math.Max(1,maximumItems)).Select(i=>sums[i].ToString(CultureInfo.InvariantCulture)+"× "+rename(i)).ToList();return string.Join(", ",parts)+(order.Count>parts.Count?", …":"");} }
 public sealed class GearUpgradeCatalog:IRecipeCatalog { readonly IRecipeCatalog inner;readonly Func<string,int,GearUpgradeFacts> facts;
  public GearUpgradeCatalog(IRecipeCatalog inner,Func<string,int,GearUpgradeFacts> facts){this.inner=inner??throw new ArgumentNullException("inner");this.facts=facts??throw new ArgumentNullException("facts");}
  /// <summary>
  /// The callback receives the target quality, so its facts must report one quality lower. A null
  /// result, facts for another prefab or quality, or any exception from the callback leaves the
  /// upgrade without a recipe.
  /// </summary>
  ProgressionRecipe Upgrade(string upgradeId){string p;int q;if(!GearUpgradeChain.TryParse(upgradeId,out p,out q))return null;GearUpgradeFacts f;try{f=facts(p,q);}catch(Exception){f=null;}return f==null||f.Prefab!=p||f.NextQuality!=q?null:GearUpgradeChain.RecipeOf(f);}
  /// <summary>
  /// An upgrade id counts as known only when its recipe can actually be built.
  /// </summary>
  public bool IsKnownItem(string item){return GearUpgradeChain.IsUpgradeId(item)?Upgrade(item)!=null:inner.IsKnownItem(item);}
  public IReadOnlyList<ProgressionRecipe> RecipesFor(string output){if(!GearUpgradeChain.IsUpgradeId(output))return inner.RecipesFor(output);var r=Upgrade(output);return r==null?Array.Empty<ProgressionRecipe>():new[]{r};}
  /// <summary>
  /// Upgrades have no sources, so they can only be produced through their recipe.
  /// </summary>
  public IReadOnlyList<ProgressionSource> SourcesFor(string output){return GearUpgradeChain.IsUpgradeId(output)?Array.Empty<ProgressionSource>():inner.SourcesFor(output);}
  public IReadOnlyList<ProgressionTool> ToolsFor(string skill,int minTier){return inner.ToolsFor(skill,minTier);}
  /// <summary>
  /// The "upgrade:" prefix is stripped before parsing. A prefixed id that does not parse returns
  /// null instead of reaching the inner catalog.
  /// </summary>
  public ProgressionRecipe GetRecipe(string id){return id!=null&&id.StartsWith(GearUpgradeChain.RecipePrefix,StringComparison.Ordinal)?Upgrade(id.Substring(GearUpgradeChain.RecipePrefix.Length)):inner.GetRecipe(id);}
  public ProgressionSource GetSource(string id){return inner.GetSource(id);} public ProgressionTool GetTool(string item){return inner.GetTool(item);} } }
