/*
 * Defines the data a progression planner works with (a world snapshot, a search budget, ordered
 * steps and the resulting plan) and a binary codec that stores a plan bound to a world, NPC,
 * author and task. Encode checks the plan with Valid and writes its fields in a fixed order
 * through a BinaryWriter, then appends a SHA-256 hash of that body. TryDecode checks the size, the
 * hash, the magic and version values and the four identifiers, in that order, before it reads the
 * same field order back. It runs Valid again, so both directions accept only plans that pass the
 * same rules. The write order in Encode and the read order in TryDecode must change together.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    #region Core progression planner 0.3.4

    public sealed class ProgressionSnapshot
    {
        public Dictionary<string,int> Inventory=new Dictionary<string,int>();
        public List<ProgressionContainer> Containers=new List<ProgressionContainer>();
        public Func<string,ProgressionSourceStatus> SourceProbe;
        public Func<string,int> StationProbe;
        public bool ContainersObserved=true;
        public List<ProgressionTool> HeldTools=new List<ProgressionTool>();
        public Dictionary<string,int> ProtectedMinimum=new Dictionary<string,int>();
        public Dictionary<string,int> ReservedForOtherTasks=new Dictionary<string,int>();
        public Dictionary<string,int> Delivered=new Dictionary<string,int>();
        public Dictionary<string,ProgressionSourceStatus> SourceStatus=new Dictionary<string,ProgressionSourceStatus>();
        public Dictionary<string,int> Stations=new Dictionary<string,int>();
    }
    public sealed class ProgressionBudget
    {
        public int MaxNodes=256;
        public int MaxDepth=12;
        public int MaxSteps=96;
        public int MaxAlternatives=6;
        public int MaxHarvestUnits=1000;
        public int MaxCraftBatches=200;
        public int MaxPlanningMilliseconds;
        public Func<long> ClockMilliseconds;
        /// <summary>
        /// Each limit has to fall in its range: nodes 1 to 4096, depth 1 to 32, steps 1 to 128 and
        /// alternatives 1 to 16, with no upper cap on harvest units or craft batches.
        /// MaxPlanningMilliseconds may be zero. The defaults above all fall within these ranges.
        /// </summary>
        internal bool Valid=>MaxNodes>=1&&MaxNodes<=4096&&MaxDepth>=1&&MaxDepth<=32&&MaxSteps>=1&&MaxSteps<=128&&MaxAlternatives>=1&&MaxAlternatives<=16&&MaxHarvestUnits>=1&&MaxCraftBatches>=1&&MaxPlanningMilliseconds>=0;
    }
    public sealed class ProgressionStep {
        public int Index;
        public ProgressionStepKind Kind;
        public string Item="";
        public int Amount;
        public string Producer="";
        public string Where="";
        public int Level;
        public string Reason="";
        public List<int> DependsOn=new List<int>();
        public ProgressionBlock Block;
        public bool Verify;
        /// <summary>
        /// Valid rejects any blocking step inside a plan whose status is Ready, Satisfied or
        /// NeedsScout.
        /// </summary>
        public bool IsBlocking=>Kind==ProgressionStepKind.NeedHelp||Kind==ProgressionStepKind.NeedStation;
    }
    public sealed class ProgressionPlan
    {
        public const int Schema=1;
        public ProgressionStatus Status;
        public ProgressionGoal Goal=new ProgressionGoal();
        public ProgressionBlock Block;
        public string Reason="";
        public List<ProgressionStep> Steps=new List<ProgressionStep>();
        public List<string> Cycles=new List<string>();
        public int NodesVisited;
        public int DeepestLevel;
        public int PrunedBranches;
        public List<string> ProtectedConflicts=new List<string>();
        public List<string> Consulted=new List<string>();
        public string CatalogFingerprint="";
        public bool ContainersObserved=true;
        public bool IsExecutable=>Status==ProgressionStatus.Ready||Status==ProgressionStatus.Satisfied;
    }

    public static class ProgressionPlanCodec
    {
        /// <summary>
        /// TryDecode rejects any buffer whose first Int32 is not this value or whose second is not
        /// Version.
        /// </summary>
        public const int Magic=0x4750434C;
        public const int Version=1;
        /// <summary>
        /// MaximumBytes counts the 32-byte hash trailer. MaximumSteps also serves as the length cap
        /// for step Item text and as the cap on Consulted entries.
        /// </summary>
        public const int MaximumBytes=24576,MaximumSteps=128,MaximumText=240;
        public static byte[] Encode(ProgressionPlan plan,long world,string npc,long author,long task)
        {
            if(plan==null) throw new ArgumentNullException(nameof(plan));
            // The world and author must be nonzero and the task positive. The NPC name must be 1
            // to 64 characters, because TryDecode compares it exactly.
            if(world==0||author==0||task<=0||npc==null||npc.Length==0||npc.Length>64||!Valid(plan)) throw new InvalidDataException("Invalid progression plan");
            using var raw=new MemoryStream();
            // The writer is given leaveOpen true so that raw stays usable after disposal flushes
            // the writer, since ToArray and the hash append still need it.
            using(var w=new BinaryWriter(raw,System.Text.Encoding.UTF8,true))
            {
                w.Write(Magic);w.Write(Version);w.Write(world);w.Write(npc);w.Write(author);w.Write(task);
                // CountExisting is stored as a three-way Int32: true is 1, false is 0 and null is
                // 2.
                var g=plan.Goal;w.Write((int)g.Kind);w.Write(g.Item);w.Write(g.Quantity);w.Write((int)g.Mode);w.Write(g.CountExisting.HasValue?(g.CountExisting.Value?1:0):2);w.Write(g.ToolSkill);w.Write(g.ToolTier);
                w.Write((int)plan.Status);w.Write((int)plan.Block);w.Write(plan.Reason);w.Write(plan.NodesVisited);w.Write(plan.DeepestLevel);w.Write(plan.PrunedBranches);w.Write(plan.ContainersObserved);w.Write(plan.CatalogFingerprint);
                WriteStrings(w,plan.Cycles);WriteStrings(w,plan.ProtectedConflicts);WriteStrings(w,plan.Consulted);
                // Step Index is not written, because the decoder rebuilds it from each step's
                // position.
                w.Write(plan.Steps.Count);foreach(var s in plan.Steps){w.Write((int)s.Kind);w.Write(s.Item);w.Write(s.Amount);w.Write(s.Producer);w.Write(s.Where);w.Write(s.Level);w.Write(s.Reason);w.Write((int)s.Block);w.Write(s.Verify);w.Write(s.DependsOn.Count);foreach(var d in s.DependsOn)w.Write(d);}
            }
            // The 32 bytes of hash still to be added count toward the limit. For example, a
            // 24545-byte body gives 24577, which is over 24576 and is rejected.
            var write=raw.ToArray(); if(write.Length+32>MaximumBytes)throw new InvalidDataException("Progression plan too large");
            // The writer's flush has left the stream positioned at the end, so the hash lands
            // right after the body and the final array is body plus hash.
            using(var h=System.Security.Cryptography.SHA256.Create()){var hash=h.ComputeHash(write);raw.Write(hash,0,hash.Length);}
            return raw.ToArray();
        }
        public static bool TryDecode(byte[] bytes,long world,string npc,long author,long task,out ProgressionPlan plan)
        {
            // Any buffer under 64 bytes cannot hold the 32-byte hash plus the fixed header, so it
            // is refused before hashing.
            plan=null; if(bytes==null||bytes.Length<64||bytes.Length>MaximumBytes) return false;
            try{
                int end=bytes.Length-32;using var h=System.Security.Cryptography.SHA256.Create();
                // The hash over everything before the last 32 bytes must equal those 32 bytes.
                if(!h.ComputeHash(bytes,0,end).SequenceEqual(bytes.Skip(end))) return false;
                using var m=new MemoryStream(bytes,0,end,false);using var r=new BinaryReader(m,System.Text.Encoding.UTF8);
                if(r.ReadInt32()!=Magic||r.ReadInt32()!=Version) return false;
                // A plan encoded for a different world, NPC, author or task is refused even when
                // its hash matches.
                if(r.ReadInt64()!=world||r.ReadString()!=npc||r.ReadInt64()!=author||r.ReadInt64()!=task) return false;
                // Any stored CountExisting value outside 0 to 2 is rejected rather than mapped.
                var p=new ProgressionPlan();var g=p.Goal;g.Kind=(ProgressionGoalKind)r.ReadInt32();g.Item=r.ReadString();g.Quantity=r.ReadInt32();g.Mode=(ProgressionQuantityMode)r.ReadInt32();int ce=r.ReadInt32();if(ce<0||ce>2)return false;g.CountExisting=ce==2?(bool?)null:ce==1;g.ToolSkill=r.ReadString();g.ToolTier=r.ReadInt32();
                // ReadStrings throws InvalidDataException for an out-of-range count, and the
                // filter below turns that into false.
                p.Status=(ProgressionStatus)r.ReadInt32();p.Block=(ProgressionBlock)r.ReadInt32();p.Reason=r.ReadString();p.NodesVisited=r.ReadInt32();p.DeepestLevel=r.ReadInt32();p.PrunedBranches=r.ReadInt32();p.ContainersObserved=r.ReadBoolean();p.CatalogFingerprint=r.ReadString();ReadStrings(r,p.Cycles,8);ReadStrings(r,p.ProtectedConflicts,16);ReadStrings(r,p.Consulted,MaximumSteps);
                int n=r.ReadInt32();if(n<0||n>MaximumSteps)return false;
                // Index is set from the loop position so that Valid's Index check holds. The
                // per-step dependency cap of 32 matches the one in Valid.
                for(int i=0;i<n;i++){var s=new ProgressionStep{Index=i,Kind=(ProgressionStepKind)r.ReadInt32(),Item=r.ReadString(),Amount=r.ReadInt32(),Producer=r.ReadString(),Where=r.ReadString(),Level=r.ReadInt32(),Reason=r.ReadString(),Block=(ProgressionBlock)r.ReadInt32(),Verify=r.ReadBoolean()};int dn=r.ReadInt32();if(dn<0||dn>32)return false;for(int j=0;j<dn;j++)s.DependsOn.Add(r.ReadInt32());p.Steps.Add(s);}
                // Requiring the reader to stop exactly at the hash boundary rejects leftover bytes
                // between the last step and the hash.
                if(m.Position!=end||!Valid(p)) return false;plan=p;return true;
            }catch(Exception e)when(e is IOException||e is ArgumentException||e is OverflowException||e is InvalidDataException){return false;}
        }
        /// <summary>
        /// Text is acceptable when it is non-null, no longer than max, and contains no control
        /// characters.
        /// </summary>
        private static bool Text(string value,int max)=>value!=null&&value.Length<=max&&!value.Any(char.IsControl);
        internal static bool Valid(ProgressionPlan plan)
        {
            // Consulted entries also need at least 3 characters. The Cycles and Reason texts are
            // allowed up to 480 characters, while the list lengths are capped at 8, 16 and
            // MaximumSteps.
            if(plan==null||plan.Goal==null||!plan.Goal.Valid||!Enum.IsDefined(typeof(ProgressionStatus),plan.Status)||!Enum.IsDefined(typeof(ProgressionBlock),plan.Block)||!Text(plan.Reason,480)||plan.NodesVisited<0||plan.DeepestLevel<0||plan.PrunedBranches<0||!Text(plan.CatalogFingerprint,32)||plan.Steps==null||plan.Steps.Count>MaximumSteps||plan.Cycles==null||plan.Cycles.Count>8||plan.ProtectedConflicts==null||plan.ProtectedConflicts.Count>16||plan.Consulted==null||plan.Consulted.Count>MaximumSteps||plan.Cycles.Any(x=>!Text(x,480))||plan.ProtectedConflicts.Any(x=>!Text(x,MaximumText))||plan.Consulted.Any(x=>x.Length<3||!Text(x,160)))return false;
            // The BudgetExceeded, Invalid and Unsupported statuses must carry no steps.
            if((plan.Status==ProgressionStatus.BudgetExceeded||plan.Status==ProgressionStatus.Invalid||plan.Status==ProgressionStatus.Unsupported)&&plan.Steps.Count!=0)return false;
            // Each dependency must point to a strictly earlier step and appear only once, so the
            // steps are already in a valid execution order. For example, step 2 may depend on 0
            // and 1 but not on itself or on 3.
            for(int i=0;i<plan.Steps.Count;i++){var s=plan.Steps[i];if(s==null||s.Index!=i||!Enum.IsDefined(typeof(ProgressionStepKind),s.Kind)||!Enum.IsDefined(typeof(ProgressionBlock),s.Block)||!Text(s.Item,MaximumSteps)||!Text(s.Producer,160)||!Text(s.Where,160)||!Text(s.Reason,480)||s.Amount<0||s.Amount>10000000||s.Level<0||s.Level>1000||s.DependsOn==null||s.DependsOn.Count>32||s.DependsOn.Any(d=>d<0||d>=i)||s.DependsOn.Distinct().Count()!=s.DependsOn.Count)return false;
                // A NeedHelp step must name a block. A NeedStation step must use MissingStation
                // and give a non-empty Where.
                if(s.Kind==ProgressionStepKind.NeedHelp&&s.Block==ProgressionBlock.None)return false;if(s.Kind==ProgressionStepKind.NeedStation&&(s.Block!=ProgressionBlock.MissingStation||s.Where.Length==0))return false;}
            if((plan.Status==ProgressionStatus.Ready||plan.Status==ProgressionStatus.Satisfied||plan.Status==ProgressionStatus.NeedsScout)&&plan.Steps.Any(s=>s.IsBlocking))return false;return true;
        }
        /// <summary>
        /// The list is written as an Int32 count followed by each string, which is the layout
        /// ReadStrings expects.
        /// </summary>
        private static void WriteStrings(BinaryWriter w,List<string> values){w.Write(values.Count);foreach(var v in values)w.Write(v);}
        /// <summary>
        /// The count is checked before anything is allocated or read, so a corrupt count fails fast
        /// with InvalidDataException.
        /// </summary>
        private static void ReadStrings(BinaryReader r,List<string> values,int max){int n=r.ReadInt32();if(n<0||n>max)throw new InvalidDataException("Progression list");for(int i=0;i<n;i++)values.Add(r.ReadString());}
    }

    #endregion
}
