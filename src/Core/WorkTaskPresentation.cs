/*
 * Classifies a gather task as a tool harvest or a pickup of ready items, and turns a task's
 * progress into one display sentence through a caller-supplied formatter. TryDescribe checks every
 * input range first. It then picks one of four text keys by kind and completion, and passes that
 * key, a Russian and an English template, and the arguments to the formatter.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core {
    public static class WorkTaskPresentation {
        public const string ReadyActiveKey = "task.ready_active";
        public const string ToolActiveKey = "task.tool_active";
        public const string ReadyDoneKey = "task.ready_done";
        public const string ToolDoneKey = "task.tool_done";

        /// <summary>
        /// Only a tool harvest when a harvest plan is active and the non-empty gather prefab equals
        /// the harvest prefab exactly; anything else, including two null prefabs, is a ready
        /// gather.
        /// </summary>
        public static WorkTaskKind Classify(bool activeHarvestPlan, string gatherPrefab, string harvestPrefab) {
            return activeHarvestPlan && !string.IsNullOrEmpty(gatherPrefab)
                && gatherPrefab == harvestPrefab ? WorkTaskKind.ToolHarvest : WorkTaskKind.ReadyGather;
        }

        public static bool TryDescribe(Func<string, string, string, object[], string> format,
            WorkTaskKind kind, string resourceName, int confirmed, int limit, float radius, out string text) {
            text = "";
            // Rejects a blank name, a name over 64 characters, a limit outside 1..20, a count
            // outside 0..limit, and a radius that is not finite or lies outside 12..64; text stays
            // empty when false is returned.
            if (format == null || !Enum.IsDefined(typeof(WorkTaskKind), kind)
                || string.IsNullOrWhiteSpace(resourceName) || resourceName.Length > 64
                || limit < 1 || limit > 20 || confirmed < 0 || confirmed > limit
                || float.IsNaN(radius) || float.IsInfinity(radius) || radius < 12f || radius > 64f) return false;
            foreach (var character in resourceName) if (char.IsControl(character)) return false;

            // A task is done only when the confirmed count reaches the limit, and the done
            // templates leave out the radius argument.
            var done = confirmed == limit;
            var tool = kind == WorkTaskKind.ToolHarvest;
            var key = tool ? done ? ToolDoneKey : ToolActiveKey : done ? ReadyDoneKey : ReadyActiveKey;
            var ru = tool ? done ? "Добыча инструментом выполнена: {0}, подобрано {1}/{2}."
                    : "Поручение — добыть инструментом: {0}. Подобрано {1}/{2}, радиус {3} м."
                : done ? "Поручение выполнено: {0}, подобрано {1}/{2}."
                    : "Поручение — собрать готовое: {0}. Подобрано {1}/{2}, радиус {3} м.";
            var en = tool ? done ? "Tool harvesting finished: {0}, picked up {1}/{2}."
                    : "Task: harvest {0} with a tool. Picked up {1}/{2}, radius {3} m."
                : done ? "Task finished: {0}, picked up {1}/{2}."
                    : "Task: gather ready {0}. Picked up {1}/{2}, radius {3} m.";
            // Numbers use invariant formatting and the radius drops trailing zeros, so 24.5 gives
            // "24.5" and 32 gives "32"; a null or blank result from the formatter makes the call
            // return false.
            text = format(key, ru, en, new object[] {
                resourceName, confirmed.ToString(CultureInfo.InvariantCulture),
                limit.ToString(CultureInfo.InvariantCulture), radius.ToString("0.##", CultureInfo.InvariantCulture)
            });
            return !string.IsNullOrWhiteSpace(text);
        }
    }
}
