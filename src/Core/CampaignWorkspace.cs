/*
 * Data shapes shared by the campaign runner. CampaignState is the mutable heart: plan, current
 * phase index, status, counters and blackboard, with derived properties for open or terminal
 * status and progress. Clear returns it to Idle. CampaignOrderPacket encodes an order as a
 * pipe-separated string and decodes it with strict validation. Events, asks and resolutions carry
 * results outward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Événement de campagne ; urgent pour une demande d'aide, une mort ou un échec.
    public sealed class CampaignEvent
    {
        public CampaignEventKind Kind;
        /// <summary>
        /// -1 means the event is tied to no phase.
        /// </summary>
        public int PhaseIndex = -1;
        public CampaignPhaseKind PhaseKind;
        public string Subject = "";
        public string Detail = "";
        public CampaignBlock Block;
        public CampaignPause Pause;
        // Progrès de l'activité courante.
        public int Done;
        public int Total;
        public double AtSeconds;
        public string Question = "";

        /// <summary>
        /// Help requests, deaths and failures are urgent; every other kind is not.
        /// </summary>
        public bool Urgent { get { return Kind == CampaignEventKind.NeedHelp || Kind == CampaignEventKind.Death || Kind == CampaignEventKind.Failed; } }
    }

    // Demande d'aide ou d'arbitrage.
    public sealed class CampaignAsk
    {
        public CampaignBlock Block;
        public CampaignPhaseKind PhaseKind;
        public string Subject = "";
        public string Item = "";
        public int Amount;
        public string Text = "";
        public string Code = "";
    }

    // État d'exécution d'une campagne : plan, phase courante, compteurs et tableau.
    public sealed class CampaignState
    {
        public CampaignPlan Plan;
        /// <summary>
        /// -1 before any phase starts. CurrentPhase returns null for any index outside the plan.
        /// </summary>
        public int Current = -1;
        public CampaignStatus Status;
        public CampaignPause Pause;
        public CampaignBlock Block;
        public string Signature = "";
        public CampaignAsk Ask;
        public readonly List<string> Banned = new List<string>();
        public readonly Dictionary<string, int> DeathsByPhase = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> BeginsByPhase = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> RegressionsByPhase = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly CampaignBlackboard Board = new CampaignBlackboard();
        public double Clock;
        public double ActiveSeconds;
        public double PhaseSeconds;
        public int Extensions;
        public int Replans;
        public int Deaths;
        public int Regressions;
        public int SafetyLevel;
        public int PrepareLoops;
        public int Epoch;
        public long StartedUtcTicks;
        public bool RoleReturned;

        /// <summary>
        /// Idle counts as neither open nor terminal.
        /// </summary>
        public bool Open { get { return Status == CampaignStatus.Proposed || Status == CampaignStatus.Running || Status == CampaignStatus.Paused || Status == CampaignStatus.Blocked || Status == CampaignStatus.NeedHelp; } }
        public bool Terminal { get { return Status == CampaignStatus.Done || Status == CampaignStatus.Cancelled || Status == CampaignStatus.Failed; } }
        public CampaignPhase CurrentPhase { get { return Plan == null || Current < 0 || Current >= Plan.Phases.Count ? null : Plan.Phases[Current]; } }
        /// <summary>
        /// ReturnToRole phases are excluded from both counts, so progress reflects campaign work
        /// only.
        /// </summary>
        public int TotalPhases { get { return Plan == null ? 0 : Plan.Phases.Count(p => p.Kind != CampaignPhaseKind.ReturnToRole); } }
        public int DonePhases { get { return Plan == null ? 0 : Plan.Phases.Count(p => p.Kind != CampaignPhaseKind.ReturnToRole && p.IsTerminal); } }

        public void Clear()
        {
            // Sets Status to Idle. The readonly collections and the board are cleared in place, so
            // references held elsewhere see them empty.
            Plan = null; Status = CampaignStatus.Idle; Pause = CampaignPause.None; Block = CampaignBlock.None;
            Ask = null; Current = -1;
            Clock = 0; ActiveSeconds = 0; PhaseSeconds = 0; Extensions = 0; Replans = 0;
            Deaths = 0; Regressions = 0;
            SafetyLevel = 0; PrepareLoops = 0; Epoch = 0; Signature = "";
            Banned.Clear();
            DeathsByPhase.Clear();
            BeginsByPhase.Clear();
            RegressionsByPhase.Clear();
            Board.Clear(); StartedUtcTicks = 0; RoleReturned = false;
        }
    }

    // Ordre empaqueté : verbe|soi|niveau|texte ; le montant voyage à part.
    public sealed class CampaignOrderPacket
    {
        public CampaignVerb Verb;
        public bool ForSelf;
        public int Level;
        public int Amount = 1;
        public const int MaximumText = 80;
        public string Text = "";

        public static string Pack(CampaignVerb verb, bool forSelf, int level, string text)
        {
            // Pack does no validation, and the amount is not included. For example, verb 3,
            // forSelf true, level 2 and "iron" give "3|1|2|iron".
            return ((int)verb).ToString(CultureInfo.InvariantCulture) + "|" + (forSelf ? "1" : "0") + "|" + level.ToString(CultureInfo.InvariantCulture) + "|" + text;
        }

        // Un montant parlé nul vaut un.
        public static bool TryUnpackSpoken(string resource, int spokenAmount, out CampaignOrderPacket packet)
        {
            // Zero becomes one; a negative amount passes through and fails validation.
            return TryUnpack(resource, spokenAmount == 0 ? 1 : spokenAmount, out packet);
        }

        public static bool TryUnpack(string resource, int amount, out CampaignOrderPacket packet)
        {
            packet = null;
            if (string.IsNullOrEmpty(resource)) return false;
            // Splitting into at most four parts keeps any pipes inside the text within the last
            // part.
            string[] parts = resource.Split(new[] { '|' }, 4);
            // The verb must be a single digit from 0 to 7, and the self flag must be exactly 0 or
            // 1.
            if (parts.Length != 4 || parts[0].Length != 1 || parts[0][0] < '0' || parts[0][0] > '7'
                || parts[1].Length != 1 || (parts[1][0] != '0' && parts[1][0] != '1')) return false;
            // NumberStyles.None rejects signs and spaces; the level must be 0..16.
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int level)
                || level < 0 || level > 16) return false;
            string text = parts[3].Trim();
            // Trimmed text must be 1 to 80 characters, and the amount must be 1..100000.
            if (text.Length == 0 || text.Length > MaximumText || amount < 1 || amount > 100000) return false;
            foreach (char ch in text) if (char.IsControl(ch)) return false;   // caractères de contrôle rejetés
            // The verb digit is turned into the enum by subtracting '0'.
            packet = new CampaignOrderPacket { Verb = (CampaignVerb)(parts[0][0] - '0'), ForSelf = parts[1][0] == '1', Level = level, Amount = amount, Text = text };
            return true;
        }
    }

    // Résultat de la résolution d'une cible : unique, ou options à choisir.
    public sealed class CampaignResolution
    {
        public CampaignResolveStatus Status;
        public CampaignKind Kind;

        public bool Unique { get { return Status == CampaignResolveStatus.Unique; } }
        public CampaignOrderPacket Packet = new CampaignOrderPacket();
        public List<CampaignTarget> Targets = new List<CampaignTarget>();
        public string Display = "";
        public List<CampaignNameEntry> Options = new List<CampaignNameEntry>();
    }
}
