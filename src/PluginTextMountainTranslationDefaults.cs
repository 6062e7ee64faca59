/*
 * Registers the default Russian and English wording for digging and ore-striking messages.
 * Register walks the Rows in order and passes each key with both texts to
 * CompanionLocalization.RegisterDefaults. PluginTextTranslationDefaults.Tables also refers to
 * Rows, and it holds the same array object rather than a copy.
 */
using static Altarex.Valheim.LivingCompanion.CompanionLocalization;

namespace Altarex.Valheim.LivingCompanion;

internal static class PluginTextMountainTranslationDefaults
{
    /// <summary>
    /// Keys start with "mountain." and no text carries a format slot, so every message is shown
    /// exactly as written. Correcting a translation means editing only the Ru or En column and
    /// leaving the key untouched.
    /// </summary>
    internal static readonly (string Key, string Ru, string En)[] Rows =
    {
        ("mountain.digging_is_not_allowed_here_a_ward_or_a_place", "Здесь копать нельзя: оберег или место, где строить и копать запрещено", "Digging is not allowed here: a ward or a place where building and digging are forbidden"),
        ("mountain.digging_the_ground_with_my_own_pickaxe_using_the", "Копаю землю собственной киркой штатной атакой", "Digging the ground with my own pickaxe using the stock attack"),
        ("mountain.striking_the_vein_with_my_own_pickaxe_using_the", "Бью жилу собственной киркой штатной атакой", "Striking the vein with my own pickaxe using the stock attack"),
        ("mountain.the_ground_at_this_point_is_not_loaded", "Земля в этой точке не загружена", "The ground at this point is not loaded"),
        ("mountain.the_stock_strike_does_not_reach_the_ground_at", "Штатный удар не достаёт до земли в этой точке", "The stock strike does not reach the ground at this point"),
        ("mountain.the_stock_strike_does_not_reach_the_vein_from", "Штатный удар не достаёт до жилы отсюда", "The stock strike does not reach the vein from here"),
        ("mountain.the_stock_strike_path_touches_only_the_pit", "Штатная траектория касается только земли ямы или жилы", "The stock strike path touches only the pit ground or the vein"),
        ("mountain.the_stock_strike_would_land_to_the_side_of_the", "Штатный удар лёг бы в стороне от размеченной точки", "The stock strike would land to the side of the marked point"),
        ("mountain.the_strike_at_the_ground_is_not_allowed_yet", "Удар по земле пока не разрешён", "The strike at the ground is not allowed yet"),
        ("mountain.the_strike_at_the_ground_was_interrupted_the", "Удар по земле прерван: команда, инструмент или место изменились", "The strike at the ground was interrupted: the command, tool or place changed"),
        ("mountain.there_is_no_stock_ground_at_this_point", "В этой точке нет штатной земли", "There is no stock ground at this point"),
    };

    /// <summary>
    /// Needs no state beyond the static Rows initializer, which C# runs before the class is first
    /// used, so it can be called at any point. Calling it again passes the same rows again.
    /// </summary>
    internal static void Register()
    {
        foreach (var row in Rows)
        {
            RegisterDefaults(row.Key, row.Ru, row.En);
        }
    }
}
