/*
 * Stores refuel receipts as binary write-ahead-log records. Encode validates a receipt, writes its
 * fields in a fixed order and appends a 32-bit FNV-1a hash of everything before it. TryDecode
 * reverses this: it checks the size, then the hash, magic and schema, and reads the fields in the
 * same order. It accepts the record only if the body is fully read and the world, NPC and field
 * rules all match.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
using System;using System.IO;
/// <summary>
/// NativeDelta holds when the held count fell by exactly one and the fuel rose by one unit.
/// </summary>
public sealed class BaseKeepingReceipt{public long World,Author,Command;public string Npc="",Operation="",FireplaceKey="",FuelItem="";public float FuelBefore,FuelAfter;public int HeldBefore,HeldAfter;public BaseKeepingPhase Phase;public bool NativeDelta=>HeldBefore>0&&HeldAfter==HeldBefore-1&&BaseKeepingRecovery.FuelRoseByOneUnit(FuelBefore,FuelAfter);public byte[] ActorBefore=Array.Empty<byte>(),ActorAfter=Array.Empty<byte>();}
/// <summary>
/// MaximumBytes allows two full inventory snapshots plus 2048 bytes for the other fields.
/// </summary>
public static class BaseKeepingReceiptCodec{public const string Key="lc_basekeeping_wal_v1";const int Magic=0x4C43424B,Schema=1;public const int MaximumInventoryBytes=262144,MaximumBytes=MaximumInventoryBytes*2+2048;
 public static byte[] Encode(BaseKeepingReceipt r){if(!Valid(r))throw new InvalidDataException("Invalid refuel receipt");using var buffer=new MemoryStream();using var writer=new BinaryWriter(buffer);writer.Write(Magic);writer.Write(Schema);writer.Write(r.World);writer.Write(r.Npc);writer.Write(r.Author);writer.Write(r.Command);writer.Write(r.Operation);writer.Write(r.FireplaceKey);writer.Write(r.FuelItem);writer.Write(r.FuelBefore);writer.Write(r.FuelAfter);writer.Write(r.HeldBefore);writer.Write(r.HeldAfter);writer.Write((byte)r.Phase);writer.Write(r.ActorBefore.Length);writer.Write(r.ActorBefore);writer.Write(r.ActorAfter.Length);writer.Write(r.ActorAfter);writer.Flush();byte[] body=buffer.ToArray();writer.Write(Hash(body));writer.Flush();return buffer.ToArray();}
 /// <summary>
 /// Null bytes mean an empty log, so it returns true with a null receipt. A well-formed record for
 /// another world or NPC returns false, just like a corrupt one.
 /// </summary>
 public static bool TryDecode(byte[]? bytes,long world,string npc,out BaseKeepingReceipt? receipt){receipt=null;if(bytes==null)return true;if(bytes.Length<48||bytes.Length>MaximumBytes)return false;try{byte[] body=new byte[bytes.Length-4];Array.Copy(bytes,body,body.Length);using var ms=new MemoryStream(bytes);using var reader=new BinaryReader(ms);ms.Position=body.Length;if(reader.ReadUInt32()!=Hash(body))return false;ms.Position=0;if(reader.ReadInt32()!=Magic||reader.ReadInt32()!=Schema)return false;var r=new BaseKeepingReceipt{World=reader.ReadInt64(),Npc=reader.ReadString(),Author=reader.ReadInt64(),Command=reader.ReadInt64(),Operation=reader.ReadString(),FireplaceKey=reader.ReadString(),FuelItem=reader.ReadString(),FuelBefore=reader.ReadSingle(),FuelAfter=reader.ReadSingle(),HeldBefore=reader.ReadInt32(),HeldAfter=reader.ReadInt32(),Phase=(BaseKeepingPhase)reader.ReadByte()};r.ActorBefore=ReadBytes(reader);r.ActorAfter=ReadBytes(reader);if(ms.Position!=body.Length||r.World!=world||r.Npc!=npc||!Valid(r))return false;receipt=r;return true;}catch(Exception ex) when(ex is IOException or ArgumentException or OverflowException or InvalidDataException or FormatException){return false;}}
 /// <summary>
 /// The length must be 1 to MaximumInventoryBytes and no more than the bytes left, so a damaged
 /// length cannot trigger a huge read.
 /// </summary>
 static byte[] ReadBytes(BinaryReader reader){int n=reader.ReadInt32();if(n<1||n>MaximumInventoryBytes||n>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Invalid inventory length");var data=reader.ReadBytes(n);if(data.Length!=n)throw new EndOfStreamException();return data;}
 /// <summary>
 /// RolledBack records keep held count and fuel unchanged; every other phase needs the held count
 /// one lower. A Verified record must also show the native delta.
 /// </summary>
 static bool Valid(BaseKeepingReceipt? r){if(r==null||r.World==0||r.Author==0||r.Command<0||!StorageBudget.Text(r.Npc,64)||!StorageBudget.Text(r.Operation,64)||!StorageBudget.Key(r.FireplaceKey)||!StorageBudget.Text(r.FuelItem,128)||float.IsNaN(r.FuelBefore)||float.IsInfinity(r.FuelBefore)||float.IsNaN(r.FuelAfter)||float.IsInfinity(r.FuelAfter)||r.FuelBefore<0||r.FuelBefore>1000||r.FuelAfter<0||r.FuelAfter>1000||r.HeldBefore<1||r.HeldBefore>1000000||!(r.Phase==BaseKeepingPhase.RolledBack?r.HeldAfter==r.HeldBefore&&r.FuelAfter==r.FuelBefore:r.HeldAfter==r.HeldBefore-1)||!Enum.IsDefined(typeof(BaseKeepingPhase),r.Phase)||r.ActorBefore==null||r.ActorAfter==null||r.ActorBefore.Length==0||r.ActorAfter.Length==0||r.ActorBefore.Length>MaximumInventoryBytes||r.ActorAfter.Length>MaximumInventoryBytes)return false;if(r.Phase==BaseKeepingPhase.Verified&&!r.NativeDelta)return false;return true;}
 static uint Hash(byte[] bytes){unchecked{uint hash=2166136261;foreach(byte b in bytes){hash^=b;hash*=16777619;}return hash;}}
}
