/*
 * Decides whether a follow-mode gathering order may start or resume, from a confirmed command
 * nonce and the fields of a saved order. TryResolve yields a task token and a count to keep. It
 * gives a fresh token equal to the nonce when nothing is saved, or the saved token and count when
 * the saved order is a valid follow corridor. CanRenew reports when a saved corridor order holding
 * exactly 20 items may be replaced by a new command with a different nonce.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class ForagingFollowTaskAdmission
    {
        public static bool TryResolve(
            int schema,
            long savedToken,
            int scope,
            int collected,
            bool hasAnchor,
            float x,
            float y,
            float z,
            long acceptedNonce,
            bool resumeExisting,
            out long token,
            out int retainedCollected,
            out bool created,
            out string reason,
            bool convertFixedArea = false)
        {
            // Outputs start at failure values with the Invalid reason, so a non-positive nonce, a
            // negative saved token and every early return below report Invalid unless another
            // reason is set.
            token = 0L; retainedCollected = 0; created = false;
            reason = CoreText.Text(ForagingFollowTaskTexts.Invalid);
            if (acceptedNonce <= 0L || savedToken < 0L) return false;
            // A saved token of zero means no saved order. Example: nonce 42 with resumeExisting
            // false gives token 42, created true and an empty reason.
            if (savedToken == 0L)
            {
                if (resumeExisting)
                {
                    reason = CoreText.Text(ForagingFollowTaskTexts.NothingSaved);
                    return false;
                }
                token = acceptedNonce;
                created = true;
                reason = "";
                return true;
            }
            // The schema must be the corridor value 1, collected must be 0 to 20, an anchor must
            // be present and all coordinates must be finite; any miss returns the Invalid reason.
            if (schema != ForagingFollowScope.FollowCorridor || collected < 0 || collected > 20 || !hasAnchor ||
                !Finite(x) || !Finite(y) || !Finite(z) || !ForagingFollowScope.ValidScope(scope)) return false;
            // A valid saved fixed-area order (scope 0) is kept unless convertFixedArea is true, so
            // its progress is not overwritten.
            if (scope != ForagingFollowScope.FollowCorridor && !convertFixedArea)
            {
                reason = CoreText.Text(ForagingFollowTaskTexts.FixedAreaKept);
                return false;
            }
            token = savedToken;
            retainedCollected = collected;
            reason = "";
            return true;
        }

        private static bool Finite(float value)
        {
            return !Single.IsNaN(value) && !Single.IsInfinity(value);
        }

        /// <summary>
        /// Новая команда после полностью выполненного сбора при сопровождении может перезапустить поручение.
        /// </summary>
        public static bool CanRenew(
            int schema,
            long savedToken,
            int scope,
            int collected,
            bool hasAnchor,
            float x,
            float y,
            float z,
            long acceptedNonce)
        {
            // Example: saved token 7, nonce 9, corridor schema and scope, collected 20, and an
            // anchor at a finite position give true. Nonce 7 or collected 19 gives false.
            return acceptedNonce > 0L &&
                savedToken > 0L &&
                acceptedNonce != savedToken &&
                schema == ForagingFollowScope.FollowCorridor &&
                scope == ForagingFollowScope.FollowCorridor &&
                collected == 20 &&
                hasAnchor &&
                Finite(x) && Finite(y) && Finite(z);
        }
    }

    public static class ForagingFollowTaskTexts
    {
        public static readonly CoreLine Invalid = new CoreLine("core.foragefollow.invalid", "Сбор не начат: подтверждённая команда или сохранённое поручение некорректны", "Gathering was not started: the confirmed command or the saved order is invalid");
        public static readonly CoreLine NothingSaved = new CoreLine("core.foragefollow.nothingsaved", "Нет сохранённого сбора при сопровождении", "There is no saved gathering to resume while escorting");
        public static readonly CoreLine FixedAreaKept = new CoreLine("core.foragefollow.fixedareakept", "Сохранён сбор заданной области; его прогресс не заменяется новым сбором при сопровождении", "A gathering of a fixed area is saved; its progress is not replaced by a new gathering while escorting");

        public static readonly CoreLine[] All = CoreText.Collect(typeof(ForagingFollowTaskTexts));
    }
}
