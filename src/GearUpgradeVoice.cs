/*
 * Handles a spoken allow or forbid order about gear upgrades, either for all worn gear or for worn
 * items of one kind, and returns the reply to show. Order checks that the local player is present
 * and is the companion's commander and that the economy is ready and idle. It then either flips
 * the general worn-gear right or sets a permission per worn prefab. Worn gathers the equipped
 * chain-craftable items that match the target, and Names formats their titles; every reply has a
 * Russian and an English text chosen through CompanionLocalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

        // Turns one spoken order into changes of the companion's upgrade permissions.
        internal static class GearUpgradeVoice
        {
            /// <summary>
            /// Names lists at most this many titles and then appends a count of the rest.
            /// </summary>
            private const int MaximumNamed = 4;
            /// <summary>
            /// Quoted in replies and compared with ExplicitCraftPermissions to tell a full
            /// permission table from other refusals.
            /// </summary>
            private const int MaximumItemPermissions = 8;

            internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent,
                GearUpgradeTarget target)
            {
                // Any intent other than RepairAllow is treated as a forbid order.
                bool allow = intent.Kind == DialogueIntentKind.RepairAllow;
                var player = Player.m_localPlayer;
                if (player == null || body == null)
                    return Refuse("chestright.noplayer", "Нужен живой командир рядом; права не изменены.",
                        "The living commander must be next to me; rights unchanged.");
                // Only the commander may change rights; any other local player is refused with
                // nothing changed.
                if (player.GetPlayerID() != body.Commander)
                    return Refuse("chestright.owner", "Права меняет только владелец, лично и рядом со мной.",
                        "Only the owner changes rights, in person and next to me.");
                var economy = body.GetComponent<CompanionEconomy>();
                if (economy == null || !economy.ReadyForControl)
                    return Refuse("chestright.noeconomy", "Хозяйство сейчас недоступно; права не изменены.",
                        "Supplies are unavailable now; rights unchanged.");
                // While an item operation is still pending, no right is changed and the speaker is
                // asked to repeat later.
                if (economy.HasPendingOperation)
                    return Refuse("gearright.pending",
                        "Сверяю незавершённую операцию с вещами; право не изменено, повтори чуть позже.",
                        "I am reconciling an unfinished item operation; the right is unchanged, say it again shortly.");

                if (target == GearUpgradeTarget.Gear)
                {
                    // A false result from SetWornGearUpgrades is answered as a distance problem.
                    if (!economy.SetWornGearUpgrades(player, allow))
                        return Refuse("gearright.rejected", "Право не изменено: подойди ко мне ближе.",
                            "The right is unchanged: come closer to me.");
                    if (allow)
                        return DialogueExecutionResult.Accepted(Text("gearright.gear.on",
                            "Хорошо: дома буду сам улучшать надетое снаряжение у станции нужного уровня, из материалов рюкзака и разрешённых сундуков. Отменить: «запрещаю улучшать».",
                            "All right: at home I will upgrade my worn gear at a station of the needed level, from my pack and the chests you allowed. To cancel: \"do not upgrade your gear\"."));
                    // After the general right is turned off, worn items that still hold their own
                    // permission are listed by distinct title, so the speaker knows those rights
                    // remain.
                    var separate = Worn(body, GearUpgradeTarget.Gear)
                        .Where(p => economy.OwnCraftPermission(p.prefab)).Select(p => p.title).Distinct().ToList();
                    return DialogueExecutionResult.Accepted(separate.Count == 0
                        ? Text("gearright.gear.off", "Понял: больше не улучшаю снаряжение сам.",
                            "Understood: I no longer upgrade my gear on my own.")
                        : CompanionLocalization.Format("gearright.gear.off.items",
                            "Понял: больше не улучшаю снаряжение сам. Отдельные права остались для: {0}; их снимают словами «не улучшай меч» или во вкладке «Хозяйство».",
                            "Understood: I no longer upgrade my gear on my own. Separate item permissions remain for: {0}; remove them with \"do not upgrade the sword\" or in the Supplies tab.",
                            Names(separate)));
                }

                var worn = Worn(body, target);
                // With no worn item matching the target, the order is rejected and the reply names
                // the target in the current language.
                if (worn.Count == 0)
                    return DialogueExecutionResult.Rejected(CompanionLocalization.Format("gearright.none",
                        "Сейчас на мне нет: {0}; право не изменено. Чтобы улучшать всё надетое, скажи «разрешаю улучшать снаряжение».",
                        "I wear no {0} right now; the right is unchanged. To upgrade everything I wear, say \"you may upgrade your gear\".",
                        CompanionLocalization.CurrentLanguage == "ru"
                            ? GearUpgradeVoiceRules.WordRu(target) : GearUpgradeVoiceRules.WordEn(target)));
                var enabled = new List<string>();
                var refused = new List<string>();
                bool full = false;
                // One pick per prefab, compared ordinally, so a prefab worn twice is set once and
                // uses the title of its first entry.
                foreach (var pick in worn.GroupBy(p => p.prefab, StringComparer.Ordinal)
                    .Select(g => g.First()).ToList())
                {
                    // Forbidding an item that holds no permission of its own counts as done
                    // without calling the economy.
                    if (!allow && !economy.OwnCraftPermission(pick.prefab)) { enabled.Add(pick.title); continue; }
                    // Read before the call, so a refused allow while the table already held 8
                    // permissions is reported as a full table, and any other refusal as a distance
                    // problem.
                    bool onlyitems = economy.ExplicitCraftPermissions >= MaximumItemPermissions;
                    if (economy.SetCraftPermission(player, pick.prefab, allow)) enabled.Add(pick.title);
                    else
                    {
                        refused.Add(pick.title);
                        if (allow && onlyitems) full = true;
                    }
                }
                string answer;
                if (allow)
                {
                    // The used count is read after all changes, so it includes permissions just
                    // granted.
                    answer = enabled.Count > 0
                        ? CompanionLocalization.Format("gearright.item.on",
                            "Разрешил улучшать: {0}. Дома у станции улучшу сам из материалов рюкзака и разрешённых сундуков. Прав на предметы занято {1} из {2}.",
                            "Upgrades allowed for: {0}. At home I will upgrade it at a station from my pack and the chests you allowed. Item permissions used: {1} of {2}.",
                            Names(enabled), economy.ExplicitCraftPermissions, MaximumItemPermissions) : "";
                    // Refusals follow the success text, joined by a space only when both are
                    // present.
                    if (refused.Count > 0)
                        answer = (answer.Length > 0 ? answer + " " : "") + (full
                            ? CompanionLocalization.Format("gearright.item.full",
                                "Не разрешил: {0} — уже занято {1} прав на предметы. Скажи «разрешаю улучшать снаряжение»: общее право места не занимает.",
                                "Not allowed: {0} - all {1} item permissions are used. Say \"you may upgrade your gear\": the general right uses no slot.",
                                Names(refused), MaximumItemPermissions)
                            : CompanionLocalization.Format("gearright.item.rejected",
                                "Не разрешил: {0}; подойди ко мне ближе.", "Not allowed: {0}; come closer to me.",
                                Names(refused)));
                }
                else
                {
                    answer = enabled.Count > 0
                        ? CompanionLocalization.Format("gearright.item.off", "Больше не улучшаю сам: {0}.",
                            "I no longer upgrade on my own: {0}.", Names(enabled)) : "";
                    if (refused.Count > 0)
                        answer = (answer.Length > 0 ? answer + " " : "") +
                            CompanionLocalization.Format("gearright.item.revoke", "Право не снято: {0}; подойди ко мне ближе.",
                                "The right is not removed: {0}; come closer to me.", Names(refused));
                    // Appended even when no item right was removed, so a rejected forbid still
                    // mentions that the general right is on.
                    if (economy.WornGearUpgradesPermitted)
                        answer += " " + Text("gearright.item.general",
                            "Общее право улучшать надетое снаряжение всё ещё включено; чтобы снять и его, скажи «запрещаю улучшать снаряжение».",
                            "The general right to upgrade worn gear is still on; to remove it too, say \"do not upgrade your gear\".");
                }
                // The order is accepted when at least one title ended up in enabled, otherwise
                // rejected; Trim drops the leading space left when answer began empty.
                return enabled.Count > 0
                    ? DialogueExecutionResult.Accepted(answer.Trim())
                    : DialogueExecutionResult.Rejected(answer.Trim());
            }

            /// <summary>
            /// Lists equipped, non-quest items whose prefab passes ChainCraft and whose slot and
            /// skill type match the target; titles are localized when Localization is loaded, and
            /// duplicates are kept for the caller to group.
            /// </summary>
            private static List<(string prefab, string title)> Worn(CompanionHumanoid body, GearUpgradeTarget target)
            {
                var result = new List<(string prefab, string title)>();
                var inventory = body.GetInventory();
                if (inventory == null) return result;
                foreach (var item in inventory.GetAllItems())
                {
                    if (item?.m_shared == null || !item.m_equipped || item.m_shared.m_questItem) continue;
                    string prefab = GearUpgradeInventory.Prefab(item);
                    if (!EconomyRules.ChainCraft(prefab)) continue;
                    if (!GearUpgradeVoiceRules.Matches(target, CompanionLogistics.SlotOf(item),
                        item.m_shared.m_skillType.ToString())) continue;
                    result.Add((prefab, Localization.instance != null
                        ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name));
                }
                return result;
            }

            /// <summary>
            /// Six titles give the first four in «» quotes joined by commas followed by " (+2)";
            /// the count is written with the invariant culture.
            /// </summary>
            private static string Names(IReadOnlyList<string> titles)
            {
                var shown = string.Join(", ", titles.Take(MaximumNamed).Select(t => "«" + t + "»").ToArray());
                return titles.Count <= MaximumNamed
                    ? shown : shown + " (+" + (titles.Count - MaximumNamed).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }

            private static string Text(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);

            private static DialogueExecutionResult Refuse(string key, string ru, string en) =>
                DialogueExecutionResult.Rejected(CompanionLocalization.Text(key, ru, en));
        }
