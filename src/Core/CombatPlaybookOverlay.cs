/*
 * Keeps two hand-written tables keyed by creature prefab name and lays them over playbook entries
 * built elsewhere. Rows of the main table come from small factory methods that set only the
 * PlaybookField bits for the values they carry. Index groups those rows by prefab on first use,
 * and Apply walks an entry's rows in table order: it writes attack-level choices onto matching
 * attacks or entry-level values onto the entry, appends one note per row, and then has
 * CombatPlaybookBuilder redo the headline and the punish values. The tactic table is indexed
 * separately and lazily by TacticOf, which returns one text per prefab.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// The table of the manual rules over the derived entries: what no data
/// source carries — preferences between defences, punish caps, bands,
/// pack ranks, flags and meads, and the one-line tactic of each creature.
///
/// <para><c>Lines</c> — written-down preferences and choices, applied
/// over the derived fields (<see cref="Apply"/>): each changed field is
/// recorded, every line becomes a note with its reason, and the
/// headline and the repunish are redone.</para>
///
/// <para><c>TacticLines</c> — the one-liner shown instead of the derived
/// summary for the creatures it names.</para>
/// </summary>
public static class CombatPlaybookOverlay
{
    /// <summary>
    /// Tactic texts that are long or shared are kept as constants and returned verbatim by
    /// TacticOf. They are compile-time constants, so the static tables below can use them
    /// regardless of field order. This one serves a single tactic row that names nine skeleton
    /// prefabs.
    /// </summary>
    private const string SkeletonPlan =
        "Скелет: тупое оружие (дубина, булава ×1.5); колющий ×0.5 — стрелы и копья почти не берут. Меч держать щитом, лучника — сблизиться первым, в упор он только машет. Медленный (бег 4): отойти от него можно всегда.";

    /// <summary>
    /// Used twice in TacticTable: as is for Greydwarf, and with an extra sentence about frost mead
    /// appended by string concatenation for Greydwarf_Frozen.
    /// </summary>
    private const string GreydwarfPlan =
        "Грейдвурф: бьёт слабо и часто (раз в 2 с), издалека кидает камни — сблизиться и бить без остановки; огонь ×2 (факел, огненные стрелы). Группой — спиной к дереву или скале, шамана первым.";

    /// <summary>
    /// Used twice as well: plain for Greydwarf_Shaman, and with a sentence about the stronger
    /// poison appended for Greydwarf_Shaman_Frozen.
    /// </summary>
    private const string ShamanPlan =
        "Шаман: лечит стаю и плюёт ядом узким конусом (35°) на 7 м — бить его ПЕРВЫМ, конус обходить вбок; хрупкий, падает за 2–3 удара; огонь ×2. Пока он жив, бить остальных бесполезно — он их лечит.";

    /// <summary>
    /// Shared by the four blob prefabs through one tactic row. It matches the blob rows of the main
    /// table, which keep 5 m and require poison mead.
    /// </summary>
    private const string BlobPlan =
        "Сгустень: облако яда вокруг себя, пока ты рядом. Мёд от яда до боя. С луком — держать 5 м и стрелять; в ближнем — тупым (×1.5): ударить один-два раза и сразу выйти из облака назад, вернуться, когда облако спало. Колющий и рубящий ×0.5. Медленный: отойти можно всегда.";

    /// <summary>
    /// One tactic row hands this text to the four draugr prefabs, sleeping and elite variants
    /// included.
    /// </summary>
    private const string DraugrPlan =
        "Драугр: одиночные удары с ясным замахом (замер 0.73 с) — парировать, потом 3 удара по оглушённому (урон ×2); стрелу лучника держать щитом. Огонь ×0.5, яд не берёт; лучший тип — любой физический.";

    /// <summary>
    /// Given to Bjorn, Bjorn_sleeping and Bjorn_spiritcaller through a single tactic row.
    /// </summary>
    private const string BearPlan =
        "Медведь: бегает быстро (7), бьёт узко вперёд на 4–5.5 м. Заходить сбоку; укус и лапы — парировать, серию лап — щит; топот (`slam`, раз в 12 с, 2.5 м) — выйти назад и вернуться. Огонь ×1.5 и рубящий; тупой и колющий ×0.5.";

    /// <summary>
    /// Given to Goblin and GoblinDeepNorth; the archer, shaman and brute variants have their own
    /// rows.
    /// </summary>
    private const string GoblinPlan =
        "Фулинг: удар раз в 2 с — щит держит; копейщик бросает копьё издалека — шаг вбок и сблизиться. Группой — по одному, шамана (щит своим) первым, спиной к частоколу или скале.";

    /// <summary>
    /// Shared by Dverger, DvergerDeepNorth and DvergerAshlands; the mage variants have a separate
    /// row.
    /// </summary>
    private const string DvergerPlan =
        "Дверг: арбалетчик бьёт болтом издалека и прикладом вблизи — сблизиться под щитом и бить в упор; в Туманных землях двергов не трогать первыми — они нейтральны, а на удар отвечает вся группа.";

    /// <summary>
    /// Given to Elaking and ElakingLantern.
    /// </summary>
    private const string ElakingPlan =
        "Элакинг (по дампу): когти раз в 2 с на 2 м — щит держит; прыжок по площади (`AttackJump`) — выйти назад. Огонь ×1.5, холод ×0.5; мёд от мороза в Глубоком Севере обязателен.";

    /// <summary>
    /// Given to Moose, Moose_calf and Moose_spiritcaller.
    /// </summary>
    private const string MoosePlan =
        "Лось (по дампу): бег 12.6 — не убежать; рога и копыта бьют узко вперёд на 5.5 м — заходить сбоку и бить по боку; щит на золоте держит. Колющий ×1 лучший, огонь ×1.5, тупой и рубящий ×0.5.";

    /// <summary>
    /// Given to JotunWarrior and JotunWarriorDualWield.
    /// </summary>
    private const string JotunPlan =
        "Криген (по дампу): взмахи 115° на 3 м — щит или кувырок за плечо; рывок и отскок (`charge`, `dodge`, по площади) — выйти назад. Холод ×0.25, колющий ×0.5 — рубящий или тупой. Удары раз в 1–3 с: серия короткая, щит не опускать.";

    /// <summary>
    /// Given to Troll and Troll_sleeping. Troll_Summoned has its own row that repeats the
    /// roll-and-hit advice.
    /// </summary>
    private const string TrollPlan =
        "Тролль (владелец): «кувырок — удар — кувырок — удар». Замах около секунды (замер 1.11–1.47 с): кувырок вбок точно под удар, затем 2–3 удара, снова кувырок. Не отходить дальше 8 м — оттуда он кидает камень (`troll_throw` работает только с 8 м). Колющий ×1.5 (копьё, атгейр, стрелы), тупой ×0.5. Со звёздами щит не держит — только кувырок.";

    /// <summary>
    /// Given to the three root prefabs, which also have Atk, Band and Punish rows in the main table
    /// with the same 3 s rhythm.
    /// </summary>
    private const string RootPlan =
        "Корень (владелец): «щупальца убить рядом, их атаки блокировать» — неподвижен, бьёт по кругу раз в 3 с: подойти, держать щит под его удар, 2 удара между ударами; 20–30 HP — падает быстро. Огонь ×1.5.";

    /// <summary>
    /// Shared by all seven Aspect_ prefabs through one tactic row.
    /// </summary>
    private const string AspectPlan =
        "Аспект босса (вторая фаза Келла): пока Келл неуязвим, бить аспектов — каждый дерётся как свой босс (см. его запись), но с меньшим здоровьем (1500–3000 HP).";

    /// <summary>
    /// Cache from prefab name to tactic text. It stays null until the first TacticOf call with a
    /// non-empty name, and after that it is reused for the rest of the process.
    /// </summary>
    private static Dictionary<string, string>? tacticByPrefab;

    /// <summary>
    /// Cache from prefab name to every main-table row naming that prefab, in table order. Index
    /// fills it on first use, and HasLines and Apply share it.
    /// </summary>
    private static Dictionary<string, List<PlaybookOverlayLine>>? byPrefab;

    /// <summary>
    /// Builds a row that changes attacks. item is either an exact attack item name or one of the
    /// selectors understood by Selects. The Fields mask records which of the three attack values
    /// Apply should write.
    /// </summary>
    private static PlaybookOverlayLine Atk(string[] prefabs, string item,
        PlaybookDefence defence, PlaybookDefence fallback, PlaybookRoll roll, string why)
    {
        // Defence is always part of the row, so every Atk row overwrites the defence of each
        // attack it selects.
        var fields = PlaybookField.Defence;
        // Auto leaves the Fallback bit clear, and Apply then keeps the attack's own fallback. Any
        // other value sets the bit so it is written. For example, the troll row passes Parry, so
        // the bit is set.
        if (fallback != PlaybookDefence.Auto) { fields |= PlaybookField.Fallback; }
        // None likewise leaves the roll direction as it was. The troll row passes Aside, so its
        // mask ends up as Defence|Fallback|Roll.
        if (roll != PlaybookRoll.None) { fields |= PlaybookField.Roll; }
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Item = item,
            Fields = fields,
            Defence = defence,
            Fallback = fallback,
            Roll = roll,
            Why = why,
        };
    }

    /// <summary>
    /// Builds an entry-level band row. No item is set, so Apply treats it as an entry-level row.
    /// </summary>
    private static PlaybookOverlayLine Band(string[] prefabs, PlaybookBand band,
        float keep, string why)
    {
        // The KeepRange bit is added only for a positive distance. The blob row (KeepRange, 5f)
        // carries Band|KeepRange. The Lox row (Flank, 0f) carries Band alone, and Apply then
        // zeroes the distance because Flank is neither KeepRange nor NeverMelee.
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Fields = keep > 0 ? PlaybookField.Band | PlaybookField.KeepRange : PlaybookField.Band,
            Band = band,
            KeepRange = keep,
            Why = why,
        };
    }

    /// <summary>
    /// Builds a row that sets the entry's punish cap, the number of hits allowed after a defence.
    /// The values used in the table are 1 to 3.
    /// </summary>
    private static PlaybookOverlayLine Punish(string[] prefabs, int cap, string why)
    {
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Fields = PlaybookField.Punish,
            PunishCap = cap,
            Why = why,
        };
    }

    /// <summary>
    /// Builds a row that sets the entry's pack rank. The table uses 4 for ticks and 5 for the
    /// shamans and the aspects.
    /// </summary>
    private static PlaybookOverlayLine Rank(string[] prefabs, int rank, string why)
    {
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Fields = PlaybookField.Rank,
            PackRank = rank,
            Why = why,
        };
    }

    /// <summary>
    /// Builds a row that adds flags. RemoveFlags keeps its default, so the row only ORs AddFlags
    /// into the entry.
    /// </summary>
    private static PlaybookOverlayLine Flags(string[] prefabs, PlaybookFlags add, string why)
    {
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Fields = PlaybookField.Flags,
            AddFlags = add,
            Why = why,
        };
    }

    /// <summary>
    /// Builds a row that brings one consumable (a resist mead) with the given need.
    /// </summary>
    private static PlaybookOverlayLine Resist(string[] prefabs, PlaybookConsumableKind kind,
        PlaybookNeed need, string why)
    {
        // The consumable is created with the text "overlay" and true. Merge reads the Kind, Need
        // and Overlay of existing and added consumables to decide whether this one replaces a
        // derived one of the same kind.
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Fields = PlaybookField.Consumables,
            Consumables =
            [
                new PlaybookConsumable(kind, need, "overlay", true),
            ],
            Why = why,
        };
    }

    /// <summary>
    /// The opposite of Flags: this row clears bits. It is used for Eikthyr and its aspect to drop
    /// the Charger flag that the derived data had set.
    /// </summary>
    private static PlaybookOverlayLine Unflag(string[] prefabs, PlaybookFlags remove, string why)
    {
        return new PlaybookOverlayLine
        {
            Prefabs = prefabs,
            Fields = PlaybookField.Flags,
            RemoveFlags = remove,
            Why = why,
        };
    }

    /// <summary>
    /// A row that changes nothing and only carries a reason. Its Fields stay at the default, so
    /// Apply's entry-level branch leaves all values alone, but a note is still appended.
    /// </summary>
    private static PlaybookOverlayLine Note(string[] prefabs, string why)
    {
        return new PlaybookOverlayLine { Prefabs = prefabs, Why = why };
    }

    /// <summary>
    /// Shorthand so that table rows read as plain prefab lists; it returns the params array itself.
    /// </summary>
    private static string[] P(params string[] prefabs) => prefabs;

    /// <summary>
    /// Pairs a prefab list with the text TacticOf returns for each name in it.
    /// </summary>
    private static PlaybookTacticLine Tactic(string[] prefabs, string text) => new()
    {
        Prefabs = prefabs,
        Text = text,
    };

    /// <summary>
    /// Read-only view of the tactic table, in declaration order.
    /// </summary>
    public static IReadOnlyList<PlaybookTacticLine> TacticLines => TacticTable;

    /// <summary>The one-line tactic of a prefab, or an empty string.</summary>
    public static string TacticOf(string prefab)
    {
        // Null or empty names return "" at once. This also keeps a null key away from
        // Dictionary.TryGetValue, which throws on null.
        if (string.IsNullOrEmpty(prefab)) { return ""; }
        // The cache is read into a local, so the null check and the lookup use the same reference.
        var map = tacticByPrefab;
        if (map == null)
        {
            // Lookups use ordinal comparison, so the names are case-sensitive and must match the
            // prefab exactly.
            map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in TacticTable)
            {
                foreach (var name in line.Prefabs)
                {
                    // If a prefab appears in more than one tactic row, the first row in table
                    // order wins and later ones are ignored.
                    if (!map.ContainsKey(name)) { map[name] = line.Text; }
                }
            }
            tacticByPrefab = map;
        }
        // A prefab without a tactic row gets "", the same value as a null or empty name.
        return map.TryGetValue(prefab, out var tactic) ? tactic : "";
    }

    /// <summary>
    /// Builds the prefab-to-rows map once and returns the cached map afterwards. It is used by
    /// HasLines and Apply.
    /// </summary>
    private static Dictionary<string, List<PlaybookOverlayLine>> Index()
    {
        // After the first call, later calls return the cached map without walking Table again.
        if (byPrefab != null) { return byPrefab; }
        // Ordinal and case-sensitive, like the tactic cache.
        var map = new Dictionary<string, List<PlaybookOverlayLine>>(StringComparer.Ordinal);
        foreach (var line in Table)
        {
            foreach (var name in line.Prefabs)
            {
                if (!map.TryGetValue(name, out var lines))
                {
                    // The list is created the first time a prefab is seen, and the same reference
                    // is kept in the local for the Add below.
                    map[name] = lines = new List<PlaybookOverlayLine>();
                }
                // Rows are appended as Table is scanned, so each prefab's list keeps table order.
                // Apply runs the rows in that order, and a later row writing the same field wins.
                // For Troll the Atk row comes before the Punish row.
                lines.Add(line);
            }
        }
        byPrefab = map;
        return map;
    }

    /// <summary>
    /// Exposes every overlay row in table order, including rows for prefabs that share lists.
    /// </summary>
    public static IReadOnlyList<PlaybookOverlayLine> Lines => Table;

    /// <summary>
    /// True when at least one overlay row names the prefab, compared ordinally.
    /// </summary>
    public static bool HasLines(string prefab) => Index().ContainsKey(prefab);

    /// <summary>
    /// Decides whether a row's item string picks an attack. Four selectors start with an asterisk;
    /// any other string must equal the attack's Item exactly.
    /// </summary>
    private static bool Selects(string selector, PlaybookAttack attack)
    {
        switch (selector)
        {
            case "*":
                // "*" picks every attack flagged Damaging and skips abilities without damage. The
                // Deathsquito and root rows use it.
                return attack.Damaging;
            case "*melee":
                // "*melee" relies on the attack's own Melee flag rather than its shape.
                return attack.Melee;
            case "*ranged":
                // Cloud counts as ranged here and also as a zone below, so a cloud attack matches
                // both selectors.
                return attack.Shape == PlaybookShape.Projectile
                    || attack.Shape == PlaybookShape.Volley
                    || attack.Shape == PlaybookShape.Cloud;
            case "*zone":
                // "*zone" covers Area, Cloud and Hazard. For example, the blob rows use it to set
                // StepOut with a backward roll on the cloud around the creature.
                return attack.Shape == PlaybookShape.Area
                    || attack.Shape == PlaybookShape.Cloud
                    || attack.Shape == PlaybookShape.Hazard;
            default:
                // Any other selector is an exact, case-sensitive attack item name such as
                // "lox_bite". Rows whose name matches no attack of the entry change nothing.
                return string.Equals(attack.Item, selector, StringComparison.Ordinal);
        }
    }

    /// <summary>How many attacks of the entry a line's selector picks.</summary>
    public static int Selected(PlaybookEntry e, PlaybookOverlayLine line)
    {
        // Entry-level rows have no item and therefore select nothing, so the answer is 0 for them.
        if (line.Item.Length == 0) { return 0; }
        int count = 0;
        // Counts with the same Selects rule that Apply uses, so the number equals how many attacks
        // Apply would change for this row.
        foreach (var attack in e.Attacks)
        {
            if (Selects(line.Item, attack)) { count++; }
        }
        return count;
    }

    /// <summary>
    /// Applies every overlay row for the entry's prefab, in table order, changing the entry and its
    /// attacks in place.
    /// </summary>
    public static void Apply(PlaybookEntry e)
    {
        // Entries without rows return here untouched, and the headline and punish values are not
        // recomputed for them.
        if (!Index().TryGetValue(e.Prefab, out var lines)) { return; }
        foreach (var line in lines)
        {
            // A non-empty Item marks an attack-level row. All other rows go to the entry-level
            // branch.
            if (line.Item.Length > 0)
            {
                foreach (var attack in e.Attacks)
                {
                    // Each attack is tested on its own, so one selector row can change several
                    // attacks; "*melee" changes every melee attack.
                    if (!Selects(line.Item, attack)) { continue; }
                    // Only the values whose bits are set are written. An Atk row with an Auto
                    // fallback leaves Fallback as derived.
                    if ((line.Fields & PlaybookField.Defence) != 0) { attack.Defence = line.Defence; }
                    if ((line.Fields & PlaybookField.Fallback) != 0) { attack.Fallback = line.Fallback; }
                    if ((line.Fields & PlaybookField.Roll) != 0) { attack.Roll = line.Roll; }
                    // Overlaid gathers the row's bits on the attack, so after several rows it
                    // holds the union of every field an overlay touched.
                    attack.Overlaid |= line.Fields;
                    // WhyDefence and WhyRoll are set to "overlay" only when their bit is present.
                    // No reason is recorded for a fallback change.
                    if ((line.Fields & PlaybookField.Defence) != 0) { attack.WhyDefence = "overlay"; }
                    if ((line.Fields & PlaybookField.Roll) != 0) { attack.WhyRoll = "overlay"; }
                }
            }
            else
            {
                // Band rows replace the derived band and mark the entry with BandOverlay.
                if ((line.Fields & PlaybookField.Band) != 0)
                {
                    e.Band = line.Band;
                    e.BandOverlay = true;
                    if (line.KeepRange > 0)
                    {
                        // A positive distance always wins. For example, SeekerBrute becomes
                        // KeepRange at 6 m.
                        e.KeepRangeMeters = line.KeepRange;
                    }
                    else if (line.Band != PlaybookBand.KeepRange && line.Band != PlaybookBand.NeverMelee)
                    {
                        // Without a distance, the kept range is cleared for bands that do not use
                        // one, such as Melee, Flank, Hold or Ranged. A KeepRange or NeverMelee
                        // band written with no distance keeps the derived meters.
                        e.KeepRangeMeters = 0;
                    }
                }
                // The cap replaces any earlier value. Repunish below runs after all rows, so it
                // sees the final cap.
                if ((line.Fields & PlaybookField.Punish) != 0) { e.PunishCap = line.PunishCap; }
                if ((line.Fields & PlaybookField.Rank) != 0)
                {
                    e.PackRank = line.PackRank;
                    // The source of the rank is recorded as "overlay" next to the value.
                    e.PackWhy = "overlay";
                }
                if ((line.Fields & PlaybookField.Flags) != 0)
                {
                    // Flags are added first and then removed, so a bit present in both AddFlags
                    // and RemoveFlags ends up cleared. For example, Eikthyr: Charger is removed
                    // and all other bits stay.
                    e.Flags = (e.Flags | line.AddFlags) & ~line.RemoveFlags;
                }
                // The null check lets a row that carries the Consumables bit without an array pass
                // without merging.
                if ((line.Fields & PlaybookField.Consumables) != 0 && line.Consumables != null)
                {
                    Merge(e, line.Consumables);
                }
                // Entry-level bits are gathered the same way as attack bits. A Note row adds
                // nothing because its Fields are empty.
                e.Overlaid |= line.Fields;
            }
            // Every row adds a note, Note rows included: the item (empty for entry-level rows),
            // its field bits, its reason, and the mead kinds it brings. Notes are appended, so
            // each call to Apply adds them again.
            e.Notes.Add(new PlaybookNote(line.Item, line.Fields, line.Why, MeadKinds(line)));
        }
        // The headline and the punish values are recomputed only once, after every row has been
        // applied, so both reflect the final band, defences, cap and flags.
        CombatPlaybookBuilder.Headline(e);
        CombatPlaybookBuilder.Repunish(e);
    }

    /// <summary>
    /// Lists the consumable kinds a row brings, in the row's order. It returns null rather than an
    /// empty array when there are none.
    /// </summary>
    private static PlaybookConsumableKind[]? MeadKinds(PlaybookOverlayLine line)
    {
        if (line.Consumables == null || line.Consumables.Length == 0) { return null; }
        var kinds = new PlaybookConsumableKind[line.Consumables.Length];
        for (int i = 0; i < kinds.Length; i++) { kinds[i] = line.Consumables[i].Kind; }
        return kinds;
    }

    /// <summary>
    /// Combines the row's consumables with the entry's current list and stores the result as a new
    /// array. The previous array object is not changed.
    /// </summary>
    private static void Merge(PlaybookEntry e, PlaybookConsumable[] added)
    {
        // The working copy keeps the order of the existing consumables; new kinds are appended
        // after them.
        var merged = new List<PlaybookConsumable>(e.Consumables);
        foreach (var item in added)
        {
            // Consumables are matched by Kind only, so each kind appears once in the result.
            int at = merged.FindIndex(x => x.Kind == item.Kind);
            // A missing kind is added. An existing one is replaced when its Need value is lower
            // than the row's, or equal and not itself from an overlay. As a result, an overlay
            // never lowers a need and wins ties against derived data. Between two overlay rows of
            // equal need, the first one is kept.
            if (at < 0)
            {
                merged.Add(item);
            }
            else if (merged[at].Need < item.Need || (merged[at].Need == item.Need && !merged[at].Overlay))
            {
                // The whole consumable is replaced, including its source text and overlay flag,
                // not just the need.
                merged[at] = item;
            }
        }
        // The entry's consumables array is swapped for the merged result in one step.
        e.Consumables = merged.ToArray();
    }

    /// <summary>
    /// The main overlay table. One prefab can appear in several rows, and rows with a prefab list
    /// give every listed name the same change. For each prefab, rows run in the order written here,
    /// so Troll gets its attack choices first and its punish cap second. The Why texts become the
    /// notes added by Apply.
    /// </summary>
    private static readonly PlaybookOverlayLine[] Table =
    {
        Atk(P("Troll", "Troll_sleeping"), "*melee", PlaybookDefence.Roll, PlaybookDefence.Parry, PlaybookRoll.Aside,
            "Игрок и владелец (native 84, 96): тролль замахивается около секунды; кувырок в сторону точно под момент удара оставляет его с пустым ударом, и в паузу вставляются удары. Атлас на бронзе с баклером считает парирование выгодным, но парирование требует точного окна в четверть секунды, а кувырок не требует, поэтому кувырок первичен, парирование — запас."),
        Punish(P("Troll", "Troll_sleeping"), 3,
            "Владелец: «кувырок в сторону — 2–3 удара». Это потолок жадности: дальше следующий замах закрывает окно (живое окно PunishWindowRules считает остальное по настоящим перезарядкам оружия тролля)."),
        Rank(P("Greydwarf_Shaman", "Greydwarf_Shaman_Frozen"), 5,
            "Игрок: шаман лечит стаю грейдвурфов и стреляет ядом — его убивают первым (PackPriorityRules: бонус целителя). Данные это видят сами (ability без урона со снарядом-лечилкой); строка записывает правило владельца."),
        Atk(P("Greydwarf_Shaman"), "Greydwarf_shaman_attack", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игрок: яд шамана — узкий конус (35°) на 7 м; выходят из него в сторону, шаг назад оставляет в конусе."),
        Atk(P("Greydwarf_Shaman_Frozen"), "Greydwarf_shaman_attack_frozen", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "То же для северного шамана: конус 35° на 7 м, яд в шесть раз сильнее."),
        Band(P("Blob", "BlobElite", "BlobAspect", "BlobMork"), PlaybookBand.KeepRange, 5f,
            "Игрок: сгустень бьёт ядом по площади вокруг себя (радиус атаки 0). Стоять в облаке нельзя: бьют издалека (лук) или тупым (дубина, молот: тупой урон он получает в 1.5 раза больше) и сразу выходят из облака. Бегает медленно (2): компаньон его легко опережает."),
        Atk(P("Blob", "BlobElite", "BlobAspect", "BlobMork"), "*zone", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Back,
            "Облако вокруг моба: кувырок/шаг прямо от него, вбок остаётся в облаке."),
        Resist(P("Blob", "BlobElite", "BlobAspect", "BlobMork"), PlaybookConsumableKind.PoisonResist, PlaybookNeed.Required,
            "Игрок и декомпиляция: яд — весь урон облака сгустня. Броня и щит режут яд так же, как остальной урон (HitData.ApplyArmor и BlockDamage уменьшают все типы), но облако бьёт снова, пока стоишь в нём; мёд от яда вдвое режет урон ядом (ResistedFactor 0.5) — выпить до встречи."),
        Atk(P("BlobTar"), "blobtar_attack", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игрок (eip.gg): смоляные шары поросли замедляют и блоком не снимаются, а сама поросль не оглушается — уходить из линии залпа вбок, не стоять под щитом."),
        Atk(P("Wolf", "Fenring", "Ulv"), "*melee", PlaybookDefence.Parry, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игрок: волк, фенринг и ульв бегут 7–8 м/с (быстрее компаньона), кайт невозможен, замах короткий — кувырок вслепую рискован. Щит с парированием держит укус (атлас: на железе и баклере блок оставляет малую долю удара), парируют по времени замаха и бьют в паузу после броска."),
        Punish(P("Wolf", "Fenring", "Ulv"), 1,
            "Игрок: «бросок — укус — один удар в паузу». У волка три отдельных предмета-атаки по 5 с: старт новой атаки возможен почти сразу, окно между двумя — на один взмах."),
        Flags(P("Wolf", "Fenring", "Ulv"), PlaybookFlags.Charger,
            "Игрок: они бросаются на цель (прыжок в анимации укуса); в данных у волка все три атаки обычные горизонтальные, поэтому метку ставит оверлей."),
        Atk(P("Deathsquito"), "*", PlaybookDefence.Block, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игроки (eip.gg, xgamingserver): смертожал (10 HP, жалит на 90 колющего) не оглушается — парирование ничего не добавляет к блоку, окна ×2 после него нет; удары сбоку, сзади и сверху обходят щит спереди, тогда кувырок вбок. Он летает кругами, догонять бессмысленно: один ответный удар сразу после жала."),
        Flags(P("Deathsquito", "BlobTar"), PlaybookFlags.StaggerImmune,
            "Игроки (eip.gg, xgamingserver): смертожал и поросль (BlobTar) не оглушаются, как и все боссы: парирование даёт только снижение урона, «парировал — потом комбо» к ним не относится."),
        Band(P("Deathsquito"), PlaybookBand.Hold, 0f,
            "Игрок: смертожала не гоняют — он сам налетает; компаньон стоит и отвечает на налёт (CompanionAI.Playbook: PlaybookHolds)."),
        Punish(P("Deathsquito"), 1,
            "Одно попадание убивает (10 HP): один удар сразу после блока."),
        Band(P("Lox"), PlaybookBand.Flank, 0f,
            "Игрок: быкоящер бьёт вперёд (укус — дуга 45° на 5.5 м) и топчет площадь рядом с собой; сбоку и сзади его удары не достают. Бегает 7, убежать нельзя, поэтому обходят."),
        Atk(P("Lox"), "lox_bite", PlaybookDefence.Roll, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Укус с большой отдачей (150): кувырок в сторону, который заканчивается сбоку от него."),
        Punish(P("Lox"), 2,
            "Два удара по боку после уклонения: топот (раз в 12 с) и укус (раз в 4 с) идут по очереди."),
        Atk(P("Draugr", "Draugr_sleeping", "Draugr_Elite", "Draugr_Elite_sleeping"), "*melee", PlaybookDefence.Parry, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игрок: драугр бьёт одиночными телеграфированными ударами; удачное парирование оглушает его, а удары по оглушённому наносят вдвое больше (Character.RPC_Damage) — «парировал, потом комбо»."),
        Punish(P("Draugr", "Draugr_sleeping", "Draugr_Elite", "Draugr_Elite_sleeping"), 3,
            "Связка из трёх ударов по оглушённому после парирования."),
        Atk(P("Seeker"), "*melee", PlaybookDefence.Parry, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игрок: искатель бьёт колющими клешнями (узкие дуги 20–45°) и быстро бегает: щит и парирование; бег 6 близок к скорости компаньона, кайт ненадёжен."),
        Atk(P("SeekerBrute"), "*melee", PlaybookDefence.Roll, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игрок: солдат-искатель тяжёл (1500 HP, таран и укус на 4 м): кувырок в сторону."),
        Atk(P("SeekerBrute"), "SeekerBrute_groundslam", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Back,
            "Игрок: держаться вне радиуса топота солдата-искателя — он круговой и бьёт сильнее остальных ударов."),
        Band(P("SeekerBrute"), PlaybookBand.KeepRange, 6f,
            "Игрок: солдата-искателя бьют издалека, иначе приходится стоять в радиусе топота; бегает 6 против 7 у компаньона — отходить можно."),
        Band(P("Gjall"), PlaybookBand.Ranged, 0f,
            "Игрок: гьялль летает и плюётся огнём издалека (1500 HP), в ближнем бою до него не достать: лук или арбалет с места, без отбегания (он медленный, но стреляет на 30 м). Огонь он сопротивляется (Resistant), колющее и тупое проходят полностью."),
        Rank(P("Tick"), 4,
            "Игрок: клещи (из яиц гьялля и из земли) присасываются и сосут здоровье; 50 HP, уязвимы к колющему — убивать сразу, пока гьялль занят."),
        Band(P("Serpent"), PlaybookBand.Ranged, 0f,
            "Игроки: морского змея бьют из лука с корабля (морозные стрелы — дамп: мороз Weak, огонь Immune) или тянут гарпуном к берегу; щитом в ближнем бою он крушит корабль за пару ударов."),
        Band(P("Charred_Melee", "Charred_Melee_Dyrnwyn", "Charred_Twitcher"), PlaybookBand.KeepRange, 6f,
            "Игрок и владелец («обугленные — огонь/арбалет»): обугленные медленные (шаг 1.5, бег 4), арбалет с дистанции безопасен. Но по дампу огонь против них бесполезен (fire VeryResistant/Immune), колющее вдвое слабее (pierce Resistant), слабое место — spirit: арбалет берут ради дистанции, а не ради урона."),
        Note(P("Charred_Archer", "Charred_Mage"),
            "Обугленные лучники и чернокнижники стреляют издалека (20 м) и сами себя не подпускают: сближаться быстро и бить, как по любому стрелку (метка «ранг в стае»). Входящий огонь режет броня и огненное ячменное вино (`BarleyWine`, эффект Potion_barleywine; размер эффекта в дампе не указан) — для существ с огнём справочник выводит из данных нужность «полезно»."),
        Atk(P("TentaRoot", "TentaRoot_wild", "Aspect_TentaRoot"), "*", PlaybookDefence.Block, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Владелец (корни Старейшины): «убивать рядышком и блокировать их удары» — корень неподвижен, бьёт по кругу раз в 3 с и держится на 20–30 HP."),
        Band(P("TentaRoot", "TentaRoot_wild", "Aspect_TentaRoot"), PlaybookBand.Melee, 0f,
            "Корень не двигается: его добивают в ближнем бою, отходить от него не нужно."),
        Punish(P("TentaRoot", "TentaRoot_wild", "Aspect_TentaRoot"), 2,
            "Два удара между его ударами (интервал 3 с)."),
        Punish(P("gd_king"), 3,
            "Игроки (Steam): «наживить топот, парировать или уйти кувырком и ударить 2–3 раза». Топот Старейшины (площадь 3 м, интервал 5 с) — единственная его атака в упор, поэтому окно после него считается как после ближнего удара (близкая зональная атака в кадентности, потолок 3 удара)."),
        Note(P("gd_king"),
            "Игроки (Steam) и дамп: залп корней `gd_king_shoot` применяется только от 15 м (ai_range_min 15) — в ближнем бою до ~12 м его нет, поэтому отбегать далеко значит звать залп. Ближайшие 1–2 корня (`TentaRoot`) срубить и вернуться к боссу. Старейшина не оглушается: парирование топота даёт только снижение урона."),
        Band(P("Bonemass"), PlaybookBand.Melee, 0f,
            "Игрок: Масса костей — тупым оружием (blunt Weak, frost Weak; колющее VeryResistant, огонь VeryResistant, яд Immune): дубина, молот; из ядовитого облака выходят."),
        Atk(P("Bonemass"), "bonemass_attack_punch", PlaybookDefence.Roll, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Кулак с ядом (8.5 м): блок режет и яд (Humanoid.BlockAttack: HitData.BlockDamage уменьшает все типы и снимает эффект удара), но на железе с баклером остаётся 51.5 из 79.5 — больше половины HP эталона; поэтому кувырок вбок, щит — запас."),
        Resist(P("Bonemass"), PlaybookConsumableKind.PoisonResist, PlaybookNeed.Required,
            "Игрок и таблица боссов (BossChainData: MeadPoisonResist): яд Массы костей — главный урон, мёд обязателен."),
        Resist(P("Dragon"), PlaybookConsumableKind.FrostResist, PlaybookNeed.Required,
            "Игрок и таблица боссов (BossChainData: MeadFrostResist): ледяное дыхание и льдинки Матери."),
        Band(P("Dragon"), PlaybookBand.Ranged, 0f,
            "Игрок: Мать летает — только лук/арбалет; клешни бьют на 12 м, поэтому ближний бой — это кувырки под её лапами."),
        Atk(P("Dragon"), "dragon_coldbreath", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игрок: ледяное дыхание Матери — луч (30 м, 10° по дампу; мороз 200 и замерзание): со щитом в нём остаются стоять, а уходят из луча вбок, как и от залпа льдинок. Профиль летающего босса (BossModerRules) делает то же: шаг вбок из конуса, а кувырок, который кончается в конусе или пересекает его ось, запрещён."),
        Flags(P("GoblinKing"), PlaybookFlags.KeepMoving,
            "Игрок: Яглут — луч, нова и метеоры: на одном месте стоять нельзя, двигаться поперёк линии луча и выходить из круга новы."),
        Atk(P("GoblinKing"), "GoblinKing_Beam", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игрок (eip.gg): луч Яглута («дыхание молнии») бьёт по нескольку раз и сжигает стамину — не блокировать, уходить вбок; ближе 10 м луч не применяется (ai_range_min 10 по дампу), там работает нова."),
        Resist(P("GoblinKing", "Fader"), PlaybookConsumableKind.FireResist, PlaybookNeed.Required,
            "Игроки (ggservers, xgamingserver, bisecthosting) и дамп: огненное ячменное вино (`BarleyWine`, эффект Potion_barleywine) обязательно против Яглута и Прародителя — нова Яглута несёт огонь 65 + молнию 65, луч огонь 40, дыхание Прародителя огонь 60 + дух 60; размер эффекта в дампе не указан (игроки называют Resistant)."),
        Resist(P("SeekerQueen"), PlaybookConsumableKind.PoisonResist, PlaybookNeed.Required,
            "Таблица боссов (BossChainData: MeadPoisonResist): укус и плевки Королевы ядовитые."),
        Flags(P("SeekerQueen", "Fader"), PlaybookFlags.KeepMoving,
            "Игрок: Королева и Прародитель бьют широкими дугами на 8–10 м и зонами: не стоять, считать окна кувырка по импульсу удара."),
        Flags(P("FrozenKing", "FrozenKing_p3"), PlaybookFlags.KeepMoving,
            "Игрок: Король Мороза бьёт цепями на 10 м и шипами по зоне; в Глубоком Севере мёд от мороза обязателен всегда (биом холодный)."),
        Resist(P("FrozenKing_p3"), PlaybookConsumableKind.FrostResist, PlaybookNeed.Required,
            "Дамп: в третьей фазе цепи Келла несут огонь 50 + мороз 50, биом холодный; игроки (nodecraft): мёд от холода нужен всю схватку, как и в первой фазе (у третьей фазы нет биома в данных, поэтому без этой строки справочник писал «мёд не нужен»)."),
        Resist(P("FrozenKing_p3"), PlaybookConsumableKind.FireResist, PlaybookNeed.Useful,
            "Дамп и nodecraft: цепи и вращение Келла в третьей фазе несут огонь 50 рядом с морозом 50 (во второй половине боя важны и огонь, и холод): огненное ячменное вино полезно."),
        Note(P("FrozenKing_p2"),
            "Дамп: во второй фазе Келл (FrozenKing_p2, 7000 HP, ход 0) неуязвим — все типы урона Immune — и призывает аспектов семи боссов; игроки (nodecraft): его не бьют, убивают аспектов, пока он не вернётся. Метки «урон не проходит» и «только издалека» выводятся из данных."),
        Rank(P("Aspect_Eikthyr", "Aspect_Elder", "Aspect_Bonemass", "Aspect_Moder", "Aspect_Yagluth", "Aspect_SeekerQueen", "Aspect_Fader"), 5,
            "Игроки (nodecraft) и дамп: во второй фазе Келл неуязвим (FrozenKing_p2: все типы урона Immune), его призванные аспекты (1500–3000 HP, клоны боссов) убивают первыми, а не его самого."),
        Atk(P("Greydwarf_Elite"), "*melee", PlaybookDefence.Parry, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игрок и замер: у грейдвурфа-здоровяка один удар сверху (3 м, дуга 45°) с замахом 0.67 с (нативный замер AttackAtlas) — время на парирование есть; он оглушается, а по оглушённому удары идут вдвое (Character.RPC_Damage). Щит на бронзе и так держит удар (атлас: 1.57 из 8.19), поэтому блок — запас (исследование тактик P2-13)."),
        Punish(P("Greydwarf_Elite"), 2,
            "Игрок: после парирования здоровяка — два удара по оглушённому, дальше снова щит: его удар готов каждые 2 с (интервал дампа), а замах короткий."),
        Atk(P("GoblinBrute", "GoblinBrute_Hildir"), "GoblinBrute_Attack", PlaybookDefence.Parry, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игрок: берсерка фулингов парируют — он не босс и оглушается, а удар раз в 2 с (интервал дампа) иначе съедает стамину щита; щит из чёрного металла держит удар и без парирования (атлас: 7.08 из 46.72), поэтому блок — запас. Ярость (`GoblinBrute_RageAttack`) остаётся по данным: щит."),
        Unflag(P("Eikthyr", "Aspect_Eikthyr"), PlaybookFlags.Charger,
            "Исследование тактик (P2-18): `Eikthyr_charge` — не рывок, а молния из рогов вперёд (дальность 20 м, дуга 45°, ai_range 15 по дампу); слово «charge» в имени дало ложную метку «бросается»."),
        Atk(P("Eikthyr"), "Eikthyr_charge", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игрок: молния Эйктюра идёт полосой вперёд (20 м, 45°): из неё выходят шагом вбок — назад по полосе не уйти, а у его бока она не достаёт."),
        Atk(P("Aspect_Eikthyr"), "aspect_Eikthyr_charge", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "То же для аспекта Эйктюра во второй фазе Келла: молния полосой вперёд (20 м, 45°) — выйти вбок."),
        Atk(P("Fenring_Cultist"), "Fenring_attack_flames", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игрок: огонь культиста — узкий конус (35°) перед ним, как яд шамана: из конуса выходят вбок, шаг назад оставляет в огне."),
        Atk(P("Fenring_Cultist_Hildir", "Fenring_Cultist_Hildir_nochest"), "Fenring_attack_frost", PlaybookDefence.StepOut, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "То же для Гейрафы: ледяной конус (35°) — выйти вбок, назад по конусу не уйти."),
        Band(P("StoneGolem"), PlaybookBand.Melee, 0f,
            "Игрок и дамп: голема бьют в упор тупым оружием — тупой проходит ×1, рубящий и колющий ×0.5, огонь, мороз, яд и дух не берут (Immune); стрелы (колющий ×0.5) на 800 HP бесполезны, поэтому выведенная «дистанция» (медленный, тяжёлый, длинная досягаемость) не годится. Щит держит его удары (атлас: на серебре 7.95 из 43.32)."),
        Atk(P("Charred_Melee_Dyrnwyn"), "charred_dyrnwyn_greatsword_feint", PlaybookDefence.Roll, PlaybookDefence.Block, PlaybookRoll.Aside,
            "Игроки: обугленные воины делают обманный замах (feint — имя анимации в дампе) — время парирования по замаху ловится неверно; у Владыки Рето обманный удар 108 по эталону, щит на пламенном металле оставляет 28 (больше пятой части HP) — поэтому кувырок под сам удар, щит — запас."),
        Atk(P("Charred_Melee_Dyrnwyn"), "charred_dyrnwyn_greatsword_thrustfeint", PlaybookDefence.Block, PlaybookDefence.Roll, PlaybookRoll.Aside,
            "Игроки: обманный выпад Владыки Рето парированием не ловится (замах обманный); щит на пламенном металле держит его безопасно (атлас: 14.16 из 76.43) — держать щит, не ловить момент."),
        Band(P("BlobLava"), PlaybookBand.KeepRange, 6f,
            "Игрок и дамп: лавовый сгустень бьёт огнём вокруг себя (`blobLava_attack_aoe`, радиус атаки 0, урон в созданном объекте) — подходить незачем: стрелы и болты с дистанции; колющий у него ×0.5, но холод, молния и тупой ×1.5 (морозные стрелы). Бегает 2 — отойти можно всегда."),
        Band(P("BonemawSerpent"), PlaybookBand.Ranged, 0f,
            "Игрок и дамп: костепасть живёт в воде (can_swim), плюёт с 10 м (ai_range_min 10) и кусает только в упор (3 м) — с берега или корабля бьют арбалетом/луком с места, огонь не берёт, холод ×1.5."),
    };

    /// <summary>
    /// The tactic table read by TacticOf. Each row gives one text to every prefab it lists, and if
    /// a prefab were listed twice the earlier row would be used. Rows that use the plan constants
    /// share one text across variant prefabs, and the frozen greydwarf and shaman rows extend
    /// theirs with an extra sentence.
    /// </summary>
    private static readonly PlaybookTacticLine[] TacticTable =
    {
        Tactic(P("Neck"),
            "Никс: 5 HP, кусает раз в 4 с слабо — бить без остановки, защищаться незачем; огонь ×1.5 (факел). Живёт у воды — не заходить глубоко."),
        Tactic(P("Boar"),
            "Кабан: бросается в лоб (бег 8) — встретить ударом, не убегать; 10 HP — одно-два попадания. Стадо бить по одному."),
        Tactic(P("Greyling"),
            "Грейлинг: слабый и медленный (бег 4) — бить в упор без защиты; огонь ×2 (факел)."),
        Tactic(P("Skeleton", "Skeleton_NoArcher", "Skeleton_Meadows_noarcher", "Skeleton_Swamps", "Skeleton_Swamps_noarcher", "Skeleton_Mountains", "Skeleton_Mountains_noarcher", "Skeleton_Meadows", "Skeleton_aspect"),
            SkeletonPlan),
        Tactic(P("Draugr_Ranged", "Draugr_Ranged_sleeping"),
            "Драугр-лучник: стрела бьёт сильно (атлас: деревянный щит её не держит) — кувырок вбок по выстрелу, затем вплотную: в упор у него атак нет. В группе — первым."),
        Tactic(P("Eikthyr"),
            "Эйктюр: стоять у его бока — рога бьют узкой дугой 25° вперёд; молния из рогов (`Eikthyr_charge`, полоса 20 м) — шаг вбок, а не назад; топот 3 м (раз в 40 с) — выйти назад. Не оглушается: парирование окна ×2 не даёт — щит и удары по боку. Мёд не нужен; пока он бежит, годятся огненные стрелы."),
        Tactic(P("Greydwarf"),
            GreydwarfPlan),
        Tactic(P("Ghost", "Ghost_sleeping"),
            "Дух (склепы, ночь): физический урон ×0.5, дух ×1.5 — серебряное/духовное оружие, иначе бой вдвое дольше. Бьёт раз в 2 с, щит держит; огонь проходит полностью (×1) — огненные стрелы лучше обычных."),
        Tactic(P("Greydwarf_Shaman"),
            ShamanPlan),
        Tactic(P("Skeleton_Poison"),
            "Гнилые останки: булава с ядом (60 % урона), замах 1.2 с (замер) — парировать и бить серией по оглушённому. Тупой и огонь ×1.5, яд не берёт. Яд блок режет так же, как удар (Humanoid.BlockAttack)."),
        Tactic(P("Greydwarf_Elite"),
            "Грейдвурф-здоровяк: один удар сверху (3 м) с замахом 0.67 с — парировать, затем 2 удара по оглушённому и снова щит. Огонь ×2: огненные стрелы, пока он идёт."),
        Tactic(P("Bjorn", "Bjorn_sleeping", "Bjorn_spiritcaller"),
            BearPlan),
        Tactic(P("Skeleton_Hildir", "Skeleton_Hildir_nochest"),
            "Бренна: меч бьёт сильно (атлас: на бронзе блок пропускает 35 из 51 — парирование или кувырок), огненная нова у ног раз в 10 с — выйти назад, переждать. Тупой и холод ×1.5, огонь не берёт: булава или морозные стрелы между новами."),
        Tactic(P("Troll", "Troll_sleeping"),
            TrollPlan),
        Tactic(P("gd_king"),
            "Старейшина (владелец): «вблизи бить, от топота уворачиваться, щупальца убить рядом, их атаки блокировать». Стоять у ног: залп корней (`gd_king_shoot`) работает только с 15 м — отбегать значит звать залп. Топот (3 м, раз в 5 с) — кувырок назад, затем 2–3 удара. Призванные корни (`TentaRoot`) рядом — срубить (20–30 HP, их удар держать щитом) и вернуться к боссу. Огонь ×2: огненные стрелы, пока он идёт. Не оглушается."),
        Tactic(P("Surtling"),
            "Суртлинг: огненный шар — медленный снаряд, шаг вбок после выстрела; 20 HP, холод ×1.5, огонь не берёт. У огненных гейзеров их много — бить по одному."),
        Tactic(P("Blob", "BlobElite", "BlobAspect", "BlobMork"),
            BlobPlan),
        Tactic(P("Leech", "Leech_cave"),
            "Пиявка: живёт в воде — не заходить глубже колена, бить у берега, когда подплывает. Укус с ядом (78 %) — парировать (оглушается) и 2 удара; огонь не берёт."),
        Tactic(P("Draugr", "Draugr_sleeping", "Draugr_Elite", "Draugr_Elite_sleeping"),
            DraugrPlan),
        Tactic(P("Wraith"),
            "Призрак (ночь): летает медленно и сам подлетает — не гоняться; удар сверху раз в 2 с, щит держит. Физический ×0.5, огонь и дух ×1.5 — огненные стрелы, серебро."),
        Tactic(P("Writhan"),
            "Скручень (по дампу): медленный (бег 2), кусает узко (20°) на 5 м — шаг вбок из линии укуса и ответный удар; рубящий ×1.5 (топор), тупой и огонь ×0.5. Взрыв вокруг себя (`writhan_explode_aoe`, раз в 10 с) — выйти назад."),
        Tactic(P("BogWitchKvastur"),
            "Квастур: удар сверху раз в 2 с — парировать (на железе блок пропускает 13 из 33); огонь ×2 — огненные стрелы, факел-меч."),
        Tactic(P("Abomination"),
            "Мерзость: встаёт из болотной кучи. `Abomination_attack1` достаёт на 11 м узкой дугой (45°) — держаться сбоку, щит держит (атлас: 4.7 из 18.7); удары по площади (`attack2` на 7.6 м, `attack3` у ног) — выйти назад. Топор (рубящий ×1), огонь ×1.5; тупой ×0.5, колющий ×0.25 — не копьём и не стрелами без огня."),
        Tactic(P("Bonemass"),
            "Масса костей: мёд от яда обязателен. Тупым (булава, молот ×1.5) и морозом; колющий и огонь ×0.25. Кулак на 8.5 м — кувырок вбок (на железе блок оставляет больше половины HP), ядовитое облако — выйти назад и вернуться. Призванных скелетов и сгустней убивать по пути. Не оглушается."),
        Tactic(P("Bat", "Bat_Swamp"),
            "Летучая мышь: не гоняться — налетает сама и бьёт слабо; один удар, когда подлетела."),
        Tactic(P("Ulv"),
            "Ульв: стая быстрых (бег 8) — не убежать и не кайтить. Встать спиной к скале, щит: парировать укус, один удар в паузу. Яд ×1.5, огонь ×0.25."),
        Tactic(P("Wolf"),
            "Волк: стаей, бег 8 — не убежать и не кайтить. Встать спиной к скале или в проход, щит: парировать укус, один удар в паузу после броска, снова щит. Тип урона не важен."),
        Tactic(P("Hatchling"),
            "Дракончик: летает и плюёт льдом издалека — лук с места, огненные стрелы (×1.5); плевок — шаг вбок. В ближний бой не спускается."),
        Tactic(P("Fenring_Cultist"),
            "Культист: огненный конус (35°) — выйти вбок; когти раз в 2 с — щит держит (на серебре 1.7 из 20). Огонь его не берёт, яд ×1.5. Рядом с фенрингами — бить его первым: конус бьёт по всем."),
        Tactic(P("Fenring"),
            "Фенринг: ночью, бег 7 — не убежать. Прыжок с дистанции встретить щитом, когти — парировать, один удар в паузу, снова щит. Огонь ×1.5 (огненные стрелы, пока он бежит)."),
        Tactic(P("StoneGolem"),
            "Каменный голем: медленный (бег 4), но достаёт на 7–8.7 м. Драться в упор тупым оружием (тупой ×1; рубящий и колющий ×0.5; стихии не берут) — лук почти бесполезен. Щит держит его удары (на серебре 8 из 43); шип по прямой (дуга 0.1°) — шаг вбок, широкий взмах (104°) — кувырок за плечо."),
        Tactic(P("Fenring_Cultist_Hildir", "Fenring_Cultist_Hildir_nochest"),
            "Гейрафа: мёд от мороза; ледяной конус — выйти вбок, нова у ног — назад; когти держать щитом (двойные — 8 из 32 на серебре). Огонь ×1.5 (огненные стрелы), холод не берёт."),
        Tactic(P("Dragon"),
            "Матерь: мёд от мороза обязателен. Пока летает — лук/арбалет, огненные стрелы (×1.5); ледяное дыхание (луч 30 м) и залп льдинок — уходить поперёк; ближе 5 м эти атаки не работают. Сев на землю — к её боку: клешни бьют на 12 м, укус узко вперёд. Не оглушается."),
        Tactic(P("Deathsquito"),
            "Смертожал: 10 HP, жалит на 90 — не гоняться: стоять, щит к нему, после жала один удар (или стрела). Сбоку и сзади щит не держит — кувырок вбок. Не оглушается: парирование ничего не добавляет к блоку."),
        Tactic(P("BlobTar"),
            "Поросль: смоляные шары замедляют — выйти из залпа вбок, не стоять в смоле. Тупой и огонь ×1.5 (булава, огненные стрелы); не оглушается."),
        Tactic(P("GoblinShaman"),
            "Фулинг-шаман: ставит щит своим — бить его первым, огненный шар — шаг вбок. Медленный, 100 HP."),
        Tactic(P("Goblin", "GoblinDeepNorth"),
            GoblinPlan),
        Tactic(P("GoblinArcher"),
            "Фулинг-копейщик бросает копья издалека: шаг вбок от броска и сблизиться — в упор у него атак нет."),
        Tactic(P("GoblinBrute", "GoblinBrute_Hildir"),
            "Берсерк: обычный удар раз в 2 с — парировать (он оглушается) и 2 удара, снова щит; ярость (`GoblinBrute_RageAttack`, раз в 20 с) — держать щит, не ловить момент."),
        Tactic(P("Lox"),
            "Быкоящер: обходить сбоку или сзади — укус бьёт вперёд на 5.5 м, топот у передних ног; укус — кувырок вбок, топот — назад; 2 удара по боку. Колющий ×1 лучший (рубящий и тупой ×0.5), огонь ×1.5."),
        Tactic(P("GoblinShaman_Hildir", "GoblinShaman_Hildir_nochest"),
            "Зил: шаман-босс квеста — щит своим и огненные шары; бить его первым, шар — шаг вбок."),
        Tactic(P("Unbjorn"),
            "Гнилолап: как медведь, но сильнее — заходить сбоку; укус парировать, лапы держать щитом, топот — назад. Огонь и дух ×1.5; тупой, рубящий и колющий ×0.5."),
        Tactic(P("GoblinBruteBros", "GoblinBruteBros_nochest"),
            "Зил и Тангр: сначала Зил (щит своим и огненные шары — шаг вбок), затем Тангр: обычный удар парировать, ярость держать щитом."),
        Tactic(P("GoblinKing"),
            "Яглут: огненное ячменное вино обязательно. Луч работает только с 10 м, нова — у его ног (4.5 м), метеоры — где угодно. С луком держать 6–9 м: луча там нет (он только с 10 м), нова (радиус 4.5 м) не достаёт, а от метеоров уходить шагом; в ближнем бою — у ног, от новы (раз в 20 с) выйти назад и вернуться. Колющий ×0.25, огонь ×0.5 — рубящий или тупой (морозник). Не стоять на месте."),
        Tactic(P("Tick"),
            "Клещ: присасывается и сосёт здоровье — убивать сразу, как появился (50 HP); колющий ×1.5."),
        Tactic(P("Seeker"),
            "Искатель: клешни бьют узко (20–45°) — парировать (оглушается) и бить; взлетает и садится — не гнаться за ним в воздухе. Физический урон ×0.5 — магия и стихийное оружие идут полностью. Группой — спиной к скале."),
        Tactic(P("Dverger", "DvergerDeepNorth", "DvergerAshlands"),
            DvergerPlan),
        Tactic(P("DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport"),
            "Дверг-маг: огненный шар и ледяная стрела (атлас: ледяная на хитине — кувырок), нова у ног — назад; лечит и ставит щиты своим — бить его первым, сближаться быстро."),
        Tactic(P("Gjall"),
            "Гьялль: лук/арбалет с места — он медленный и висит высоко; плевок огнём — шаг вбок; ближе 6 м плевка нет. Клещей из его яиц убивать сразу. Огонь ×0.5."),
        Tactic(P("SeekerBrute"),
            "Солдат-искатель: 1500 HP, физический ×0.5 — стихийное оружие лучше. Таран и удар головой откидывают далеко — кувырок вбок; топот (у ног) — назад. Не стоять перед ним: игроки бьют сзади, в брюхо; с луком — 6 м и отход."),
        Tactic(P("SeekerQueen"),
            "Королева: мёд от яда обязателен. Телепортируется и зовёт выводок — выводок убивать сразу. Пощёчина (145°, 10 м, раз в 4 с) — щит или кувырок за плечо; укус (128 по эталону) — парирование лишь режет урон, поэтому кувырок вбок, если щит не держит; плевок-залп — щит; удар по площади у ног — назад. Колющий ×0.5 — меч, булава. Не оглушается."),
        Tactic(P("Charred_Archer", "Charred_Archer_Fader"),
            "Обугленный лучник: стреляет и даёт залп — сблизиться под щитом (щит на пламенном металле держит), в упор бить. Дух ×1.5, огонь ×0.25, колющий ×0.5."),
        Tactic(P("Volture"),
            "Стервятник: летает и налетает — не гоняться; когти держать щитом, один-два удара после налёта. Холод ×1.5."),
        Tactic(P("Charred_Twitcher", "Charred_Twitcher_Summoned"),
            "Дергун: широкие царапины (115°) — щит или кувырок за плечо; бросок — шаг вбок. Дух ×1.5, огонь ×0.25."),
        Tactic(P("BlobLava"),
            "Лавовый сгустень: огонь вокруг себя — не подходить, стрелять с 6 м (холод, молния, тупой ×1.5; колющий ×0.5 — лучше морозные стрелы)."),
        Tactic(P("Charred_Mage"),
            "Обугленный чернокнижник: призывает дергунов — убивать его первым, огненный шар — шаг вбок; сближаться быстро, в упор он только колдует."),
        Tactic(P("Charred_Melee", "Charred_Melee_Fader"),
            "Обугленный воин: двуручный меч с обманными замахами (`feint`) — держать щит, а не ловить парирование; широкий взмах (115°) — кувырок за плечо. Дух ×1.5; огонь ×0.25, колющий ×0.5 — арбалет берут ради дистанции, не ради урона."),
        Tactic(P("Asksvin"),
            "Пеплозавр: бег 9 и прыжок с 3 м (`Asksvin_Pounce`) — не убегать, встречать щитом; удар головой откидывает. Огонь и яд ×0.5. Стаей — спиной к скале."),
        Tactic(P("BonemawSerpent"),
            "Костепасть: из воды плюёт с 10 м и кусает в упор — с берега или корабля арбалет/лук с места; огонь не берёт, холод ×1.5."),
        Tactic(P("FallenValkyrie"),
            "Падшая валькирия: летает (бег 20) — арбалет с места. Когда пикирует — щит под когти (6 м), вращение у земли (360°) — выйти назад, плевок (с 7 м, лужа на земле) — шаг вбок. Дух ×1.5, огонь ×0.5."),
        Tactic(P("Morgen", "Morgen_NonSleeping"),
            "Морген: тупой, рубящий, колющий и огонь ×0.5, молния ×1.5 — молниевое оружие. Укус и взмахи (6 м) идут без пауз — щит и удар между ними, серии нет; прыжок-удар (`Morgen_bodyslam`) с 5 м — не отходить; заходить сбоку."),
        Tactic(P("Charred_Melee_Dyrnwyn"),
            "Владыка Рето: как обугленный воин, но удары до 108 — обманный замах уходить кувырком, обманный выпад держать щитом, обычные удары парировать. Дух ×1.5; огонь и колющий ×0.5."),
        Tactic(P("Fader"),
            "Прародитель: огненное ячменное вино обязательно. Стоять у ног сбоку — укус и когти бьют на 10 м узко вперёд (парирование только режет урон); вращение (8 м) и рёв — назад; метеоры, трещины, стена огня — не стоять на месте. Огонь и дух не берут, колющий ×0.5 — рубящий, тупой, холод, молния."),
        Tactic(P("Ghost_old", "Ghost_Void"),
            "Пустота (по дампу): бьёт слабо; физический ×0.5, дух ×1.5 — серебро/дух."),
        Tactic(P("Greydwarf_Frozen"),
            GreydwarfPlan + " На севере — мёд от мороза."),
        Tactic(P("Skeleton_DeepNorth"),
            "Скелет севера (по дампу): булава раз в 3 с — щит держит; тупой ×1.5, колющий ×0.5. Мёд от мороза."),
        Tactic(P("Greydwarf_Shaman_Frozen"),
            ShamanPlan + " Северный шаман плюёт ядом в шесть раз сильнее."),
        Tactic(P("Elaking", "ElakingLantern"),
            ElakingPlan),
        Tactic(P("ShadowPerson"),
            "Тень (по дампу): урон не проходит ни одного типа — не драться, уйти из её досягаемости."),
        Tactic(P("JotunWitch"),
            "Хексен (по дампу): летает; луч на 50 м и молния — лук с места, огонь ×1.5; луч держать щитом, молнию — шаг вбок; отскоки по площади — назад."),
        Tactic(P("Moose", "Moose_calf", "Moose_spiritcaller"),
            MoosePlan),
        Tactic(P("JotunWarrior", "JotunWarriorDualWield"),
            JotunPlan),
        Tactic(P("ElakingMole"),
            "Безглазый (по дампу): когти с ядом (45 %) раз в 2 с — парировать; песчаное облако — щит. Медленный (бег 2)."),
        Tactic(P("Barka"),
            "Барка (по дампу): удары на 8–10 м; `Barka_Backslam` бьёт НАЗАД — не стоять сзади, держаться сбоку вплотную; `Barka_SlamDrive` — прыжок с 10–20 м: не отходить далеко. Тяжёлые удары парировать, вихрь плети (160°) — кувырок за плечо. Огонь ×1.5, физический ×0.5."),
        Tactic(P("TrollFrost"),
            "Гаммельтролль (по дампу): медленный (бег 3), кулак достаёт на 15 м — держать 17.5 м и стрелять; если догнал — кулак парировать, удар сверху держать щитом, залп камней — щит. Огонь не берёт."),
        Tactic(P("FrozenKing"),
            "Келл, первая фаза (по дампу): мёд от мороза. Цепи сверху на 10 м узко (40°) — шаг вбок или щит; рывок цепью (94 по эталону) — парировать или кувырок; вихрь у ног — назад. Не стоять на месте; не оглушается."),
        Tactic(P("FrozenKing_p2"),
            "Келл, вторая фаза: неуязвим (все типы Immune) — его не бить; убивать призванных аспектов боссов, пока он не вернётся."),
        Tactic(P("FrozenKing_p3"),
            "Келл, третья фаза (по дампу): мёд от мороза, огненное вино полезно. Шквал цепей (5 м, 94) — парировать или кувырок, двойные удары сверху (10 м) — щит, дождь шипов и вихрь — уйти; призванные щупальца бить по пути."),
        Tactic(P("Serpent"),
            "Морской змей: с корабля — лук с морозными стрелами (холод ×1.5, огонь не берёт); в ближнем бою он ломает корабль, щитом его не держат."),
        Tactic(P("TentaRoot", "TentaRoot_wild", "Aspect_TentaRoot"),
            RootPlan),
        Tactic(P("Aspect_Eikthyr", "Aspect_Elder", "Aspect_Bonemass", "Aspect_Moder", "Aspect_Yagluth", "Aspect_SeekerQueen", "Aspect_Fader"),
            AspectPlan),
        Tactic(P("Troll_Summoned"),
            "Призванный тролль — союзник игрока (посох, фракция игроков): компаньон с ним не дерётся. Если всё же враг — как тролль: кувырок вбок под удар и 2–3 удара; холод ×1.5, огонь не берёт."),
        Tactic(P("Hive"),
            "Улей (`Hive`, префаб дампа без спавна): облако у себя и удар на 8.5 м — держать 11 м и стрелять; удар в упор парировать. В игре его не встретить — запись для полноты."),
        Tactic(P("Mistile"),
            "Красный огонёк: летит и взрывается — не подпускать: удар или стрела издалека, у самого взрыва — шаг назад."),
        Tactic(P("SeekerBrood"),
            "Выводок искателя: 20 HP, приходит толпой — бить широкими взмахами, кусает слабо."),
    };

    /// <summary>
    /// Plain holder for one tactic row: the prefab names and the text returned for each of them.
    /// </summary>
    public sealed class PlaybookTacticLine
    {
        /// <summary>
        /// Starts as an empty array, so a row built without names contributes nothing to the tactic
        /// cache instead of failing while it is built.
        /// </summary>
        public string[] Prefabs = Array.Empty<string>();
        /// <summary>
        /// Starts empty, so a row without text gives its prefabs an empty tactic, the same value
        /// TacticOf returns for unknown names.
        /// </summary>
        public string Text = "";
    }
}
