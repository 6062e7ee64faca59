/*
 * Declares the outcomes of giving an item: a reason code, a status whose zero is Refused, and a
 * separate handover refusal list. All three are int-backed, and GiveReason and HandoverRefusal
 * both name QuestItem, at different values (6 and 1).
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum GiveReason
    {
        None = 0,
        Busy = 1,
        QuoteStale = 2,
        OutOfReach = 3,
        ActionBusy = 4,
        AmountInvalid = 5,
        QuestItem = 6,
        EquippedWholeStack = 7,
        InvalidItem = 8,
        NpcWeight = 9,
        NpcNoRoom = 10,
        SavedMismatch = 11,
        TrialFailed = 12,
        ChangedDuringCheck = 13,
        EvidenceUnavailable = 14,
        LiveEndpointsDiffer = 15,
        NpcSaveNotAcknowledged = 16,
        CallbackChangedGameplay = 17,
        RecipientFull = 18,
        WeightExceeded = 19,
        NotEnoughRoom = 20,
    }

    public enum GiveStatus
    {
        Refused = 0,
        Done = 1,
        RolledBack = 2,
        Held = 3,
        RollbackUncertain = 4,
    }

    public enum HandoverRefusal
    {
        None = 0,
        QuestItem = 1,
        EquippedInFight = 2,
        NeededForTask = 3,
        EquippedGear = 4,
        FoodReserve = 5,
    }
}
