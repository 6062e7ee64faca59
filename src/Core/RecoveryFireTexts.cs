/*
 * Keeps the fixed Russian and English lines for the recovery-fire behaviour, each under a stable
 * key, and turns the stage and reason enums into those keys. A caller first gets a key from
 * StatusKey or WhyKey, then passes the key and a language flag to Text, which looks it up in the
 * table. The two steps share nothing but the key strings.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Ready strings for the player's console and the current-status text, in Russian and in
/// English, each under a stable key.
/// </summary>
public static class RecoveryFireTexts
{
    /// <summary>
    /// Public keys for the status lines. The reason keys exist only as literals, both in All and in
    /// WhyKey, so renaming one means changing it in both places.
    /// </summary>
    public const string Seek = "recfire.seek";
    public const string Rest = "recfire.rest";
    public const string Build = "recfire.build";
    public const string Wait = "recfire.wait";
    public const string Provision = "recfire.provision";
    public const string Natural = "recfire.natural";

    /// <summary>
    /// One table row: a key with its Russian and English wording, set once by the constructor.
    /// </summary>
    public readonly struct Entry
    {
        public string Key { get; }
        public string Ru { get; }
        public string En { get; }
        public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }

    /// <summary>
    /// Text returns the first row whose key matches, so a duplicated key would hide every later row
    /// with that key.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        new Entry(Seek, "Ищу огонь, у которого можно отдохнуть…",
            "Looking for a fire to rest by…"),
        new Entry(Rest, "Отдыхаю у огня, пока не вернутся здоровье и силы",
            "Resting by the fire until my health and strength are back"),
        new Entry(Build, "Огня рядом нет: ставлю костёр, чтобы восстановиться",
            "No fire near: building a campfire to recover by"),
        new Entry(Wait, "Огня рядом нет, жду на месте: {0}",
            "No fire near, waiting here: {0}"),
        new Entry("recfire.why.noright",
            "строить без твоего разрешения я не буду",
            "I may not build without your permission"),
        new Entry("recfire.why.nohammer", "нет молота", "I have no hammer"),
        new Entry("recfire.why.nomaterials",
            "не хватает материалов на костёр",
            "not enough materials for a campfire"),
        new Entry("recfire.why.nosite",
            "нет подходящего места для костра",
            "no good place for a campfire"),
        new Entry("recfire.why.weather",
            "дождь погасит костёр", "rain would put a campfire out"),
        new Entry("recfire.why.danger",
            "рядом известная опасность", "a known danger is near"),
        new Entry("recfire.why.unsupported",
            "костёр здесь поставить нельзя",
            "a campfire cannot be built here"),
        new Entry("recfire.why.buildfailed",
            "костёр поставить не удалось",
            "the campfire could not be built"),
        new Entry("recfire.why.unusable",
            "новый костёр не горит",
            "the new campfire does not burn"),
        new Entry("recfire.why.released",
            "отдых прервали", "the rest was interrupted"),
        new Entry(Provision,
            "Огня рядом нет: добываю то, чего не хватает для костра",
            "No fire near: getting what a campfire still needs"),
        new Entry("recfire.why.provision",
            "дерево, камень или молот для костра добыть не удалось",
            "I could not get the wood, the stone or a hammer for a campfire"),
        new Entry(Natural,
            "Здоровье и силы вернутся сами не позже, чем огонь заметно помог бы: жду на месте",
            "My health and strength will be back by themselves about as soon as a fire could help: waiting here"),
        new Entry("recfire.why.natural",
            "огонь заметно не ускорит восстановление",
            "a fire would not speed the recovery up noticeably"),
    };

    /// <summary>
    /// Scans All in order. If no row matches, it returns the key itself, so a missing entry shows
    /// up as the raw key rather than an error. StatusKey's empty key comes back unchanged as "",
    /// because no row has an empty key.
    /// </summary>
    public static string Text(string key, bool ru)
    {
        foreach (var e in All)
        if (e.Key == key) return ru ? e.Ru : e.En;
        return key;
    }

    /// <summary>
    /// Any value without a case, including values the enum may gain later, falls back to the
    /// "cannot be built here" reason.
    /// </summary>
    public static string WhyKey(RecoveryFireWhy why)
    {
        switch (why)
        {
            case RecoveryFireWhy.NoRight: return "recfire.why.noright";
            case RecoveryFireWhy.NoHammer: return "recfire.why.nohammer";
            case RecoveryFireWhy.NoMaterials: return "recfire.why.nomaterials";
            case RecoveryFireWhy.NoSite: return "recfire.why.nosite";
            case RecoveryFireWhy.Weather: return "recfire.why.weather";
            case RecoveryFireWhy.Dangerous: return "recfire.why.danger";
            case RecoveryFireWhy.BuildFailed: return "recfire.why.buildfailed";
            case RecoveryFireWhy.NewFireUnusable: return "recfire.why.unusable";
            case RecoveryFireWhy.Released: return "recfire.why.released";
            case RecoveryFireWhy.ProvisionFailed: return "recfire.why.provision";
            case RecoveryFireWhy.NaturalFaster: return "recfire.why.natural";
        }
        return "recfire.why.unsupported";
    }

    /// <summary>
    /// Stages without a case, Natural included, give "", and Text then returns "" for it. Natural
    /// is only reached through the two-argument overload below.
    /// </summary>
    public static string StatusKey(RecoveryFireStage stage)
    {
        switch (stage)
        {
            case RecoveryFireStage.Seeking: return Seek;
            case RecoveryFireStage.Resting: return Rest;
            case RecoveryFireStage.Building: return Build;
            case RecoveryFireStage.Provisioning: return Provision;
            case RecoveryFireStage.Waiting: return Wait;
        }
        return "";
    }

    /// <summary>
    /// For example, Waiting with NaturalFaster gives "recfire.natural", a full sentence with no
    /// slot. Waiting with any other reason gives "recfire.wait", whose {0} slot still expects a
    /// composite-format argument.
    /// </summary>
    public static string StatusKey(RecoveryFireStage stage, RecoveryFireWhy why)
        => stage == RecoveryFireStage.Waiting && why == RecoveryFireWhy.NaturalFaster ? Natural : StatusKey(stage);
}
