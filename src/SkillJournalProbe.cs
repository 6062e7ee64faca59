namespace Altarex.Valheim.LivingCompanion;

// Persists a companion's skill table change on request.
public static class SkillJournalProbe
{
    // Persist the skill table change for a companion body. Returns true when it was written;
    // note carries the rejection reason when it returns false.
    public static bool PersistStockChange(CompanionHumanoid body, out string note)
    {
        note = "";
        // A null body and a body without skill progress both end here with the same note.
        var skills = body == null ? null : body.SkillProgress;
        if (skills == null)
        {
            note = "no skill journal on the body";
            return false;
        }

        var ok = skills.PersistTableChange();
        // note is emptied on success, so it carries text only when false is returned.
        note = ok ? "" : skills.LastReason;
        return ok;
    }
}
