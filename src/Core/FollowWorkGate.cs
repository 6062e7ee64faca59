/*
 * Decides whether side work during follow must pause and explains why. PauseReason returns the
 * text of the first applicable reason in a fixed priority, or null when nothing blocks. Status
 * wraps that reason in a sentence saying escort and the saved order go on. The localized lines
 * live in FollowWorkTexts.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Globalization;

public static class FollowWorkGate
{
    public static string PauseReason(FollowWorkFacts f)
    {
        // Order is priority: a visible threat is reported even when recovery, unloading or a retry
        // timer would also apply.
        if(f.VisibleThreat) return CoreText.Text(FollowWorkTexts.Threat);
        if(f.PerceptionLimited) return CoreText.Text(FollowWorkTexts.Perception);
        if(f.JournalLocked) return CoreText.Text(FollowWorkTexts.JournalLocked);
        if(f.RequiresRecovery) return CoreText.Text(FollowWorkTexts.Recovery);
        // A non-empty reason supplied by the caller replaces the generic unsafe text.
        if(f.UnsafeEnvironment)
            return string.IsNullOrEmpty(f.UnsafeReason)?CoreText.Text(FollowWorkTexts.Unsafe):f.UnsafeReason;
        if(f.RequiresUnloading) return CoreText.Text(FollowWorkTexts.Unloading);
        if(f.ConversationOpen) return CoreText.Text(FollowWorkTexts.ConversationOpen);
        // The positive test also rejects NaN and zero, so an elapsed or unknown timer does not
        // block.
        if(!float.IsNaN(f.RetrySecondsRemaining) && f.RetrySecondsRemaining>0f)
        {
            // Rounded up and capped at one hour: 2.1 s shows as 3, and 5000 s or infinity shows as
            // 3600. The number is formatted with invariant culture.
            var seconds=(int)Math.Ceiling(Math.Min(f.RetrySecondsRemaining,3600f));
            return CoreText.Format(FollowWorkTexts.Retry,seconds.ToString(CultureInfo.InvariantCulture));
        }
        // Null tells the caller that side work may proceed.
        return null;
    }
    public static string Status(string reason){return CoreText.Format(FollowWorkTexts.Status,reason);}
    /// <summary>
    /// Only a companion that is not under a follow command is halted by overload. A following one
    /// keeps moving, which fits the Status text saying escort continues.
    /// </summary>
    public static bool OverloadHaltsCompanion(bool commandedFollow){return !commandedFollow;}
}

public static class FollowWorkTexts
{
    public static readonly CoreLine Threat=new CoreLine("core.followwork.threat","рядом видимая угроза","a visible threat nearby");
    public static readonly CoreLine Perception=new CoreLine("core.followwork.perception",
        "обзор перегружен, опасность не оценена полностью","my view is overloaded, the danger is not fully assessed");
    public static readonly CoreLine JournalLocked=new CoreLine("core.followwork.journal",
        "журнал имущества ждёт сверки","the item journal is waiting for reconciliation");
    public static readonly CoreLine Recovery=new CoreLine("core.followwork.recovery",
        "здоровье или выносливость требуют восстановления","health or stamina need to recover");
    public static readonly CoreLine Unsafe=new CoreLine("core.followwork.unsafe","среда опасна","the environment is dangerous");
    public static readonly CoreLine Unloading=new CoreLine("core.followwork.unloading",
        "перегруз: сначала нужно разгрузить инвентарь","overloaded: I need to unload my inventory first");
    public static readonly CoreLine ConversationOpen=new CoreLine("core.followwork.conversation","открыт разговор","a conversation is open");
    public static readonly CoreLine Retry=new CoreLine("core.followwork.retry",
        "недавний подход прерван, повторю через {0} с","the last approach was interrupted, I will retry in {0} s");
    public static readonly CoreLine Status=new CoreLine("core.followwork.status",
        "Попутная работа приостановлена: {0}; сопровождение и сохранённое поручение продолжаются",
        "Side work is paused: {0}; escorting and the saved order continue");
    /// <summary>
    /// Static field initializers run in textual order, so this stays after every CoreLine it may
    /// gather. Placed earlier, those fields would still be null when Collect runs.
    /// </summary>
    public static readonly CoreLine[] All=CoreText.Collect(typeof(FollowWorkTexts));
}
