/*
 * Interprets a grant's item list, where "*take" and "*deposit" stand for any item under that
 * right. It checks access, builds the list to store and validates it. Markers are never accepted
 * as item names, and any marker only counts when the matching right bit is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Altarex.Valheim.LivingCompanion.Core;
public static class EconomyGrantItems{
public const string TakeAny="*take",DepositAny="*deposit";
public const int Maximum=32;
/// <summary>
/// Comparison is ordinal, so item names are case-sensitive.
/// </summary>
static bool Has(IEnumerable<string> items,string value){if(items==null)return false;foreach(var item in items)if(string.Equals(item,value,StringComparison.Ordinal))return true;return false;}
public static bool IsMarker(string item)=>string.Equals(item,TakeAny,StringComparison.Ordinal)||string.Equals(item,DepositAny,StringComparison.Ordinal);
public static string MarkerOf(EconomyContainerRights right)=>right==EconomyContainerRights.Take?TakeAny:right==EconomyContainerRights.Deposit?DepositAny:"";
public static bool CoversAny(IEnumerable<string> items,EconomyContainerRights rights,EconomyContainerRights right){var marker=MarkerOf(right);return marker.Length>0&&(rights&right)==right&&Has(items,marker);}
/// <summary>
/// An exact listing satisfies both rights at once. Otherwise each right needs its own marker. With
/// items {"*take"}, both rights held and requested, and item "Wood", take passes and deposit fails,
/// giving false.
/// </summary>
public static bool Allows(IEnumerable<string> items,EconomyContainerRights rights,EconomyContainerRights right,string item){if(items==null||string.IsNullOrEmpty(item)||IsMarker(item))return false;if(right==0||(right&~(EconomyContainerRights.Take|EconomyContainerRights.Deposit))!=0||(rights&right)!=right)return false;bool exact=Has(items,item);var take=(right&EconomyContainerRights.Take)==0||exact||Has(items,TakeAny);var deposit=(right&EconomyContainerRights.Deposit)==0||exact||Has(items,DepositAny);return take&&deposit;}
public static bool AllowsAnyRight(IEnumerable<string> items,EconomyContainerRights rights,string item){if(items==null||string.IsNullOrEmpty(item)||IsMarker(item))return false;return Has(items,item)||CoversAny(items,rights,EconomyContainerRights.Take)||CoversAny(items,rights,EconomyContainerRights.Deposit);}
/// <summary>
/// A null result means any item is in scope. Otherwise the scope is the de-duplicated named items.
/// </summary>
public static HashSet<string> SortScope(IEnumerable<string> items,EconomyContainerRights rights,EconomyContainerRights right)=>CoversAny(items,rights,right)?null:new HashSet<string>(Listed(items),StringComparer.Ordinal);
/// <summary>
/// Without the deposit right the result is empty. With the deposit marker, the basic list is used,
/// and otherwise the items are returned as given.
/// </summary>
public static IReadOnlyList<string> AutonomousUnload(IReadOnlyList<string> items,EconomyContainerRights rights,IReadOnlyList<string> basic){if((rights&EconomyContainerRights.Deposit)==0||items==null)return Array.Empty<string>();return CoversAny(items,rights,EconomyContainerRights.Deposit)?(basic??Array.Empty<string>()):items;}
public static List<string> Listed(IEnumerable<string> items){var values=new List<string>();if(items==null)return values;foreach(var item in items)if(!string.IsNullOrEmpty(item)&&!IsMarker(item)&&!values.Contains(item))values.Add(item);return values;}
/// <summary>
/// Markers are appended after the named items, and only when the matching right is present.
/// </summary>
public static List<string> Stored(IEnumerable<string> listed,EconomyContainerRights rights,bool takeAny,bool depositAny){var values=Listed(listed);if(takeAny&&(rights&EconomyContainerRights.Take)!=0)values.Add(TakeAny);if(depositAny&&(rights&EconomyContainerRights.Deposit)!=0)values.Add(DepositAny);return values;}
/// <summary>
/// Production, or any granted right that lacks its any-item flag, requires at least one named item.
/// For example, rights Take with takeAny and an empty list passes, but without takeAny it fails.
/// </summary>
public static bool Storable(IReadOnlyList<string> listed,EconomyContainerRights rights,bool takeAny,bool depositAny){if(listed==null||rights==0||(rights&~(EconomyContainerRights.Take|EconomyContainerRights.Deposit|EconomyContainerRights.Production))!=0)return false;foreach(var item in listed)if(string.IsNullOrWhiteSpace(item)||item.Length>128||IsMarker(item))return false;if(Stored(listed,rights,takeAny,depositAny).Count>Maximum)return false;bool wildcard=(rights&EconomyContainerRights.Production)!=0||(((rights&EconomyContainerRights.Take)!=0&&!takeAny)||((rights&EconomyContainerRights.Deposit)!=0&&!depositAny));return wildcard?Listed(listed).Count>0:true;}
}
