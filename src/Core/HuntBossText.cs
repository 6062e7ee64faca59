/*
 * Immutable pair of Russian and English display names for a boss key, set once through the
 * constructor.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Босс: ключ, имя по-русски и по-английски.</summary>
public readonly struct HuntBossText
{
    public HuntBossText(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    public string Key { get; }
    public string Ru { get; }
    public string En { get; }
}
