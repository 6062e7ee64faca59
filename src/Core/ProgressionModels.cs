/*
 * Data types that progression plans work with: ingredients, recipes, item sources, containers,
 * tools and goals. Recipes, sources and goals check their strings and numbers through Valid.
 * Recipes, sources and tools also expose a Canonical text built from their defining fields.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; namespace Altarex.Valheim.LivingCompanion.Core { public sealed class ProgressionIngredient{public string Item="";public int Amount;public ProgressionIngredient(){} public ProgressionIngredient(string item,int amount){Item=item;Amount=amount;}}
 public sealed class ProgressionRecipe{public string Id="";public ProgressionRecipeKind Kind=ProgressionRecipeKind.Craft;public string Output="";public int OutputAmount=1;public string Station="";public int StationLevel;public List<ProgressionIngredient> Inputs=new List<ProgressionIngredient>();
 /// <summary>
 /// A station level may be non-zero only when a station is named. Inputs are limited to 32 entries
 /// of up to 10000 each.
 /// </summary>
 public bool Valid{get{return Id.Length>0&&Id.Length<=160&&Output.Length>0&&Output.Length<=128&&OutputAmount>0&&OutputAmount<=1000&&Inputs.Count>0&&Inputs.Count<=32&&Inputs.All(i=>i.Item.Length>0&&i.Item.Length<=128&&i.Amount>0&&i.Amount<=10000)&&StationLevel>=0&&Station.Length<=160&&(Station.Length>0||StationLevel==0);}}
 /// <summary>
 /// Inputs are sorted ordinally by item, so two recipes that list the same inputs in different
 /// orders give the same text.
 /// </summary>
 internal string Canonical{get{return "r|"+Id+"|"+((int)Kind).ToString()+"|"+Output+"|"+OutputAmount.ToString()+"|"+Station+"|"+StationLevel.ToString()+"|"+string.Join(",",Inputs.OrderBy(i=>i.Item,StringComparer.Ordinal).Select(i=>i.Item+":"+i.Amount.ToString()));}}}
 public sealed class ProgressionSource{public string Id="";public ProgressionSourceKind Kind=ProgressionSourceKind.ToolHarvest;public string Output="";public string ToolSkill="";public int MinToolTier;public string Origin="";
 /// <summary>
 /// A ToolHarvest source must name a tool skill; other kinds may leave it empty.
 /// </summary>
 public bool Valid{get{return Id.Length>0&&Id.Length<=160&&Output.Length>0&&Output.Length<=128&&ToolSkill.Length<=64&&MinToolTier>=0&&MinToolTier<=16&&(Kind!=ProgressionSourceKind.ToolHarvest||ToolSkill.Length>0);}}
 internal string Canonical{get{return "s|"+Id+"|"+((int)Kind).ToString()+"|"+Output+"|"+ToolSkill+"|"+MinToolTier.ToString();}}}
 public sealed class ProgressionContainer{public string Id="";public Dictionary<string,int> Items=new Dictionary<string,int>();public int Reserve;public bool Verified;public float Distance;}
 public sealed class ProgressionTool{public string Item="";public string Skill="";public int Tier;public bool Usable=true;public ProgressionTool(){}public ProgressionTool(string item,string skill,int tier,bool usable=true){Item=item;Skill=skill;Tier=tier;Usable=usable;}
 internal string Canonical{get{return "t|"+Item+"|"+Skill+"|"+Tier.ToString();}}}
 public sealed class ProgressionGoal{public ProgressionGoalKind Kind=ProgressionGoalKind.Item;public string Item="";public int Quantity=1;public ProgressionQuantityMode Mode=ProgressionQuantityMode.NewUnits;public bool? CountExisting;public string ToolSkill="";public int ToolTier;
 public const int MaximumQuantity=10000;
 /// <summary>
 /// An explicit CountExisting wins. When it is null, existing stock counts only for Deliver and
 /// TargetStock goals.
 /// </summary>
 public bool CountsExistingFinal{get{return CountExisting??(Mode==ProgressionQuantityMode.Deliver||Mode==ProgressionQuantityMode.TargetStock);}}public static ProgressionGoal ForItem(string item,int quantity,ProgressionQuantityMode mode,bool? countExisting=null){return new ProgressionGoal{Kind=ProgressionGoalKind.Item,Item=item,Quantity=quantity,Mode=mode,CountExisting=countExisting};}public static ProgressionGoal ForTool(string skill,int minTier){return new ProgressionGoal{Kind=ProgressionGoalKind.Tool,ToolSkill=skill,ToolTier=minTier,Quantity=1,Mode=ProgressionQuantityMode.NewUnits};}
 /// <summary>
 /// Tool goals check only the skill and tier. Item goals check the item, a quantity of 1 to 10000
 /// and a defined mode.
 /// </summary>
 public bool Valid{get{return Kind==ProgressionGoalKind.Tool?ToolSkill.Length>0&&ToolSkill.Length<=64&&ToolTier>=0&&ToolTier<=16:Kind==ProgressionGoalKind.Item&&Item.Length>0&&Item.Length<=128&&Quantity>0&&Quantity<=10000&&Enum.IsDefined(typeof(ProgressionQuantityMode),Mode);}}}
}
