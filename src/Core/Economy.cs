/*
 * Models a companion's item economy: a bounded task queue, craft permissions with at most one
 * upgrade lease, a capped event log and work receipts. EconomyRules holds the static checks for
 * access, craft names and recovery. Tasks enter through Enqueue and advance only through Confirm.
 * Confirm succeeds only against the exact journal object held in Pending. While a journal is
 * pending, releasing the lease and applying deferred aborts are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>
/// Id is 32 hex characters from the "N" Guid format, which matches the length check in Enqueue.
/// Terminal covers Completed, Cancelled and Failed.
/// </summary>
public sealed class EconomyTask{public string Id=Guid.NewGuid().ToString("N");public long Author,Created;public EconomyTaskKind Kind;public EconomyTaskStatus Status;public long ContainerUser;public uint ContainerId;public string Item="";public string Reason="";public int Requested,Completed,Attempts;public bool Autonomous,SystemInterruption;public bool Terminal=>Status==EconomyTaskStatus.Completed||Status==EconomyTaskStatus.Cancelled||Status==EconomyTaskStatus.Failed;}
/// <summary>
/// The byte arrays are snapshots of actor and container before and after an operation. They start
/// empty rather than null, because EconomyRules.Same throws on null.
/// </summary>
public sealed class EconomyJournal{public string Operation="";public string Task="";public long ContainerUser;public uint ContainerId;public int ConfirmedAmount,ItemAmount;public byte[] ActorBefore=Array.Empty<byte>(),ActorAfter=Array.Empty<byte>(),ContainerBefore=Array.Empty<byte>(),ContainerAfter=Array.Empty<byte>();}
public sealed class EconomyState{
public const int MaximumTasks=32,MaximumGrants=32,MaximumEvents=64,MaximumWorkReceipts=32,MaximumCraftPermissions=8;
public long World;public string Companion="";public bool Autonomous;public readonly List<EconomyGrant> Grants=new();public readonly List<EconomyTask> Tasks=new();public readonly List<string> CraftPermissions=new();public readonly List<string> Events=new();public readonly List<EconomyWorkReceipt> WorkReceipts=new();public EconomyJournal? Pending;
public string UpgradeLease="";public bool UpgradeWornGear;
/// <summary>
/// The active task is the first non-terminal task in insertion order, so later tasks wait behind
/// it.
/// </summary>
public EconomyTask? Active=>Tasks.FirstOrDefault(t=>!t.Terminal);
public bool LeaseHeld=>UpgradeLease.Length>0&&CraftPermissions.Contains(UpgradeLease);
/// <summary>
/// The upgrade lease occupies a CraftPermissions slot but is not counted as an explicit permission.
/// </summary>
public int ExplicitCraftCount=>CraftPermissions.Count-(LeaseHeld?1:0);
/// <summary>
/// Each event is cut to 240 characters, and only the newest 64 are kept.
/// </summary>
public void Record(string value){Events.Add(value.Length<=240?value:value[..240]);while(Events.Count>MaximumEvents)Events.RemoveAt(0);}
/// <summary>
/// Granting the leased item turns the lease into an explicit permission by clearing UpgradeLease
/// and keeping the entry. This is refused when the list already exceeds 8, for example 8 explicit
/// entries plus the lease. Revoking always succeeds for a supported name, and it also ends the
/// lease when the item was leased.
/// </summary>
public bool PermitCraft(string item,bool permitted){if(!EconomyRules.SupportedCraft(item))return false;var lease=LeaseHeld&&UpgradeLease==item;if(!permitted){CraftPermissions.Remove(item);if(lease)UpgradeLease="";return true;}if(lease){if(CraftPermissions.Count>MaximumCraftPermissions)return false;UpgradeLease="";return true;}if(CraftPermissions.Contains(item))return true;if(ExplicitCraftCount>=MaximumCraftPermissions)return false;CraftPermissions.Add(item);return true;}
/// <summary>
/// The flag is cleared before the release, so the active-upgrade-task check in ReleaseUpgradeLease
/// is skipped. A pending journal still blocks the release.
/// </summary>
public void PermitWornGearUpgrades(bool permitted){UpgradeWornGear=permitted;if(!permitted)ReleaseUpgradeLease();}
/// <summary>
/// No lease may already be held, so ExplicitCraftCount equals Count here. With 8 explicit
/// permissions, the lease is still taken, giving nine entries.
/// </summary>
public bool TakeUpgradeLease(string item){if(!UpgradeWornGear||!EconomyRules.ChainCraft(item)||CraftPermissions.Contains(item)||LeaseHeld||ExplicitCraftCount>MaximumCraftPermissions)return false;UpgradeLease=item;CraftPermissions.Add(item);return true;}
/// <summary>
/// A lease whose item is no longer listed is simply forgotten. Otherwise, removal waits for any
/// pending journal and, while upgrades are enabled, for any unfinished autonomous craft of that
/// item.
/// </summary>
public bool ReleaseUpgradeLease(){if(UpgradeLease.Length==0)return false;if(!CraftPermissions.Contains(UpgradeLease)){UpgradeLease="";return true;}if(Pending!=null)return false;if(UpgradeWornGear&&Tasks.Any(t=>!t.Terminal&&EconomyRules.UpgradeTask(t)&&t.Item==UpgradeLease))return false;CraftPermissions.Remove(UpgradeLease);UpgradeLease="";return true;}
/// <summary>
/// Craft tasks are limited to supported names and at most 10 units. Other kinds need a container.
/// Only terminal tasks at the front are evicted, so a non-terminal first task keeps a full queue
/// full.
/// </summary>
public bool Enqueue(EconomyTask task){if(task.Requested is<1 or>1000||task.Author==0||task.Created<=0||task.Id.Length!=32||string.IsNullOrEmpty(task.Item)||task.Item.Length>128||!Enum.IsDefined(typeof(EconomyTaskKind),task.Kind)||(task.Kind==EconomyTaskKind.Craft&&(!EconomyRules.SupportedCraft(task.Item)||task.Requested>10))||(task.Kind!=EconomyTaskKind.Craft&&(task.ContainerUser==0||task.ContainerId==0))||Tasks.Any(t=>t.Id==task.Id))return false;while(Tasks.Count>=MaximumTasks&&Tasks[0].Terminal)Tasks.RemoveAt(0);if(Tasks.Count>=MaximumTasks)return false;Tasks.Add(task);Record($"accepted {task.Id} {task.Kind} {task.Item} {task.Requested}");return true;}
/// <summary>
/// The journal must be the same instance as Pending, and its amount must fit the remainder. For
/// example, with 5 requested and 3 done, only 1 or 2 is accepted. A non-null receipt must be valid,
/// fit under the cap and carry a new operation name.
/// </summary>
public bool Confirm(EconomyJournal journal){var task=Tasks.FirstOrDefault(t=>t.Id==journal.Task);if(!ReferenceEquals(Pending,journal)||task==null||task.Terminal||journal.ConfirmedAmount<1||journal.ConfirmedAmount>task.Requested-task.Completed)return false;var receipt=EconomyWorkReceipt.FromConfirmed(task,journal);if(receipt!=null&&(!receipt.Valid||WorkReceipts.Count>=MaximumWorkReceipts||WorkReceipts.Any(x=>x.Operation==receipt.Operation)))return false;if(receipt!=null)WorkReceipts.Add(receipt);task.Completed+=journal.ConfirmedAmount;task.Attempts=0;task.Status=task.Completed==task.Requested?EconomyTaskStatus.Completed:EconomyTaskStatus.Pending;task.Reason="";Pending=null;Record($"committed {journal.Operation} {journal.ConfirmedAmount}");return true;}
}
public static class EconomyRules{
public static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
/// <summary>
/// Distance must be finite and lie between 0 and 2.5 inclusive.
/// </summary>
public static bool CanAccess(EconomyGrant grant,EconomyContainerRights right,string item,bool owner,bool busy,bool gameAccess,bool visible,float distance)=>grant!=null&&grant.Allows(right,item)&&owner&&!busy&&gameAccess&&visible&&Finite(distance)&&distance>=0&&distance<=2.5f;
/// <summary>
/// A negative reserve counts as zero, and the result never drops below zero. Quantity 5 with
/// reserve 7 gives 0, and with reserve -3 gives 5.
/// </summary>
public static int Available(int quantity,int reserve)=>Math.Max(0,quantity-Math.Max(0,reserve));
public static bool Same(byte[] left,byte[] right){if(left==null)throw new ArgumentNullException(nameof(left));if(right==null)throw new ArgumentNullException(nameof(right));if(ReferenceEquals(left,right))return true;if(left.Length!=right.Length)return false;for(int i=0;i<left.Length;i++)if(left[i]!=right[i])return false;return true;}
public static bool LegacyCraft(string item)=>item=="Hammer"||item=="Club"||item=="AxeStone";
/// <summary>
/// Accepts 1 to 128 characters that are Unicode letters, digits, underscores or hyphens.
/// </summary>
public static bool ChainCraft(string item){if(string.IsNullOrEmpty(item)||item.Length>128)return false;foreach(var c in item)if(!char.IsLetterOrDigit(c)&&c!='_'&&c!='-')return false;return true;}
public static bool SupportedCraft(string item)=>LegacyCraft(item)||ChainCraft(item);
public static bool ErrandTake(EconomyTask task,long author)=>task!=null&&!task.Terminal&&task.Kind==EconomyTaskKind.Take&&task.Autonomous&&task.Author==author&&author!=0;
/// <summary>
/// Clearing SystemInterruption marks the cancel as deliberate.
/// </summary>
public static bool CancelChainTask(EconomyState state,string taskId,string reason){var task=state.Tasks.FirstOrDefault(t=>t.Id==taskId);if(task==null||task.Terminal)return false;task.Status=EconomyTaskStatus.Cancelled;task.SystemInterruption=false;task.Reason=reason;state.Record($"chain-cancelled {task.Id} {reason}");return true;}
public static bool UpgradeTask(EconomyTask task)=>task!=null&&task.Kind==EconomyTaskKind.Craft&&task.Autonomous;
public static bool Recoverable(byte[] observed,byte[] before,byte[] after)=>Same(observed,before)||Same(observed,after);
public static bool RecoverableWithReceipt(byte[] observed,byte[] before,byte[] after,string operation,string receipt)=>RecoverableWithReceipt(Same(observed,before),Same(observed,after),operation,receipt);
/// <summary>
/// A state that matches after is recoverable only when the receipt names this operation. A state
/// that matches before is recoverable only when it does not. If the state matches neither, it is
/// not recoverable.
/// </summary>
public static bool RecoverableWithReceipt(bool before,bool after,string operation,string receipt)=>after?receipt==operation:before&&receipt!=operation;
}
