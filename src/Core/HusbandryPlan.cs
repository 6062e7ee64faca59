/*
 * Declares the husbandry phases, action kinds, end causes and job kinds, all byte-backed with a
 * zero member.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HusbandryPhase : byte
    {
        Fetch = 0,
        Approach = 1,
        Drop = 2,
        Retreat = 3,
        Watch = 4,
        Strike = 5,
        Ended = 6,
    }

    /// <summary>
    /// Strike is 5 both here and in HusbandryPhase, but other names do not line up: FetchFood is 4
    /// here while Fetch is 0 there.
    /// </summary>
    public enum HusbandryActionKind : byte
    {
        None = 0,
        Walk = 1,
        Face = 2,
        DropFood = 3,
        FetchFood = 4,
        Strike = 5,
        Hold = 6,
        End = 7,
    }

    public enum HusbandryEnd : byte
    {
        None = 0,
        Tamed = 1,
        Fed = 2,
        Butchered = 3,
        LostTarget = 4,
        NoFood = 5,
        Timeout = 6,
        NotEating = 7,
        Cancelled = 8,
        NoKnife = 9,
        TooFar = 10,
    }

    public enum HusbandryJobKind : byte
    {
        None = 0,
        Tame = 1,
        Feed = 2,
        Butcher = 3,
    }
}
