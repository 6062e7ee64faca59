/*
 * Registers the built-in Russian and English texts used when a companion reacts to a boss or enemy
 * attack: rolling, blocking with a shield, stepping out of a strike zone or crossing a volley
 * line. Register passes each row of Rows to CompanionLocalization.RegisterDefaults, in the same
 * way as the body text table, with keys that start with "boss.". Many rows are templates with up
 * to four numbered placeholders, and others are short fragments such as directions or owner words.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Static-only holder for the boss text table. It keeps no state beyond Rows, which its field
    /// initializer fills before Register reads it.
    /// </summary>
    internal static class PluginTextBossTranslationDefaults
    {
        /// <summary>
        /// Makes one RegisterDefaults call per row, in array order, with no filtering. If Rows were
        /// empty, nothing would be registered.
        /// </summary>
        internal static void Register()
        {
            // The tuple is taken apart by position, so Key, Ru, En in Rows must stay in that
            // order.
            foreach ((string key, string ru, string en) in Rows)
                CompanionLocalization.RegisterDefaults(key, ru, en);
        }
        
        /// <summary>
        /// Placeholder position is set for each language on its own: in "Leaving {0} strike zone on
        /// foot" the English puts {0} before the noun, while the Russian puts it after "зоны
        /// удара", so moving a placeholder in one language must not be copied to the other. The
        /// holding-shield template fills four slots, ending "(hits: {2}{3})", and the stamina
        /// fragment brings its own leading ", ".
        /// </summary>
        internal static readonly (string Key,string Ru,string En)[] Rows={
            ("boss.along_the_retreat","вдоль отхода: {0}","along the retreat: {0}"),
            ("boss.behind_135","; сзади (135°): {0}","; behind (135°): {0}"),
            ("boss.cannot_leave_the_strike_zone_on_foot_preparing_a","Выйти из зоны удара пешком нельзя ({0}): готовлю кувырок ко времени удара","Cannot leave the strike zone on foot ({0}): preparing a roll for the time of the strike"),
            ("boss.character","персонаж","character"),
            ("boss.could_not_raise_the_shield_against_strike_no","Щит против удара {0} поднять не удалось (нет щита, пауза после сброса или выносливость)","Could not raise the shield against {0} strike (no shield, a pause after a drop, or stamina)"),
            ("boss.holding_the_shield_on_strike_until_s_hits","Держу щит на ударе {0} до {1} с (попаданий: {2}{3})","Holding the shield on {0} strike until {1} s (hits: {2}{3})"),
            ("boss.leaving_strike_zone_on_foot_i_make_it_before_the","Ухожу из зоны удара {0} пешком: успеваю до попадания, кувырок и выносливость берегу","Leaving {0} strike zone on foot: I make it before the hit, saving the roll and stamina"),
            ("boss.local_footing","локальная опора","local footing"),
            ("boss.looking_for_a_retreat_or_a_roll","ищу отход или кувырок","looking for a retreat or a roll"),
            ("boss.moving_across_volley_line_while_i_walk_they_fly","Ухожу поперёк очереди выстрелов {0}: пока иду, они летят мимо, кувырок и щит берегу","Moving across {0} volley line: while I walk they fly past, saving the roll and the shield"),
            ("boss.no_direction","нет направления","no direction"),
            ("boss.not_holding_the_block","блок не держу","not holding the block"),
            ("boss.path_footing_is_not_observed","опора пути не наблюдается","path footing is not observed"),
            ("boss.shield_lowered","Щит опущен: {0}","Shield lowered: {0}"),
            ("boss.stamina_will_not_cover_all_of_them",", выносливости хватит не на все",", stamina will not cover all of them"),
            ("boss.the_boss_s","босса","the boss's"),
            ("boss.the_chain_of_steps_across_the_line_is_exhausted","цепочка шагов поперёк очереди исчерпана","the chain of steps across the line is exhausted"),
            ("boss.the_checked_point_lies_toward_the_boss","проверенная точка лежит в сторону босса","the checked point lies toward the boss"),
            ("boss.the_enemy_s","противника","the enemy's"),
            ("boss.the_roll_from_here_ends_inside_the_strike_zone","Кувырок отсюда кончается в зоне удара, а неуязвимость не покрывает её до конца","The roll from here ends inside the strike zone, and the invulnerability does not cover it to the end"),
            ("boss.the_shield_will_not_hold_strikes","Щит не потянет удары {0} ({1}): {2}","The shield will not hold {0} strikes ({1}): {2}"),
            ("boss.the_started_retreat_stopped_before_leaving_the","начатый отход остановился до выхода из зоны","the started retreat stopped before leaving the zone"),
            ("boss.waiting_for_strike_with_the_shield_i_will_raise","Жду удара {0} со щитом: подниму его через {1} с, чтобы он стоял к первому попаданию ({2} с)","Waiting for {0} strike with the shield: I will raise it in {1} s so that it is up for the first hit ({2} s)"),
            ("boss.waiting_for_the_moment_of_the_strike_a_roll_in_s","Жду момента удара: кувырок через {0} с, чтобы неуязвимость пришлась на попадание ({1} с)","Waiting for the moment of the strike: a roll in {0} s so that the invulnerability lands on the hit ({1} s)"),
            ("boss.waiting_for_volley_i_will_cut_across_the_line_s","Жду очереди выстрелов {0}: пойду поперёк линии за {1} с до первого попадания ({2} с)","Waiting for {0} volley: I will cut across the line {1} s before the first hit ({2} s)"),
            ("boss.waiting_until_it_becomes_visible_when_strike","Жду, пока станет видно, когда придёт удар {0}","Waiting until it becomes visible when {0} strike will land"),
            ("boss.waiting_until_it_is_clear_when_strike_will_land","Жду, пока станет ясно, когда придёт удар {0}: проверяю темп его замаха, кувырок не трачу вслепую","Waiting until it is clear when {0} strike will land: checking the pace of its swing, not spending the roll blindly"),
        };
    }
}
