using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// C-Soul b1: чистая часть возвращения души в новое тело — какие записи прежнего тела
    /// переносятся на новое и какие пропускаются.
    ///
    /// Класс не трогает ни мир, ни движок, поэтому проверяется без игры.
    /// </summary>
    public static class SoulRestoreRules
    {
        /// <summary>Ключи ручного характера атаки.</summary>
        public static readonly string[] MannerKeys =
        {
            "lc_attack_first",
            "lc_no_chase",
        };

        /// <summary>
        /// Проверка blob‑записи по её ключу. Возвращает false — запись пропускается и её ключ попадает в план.
        /// </summary>
        public delegate bool BlobCheck(string key, byte[] bytes);

        /// <summary>
        /// План восстановления: какие записи ложатся из души поверх нового тела и чего ложиться не будет.
        /// <paramref name="blobOk"/> вызывается только для записей blob‑вида; без него такие записи
        /// переносятся без проверки.
        /// </summary>
        public static SoulRestorePlan Plan(SoulRecord soul, BlobCheck blobOk)
        {
            // Usable is set to true only after both checks below pass, so each early return hands
            // back an unusable plan whose Reason says why.
            var plan = new SoulRestorePlan();
            // A null soul and one that fails Validate are treated alike: the validation message is
            // dropped and only the fixed reason is kept.
            if (soul == null || !soul.Validate(out _)) { plan.Reason = "invalid soul"; return plan; }

            var id = soul.Find("lc_id");
            // The stored id must exist, equal NpcId exactly and pass ValidId; any mismatch refuses
            // the whole restore instead of restoring the rest.
            if (id == null || id.Text != soul.NpcId || !SoulRecord.ValidId(id.Text))
            { plan.Reason = "no actor id"; return plan; }

            plan.Usable = true;
            // The id is written fresh from NpcId rather than copied from the found entry; the
            // check above makes the values equal. It is always the first write.
            plan.Writes.Add(SoulEntry.TextOf("lc_id", soul.NpcId));
            var name = soul.Find("lc_npc_name");
            // An empty or missing name is left out without a Skipped note.
            if (name != null && name.Text.Length > 0) plan.Writes.Add(name);

            // Режим: целое 0..2; иное значение даёт 1.
            var modeEntry = soul.Find("lc_mode");
            // Example: 2 stays 2; -1, 3 or a missing entry become 1. The mode is therefore always
            // written, even when the soul had none.
            int mode = modeEntry != null && modeEntry.Number >= 0 && modeEntry.Number <= 2
                ? (int)modeEntry.Number : 1;
            plan.Mode = mode;
            plan.Writes.Add(SoulEntry.Int("lc_mode", mode));

            // Роль: только при валидной схеме и режиме; иначе роль пропускается целиком с причиной.
            var schema = soul.Find("lc_role_schema");
            var roleMode = soul.Find("lc_role_mode");
            // Schema version must be exactly 1. Schema and role mode are written together; post
            // and anchor only as a pair and only when the post flag is true. A false flag or a
            // missing anchor drops the pair silently.
            bool roleSchemaOk = schema != null && schema.Number == 1;
            if (roleSchemaOk && roleMode != null && roleMode.Number >= 0 && roleMode.Number <= 2)
            {
                plan.Writes.Add(schema);
                plan.Writes.Add(roleMode);
                var post = soul.Find("lc_role_post");
                var anchor = soul.Find("lc_role_anchor");
                if (post != null && post.BoolValue && anchor != null)
                {
                    plan.Writes.Add(post);
                    plan.Writes.Add(anchor);
                }
            }
            else if (roleMode != null || schema != null)
            {
                // The role is noted as skipped only if some role entry existed; a soul with no
                // role entries gives no note.
                plan.Skipped.Add("role");
            }

            // These keys still depend on the schema restore flag, so an entry present in the soul
            // can be left out with no Skipped note.
            CopyIfPresent(soul, plan, "lc_attack_first");
            CopyIfPresent(soul, plan, "lc_no_chase");
            CopyIfPresent(soul, plan, "lc_stance");
            var hasHome = soul.Find("lc_has_home");
            var home = soul.Find("lc_home");
            // Home is restored only as a flag-and-position pair with the flag true; otherwise
            // neither is written and nothing is noted.
            if (hasHome != null && hasHome.BoolValue && home != null)
            {
                plan.Writes.Add(hasHome);
                plan.Writes.Add(home);
            }

            // Прочие настройки — по признаку переноса в схеме.
            CopyIfPresent(soul, plan, "lc_campaign_rights");
            CopyIfPresent(soul, plan, "lc_repair_perm");
            CopyIfPresent(soul, plan, "lc_reports_v1");
            CopyIfPresent(soul, plan, "lc_autoeat_v1");

            // Триплеты полномочий: автор и записи состояния — только от того же командира.
            Triple(soul, plan, "lc_routine_author",
                "lc_routine_schema", "lc_routine_perm", "rights.routine");
            Triple(soul, plan, "lc_basekeeping_author_v1",
                "lc_basekeeping_right_v1", null, "rights.basekeeping");
            Triple(soul, plan, "lc_aw_author",
                "lc_aw_schema", "lc_aw_flags", "rights.activeworld");

            // Blob entries come last, in SoulSchema.All order, not in the soul's order. A null
            // blobOk copies every blob found.
            foreach (var info in SoulSchema.All)
            {
                if (info.Kind != SoulEntryKind.Blob) continue;
                var entry = soul.Find(info.Key);
                if (entry == null) continue;
                if (blobOk != null && !blobOk(info.Key, entry.Bytes))
                {
                    // A rejected blob is noted by its raw key, unlike role and rights, which use
                    // labels.
                    plan.Skipped.Add(info.Key);
                    continue;
                }
                plan.Writes.Add(entry);
            }

            return plan;
        }

        /// <summary>
        /// Из готового плана восстановления — только записи ручного характера атаки, в порядке плана.
        /// Пустой список: ставить нечего.
        /// </summary>
        public static List<SoulEntry> MannerAfterInitialize(SoulRestorePlan plan)
        {
            var list = new List<SoulEntry>();
            // A null or unusable plan gives an empty list.
            if (plan == null || !plan.Usable) return list;
            // The result keeps the plan's write order, not the order of MannerKeys; a key written
            // twice would appear twice.
            foreach (var entry in plan.Writes)
            {
                foreach (var key in MannerKeys)
                {
                    if (entry.Key == key) { list.Add(entry); break; }
                }
            }
            return list;
        }

        /// <summary>Запись переносится на тело, если в схеме стоит признак переноса.</summary>
        private static void CopyIfPresent(SoulRecord soul, SoulRestorePlan plan, string key)
        {
            var entry = soul.Find(key);
            if (entry == null) return;
            // A key absent from the schema, or one whose schema entry says not to restore, is
            // dropped without a Skipped note.
            if (!SoulSchema.TryGet(key, out var info) || !info.Restore) return;
            plan.Writes.Add(entry);
        }

        /// <summary>
        /// Автор и записи состояния переносятся только при совпадении автора с командиром;
        /// иначе в план пишется пропуск с меткой.
        /// </summary>
        private static void Triple(SoulRecord soul, SoulRestorePlan plan,
            string authorKey, string firstKey, string secondKey, string skippedLabel)
        {
            var author = soul.Find(authorKey);
            // With no author nothing is written and nothing is noted, even if the state entries
            // exist.
            if (author == null) return;
            // A different author drops the state entries too, so rights granted by another
            // commander never reach the new body.
            if (author.Number != soul.Commander) { plan.Skipped.Add(skippedLabel); return; }
            plan.Writes.Add(author);
            var first = soul.Find(firstKey);
            if (first != null) plan.Writes.Add(first);
            // A null second key marks a right with a single state entry, as basekeeping has.
            if (secondKey != null)
            {
                var second = soul.Find(secondKey);
                if (second != null) plan.Writes.Add(second);
            }
        }
    }
}
