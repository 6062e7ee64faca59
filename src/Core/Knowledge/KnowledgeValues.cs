/*
 * Defines size caps and single-value validators for knowledge data, plus an empty draft that keeps
 * each kind of row in its own list. The constants bound lengths, counts and numeric ranges;
 * ValidId, ValidText and FiniteIn check one value against them.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

using System.Collections.Generic;


public static class KnowledgeLimits
{
    public const int Schema = 1;
    public const int MaximumRowsPerTable = 100_000;
    public const int MaximumIdCharacters = 120;
    public const int MaximumTextCharacters = 160;
    public const int MaximumIngredients = 32;
    public const int MaximumDropEntries = 512;
    public const int MaximumExtensions = 64;
    public const int MaximumListItems = 128;
    public const int MaximumErrors = 32;
    public const int MaximumUnresolved = 64;
    public const int MaximumAmount = 1_000_000;
    public const int MaximumTier = 16;
    public const float MaximumMetres = 100_000f;

    /// <summary>
    /// Accepts 1 to 120 ASCII characters from space to tilde, excluding double quote and backslash.
    /// Spaces are allowed inside the id but not at either end.
    /// </summary>
    public static bool ValidId(string id)
    {
        if (string.IsNullOrEmpty(id)
            || id.Length > MaximumIdCharacters
            || id[0] == ' '
            || id[id.Length - 1] == ' ')
        {
            return false;
        }

        foreach (var value in id)
        {
            if (value < ' ' || value > '~' || value == '"' || value == '\\')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same as ValidId, except that an empty string also passes; null still fails.
    /// </summary>
    public static bool ValidOptionalId(string id)
    {
        return id != null && (id.Length == 0 || ValidId(id));
    }

    /// <summary>
    /// Empty text passes, null fails, and the limit is 160 UTF-16 units. Control characters and any
    /// surrogate half are rejected, so characters outside the Basic Multilingual Plane never pass.
    /// </summary>
    public static bool ValidText(string text)
    {
        if (text == null || text.Length > MaximumTextCharacters)
        {
            return false;
        }

        foreach (var value in text)
        {
            if (char.IsControl(value) || char.IsSurrogate(value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Both bounds are inclusive; NaN and both infinities fail whatever the range.
    /// </summary>
    public static bool FiniteIn(float value, float min, float max)
    {
        return !float.IsNaN(value)
               && !float.IsInfinity(value)
               && value >= min
               && value <= max;
    }
}

public sealed class KnowledgeDraft
{
    /// <summary>
    /// Starts with the current schema number and -1 in the third argument; every other argument is
    /// an empty string or zero.
    /// </summary>
    public KbHeader Header = new KbHeader(
        KnowledgeLimits.Schema,
        "",
        -1,
        "",
        "",
        "",
        0,
        "",
        0,
        "");
    /// <summary>
    /// The list references are readonly, but the lists themselves are filled in place.
    /// </summary>
    public readonly List<KbItem> Items = new List<KbItem>();
    public readonly List<KbRecipe> Recipes = new List<KbRecipe>();
    public readonly List<KbPiece> Pieces = new List<KbPiece>();
    public readonly List<KbStation> Stations = new List<KbStation>();
    public readonly List<KbConversion> Conversions = new List<KbConversion>();
    public readonly List<KbPickable> Pickables = new List<KbPickable>();
    public readonly List<KbDestructible> Destructibles = new List<KbDestructible>();
    public readonly List<KbCreature> Creatures = new List<KbCreature>();
    public readonly List<KbSpawn> Spawns = new List<KbSpawn>();
    public readonly List<KbVegetation> Vegetation = new List<KbVegetation>();
    public readonly List<KbLocation> Locations = new List<KbLocation>();
    public readonly List<KbLocationPart> Parts = new List<KbLocationPart>();
    public readonly List<KbAltar> Altars = new List<KbAltar>();
    public readonly List<KbLoot> Loot = new List<KbLoot>();
    public readonly List<KbTrade> Trades = new List<KbTrade>();
    public readonly List<KbBiomeInfo> Biomes = new List<KbBiomeInfo>();
}
