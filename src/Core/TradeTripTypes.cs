/*
 * Holds the mutable data of a trade trip: the durable record with its chest takes and trade lines,
 * the origin facts read at acceptance, and the movement instruction for each tick.
 * TradeTripRules.Accept fills the origin-based fields and the lines, and leaves the progress
 * fields (Index, Spent, Earned, Attempts, the Done values, RequestId) at their defaults. Active
 * and Open classify the record's phase, and Current picks the line at Index.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One item taken from a chest before a trip leaves.</summary>
    public sealed class TradeTripTake
    {
        public string Item = "";
        public int Need;
        /// <summary>
        /// Accept leaves Attempts at 0 and Started false.
        /// </summary>
        public int Attempts;
        public bool Started;
    }

    /// <summary>One sell or buy line of a trip, in execution order.</summary>
    public sealed class TradeTripLine
    {
        public TradeAction Action;
        public string Item = "";
        /// <summary>
        /// For a sell line Amount and Units are equal. For the buy line Amount is packs and Units
        /// is packs times the stack size, clamped to 1000.
        /// </summary>
        public int Amount;
        public int Units;
        public int Coins;
        /// <summary>
        /// Accept leaves this empty.
        /// </summary>
        public string RequestId = "";
        public int Attempts;
        public int DoneUnits;
        public int DoneCoins;
        public bool Done;
    }

    /// <summary>The durable order. `Current` is the line being changed right now.</summary>
    public sealed class TradeTripRecord
    {
        public string Id = "";
        public long World;
        public string Npc = "";
        public long Author;
        public long AcceptedUtcTicks;
        public string Trader = "";
        public string Camp = "";
        public string Item = "";
        public int Units;
        public int Price;
        public int PackCoins;
        public List<TradeTripTake> Takes = new List<TradeTripTake>();
        public List<TradeTripLine> Lines = new List<TradeTripLine>();
        /// <summary>
        /// Defaults to 0, so Current starts at the first line.
        /// </summary>
        public int Index;
        public int Spent;
        public int Earned;
        public float CampX;
        public float CampY;
        public float CampZ;
        public float HomeX;
        public float HomeY;
        public float HomeZ;
        public TradeTripPhase Phase;
        public TradeTripPhase Resume;
        public double LookSince = -1.0;
        public TradeTripStop Stop;
        public long Revision = -1;
        public string Detail = "";
        public string StatusLine = "";

        /// <summary>
        /// Counts only the four working phases. Paused is excluded here, and Open adds it.
        /// </summary>
        public bool Active
        {
            get
            {
                return Phase == TradeTripPhase.TakeFromChest || Phase == TradeTripPhase.WalkOut
                    || Phase == TradeTripPhase.Deal || Phase == TradeTripPhase.WalkHome;
            }
        }

        public bool Open
        {
            get { return Active || Phase == TradeTripPhase.Paused; }
        }

        /// <summary>
        /// Null whenever Index is outside the list, for example once it equals Lines.Count after
        /// the last line.
        /// </summary>
        public TradeTripLine Current
        {
            get { return Index >= 0 && Index < Lines.Count ? Lines[Index] : null; }
        }
    }

    /// <summary>Facts read once when the trip is accepted.</summary>
    public sealed class TradeTripOrigin
    {
        public string Id = "";
        public long World;
        public string Npc = "";
        public long Author;
        public long AcceptedUtcTicks;
        public bool CampKnown;
        public float CampX;
        public float CampY;
        public float CampZ;
        public float HomeX;
        public float HomeY;
        public float HomeZ;
        public bool TradeAllowed;
        public int BudgetLeft;
        public int CoinLimit;
        /// <summary>
        /// The default reports 0 for every item, so Accept then adds a take for every sold item.
        /// </summary>
        public System.Func<string, int> InPack = _ => 0;
    }

    /// <summary>How to move, to where, and what to say.</summary>
    public sealed class TradeTripTick
    {
        public TradeTripMove Move;
        public float X;
        public float Y;
        public float Z;
        public bool Run;
        /// <summary>
        /// Defaults to 4 metres.
        /// </summary>
        public float Stop = 4f;
        public string Status = "";
        public string Say = "";
        /// <summary>
        /// True only for Hold and Walk moves.
        /// </summary>
        public bool Owns { get { return Move == TradeTripMove.Hold || Move == TradeTripMove.Walk; } }
    }

}
