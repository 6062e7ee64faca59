namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// C-Soul b1: чистый выбор того, к чему напарник возвращается после смерти:
    /// к роли, к докладу о прерванном поручении или к продолжению цели.
    /// </summary>
    public static class SoulGoalRules
    {
        /// <summary>Режим роли: стоять на посту.</summary>
        public const int StayMode = 1;

        /// <summary>Режим роли: охранять якорь.</summary>
        public const int GuardMode = 2;

        /// <summary>Режимы роли: 0, 1 и 2.</summary>
        public static bool IsRoleMode(int mode)
        {
            // Same 0..2 range the restore plan accepts for lc_role_mode.
            return mode >= 0 && mode <= 2;
        }

        /// <summary>Режимы поручений, о прерывании которых напарник докладывает.</summary>
        public static bool IsErrandMode(int mode)
        {
            // Errand modes do not overlap role modes 0..2. Modes 4, 5 and anything above 10 fall
            // through to Nothing in Advice.
            switch (mode)
            {
                case 3:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Поручения, данные игроком: продолжение цели их не перехватывает.</summary>
        public static bool IsPlayerOrderMode(int mode)
        {
            // Both player-order modes are also errand modes, so they end as ReportOnly even while
            // a campaign is open.
            return mode == 3 || mode == 10;
        }

        /// <summary>Что делать с прерванной целью после смерти.</summary>
        public static GoalResume Advice(int goalMode, bool campaignOpen)
        {
            // An open campaign is checked first and overrides role return too. Example: mode 1
            // with a campaign open gives Campaign, mode 3 gives ReportOnly, and mode 4 with none
            // open gives Nothing.
            if (campaignOpen && !IsPlayerOrderMode(goalMode)) return GoalResume.Campaign;
            if (IsRoleMode(goalMode)) return GoalResume.RoleReturn;
            if (IsErrandMode(goalMode)) return GoalResume.ReportOnly;
            return GoalResume.Nothing;
        }

        /// <summary>Как вернуться к посту после восстановления.</summary>
        public enum PostWalkKind : byte
        {
            /// <summary>Идти к посту не нужно.</summary>
            None = 0,
            /// <summary>Вернуться к якорю охраны.</summary>
            GuardAnchor = 1,
            /// <summary>Дойти до поста и стоять.</summary>
            StayWalk = 2,
        }

        /// <summary>Ближе этого расстояния к посту идти не нужно, м.</summary>
        public const float PostWalkMinMeters = 3f;

        /// <summary>Дальше этого расстояния к посту напарник сам не идёт, м.</summary>
        public const float PostWalkMaxMeters = 120f;

        /// <summary>Срок ходьбы к посту в режиме стояния, с.</summary>
        public const float StayWalkSeconds = 120f;

        /// <summary>
        /// Нужно ли идти к посту: только при роли с загруженным постом, без записанного поручения
        /// и на расстоянии между PostWalkMinMeters и PostWalkMaxMeters.
        /// </summary>
        public static SoulGoalRules.PostWalkKind PostWalk(bool hasRole, bool hasPost, bool missionRecorded,
            float distanceToPost, bool postLoaded, int mode)
        {
            if (!hasRole || !hasPost || missionRecorded || !postLoaded)
                return SoulGoalRules.PostWalkKind.None;
            // NaN is tested on its own because it fails both comparisons and would pass the range
            // check. The bounds are inclusive: exactly 3 m or 120 m still walks.
            if (float.IsNaN(distanceToPost) || distanceToPost < PostWalkMinMeters || distanceToPost > PostWalkMaxMeters)
                return SoulGoalRules.PostWalkKind.None;
            if (mode == GuardMode) return SoulGoalRules.PostWalkKind.GuardAnchor;
            if (mode == StayMode) return SoulGoalRules.PostWalkKind.StayWalk;
            // Mode 0 is a role mode but never leads to a walk.
            return SoulGoalRules.PostWalkKind.None;
        }
    }
}
