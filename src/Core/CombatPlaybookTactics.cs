/*
 * Turns one PlaybookEntry into a combat recipe in Russian. Compose picks the attack the rhythm is
 * built around: the worst cadence attack, or else the entry's Worst. It then takes the sword
 * punish count and the measured windup, and adds steps in a fixed order: prepare, approach,
 * answers, rhythm, priority, damage, dangers. Each section builder returns a single string and
 * gives "" when it has nothing to say; such steps are dropped. A hand-written tactic from the
 * overlay, if there is one, is appended last as a Plan step. The other helpers turn enums into
 * Russian phrases and format numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Одна строка боевого рецепта против конкретного существа.
    /// <c>Overlay</c> — строка взята из ручного файла поверх выводимой сводки.</summary>
    public sealed class CreatureTacticStep
    {
        public CreatureTacticStepKind Kind;
        public bool Overlay;
        public string Text = "";
    }

    /// <summary>Боевой рецепт против конкретного существа.</summary>
    public sealed class CreatureTacticPlan
    {
        /// <summary>Текст строки нужного вида или пустая строка.</summary>
        public string StepText(CreatureTacticStepKind kind)
        {
            // Returns the first step of the given kind, even if several steps share it.
            foreach (var s in Steps) if (s.Kind == kind) return s.Text;
            return "";
        }
        public PlaybookDefence Answer;
        public PlaybookRoll Roll;

        public int Swings;
        public float Windup;
        /// <summary>Есть ручной рецепт для этого существа.</summary>
        public bool Curated;
        /// <summary>Prefab that is dealt with.</summary>
        public string Prefab = "";
        /// <summary>Атака, по которой выстроен ритм.</summary>
        public string RhythmAttack = "";

        public string[] GapClosers = Array.Empty<string>();
        public string Rhythm = "";
        public List<CreatureTacticStep> Steps = new List<CreatureTacticStep>();
    }

    /// <summary>Боевой рецепт против конкретного существа: подготовка, сближение, защита, ритм,
    /// приоритет, урон и опасности.</summary>
    public static class CombatPlaybookTactics
    {
        /// <summary>
        /// The six weapons listed in the window summary, in the order they are printed.
        /// </summary>
        private static readonly PlaybookWeapon[] RhythmWeapons =
        {
            PlaybookWeapon.Knife, PlaybookWeapon.Sword, PlaybookWeapon.Club,
            PlaybookWeapon.Polearm, PlaybookWeapon.GreatSword, PlaybookWeapon.Sledge
        };

        /// <summary>
        /// Sets the order of the defence groups in Answers. KeepRange is missing, so attacks
        /// answered with KeepRange are never listed there.
        /// </summary>
        private static readonly PlaybookDefence[] AnswerOrder =
        {
            PlaybookDefence.Parry, PlaybookDefence.Block, PlaybookDefence.Roll,
            PlaybookDefence.StepOut, PlaybookDefence.Auto, PlaybookDefence.Ignore
        };

        public static string Defence(PlaybookDefence d)
        {
            switch (d)
            {
                case PlaybookDefence.Roll: return "кувырок";
                case PlaybookDefence.Block: return "блок";
                case PlaybookDefence.Parry: return "парирование";
                case PlaybookDefence.StepOut: return "выйти из зоны/линии";
                case PlaybookDefence.KeepRange: return "держать дистанцию";
                case PlaybookDefence.Ignore: return "не защищаться";
                // Auto and any other value give the "by formula, the hit is small" phrase.
                default: return "по формуле (удар мал)";
            }
        }

        /// <summary>Куда катиться или куда пятиться.</summary>
        public static string Heading(PlaybookRoll r)
        {
            switch (r)
            {
                case PlaybookRoll.Through: return "за плечо";
                case PlaybookRoll.Back: return "назад";
                case PlaybookRoll.Aside: return "вбок";
                default: return "";
            }
        }

        public static string Kind(AtlasDamageKind k)
        {
            switch (k)
            {
                case AtlasDamageKind.Blunt: return "тупой";
                case AtlasDamageKind.Slash: return "рубящий";
                case AtlasDamageKind.Pierce: return "колющий";
                case AtlasDamageKind.Fire: return "огонь";
                case AtlasDamageKind.Frost: return "холод";
                case AtlasDamageKind.Lightning: return "молния";
                case AtlasDamageKind.Poison: return "яд";
                case AtlasDamageKind.Spirit: return "дух";
                // Kinds without a Russian name fall back to the lowercase enum name.
                default: return k.ToString().ToLowerInvariant();
            }
        }

        public static string Hits(int n)
        {
            // Picks the Russian plural from the last digit (tail) and the last two digits (head).
            // For example, 1 and 21 give "удар", 3 and 22 give "удара", and 5, 11, 12 and 13 give
            // "ударов".
            int tail = n % 10, head = n % 100;
            string word = tail == 1 && head != 11 ? "удар"
                : tail >= 2 && tail <= 4 && (head < 12 || head > 14) ? "удара" : "ударов";
            return n.ToString(CultureInfo.InvariantCulture) + " " + word;
        }

        private static string Num(float v)
        {
            // Rounds to two decimals with midpoints away from zero and prints a dot separator with
            // no trailing zeros, so 1.50 prints "1.5" and 3.00 prints "3". The zero check makes
            // tiny negative values print "0".
            double rounded = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            return rounded == 0 ? "0" : rounded.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string RhythmLine(PlaybookEntry e, PlaybookAttack close, int swings, float windup)
        {
            // The checks run in order: an invulnerable creature is handled first, then a harmless
            // one or one with no worst attack, and only then the band.
            if (e.Has(PlaybookFlags.Invulnerable))
                return "не драться: урон по нему не проходит — отойти; если он призывает, бить призванных";
            if (e.Has(PlaybookFlags.NoDamage) || e.Worst == null) return "безвреден: бить без защиты";
            // swing stays empty when there is no close attack, and the band cases then leave out
            // their "when close" tails.
            string swing = close != null ? MeleeRhythm(e, close, swings, windup) : "";
            switch (e.Band)
            {
                case PlaybookBand.Ranged:
                    return "выстрел → шаг из линии его атаки → выстрел"
                        + (swing.Length > 0 ? "; когда он рядом: " + swing : "");
                case PlaybookBand.NeverMelee:
                    return "только издалека: выстрел → отход → выстрел; без лука/арбалета бой не начинать";
                case PlaybookBand.Hold:
                    return "стоять на месте и ждать налёта → " + Defence(e.Defence)
                        + " → 1 удар сразу после";
                case PlaybookBand.KeepRange:
                    return "держать " + Num(e.KeepRangeMeters) + " м → выстрел → отход, когда подходит"
                        + (swing.Length > 0 ? "; если догнал: " + swing : "");
                // Free, Flank, Shield, Melee and any other band land here. Without a close attack
                // the text tells the player to close in under fire, and adds the roll direction
                // only when one is set and the defence is neither Block nor Parry.
                default:
                    if (swing.Length > 0) return swing;
                    return "сблизиться под его выстрелами (" + Defence(e.Defence)
                        + (e.Roll != PlaybookRoll.None && e.Defence != PlaybookDefence.Block && e.Defence != PlaybookDefence.Parry ? " " + Heading(e.Roll) : "")
                        + ") → бить без остановки: в упор атак у него нет";
            }
        }

        /// <summary>Ритм ближнего боя вокруг выбранной атаки: защита, удары в окно, снова защита.</summary>
        private static string MeleeRhythm(PlaybookEntry e, PlaybookAttack close, int swings, float windup)
        {
            // A windup is shown only when it is positive. For example, 0.8 gives "замах 0.8 с → "
            // in front of every pattern below.
            string lead = windup > 0 ? "замах " + Num(windup) + " с → " : "";
            string hits = swings > 0 ? Hits(swings) : "";
            string side = Heading(close.Roll);
            switch (close.Defence)
            {
                case PlaybookDefence.Roll:
                    // With no swings there is no punish window, so the text says to strike only
                    // when its run pauses.
                    if (swings <= 0) return lead + "кувырок " + side + " → удар только в паузу его бега: окна нет";
                    return lead + "кувырок " + side + " → " + hits + " → кувырок " + side + " → …";
                case PlaybookDefence.Parry:
                    if (swings <= 0)
                        return lead + (e.Has(PlaybookFlags.StaggerImmune) ? "парирование (он не оглушается: только меньше урона)" : "парирование")
                            + " → удар → щит (окна на серию нет)";
                    // The ×2 stagger note is given only when the creature can be staggered.
                    // Otherwise the text warns that parrying only cuts damage.
                    if (!e.Has(PlaybookFlags.StaggerImmune)) return lead + "парирование → " + hits + " по оглушённому (урон ×2) → щит";
                    return lead + "парирование (он не оглушается: только меньше урона) → " + hits + " → щит";
                case PlaybookDefence.Block:
                    if (swings <= 0) return lead + "размен щитом: блок → удар → блок";
                    return lead + "блок → " + hits + " → блок";
                case PlaybookDefence.StepOut:
                    if (swings <= 0) return lead + "выйти из зоны → бить, пока зона не вернулась";
                    // When no heading is set, stepping back is the default direction.
                    return lead + "выйти из зоны " + (side.Length > 0 ? side : "назад") + " → вернуться → " + hits + " → выйти";
                default:
                    // Auto, Ignore and KeepRange all land here, and this text drops the windup
                    // lead.
                    return "размен: бить без остановки, его удар в упор почти не ранит (защита — по формуле выживания)";
            }
        }

        /// <summary>
        /// Picks the damaging cadence attack with the highest unblocked L1 hit. The comparison is
        /// strict, so on a tie the earlier attack is kept. Returns null when no attack qualifies.
        /// </summary>
        public static PlaybookAttack CloseAttack(PlaybookEntry e)
        {
            PlaybookAttack close = null;
            foreach (var a in e.Attacks)
                if (a.Damaging && CombatPlaybookBuilder.CadenceAttack(a) && (close == null || a.L1.Unblocked > close.L1.Unblocked))
                    close = a;
            return close;
        }

        public static CreatureTacticPlan Compose(PlaybookEntry e)
        {
            var plan = new CreatureTacticPlan { Prefab = e.Prefab };
            PlaybookAttack close = CloseAttack(e);
            // The sword column is used as the reference swing count whichever attack is chosen.
            plan.Swings = e.PunishSwings[(int)PlaybookWeapon.Sword];
            plan.Windup = CombatPlaybook.MeasuredWindup(e.Prefab);
            // The answer, roll and rhythm attack come from the close attack, or else from Worst.
            // If neither exists they keep their defaults: Auto, None and "".
            if (close != null) { plan.Answer = close.Defence; plan.Roll = close.Roll; plan.RhythmAttack = close.Item; }
            else if (e.Worst != null) { plan.Answer = e.Worst.Defence; plan.Roll = e.Worst.Roll; plan.RhythmAttack = e.Worst.Item; }

            // Worked out before Approach, which reuses the same list.
            plan.GapClosers = GapClosers(e);
            plan.Rhythm = RhythmLine(e, close, plan.Swings, plan.Windup);
            Add(plan, CreatureTacticStepKind.Prepare, Prepare(e));
            Add(plan, CreatureTacticStepKind.Approach, Approach(e, plan.GapClosers));
            Add(plan, CreatureTacticStepKind.Answer, Answers(e));
            // The window summary from Swings is appended to the rhythm text. It is empty when
            // there is no cadence, or when the creature is invulnerable.
            Add(plan, CreatureTacticStepKind.Rhythm, plan.Rhythm + Swings(e));
            Add(plan, CreatureTacticStepKind.Priority, Priority(e));
            Add(plan, CreatureTacticStepKind.Damage, Damage(e));
            Add(plan, CreatureTacticStepKind.Danger, Dangers(e));
            // The hand-written tactic does not replace the derived steps. It is added after them,
            // flagged Overlay, and marks the plan Curated.
            string manual = CombatPlaybookOverlay.TacticOf(e.Prefab);
            if (manual.Length > 0) { plan.Curated = true; plan.Steps.Add(new CreatureTacticStep { Kind = CreatureTacticStepKind.Plan, Text = manual, Overlay = true }); }
            return plan;
        }

        private static void Add(CreatureTacticPlan plan, CreatureTacticStepKind kind, string text)
        {
            // Null or empty text adds no step, so a plan never holds blank lines.
            if (!string.IsNullOrEmpty(text)) plan.Steps.Add(new CreatureTacticStep { Kind = kind, Text = text });
        }

        /// <summary>Ближние и площадные атаки, которые он начинает дальше 3 м: прыжки и рывки.</summary>
        private static string[] GapClosers(PlaybookEntry e)
        {
            var list = new List<string>();
            foreach (var a in e.Attacks)
                if (a.Damaging && !a.Trivial && (a.Melee || a.Shape == PlaybookShape.Area) && a.AiRangeMin > 3f)
                {
                    string v = "`" + a.Item + "` (с " + Num(a.AiRangeMin) + " м)";
                    if (!list.Contains(v)) list.Add(v);
                }
            return list.ToArray();
        }

        private static string Prepare(PlaybookEntry e)
        {
            var equip = new List<string>();
            foreach (var c in e.Consumables)
                equip.Add("`" + c.Item + "` " + (c.Need == PlaybookNeed.Required ? "выпить до боя (обязательно)" : "полезно выпить"));
            // Bow advice goes with the ranged, never-melee and keep-range bands, but not with an
            // invulnerable creature, since that one is not fought.
            if ((e.Band == PlaybookBand.Ranged || e.Band == PlaybookBand.NeverMelee || e.Band == PlaybookBand.KeepRange) && !e.Has(PlaybookFlags.Invulnerable))
                equip.Add("лук или арбалет со стрелами/болтами");
            if (e.BestWeapons.Length != 0)
            {
                var names = Array.ConvertAll(e.BestWeapons, w => "`" + w + "`");
                equip.Add("оружие: " + string.Join(", ", names));
            }
            // Gives "" when there is nothing to prepare, so Compose drops the step.
            return equip.Count == 0 ? "" : string.Join("; ", equip);
        }

        private static string Approach(PlaybookEntry e, string[] gapClosers)
        {
            var parts = new List<string>();
            // The if-else chain always adds exactly one band phrase. Every band not named goes to
            // the plain "close in" clause, which shows the reach only when it is positive.
            if (e.Band == PlaybookBand.Flank)
                parts.Add("заходить сбоку или сзади: его удары бьют узко вперёд (дальность до " + Num(e.MaxReach) + " м)");
            else if (e.Band == PlaybookBand.Hold)
                parts.Add("не гнаться: он летает и налетает сам — стоять и встречать налёт");
            else if (e.Band == PlaybookBand.KeepRange)
                parts.Add("не ближе " + Num(e.KeepRangeMeters) + " м, стрелять и отходить (только если компаньон быстрее)");
            else if (e.Band == PlaybookBand.Ranged)
                parts.Add("лук/арбалет с места, без отбегания");
            else if (e.Band == PlaybookBand.NeverMelee)
                parts.Add("только издалека; без дальнего оружия бой не начинать");
            else
                parts.Add(e.MaxReach > 0
                    ? "сблизиться и драться в упор (его досягаемость " + Num(e.MaxReach) + " м)"
                    : "сблизиться и драться в упор");
            if (e.DenyRangeMeters > 0)
            {
                // Only the Free and Flank bands also tell the player not to move out past
                // CloseInDistance.
                bool floor = e.Band == PlaybookBand.Free || e.Band == PlaybookBand.Flank;
                // Three cases: not every ranged attack is denied up close, all are denied and the
                // band is Free or Flank, or all are denied for any other band.
                parts.Add(!e.DenyAllRanged ? "ближе " + Num(e.DenyRangeMeters) + " м часть его дальних атак не работает, но не все"
                    : floor ? "ближе " + Num(e.DenyRangeMeters) + " м его дальней атаки нет — не отходить дальше " + Num(CombatPlaybook.CloseInDistance(e)) + " м"
                    : "ближе " + Num(e.DenyRangeMeters) + " м его дальняя атака не работает");
            }
            if (gapClosers.Length != 0)
                parts.Add("с дистанции он прыгает/бросается: " + string.Join(", ", gapClosers)
                    + " — вплотную их нет");
            if (e.Has(PlaybookFlags.KeepMoving)) parts.Add("не стоять на месте");
            // Fast is ignored for flyers, and Slow is ignored when the creature is also Immobile,
            // which gets its own clause below.
            if (e.Has(PlaybookFlags.Fast) && !e.Has(PlaybookFlags.Flying)) parts.Add("бегает быстрее компаньона: не убежать и не кайтить");
            else if (e.Has(PlaybookFlags.Slow) && !e.Has(PlaybookFlags.Immobile)) parts.Add("медленный: отойти можно всегда");
            if (e.Has(PlaybookFlags.Immobile)) parts.Add("неподвижен: из его досягаемости просто выйти");
            return string.Join("; ", parts);
        }

        private static string Answers(PlaybookEntry e)
        {
            var parts = new List<string>();
            foreach (var answer in AnswerOrder)
            {
                var items = new List<string>();
                foreach (var a in e.Attacks)
                {
                    // && binds tighter than ||: an attack is skipped when its defence differs, or
                    // when it has Unknown shape in the Ignore group.
                    if (a.Defence != answer || a.Shape == PlaybookShape.Unknown && answer == PlaybookDefence.Ignore) continue;
                    string v = "`" + a.Item + "`";
                    // Duplicates are found by item: an entry that already starts with this item
                    // and a space (one with a windup suffix) also counts, so each item appears
                    // once per group.
                    if (items.Contains(v) || items.Exists(x => x.StartsWith(v + " ", StringComparison.Ordinal))) continue;
                    float wind = CombatPlaybook.MeasuredWindupOf(e.Prefab, a.Item, a.Secondary);
                    if (wind > 0) v += " (замах " + Num(wind) + " с)";
                    items.Add(v);
                }
                if (items.Count == 0) continue;
                string line = Defence(answer);
                // The heading comes from the first attack in this group that has a roll direction.
                if (answer == PlaybookDefence.Roll || answer == PlaybookDefence.StepOut)
                    foreach (var a in e.Attacks)
                        if (a.Defence == answer && a.Roll != PlaybookRoll.None) { line += " " + Heading(a.Roll); break; }
                // The Ignore group gets its own heading, in place of the generic phrase.
                if (answer == PlaybookDefence.Ignore) line = "не защищаться, убить кастера";
                parts.Add(line + ": " + string.Join(", ", items));
            }
            return string.Join("; ", parts);
        }

        private static string Swings(PlaybookEntry e)
        {
            // The !(x > 0) form also returns "" for NaN as well as for zero or negative cadence.
            if (!(e.CadenceSeconds > 0) || e.Has(PlaybookFlags.Invulnerable)) return "";
            var parts = new List<string>();
            // Lists all six rhythm weapons with their punish counts, for example "нож 3, меч 2,
            // …".
            foreach (var w in RhythmWeapons) parts.Add(PlaybookWeapons.Name(w) + " " + e.PunishSwings[(int)w].ToString(CultureInfo.InvariantCulture));
            return " (окно " + Num(e.WindowSeconds) + " с: " + string.Join(", ", parts)
                + (e.PunishCap > 0 ? "; потолок " + e.PunishCap.ToString(CultureInfo.InvariantCulture) : "") + ")";
        }

        private static string Priority(PlaybookEntry e)
        {
            string role;
            // PackRank uses the CreatureRank values. Harmless and any unknown number fall to
            // "безвреден".
            switch (e.PackRank)
            {
                case CreatureRank.Support: role = "в группе бить первым (лечит, усиливает или призывает)"; break;
                case CreatureRank.Shooter: role = "в группе бить первым после целителей (стрелок или опасный мелкий)"; break;
                case CreatureRank.Fragile: role = "хрупкий, но бьёт тяжело: убрать быстро"; break;
                case CreatureRank.Tank: role = "здоровяк: в группе добивать последним"; break;
                case CreatureRank.Regular: role = "обычный"; break;
                default: role = "безвреден"; break;
            }
            // The Pack flag adds advice on how to stand when fighting a group.
            return role + (e.Has(PlaybookFlags.Pack) ? "; ходит группой — драться так, чтобы перед тобой были один-два (спиной к скале, в проходе)" : "");
        }

        private static string Damage(PlaybookEntry e)
        {
            // An invulnerable creature gets only this line. Its weaknesses and resistances are not
            // listed.
            if (e.Has(PlaybookFlags.Invulnerable)) return "урон не проходит ни одного типа";
            var parts = new List<string>();
            // Weak kinds are listed with their multiplier against this creature, for example
            // "огонь ×1.5". The best-physical line is always added.
            if (e.Weak.Length != 0) parts.Add("слабость: " + string.Join(", ", Array.ConvertAll(e.Weak, k => Kind(k) + " ×" + Num(AtlasMatchup.KindMultiplier(e.Creature, k)))));
            parts.Add("из физических: " + Kind(e.BestPhysical) + " ×" + Num(e.BestPhysicalMultiplier) + (e.PhysicalEdge ? " (выбирать оружие по типу)" : " (тип не важен)"));
            var avoid = new List<string>();
            foreach (var k in e.Avoid) avoid.Add(Kind(k) + " ×" + Num(AtlasMatchup.KindMultiplier(e.Creature, k)));
            if (avoid.Count > 0) parts.Add("не брать: " + string.Join(", ", avoid));
            return string.Join("; ", parts);
        }

        private static string Dangers(PlaybookEntry e)
        {
            var list = new List<string>();
            // Each flag adds one phrase in this fixed order. With no matching flags the result is
            // "", and Compose drops the step.
            if (e.Has(PlaybookFlags.OneShot)) list.Add("один удар без защиты убивает эталонного защитника его яруса");
            if (e.Has(PlaybookFlags.StaggerImmune)) list.Add("не оглушается: парирование только режет урон");
            if (e.Has(PlaybookFlags.PoisonCloud)) list.Add("ядовитая зона");
            if (e.Has(PlaybookFlags.ColdZone)) list.Add("ледяная зона");
            if (e.Has(PlaybookFlags.FireZone)) list.Add("огненная зона");
            if (e.Has(PlaybookFlags.Volley)) list.Add("залпы");
            if (e.Has(PlaybookFlags.Combo)) list.Add("цепочки ударов: после первого блока не опускать щит");
            if (e.Has(PlaybookFlags.Summoner)) list.Add("призывает: призыватель первым, призванных — по пути");
            if (e.Has(PlaybookFlags.Healer)) list.Add("лечит своих");
            if (e.Has(PlaybookFlags.Buffer)) list.Add("усиливает своих");
            if (e.Has(PlaybookFlags.Charger)) list.Add("бросается на цель");
            return string.Join("; ", list);
        }

    }
}
