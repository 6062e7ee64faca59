namespace Altarex.Valheim.LivingCompanion.Core;
using System;
public sealed class BaseKeepingOperationSnapshot{public long World,Author,Command;public bool Current,ForeignCustody;public BaseKeepingSpec Spec=null!;public BaseKeepingFacts Facts;public string Npc="";public byte[] Before=Array.Empty<byte>(),After=Array.Empty<byte>();}
/// <summary>
/// Confirmed only when no refusal and a Verified receipt proves the one-unit delta.
/// </summary>
public readonly struct BaseKeepingOperationResult{public BaseKeepingReason Reason{get;}public BaseKeepingReceipt? Receipt{get;}public bool Confirmed=>Reason==BaseKeepingReason.None&&Receipt?.Phase==BaseKeepingPhase.Verified&&Receipt.NativeDelta;internal BaseKeepingOperationResult(BaseKeepingReason reason,BaseKeepingReceipt? receipt=null){Reason=reason;Receipt=receipt;}}
public static class BaseKeepingOperation{
 /// <summary>
 /// Step order: check the snapshot and quote, refuse while an unreadable or unfinished receipt is
 /// in the WAL, then check that live inventory, held count and fuel still match the snapshot.
 /// Prepared is saved before the debit so an interruption leaves a record. The debited inventory is
 /// saved and read back before Debited is written. Fuel must be unchanged before AddFuel runs. A
 /// missing one-unit delta is kept as Held; a held count that moved by other than one cannot be
 /// encoded, so the Debited record stays and the result is NotSaved. Only the listed exception types
 /// become NotSaved; others propagate.
 /// </summary>
 public static BaseKeepingOperationResult Execute(IBaseKeepingOperationPort port){if(port==null)throw new ArgumentNullException(nameof(port));BaseKeepingReceipt? receipt=null;try{var s=port.Observe();if(s==null||!s.Current||s.World==0||s.Author==0||s.Command<0||!StorageBudget.Text(s.Npc,64)||s.Spec==null)return new(BaseKeepingReason.Invalid);if(s.ForeignCustody)return new(BaseKeepingReason.Busy);var q=BaseKeepingRules.Quote(s.Spec,in s.Facts,1,86400);if(!q.Ready)return new(q.Reason);if(!BaseKeepingReceiptCodec.TryDecode(port.ReadWal(),s.World,s.Npc,out var pending)||(pending!=null&&!BaseKeepingRecovery.Terminal(pending.Phase)))return new(BaseKeepingReason.Pending);if(!Packet(s.Before)||!Packet(s.After)||EconomyRules.Same(s.Before,s.After)||!EconomyRules.Same(s.Before,port.CaptureInventory())||port.Held(s.Spec.FuelItem)!=s.Facts.Held||port.Fuel()!=s.Facts.Fuel||!port.StillCurrent(s))return new(BaseKeepingReason.Stale);receipt=new(){World=s.World,Npc=s.Npc,Author=s.Author,Command=s.Command,Operation=Guid.NewGuid().ToString("N"),FireplaceKey=s.Facts.Key,FuelItem=s.Spec.FuelItem,FuelBefore=s.Facts.Fuel,FuelAfter=s.Facts.Fuel,HeldBefore=s.Facts.Held,HeldAfter=s.Facts.Held-1,Phase=BaseKeepingPhase.Prepared,ActorBefore=(byte[])s.Before.Clone(),ActorAfter=(byte[])s.After.Clone()};if(!Save(port,receipt)||!port.StillCurrent(s))return new(BaseKeepingReason.NotSaved);if(!port.DebitOne(receipt.FuelItem)||!EconomyRules.Same(port.CaptureInventory(),receipt.ActorAfter)||port.Held(receipt.FuelItem)!=receipt.HeldAfter)return new(BaseKeepingReason.NotSaved);port.SaveInventory();if(!EconomyRules.Same(port.ReadSavedInventory()??Array.Empty<byte>(),receipt.ActorAfter)||!port.StillCurrent(s))return new(BaseKeepingReason.NotSaved);receipt.Phase=BaseKeepingPhase.Debited;if(!Save(port,receipt)||!port.StillCurrent(s)||port.Fuel()!=receipt.FuelBefore)return new(BaseKeepingReason.NotSaved);port.InvokeAddFuel();receipt.FuelAfter=port.Fuel();receipt.HeldAfter=port.Held(receipt.FuelItem);if(!receipt.NativeDelta){receipt.Phase=BaseKeepingPhase.Held;Save(port,receipt);return new(BaseKeepingReason.NoNativeDelta);}if(!EconomyRules.Same(port.CaptureInventory(),receipt.ActorAfter)||!EconomyRules.Same(port.ReadSavedInventory()??Array.Empty<byte>(),receipt.ActorAfter)||!port.StillCurrent(s))return new(BaseKeepingReason.NotSaved);receipt.Phase=BaseKeepingPhase.Verified;if(!Save(port,receipt))return new(BaseKeepingReason.NotSaved);return new(BaseKeepingReason.None,receipt);}catch(Exception ex) when(ex is System.IO.IOException or System.IO.InvalidDataException or ArgumentException or InvalidOperationException or OverflowException){return new(BaseKeepingReason.NotSaved);}}
 /// <summary>
 /// A write counts only if reading the WAL back gives the same bytes; a null read is a mismatch.
 /// </summary>
 static bool Save(IBaseKeepingOperationPort port,BaseKeepingReceipt receipt){var old=BaseKeepingReceiptCodec.Encode(receipt);port.WriteWal(old);return EconomyRules.Same(old,port.ReadWal()??Array.Empty<byte>());}
 /// <summary>
 /// Inventory packets must be 1..262144 bytes, the codec's per-blob limit.
 /// </summary>
 static bool Packet(byte[]? bytes)=>bytes!=null&&bytes.Length>0&&bytes.Length<=262144;
}
public sealed class BaseKeepingReceiptBook{private readonly System.Collections.Generic.Queue<string> ids=new();private long sequence;public int Count=>ids.Count;
 /// <summary>
 /// Order must strictly increase. Up to 128 operation ids are kept, oldest dropped first, so a
 /// repeat within that window is rejected.
 /// </summary>
 public bool Confirm(BaseKeepingReceipt receipt,long order,bool inventoryAck,bool receiptAck){if(receipt==null||receipt.Phase!=BaseKeepingPhase.Verified||!receipt.NativeDelta||!StorageBudget.Text(receipt.Operation,64)||order<=sequence||!inventoryAck||!receiptAck||ids.Contains(receipt.Operation))return false;sequence=order;while(ids.Count>=128)ids.Dequeue();ids.Enqueue(receipt.Operation);return true;}
 /// <summary>
 /// Resets the sequence, so any positive order is accepted again.
 /// </summary>
 public void Clear(){ids.Clear();sequence=0;}
}
