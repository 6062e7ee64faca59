/*
 * Serializes a chain run into a binary record bound to one world, npc and author, and TryDecode
 * reads it back. Encode throws for runs that fail Valid. It writes the fields in a fixed order,
 * embeds the run's plan through ProgressionPlanCodec under the same identity and task key, and
 * appends a SHA-256 of the payload. It throws when the total would exceed 40 KiB, and TryDecode
 * must read the fields in the same order. GatherFlightJudge separately decides whether an
 * in-flight gathering task has completed, failed, been replaced or is still running.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; namespace Altarex.Valheim.LivingCompanion.Core { public static class ProgressionChainCodec { public const int Magic=0x4352434C, Version=1, MaximumBytes=40*1024, MaximumText=240, MaximumPermissions=8; public static byte[] Encode(ChainRun run,long world,string npc,long author){ if(run==null) throw new ArgumentNullException("run"); if(world==0||author==0||npc==null||npc.Length==0||npc.Length>64||!Valid(run)) throw new InvalidDataException("Invalid chain run"); using(var ms=new MemoryStream()){ byte[] b; using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(Magic);w.Write(Version);w.Write(world);w.Write(npc);w.Write(author);w.Write(run.TaskKey);w.Write((int)run.Phase);w.Write((int)run.Pause);w.Write(run.Reason);w.Write(run.Item);w.Write(run.Quantity);w.Write(run.Baseline);w.Write(run.Actions);w.Write(run.Replans);w.Write(run.NoProgress);w.Write(run.Failures);w.Write(run.Resumes);w.Write(run.ElapsedMs);w.Write(run.FlightMs);w.Write(run.LastSignature);w.Write((int)run.InFlightKind);w.Write(run.InFlightItem);w.Write(run.InFlightRef);w.Write(run.InFlightAmount);w.Write(run.ExpectedCommand);w.Write(run.TempCraftPermissions.Count);foreach(var p in run.TempCraftPermissions) w.Write(p);var pb=run.Plan==null?Array.Empty<byte>():ProgressionPlanCodec.Encode(run.Plan,world,npc,author,run.TaskKey);w.Write(pb.Length);w.Write(pb);} b=ms.ToArray(); if(b.Length+32>MaximumBytes) throw new InvalidDataException("Chain run too large"); using(var sha=SHA256.Create()){var h=sha.ComputeHash(b);ms.Write(h,0,h.Length);} return ms.ToArray(); } }
 /// <summary>
 /// Returns false unless the trailing 32 bytes equal the SHA-256 of the rest and the header
 /// identity matches the caller's. Every enum value must also be defined, at most 8 permissions may
 /// appear, and the embedded plan must end exactly at the payload end. Truncated or malformed
 /// fields raise the caught exception types and also give false.
 /// </summary>
 public static bool TryDecode(byte[] bytes,long world,string npc,long author,out ChainRun run){ run=null; if(bytes==null||bytes.Length<64||bytes.Length>MaximumBytes)return false; try{var payload=bytes.Length-32;using(var sha=SHA256.Create()){if(!sha.ComputeHash(bytes,0,payload).SequenceEqual(bytes.Skip(payload)))return false;} using(var ms=new MemoryStream(bytes,0,payload,false))using(var r=new BinaryReader(ms,Encoding.UTF8)){if(r.ReadInt32()!=Magic||r.ReadInt32()!=Version)return false;if(r.ReadInt64()!=world||r.ReadString()!=npc||r.ReadInt64()!=author)return false;var x=new ChainRun{TaskKey=r.ReadInt64()};int ph=r.ReadInt32(),pa=r.ReadInt32();if(!Enum.IsDefined(typeof(ChainPhase),ph)||!Enum.IsDefined(typeof(ChainPause),pa))return false;x.Phase=(ChainPhase)ph;x.Pause=(ChainPause)pa;x.Reason=r.ReadString();x.Item=r.ReadString();x.Quantity=r.ReadInt32();x.Baseline=r.ReadInt32();x.Actions=r.ReadInt32();x.Replans=r.ReadInt32();x.NoProgress=r.ReadInt32();x.Failures=r.ReadInt32();x.Resumes=r.ReadInt32();x.ElapsedMs=r.ReadInt64();x.FlightMs=r.ReadInt64();x.LastSignature=r.ReadString();int k=r.ReadInt32();if(!Enum.IsDefined(typeof(ChainActionKind),k))return false;x.InFlightKind=(ChainActionKind)k;x.InFlightItem=r.ReadString();x.InFlightRef=r.ReadString();x.InFlightAmount=r.ReadInt32();x.ExpectedCommand=r.ReadInt64();int pc=r.ReadInt32();if(pc<0||pc>MaximumPermissions)return false;for(int i=0;i<pc;i++)x.TempCraftPermissions.Add(r.ReadString());int n=r.ReadInt32();if(n<0||n>MaximumBytes)return false;var p=r.ReadBytes(n);if(p.Length!=n||ms.Position!=ms.Length)return false;if(n>0){ProgressionPlan plan;if(!ProgressionPlanCodec.TryDecode(p,world,npc,author,x.TaskKey,out plan)||plan==null)return false;x.Plan=plan;} if(!Valid(x))return false;run=x;return true;}}catch(Exception e) when(e is IOException||e is InvalidDataException||e is ArgumentException||e is OverflowException){return false;} }
 /// <summary>
 /// Text requires a non-null string within the limit and without control characters. Valid bounds
 /// the counters and requires an item and a quantity of at least 1 unless the phase is None. It
 /// allows an in-flight action only while Running.
 /// </summary>
 static bool Text(string v,int m){return v!=null&&v.Length<=m&&!v.Any(char.IsControl);} internal static bool Valid(ChainRun r){return r.TaskKey>0&&Enum.IsDefined(typeof(ChainPhase),r.Phase)&&Enum.IsDefined(typeof(ChainPause),r.Pause)&&Enum.IsDefined(typeof(ChainActionKind),r.InFlightKind)&&Text(r.Reason,MaximumText)&&Text(r.Item,128)&&Text(r.LastSignature,64)&&Text(r.InFlightItem,128)&&Text(r.InFlightRef,64)&&r.Quantity>=0&&r.Quantity<=1000&&r.Baseline>=0&&r.Baseline<=1000000&&r.Actions>=0&&r.Replans>=0&&r.NoProgress>=0&&r.Failures>=0&&r.Resumes>=0&&r.ElapsedMs>=0&&r.FlightMs>=0&&r.InFlightAmount>=0&&r.InFlightAmount<=1000&&r.TempCraftPermissions.Count<=MaximumPermissions&&r.TempCraftPermissions.All(p=>p.Length>0&&Text(p,128))&&(r.Phase==ChainPhase.None||(r.Item.Length>0&&r.Quantity>=1))&&(r.InFlightKind==ChainActionKind.None||r.Phase==ChainPhase.Running); } }
 public static class GatherFlightJudge {
  /// <summary>
  /// Finished and failure codes are ignored until the flight is this many seconds old.
  /// </summary>
  public const double ActivityGraceSeconds=6d;
  static readonly ActivityReason[] FailureReasons={ActivityReason.NoToolOrToolBroken,ActivityReason.NothingFoundInCheckedArea,ActivityReason.InventoryFullOrOverweight,ActivityReason.NoPathToTarget,ActivityReason.Stuck};
  public static GatherFlightVerdict Judge(in GatherFlightFacts f){
   // Task ids are compared as invariant strings with the flight reference. A null reference
   // matches neither, so Judge reports Replaced.
   string saved=f.SavedTask.ToString(CultureInfo.InvariantCulture),requested=f.RequestedTask.ToString(CultureInfo.InvariantCulture),flight=f.FlightRef??"";
   // planned means the flight belongs to the saved task, and start means it belongs to the newly
   // requested one.
   bool planned=saved==flight,start=requested==flight;
   if(!planned&&!start) return GatherFlightVerdict.Replaced;
   // Known progress can complete the saved task's flight even inside the grace period.
   if(planned&&f.ProgressKnown&&f.Remaining<=0) return GatherFlightVerdict.Completed;
   // Stale activity, or a flight under 6 seconds old, counts as running; a failure code at 4
   // seconds is ignored.
   if(!f.ActivityFresh||f.FlightAgeSeconds<ActivityGraceSeconds) return GatherFlightVerdict.Running;
   string code=f.ActivityCode??"";
   // TaskFinished completes only the saved task's flight; for a just-started flight it falls
   // through and counts as running.
   if(planned&&code==ActivityStatusTexts.CodeOf(ActivityReason.TaskFinished)) return GatherFlightVerdict.Completed;
   foreach(var reason in FailureReasons) if(code==ActivityStatusTexts.CodeOf(reason)) return GatherFlightVerdict.Failed;
   return GatherFlightVerdict.Running;
  }
 } }
