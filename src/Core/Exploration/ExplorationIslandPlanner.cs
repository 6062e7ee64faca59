/*
 * Plans one bounded exploration walk for a companion around a fixed base, and keeps the
 * exploration's state. Callers feed cell measurements into ExplorationIslandState.AdmitCell and
 * confirmed sightings into ConfirmFinding. Each position observation passed to Observe updates the
 * time and distance budgets and checks for interruptions. Observe then searches outward over
 * loaded, safe cells and returns walking advice toward the first step, or return or finish advice
 * when it pauses or stops. Paused state is reopened only through Resume, and Stop ends it for
 * good. Report turns the confirmed findings into a length-capped summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Altarex.Valheim.LivingCompanion.Core.Places;
namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>
    /// Holds no state of its own: every decision reads and mutates the ExplorationIslandState
    /// passed in, so calls for one exploration must not interleave.
    /// </summary>
    public static class ExplorationIslandPlanner
    {
        /// <summary>
        /// The four axis neighbours as (X, Z) offsets. Their order only decides which parent a cell
        /// gets first in the search below, and so which first step is chosen when two paths are
        /// equally short.
        /// </summary>
        static readonly ExplorationCell[] Directions = new ExplorationCell[]{
 new ExplorationCell(0,1), new ExplorationCell(1,0), new ExplorationCell(0,-1), new ExplorationCell(-1,0)};
        /// <summary>
        /// Order of checks matters. Rejected or stale input returns Hold without touching the
        /// budgets. Only an accepted observation advances the clock and position. After that come
        /// interruptions, budgets, safety of the current cell, arrival at the target, and finally
        /// target search.
        /// </summary>
        public static ExplorationIslandDecision Observe(ExplorationIslandState state, ExplorationObservation observation, ObservedPlaceBook book = null)
        {
            if (state == null) throw new ArgumentNullException("state");
            // ClockTicks can run ahead of LastPositionTicks because AdmitCell advances it. So an
            // observation older than the newest admitted cell is held, even though
            // ValidObservation already allows it.
            if(!state.ValidObservation(observation)||observation.NowTicks<state.ClockTicks||(book!=null&&book.WorldUid!=state.WorldUid))return Hold(state);
            if(state.Phase==ExplorationIslandPhase.Disabled||state.Phase==ExplorationIslandPhase.Stopped)return Hold(state);
            // Two different positions claimed for the same tick cannot both be true, so the second
            // one is ignored.
            if(observation.NowTicks==state.LastPositionTicks&&(observation.X!=state.X||observation.Y!=state.Y||observation.Z!=state.Z))return Hold(state);
            if(state.Phase==ExplorationIslandPhase.Paused||state.NeedsRevalidation)return Hold(state);
            // A repeat of an already processed tick is held, unless it carries an interruption,
            // which still has to reach Pause below.
            if(observation.NowTicks==state.LastPositionTicks&&state.PositionPasses>0&&Interruption(observation)==ExplorationIslandReason.None)return Hold(state);
            // Ticks are 100 ns, so 50,000,000 ticks gives 5.0 s. A same-tick repeat adds 0 s.
            double seconds=(observation.NowTicks-state.LastPositionTicks)/(double)TimeSpan.TicksPerSecond;
            double distance=ExplorationIslandRules.Distance(state.X,state.Y,state.Z,observation.X,observation.Y,observation.Z);
            // Both accumulators are clamped to their maximum, so the budget checks below see at
            // most exactly the limit.
            state.ElapsedSeconds=Math.Min(state.Options.MaxSeconds,state.ElapsedSeconds+seconds);
            state.DistanceMeters=Math.Min(state.Options.MaxDistance,state.DistanceMeters+distance);
            state.ClockTicks=state.LastPositionTicks=observation.NowTicks;
            state.X=observation.X;state.Y=observation.Y;state.Z=observation.Z;
            state.PositionPasses=ExplorationIslandRules.Add(state.PositionPasses);
            ExplorationIslandReason interruption=Interruption(observation);
            if(interruption!=ExplorationIslandReason.None)
                return Pause(state,interruption,interruption==ExplorationIslandReason.NewCommand||interruption==ExplorationIslandReason.BaseChanged);
            // The reserve is kept for the walk home. For example, with MaxSeconds 600 and
            // ReturnReserveSeconds 120, the exploration stops once 480 s have elapsed.
            if(state.ElapsedSeconds>=state.Options.MaxSeconds-state.Options.ReturnReserveSeconds)
                return Pause(state,ExplorationIslandReason.TimeBudget,true);
            if(state.DistanceMeters>=state.Options.MaxDistance)
                return Pause(state,ExplorationIslandReason.DistanceBudget,true);
            ExplorationCell current=ExplorationCell.At(state.X,state.Z,state.Options.CellMeters);
            // If the companion stands on a cell that is unloaded, stale or dangerous, no search is
            // attempted. The state pauses rather than stops, so Resume can continue later.
            if(!Safe(state,current,observation.NowTicks,book))
                return Pause(state,ExplorationIslandReason.NoLoadedFrontier,false);
            ExplorationCellFact fact;
            // Arrival counts only on a later tick than the one the target was issued on. The
            // companion must also be within 2.0 m (3D) of the cell centre, measured at the
            // measured ground height.
            if(state.HaveTarget&&observation.NowTicks>state.TargetIssuedTicks&&state.Target.Equals(current)&&
                state.Cells.TryGetValue(current,out fact)&&
                ExplorationIslandRules.Distance(state.X,state.Y,state.Z,state.CenterX(current),fact.Height,state.CenterZ(current))<=2.0){
                // Visited is capped at 512 cells. A new cell beyond that stops the exploration,
                // but a cell already visited can still be re-entered.
                if(!state.Visited.Contains(current)&&state.Visited.Count>=512)
                    return Pause(state,ExplorationIslandReason.MemoryLimit,true);
                state.Visited.Add(current);state.HaveTarget=false;state.Revision=ExplorationIslandRules.Add(state.Revision);
            }
            // Breadth-first search over four-neighbour cells that pass Safe. Because Safe needs a
            // current loaded fact, the search stays inside the loaded island. The parent map
            // doubles as the set of reached cells, and its self-link marks the start.
            Dictionary<ExplorationCell,ExplorationCell> parent=new Dictionary<ExplorationCell,ExplorationCell>();
            Queue<ExplorationCell> queue=new Queue<ExplorationCell>();
            parent[current]=current;queue.Enqueue(current);
            while(queue.Count>0){ExplorationCell c=queue.Dequeue();foreach(ExplorationCell d in Directions){ExplorationCell n=new ExplorationCell(c.X+d.X,c.Z+d.Z);
                if(!parent.ContainsKey(n)&&Safe(state,n,observation.NowTicks,book)){parent[n]=c;queue.Enqueue(n);}}}
            // Frontier order: nearest ring around the base first, then clockwise sector, then the
            // cell's own ordering. This makes the choice deterministic for a given state.
            ExplorationCell[] targets=parent.Keys.Where(c=>!state.Visited.Contains(c)&&!state.Skipped.Contains(c)).OrderBy(c=>Ring(state,c))
                .ThenBy(c=>Sector(state,c)).ThenBy(c=>c).ToArray();
            // Nothing reachable is left unvisited and unskipped, so the companion is sent home,
            // but only paused.
            if(targets.Length==0)return Pause(state,ExplorationIslandReason.NoLoadedFrontier,false);
            ExplorationCell next=targets[0];
            while(!parent[next].Equals(current)&&!next.Equals(current))next=parent[next];
            // The indexer cannot miss: every cell in the parent map passed Safe, which requires an
            // entry in Cells.
            ExplorationCellFact f=state.Cells[next];double x=state.CenterX(next),z=state.CenterZ(next);
            double remaining=state.Options.MaxDistance-state.DistanceMeters;
            // Going to the step and then straight back to base must fit in the remaining distance.
            // For example, with 30 m remaining, 10 m to the step and 25 m from it to base, 35 >
            // 30, so the exploration stops.
            if(ExplorationIslandRules.Distance(state.X,state.Y,state.Z,x,f.Height,z)+
                ExplorationIslandRules.Distance(x,f.Height,z,state.BaseX,state.BaseY,state.BaseZ)>remaining)
                return Pause(state,ExplorationIslandReason.DistanceBudget,true);
            // Target becomes the adjacent step, so the arrival check above fires after each single
            // cell of progress.
            state.Target=next;state.HaveTarget=true;state.TargetIssuedTicks=observation.NowTicks;
            return new ExplorationIslandDecision(ExplorationIslandDecisionKind.WalkAdvice,ExplorationIslandReason.None,next,x,f.Height,z);
        }

        /// <summary>
        /// Only the first matching flag is reported, in this priority: new command, base change,
        /// threat, hunger, weight, night. Only the first two later make Pause return Finished.
        /// </summary>
        internal static ExplorationIslandReason Interruption(ExplorationObservation o)
        {
            if(o.NewCommand)return ExplorationIslandReason.NewCommand;
            if(o.BaseChanged)return ExplorationIslandReason.BaseChanged;
            if(o.Threat)return ExplorationIslandReason.Threat;
            if(o.Hungry)return ExplorationIslandReason.Hunger;
            if(o.Overweight)return ExplorationIslandReason.Weight;
            if(o.Night)return ExplorationIslandReason.Night;
            return ExplorationIslandReason.None;
        }
        /// <summary>
        /// A cell is walkable only if it is in CurrentLoaded and has a fact that is loaded, dry,
        /// not flagged, not too steep, and not from the future. The fact must also be at most
        /// 300,000,000 ticks (30 s) old. With a place book, the horizontal distance from the cell
        /// centre to any active remembered Danger or Water place must also exceed that place's
        /// radius.
        /// </summary>
        internal static bool Safe(ExplorationIslandState s,ExplorationCell c,long now,ObservedPlaceBook book)
        {
            ExplorationCellFact f;
            if(!s.CurrentLoaded.Contains(c)||!s.Cells.TryGetValue(c,out f)||!f.Loaded||f.Water||f.Danger||
                f.SlopeDegrees>s.Options.MaxSlopeDegrees||f.ObservedTicks>now||now-f.ObservedTicks>300000000L)return false;
            if(book==null)return true;
            if(book.WorldUid!=s.WorldUid)return false;
            double x=s.CenterX(c),z=s.CenterZ(c);
            foreach(ObservedPlace p in book.Places){
                // Gone places and places stamped after now are ignored, so future records cannot
                // block cells.
                if(p.Condition==ObservedPlaceCondition.Gone||p.LastObservedTicks>now)continue;
                if(p.Kind!=ObservedPlaceKind.Danger&&p.Kind!=ObservedPlaceKind.Water)continue;
                double radius=p.Kind==ObservedPlaceKind.Danger?s.Options.DangerBufferMeters:ObservedPlaceRules.ClusterRadius(ObservedPlaceKind.Water);
                if(ExplorationIslandRules.Distance(x,0.0,z,p.X,0.0,p.Z)<=radius)return false;
            }
            return true;
        }
        /// <summary>
        /// Gives the same verdict as Safe, in slightly different order (a missing fact is reported
        /// before loading), as human-readable text. An empty string means the cell is safe.
        /// </summary>
        internal static string UnsafeReason(ExplorationIslandState s,ExplorationCell c,long now,ObservedPlaceBook book)
        {
            ExplorationCellFact f;
            if(!s.Cells.TryGetValue(c,out f))return "no measurement of the cell";
            if(!s.CurrentLoaded.Contains(c)||!f.Loaded)return "ground not loaded now";
            if(f.Water)return "water";if(f.Danger)return "danger flag (a refused walk, or inside a dungeon)";
            if(f.SlopeDegrees>s.Options.MaxSlopeDegrees)
                return "slope "+f.SlopeDegrees.ToString("0",CultureInfo.InvariantCulture)+" degrees";
            if(f.ObservedTicks>now)return "measurement from the future";
            if(now-f.ObservedTicks>30L*10000000L)return "measurement older than 30 s";
            if(book==null)return "";
            if(book.WorldUid!=s.WorldUid)return "place book of another world";
            double x=s.CenterX(c),z=s.CenterZ(c);
            foreach(ObservedPlace p in book.Places){
                if(p.Condition==ObservedPlaceCondition.Gone||p.LastObservedTicks>now)continue;
                if(p.Kind!=ObservedPlaceKind.Danger&&p.Kind!=ObservedPlaceKind.Water)continue;
                double radius=p.Kind==ObservedPlaceKind.Danger?s.Options.DangerBufferMeters:ObservedPlaceRules.ClusterRadius(ObservedPlaceKind.Water);
                double distance=ExplorationIslandRules.Distance(x,0.0,z,p.X,0.0,p.Z);
                if(distance<=radius)return "remembered "+p.Kind+" "+p.Detail+" "+
                    distance.ToString("0",CultureInfo.InvariantCulture)+" m from the cell centre (limit "+radius.ToString("0",CultureInfo.InvariantCulture)+" m)";
            }
            return "";
        }
        /// <summary>
        /// Ceiling of the horizontal distance from the base to the cell centre, in cells. For
        /// example, with CellMeters 8 and the base at the origin, cell (2,0) has its centre at
        /// (20,4). That is about 20.4 m, and 20.4 / 8 = 2.55, so ring 3.
        /// </summary>
        static int Ring(ExplorationIslandState s,ExplorationCell c)
        {
            return (int)Math.Ceiling(ExplorationIslandRules.Distance(s.CenterX(c),0,s.CenterZ(c),s.BaseX,0,s.BaseZ)/
                s.Options.CellMeters);
        }
        /// <summary>
        /// Angle is measured from +Z toward +X, wrapped into 0..2π and cut into eight 45° sectors.
        /// A cell due +X of the base gives π/2, which is sector 2. The Min guards a wrap that lands
        /// exactly on 2π.
        /// </summary>
        static int Sector(ExplorationIslandState s,ExplorationCell c)
        {
            double a=Math.Atan2(s.CenterX(c)-s.BaseX,s.CenterZ(c)-s.BaseZ);
            if(a<0)a+=Math.PI*2;
            return Math.Min(7,(int)(a/(Math.PI/4.0)));
        }
        /// <summary>
        /// A stopping reason sets Stopped, which Observe and Resume will not reopen. Otherwise
        /// Paused is set. Either way the target is dropped and the advice points at the base.
        /// </summary>
        static ExplorationIslandDecision Pause(ExplorationIslandState s,ExplorationIslandReason r,bool stop)
        {
            s.Phase=stop?ExplorationIslandPhase.Stopped:ExplorationIslandPhase.Paused;
            s.Reason=r;s.HaveTarget=false;s.Revision=ExplorationIslandRules.Add(s.Revision);
            return new ExplorationIslandDecision(r==ExplorationIslandReason.NewCommand||r==ExplorationIslandReason.BaseChanged?
                ExplorationIslandDecisionKind.Finished:ExplorationIslandDecisionKind.ReturnAdvice,r,default(ExplorationCell),s.BaseX,s.BaseY,s.BaseZ);
        }
        /// <summary>
        /// Reports the last known position with no cell. While revalidation is pending, the reason
        /// Reload replaces the stored reason.
        /// </summary>
        static ExplorationIslandDecision Hold(ExplorationIslandState s)
        {
            return new ExplorationIslandDecision(ExplorationIslandDecisionKind.Hold,
                s.NeedsRevalidation?ExplorationIslandReason.Reload:s.Reason,default(ExplorationCell),s.X,s.Y,s.Z);
        }
        /// <summary>Человеческий отчёт: только подтверждённые находки, с потолком длины.</summary>
        public static string Report(ExplorationIslandState state,bool english=false)
        {
            // The header and visited count are always written. Findings come in place-id order and
            // stop at the first item that would push the text past 320 characters. The
            // omitted-findings note is appended after that and is not counted against the cap.
            if(state==null)throw new ArgumentNullException("state");
            StringBuilder s=new StringBuilder(english?"Confirmed observations: ":
                "Подтверждённые наблюдения: ");
            s.Append(state.FindingCount.ToString(CultureInfo.InvariantCulture));
            s.Append(english?". Visited cells: ":". Посещено клеток: ").
                Append(state.VisitedCount.ToString(CultureInfo.InvariantCulture)).Append('.');
            foreach(ExplorationFinding f in state.Findings){
                string detail=string.IsNullOrEmpty(f.Detail)?f.Kind.ToString():f.Detail;
                string item=" "+detail+" ("+f.X.ToString("0.0",CultureInfo.InvariantCulture)+", "+
                    f.Z.ToString("0.0",CultureInfo.InvariantCulture)+");";
                if(s.Length+item.Length>320)break;
                s.Append(item);
            }
            if(state.OmittedFindings>0)s.Append(english?" Receipts refused at capacity: ":
                " Отказов по лимиту памяти: ").Append(
                state.OmittedFindings.ToString(CultureInfo.InvariantCulture)).Append('.');
            return s.ToString();
        }
    }
}
namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    /// <summary>Bounded truth for one exploration.</summary>
    public sealed class ExplorationIslandState
    {
        /// <summary>
        /// Latest fact per cell, capped at 512 entries by the eviction in AdmitCell.
        /// </summary>
        internal readonly Dictionary<ExplorationCell, ExplorationCellFact> Cells=
            new Dictionary<ExplorationCell, ExplorationCellFact>();
        /// <summary>
        /// Cells whose most recent admitted fact says Loaded. Safe requires membership, so
        /// unloading a cell removes it from planning.
        /// </summary>
        internal readonly HashSet<ExplorationCell> CurrentLoaded=new HashSet<ExplorationCell>();
        internal readonly HashSet<ExplorationCell> Visited=new HashSet<ExplorationCell>();
        /// <summary>
        /// Confirmed findings keyed by place id, capped at 128 new ids by ConfirmFinding.
        /// </summary>
        internal readonly Dictionary<int,ExplorationFinding> Found=new Dictionary<int,ExplorationFinding>();
        /// <summary>
        /// Cells excluded from target selection in Observe.
        /// </summary>
        internal readonly HashSet<ExplorationCell> Skipped=new HashSet<ExplorationCell>();
        /// <summary>
        /// While NeedsRevalidation is set, AdmitCell accepts only facts newer than this tick.
        /// </summary>
        internal long RevalidationFloorTicks;
        public ExplorationIslandState(ExplorationIslandOptions options,long worldUid,string npcId,
            long commander,string commandId,double baseX,double baseY,double baseZ,long startWorldTicks)
        {
            // worldUid and commander must be non-zero. The ids, base position and start tick are
            // checked by ExplorationIslandRules.
            if(options==null || worldUid==0 || commander==0 || !ExplorationIslandRules.Id(npcId) ||
                !ExplorationIslandRules.Id(commandId) || !ExplorationIslandRules.Position(baseX,baseY,baseZ) ||
                !ExplorationIslandRules.Tick(startWorldTicks))throw new ArgumentException("Invalid exploration identity/base/clock");
            Options=options;WorldUid=worldUid;NpcId=npcId;Commander=commander;CommandId=commandId;
            // The companion starts on the base, and the clock, start and last-position ticks all
            // begin at the same tick.
            BaseX=X=baseX;BaseY=Y=baseY;BaseZ=Z=baseZ;StartTicks=ClockTicks=LastPositionTicks=startWorldTicks;
            // Disabled options give a state that every later call rejects or ignores.
            Phase=options.Enabled?ExplorationIslandPhase.Active:ExplorationIslandPhase.Disabled;
        }
        public ExplorationIslandOptions Options{get;private set;}
        public long WorldUid{get;private set;}
        public string NpcId{get;private set;}
        public long Commander{get;private set;}
        public string CommandId{get;private set;}
        public double BaseX{get;private set;}
        public double BaseY{get;private set;}
        public double BaseZ{get;private set;}
        public long StartTicks{get;private set;}
        public long ClockTicks{get;internal set;}
        public long LastPositionTicks{get;internal set;}
        public long Revision{get;internal set;}
        public long PositionPasses{get;internal set;}
        public long AdmittedCells{get;internal set;}public long RejectedCells{get;internal set;}public long EvictedCells{get;internal set;}
        public long OmittedFindings{get;internal set;}
        public double ElapsedSeconds{get;internal set;}public double DistanceMeters{get;internal set;}
        public double X{get;internal set;}public double Y{get;internal set;}public double Z{get;internal set;}
        public ExplorationIslandPhase Phase{get;internal set;}public ExplorationIslandReason Reason{get;internal set;}
        public bool NeedsRevalidation{get;internal set;}
        public bool HaveTarget{get;internal set;}public ExplorationCell Target{get;internal set;}
        public long TargetIssuedTicks{get;internal set;}
        public bool IsSkippedCell(ExplorationCell cell){return Skipped.Contains(cell);}
        public int SkippedCount{get{return Skipped.Count;}}
        public int CellCount{get{return Cells.Count;}}public int VisitedCount{get{return Visited.Count;}}
        public int FindingCount{get{return Found.Count;}}
        /// <summary>
        /// Each of these three properties builds a newly sorted array on every read, so repeated
        /// reads in a loop repeat the sort.
        /// </summary>
        public IReadOnlyList<ExplorationCellFact> CellFacts{get{return Cells.OrderBy(p=>p.Key).Select(p=>p.Value).ToArray();}}
        public IReadOnlyList<ExplorationCell> VisitedCells{get{return Visited.OrderBy(p=>p).ToArray();}}
        public IReadOnlyList<ExplorationFinding> Findings{get{return Found.OrderBy(p=>p.Key).Select(p=>p.Value).ToArray();}}
        /// <summary>
        /// Returns false and counts a rejection for invalid, out-of-order, non-revalidating or
        /// post-stop facts. An identical same-tick duplicate returns true without counting an
        /// admission or bumping Revision.
        /// </summary>
        public bool AdmitCell(ExplorationCellFact fact,long nowTicks)
        {
            // During revalidation a fact must be measured exactly at nowTicks and after the floor,
            // so older cached measurements cannot restore trust.
            if(!ValidFact(fact,nowTicks)||nowTicks<ClockTicks||
                (NeedsRevalidation&&(fact.ObservedTicks<=RevalidationFloorTicks||fact.ObservedTicks!=nowTicks))||
                Phase==ExplorationIslandPhase.Disabled||Phase==ExplorationIslandPhase.Stopped){RejectedCells=ExplorationIslandRules.Add(RejectedCells);return false;}
            ExplorationCellFact old;
            if(Cells.TryGetValue(fact.Cell,out old)){
                // A differing fact for the same tick is a conflict, and the first one wins.
                if(fact.ObservedTicks<old.ObservedTicks||(fact.ObservedTicks==old.ObservedTicks&&!Same(fact,old))){RejectedCells=ExplorationIslandRules.Add(RejectedCells);return false;}
                if(fact.ObservedTicks==old.ObservedTicks){
                    ClockTicks=nowTicks;
                    if(fact.Loaded)CurrentLoaded.Add(fact.Cell);else CurrentLoaded.Remove(fact.Cell);
                    return true;
                }
            }else if(Cells.Count>=512){
                ExplorationCellFact selected=default(ExplorationCellFact);bool any=false;
                foreach(ExplorationCellFact candidate in Cells.Values)
                    if(!any||candidate.ObservedTicks<selected.ObservedTicks||
                        (candidate.ObservedTicks==selected.ObservedTicks&&candidate.Cell.CompareTo(selected.Cell)<0)){selected=candidate;any=true;}
                if(fact.ObservedTicks<selected.ObservedTicks||
                    (fact.ObservedTicks==selected.ObservedTicks&&fact.Cell.CompareTo(selected.Cell)<=0)){
                    RejectedCells=ExplorationIslandRules.Add(RejectedCells);return false;}
                Cells.Remove(selected.Cell);CurrentLoaded.Remove(selected.Cell);
                EvictedCells=ExplorationIslandRules.Add(EvictedCells);
                // Evicting the target cell clears HaveTarget, so Observe issues a fresh target
                // instead of waiting for a cell it can no longer measure.
                if(HaveTarget&&Target.Equals(selected.Cell))HaveTarget=false;
            }
            Cells[fact.Cell]=fact;ClockTicks=nowTicks;
            if(fact.Loaded)CurrentLoaded.Add(fact.Cell);else CurrentLoaded.Remove(fact.Cell);
            AdmittedCells=ExplorationIslandRules.Add(AdmittedCells);
            Revision=ExplorationIslandRules.Add(Revision);return true;
        }
        /// <summary>
        /// The fact must belong to this world, be stamped between StartTicks and nowTicks, have a
        /// valid centre position and a slope of 0..90, and lie within MaxRadius of the base
        /// horizontally.
        /// </summary>
        internal bool ValidFact(ExplorationCellFact fact,long nowTicks)
        {
            double x=CenterX(fact.Cell),z=CenterZ(fact.Cell);
            return fact.WorldUid==WorldUid && ExplorationIslandRules.Tick(nowTicks)&&
                ExplorationIslandRules.Tick(fact.ObservedTicks)&&fact.ObservedTicks>=StartTicks&&
                fact.ObservedTicks<=nowTicks&&ExplorationIslandRules.Position(x,fact.Height,z)&&
                ExplorationIslandRules.Range(fact.SlopeDegrees,0,90)&&ExplorationIslandRules.Distance(x,0,z,BaseX,0,BaseZ)<=Options.MaxRadius;
        }
        /// <summary>
        /// Field-by-field equality, used only to tell an idempotent same-tick resend from a
        /// conflicting one.
        /// </summary>
        static bool Same(ExplorationCellFact a,ExplorationCellFact b)
        {
            return a.WorldUid==b.WorldUid && a.Cell.Equals(b.Cell) && a.ObservedTicks==b.ObservedTicks && a.Height==b.Height &&
                a.SlopeDegrees==b.SlopeDegrees && a.Loaded==b.Loaded && a.Water==b.Water && a.Danger==b.Danger && a.ObservedBiome==b.ObservedBiome;
        }
        /// <summary>
        /// Cell index times size, offset by half a cell. For example, with CellMeters 8, cell X -1
        /// gives (-0.5) * 8 = -4.
        /// </summary>
        internal double CenterX(ExplorationCell cell){return (cell.X+0.5)*Options.CellMeters;}
        internal double CenterZ(ExplorationCell cell){return (cell.Z+0.5)*Options.CellMeters;}
        internal bool Identity(long world,string npc,long commander,string command)
        {return world==WorldUid&&npc==NpcId&&commander==Commander&&command==CommandId;}
        public bool ConfirmFinding(Altarex.Valheim.LivingCompanion.Core.Places.ObservedPlaceBook book,
            ExplorationFindingReceipt receipt)
        {
            // A receipt must match this exploration's identity and be loaded and visible. It must
            // also be stamped exactly at the last accepted position tick, so a finding cannot be
            // credited from a position Observe never took.
            if(Phase==ExplorationIslandPhase.Disabled||Phase==ExplorationIslandPhase.Stopped||NeedsRevalidation||book==null||
                book.WorldUid!=WorldUid||!Identity(receipt.WorldUid,receipt.NpcId,receipt.Commander,
                receipt.CommandId)||!receipt.Loaded||!receipt.Visible||receipt.ObservedTicks!=LastPositionTicks||
                receipt.ObservedTicks<=StartTicks)return false;
            var place=book.Find(receipt.PlaceId);
            // The place must be valid, observed by the NPC, not Gone, and of confidence at least
            // 75, and seen at the receipt's tick. It must be within perception range of the
            // current 3D position, and within MaxRadius of the base horizontally.
            if(place==null||!place.Valid||
                place.Source!=Altarex.Valheim.LivingCompanion.Core.Places.ObservedPlaceSource.ObservedByNpc||
                place.Condition==Altarex.Valheim.LivingCompanion.Core.Places.ObservedPlaceCondition.Gone||
                place.Confidence<75||place.LastObservedTicks!=receipt.ObservedTicks||
                ExplorationIslandRules.Distance(X,Y,Z,place.X,place.Y,place.Z)>Options.PerceptionMeters||
                ExplorationIslandRules.Distance(BaseX,0,BaseZ,place.X,0,place.Z)>Options.MaxRadius)return false;
            ExplorationFinding old;
            // Re-confirming a place replaces its finding only with a strictly newer observation.
            if(Found.TryGetValue(place.Id,out old)&&old.ObservedTicks>=place.LastObservedTicks)return false;
            // New places beyond 128 are counted in OmittedFindings rather than stored. Updates to
            // known places are still allowed.
            if(!Found.ContainsKey(place.Id)&&Found.Count>=128){
                OmittedFindings=ExplorationIslandRules.Add(OmittedFindings);return false;}
            // The last argument is true when the place was first observed after this exploration
            // started.
            Found[place.Id]=new ExplorationFinding(place.Id,place.Kind,place.Detail,place.X,place.Y,place.Z,
                place.LastObservedTicks,place.FirstObservedTicks>StartTicks);
            Revision=ExplorationIslandRules.Add(Revision);return true;
        }
        public void Stop(ExplorationIslandReason reason=ExplorationIslandReason.Cancelled)
        {
            // A finished or disabled exploration ignores the call before the reason is validated,
            // so a bad reason only throws while the exploration is still running.
            if(Phase==ExplorationIslandPhase.Disabled||Phase==ExplorationIslandPhase.Stopped)return;
            if(reason!=ExplorationIslandReason.Cancelled&&reason!=ExplorationIslandReason.NewCommand&&
                reason!=ExplorationIslandReason.BaseChanged)throw new ArgumentException("Invalid explicit stop");
            Phase=ExplorationIslandPhase.Stopped;Reason=reason;HaveTarget=false;
            Revision=ExplorationIslandRules.Add(Revision);
        }
        public bool Resume(ExplorationObservation observation,ObservedPlaceBook book=null)
        {
            // Allowed from Paused, or from a state awaiting revalidation. The new position must be
            // safe, uninterrupted and within the same limits Observe enforces.
            if((Phase!=ExplorationIslandPhase.Paused&&!NeedsRevalidation)||Phase==ExplorationIslandPhase.Disabled||
                Phase==ExplorationIslandPhase.Stopped||!ValidObservation(observation)||observation.NowTicks<ClockTicks||
                (observation.NowTicks==LastPositionTicks&&(observation.X!=X||observation.Y!=Y||observation.Z!=Z))||
                ExplorationIslandPlanner.Interruption(observation)!=ExplorationIslandReason.None||
                !ExplorationIslandPlanner.Safe(this,ExplorationCell.At(observation.X,observation.Z,Options.CellMeters),
                observation.NowTicks,book)||ElapsedSeconds>=Options.MaxSeconds-Options.ReturnReserveSeconds||
                DistanceMeters>=Options.MaxDistance||Visited.Count>=512)return false;
            // The jump from the last known position counts against the distance budget, and a jump
            // larger than the remaining distance refuses the resume. Elapsed time is not added
            // here.
            double span=ExplorationIslandRules.Distance(X,Y,Z,observation.X,observation.Y,observation.Z);
            if(span>Options.MaxDistance-DistanceMeters)return false;
            DistanceMeters+=span;X=observation.X;Y=observation.Y;Z=observation.Z;
            // Clearing NeedsRevalidation and HaveTarget means the next Observe plans from scratch
            // at the resumed position.
            ClockTicks=LastPositionTicks=observation.NowTicks;Phase=ExplorationIslandPhase.Active;Reason=ExplorationIslandReason.None;NeedsRevalidation=false;
            HaveTarget=false;Revision=ExplorationIslandRules.Add(Revision);return true;
        }
        internal bool ValidObservation(ExplorationObservation o)
        {
            // The position must be confirmed, for this exploration's identity, not earlier than
            // the last accepted position, and within MaxRadius of the base horizontally.
            return Identity(o.WorldUid,o.NpcId,o.Commander,o.CommandId) && o.PositionConfirmed &&
                ExplorationIslandRules.Tick(o.NowTicks) && o.NowTicks>=LastPositionTicks &&
                ExplorationIslandRules.Position(o.X,o.Y,o.Z) && ExplorationIslandRules.Distance(o.X,0,o.Z,BaseX,0,BaseZ)<=Options.MaxRadius;
        }
    }
}
