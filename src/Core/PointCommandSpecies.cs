namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// A point at a NAMED tree keeps the species in the answer instead of
/// collapsing it into the generic category word.  The first substring of the
/// <see cref="Table"/> that the prefab contains names the species, so the
/// table's order matters.
/// Used by the classifier's ChopDecision.
/// </summary>
public static class PointCommandSpecies
{
    /// <summary>Species table: lower-case prefab substring -> Russian name and
    /// English name.  ORDER IS SEMANTIC: AshlandsTree is listed before Beech
    /// and Birch, Yggashoot and Yggdrasil before the generic words.</summary>
    private static readonly (string prefab, string ru, string en)[] Table =
    {
        ("ashlandstree", "пепельное дерево", "ashlands tree"),
        ("yggashoot",    "побег Иггдрасиля", "Yggdrasil shoot"),
        ("yggdrasil",    "дерево Иггдрасиля", "Yggdrasil tree"),
        ("swamptree",    "болотное дерево", "swamp tree"),
        ("birch",        "берёзу", "birch"),
        ("beech",        "бук", "beech"),
        ("oak",          "дуб", "oak"),
        ("pine",         "сосну", "pine"),
        ("fir",          "ель", "fir"),
    };

    /// <summary>The species name for a prefab in the commander's language
    /// (<paramref name="russian"/>), or empty when the prefab names no
    /// species the table knows.</summary>
    public static string Name( string prefab, bool russian )
    {
        // A null prefab becomes "" and so matches no row, giving "".
        string p = ( prefab ?? "" ).ToLowerInvariant();
        // The first row whose substring occurs wins, which is why the order of the rows is
        // significant: for example, "pinetree_01" gives "сосну" or "pine".
        foreach ( var (sub, ru, en) in Table )
            if ( p.Contains( sub ) )
                return russian ? ru : en;
        return "";
    }
}
