/*
 * Maps each gear-choice reason and each equipment group to a stable lookup key and to fixed
 * Russian and English phrases, so chat and journal can show the same text. Keys come from the enum
 * member names, while the phrases come from hand-written switches with one default fallback each.
 * The Russian and English switches list the same members in the same order, and the two group
 * switches do the same.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Why the companion picked the piece it now uses, in two languages: chat, journal, the same text
    /// for both. The keys are stable.
    /// </summary>
    public static class GearAdvisorText
    {
        /// <summary>
        /// Builds the key from the member name in lower case, so BestMelee gives
        /// "gear.reason.bestmelee". Renaming an enum member silently changes its key. A value with
        /// no named member puts its number into the key instead, as Enum.ToString does.
        /// </summary>
        public static string Key(GearReason reason)
        {
            // ToLowerInvariant keeps the key the same on every machine culture; a culture-aware
            // lower-casing could turn an "I" into a different letter and break lookups.
            return "gear.reason." + reason.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns one fixed Russian clause per reason. The clauses start in lower case and have no
        /// final period, the same as the English ones.
        /// </summary>
        public static string Russian(GearReason reason)
        {
            // A reason with no case here, including a member added to the enum later, falls
            // through to the default text instead of throwing. Keep this switch in step with
            // English, or one language will show a real reason while the other shows the fallback.
            switch (reason)
            {
                case GearReason.BestMelee: return "это лучшее моё оружие ближнего боя по урону, навыку, прочности и цене выносливости";
                case GearReason.BestMeleeShield: return "это лучшая связка одноручного оружия со щитом по урону, навыку, прочности и защите";
                case GearReason.ShieldBlocks: return "щит гасит часть удара, а оружие в руке одноручное";
                case GearReason.TwoHandedBeatsShield: return "двуручное оружие даёт больше, чем одноручное со щитом";
                case GearReason.RangedShooter: return "противник стреляет издалека, а к лучнику с луком отвечать лучше стрелами";
                case GearReason.RangedNoApproach: return "мне нельзя идти к противнику, а лук достаёт его с места";
                case GearReason.RangedDistance: return "противник ещё далеко, а стрелы у меня есть";
                case GearReason.RangedOnly: return "другого рабочего оружия у меня нет, остался лук со стрелами";
                case GearReason.EnemyClose: return "противник подошёл вплотную, лук уже бесполезен";
                case GearReason.NoAmmoSwitch: return "у лука кончились подходящие стрелы";
                case GearReason.WeaponBroken: return "прежнее оружие сломано";
                case GearReason.WeaponUnusable: return "прежнее оружие не годится для штатной атаки";
                case GearReason.ToolToWeapon: return "рядом угроза, а в руках был инструмент";
                case GearReason.BetterWeapon: return "оно заметно сильнее прежнего";
                case GearReason.AmmoBest: return "самые сильные подходящие стрелы из тех, что у меня есть";
                case GearReason.AmmoOut: return "прежние стрелы кончились";
                case GearReason.BetterArmor: return "эта броня защищает заметно лучше прежней";
                case GearReason.ArmorEmptySlot: return "слот был пуст";
                case GearReason.ArmorBroken: return "прежняя часть брони сломана и не защищает";
                case GearReason.ShieldBroken: return "прежний щит сломан";
                case GearReason.ReadyAfterCombat: return "бой закончился, возвращаю основное оружие";
                case GearReason.Ordered: return "ты попросил выбрать снаряжение";
                case GearReason.Keep: return "всё уже подобрано лучшим образом";
                // The Hold reasons explain why no swap happened, unlike most other reasons, which
                // explain why a piece was taken.
                case GearReason.HoldBusy: return "сейчас идёт удар, блок, уклонение или плавание: менять нельзя";
                case GearReason.HoldInterval: return "я только что менял снаряжение: подожду, чтобы не метаться";
                case GearReason.HoldSmallGain: return "замена даёт слишком мало, чтобы тратить на неё время";
                case GearReason.HoldWorkTool: return "руки заняты инструментом текущей работы, его не трогаю";
                case GearReason.HoldOverload: return "я перегружен: необязательные замены откладываю";
                case GearReason.NoGear: return "у меня нет снаряжения для выбора";
                case GearReason.NoWeapon: return "у меня нет исправного оружия";
                case GearReason.StanceRanged: return "моя боевая стойка — дальний бой, а подходящие боеприпасы у меня есть";
                case GearReason.StanceMelee: return "моя боевая стойка — ближний бой, лук я не беру";
                case GearReason.ResistanceBetter: return "это оружие заметно сильнее против сопротивлений именно этого противника";
                // The half-damage figure is wording only; nothing in this class compares any
                // damage values.
                case GearReason.WorkToolFine: return "оружие в рюкзаке слабее половины урона моего рабочего инструмента, поэтому бьюсь инструментом";
                case GearReason.RangedKeepRange: return "удар этого противника слишком тяжёл для размена в ближнем бою, а я быстрее его: бью из лука и держу дистанцию";
                case GearReason.MeleeFight: return "эту схватку веду вплотную: против этого противника лук не поможет, беру оружие ближнего боя";
                case GearReason.RangedBlindZone: return "босс стоит в мёртвой зоне своих дальних атак, и стрелы с его слабостью бьют сильнее моего оружия ближнего боя";
                case GearReason.ArmorResist: return "эта вещь защищает от того, что мне сейчас грозит: от мороза здесь или от урона этого противника";
                case GearReason.ArmorSet: return "она собирает полный комплект, а бонус комплекта сейчас полезен";
                // Fallback for any reason value without its own case.
                default: return "причина не записана";
            }
        }

        /// <summary>
        /// English counterpart of Russian. It has the same members in the same order, so adding a
        /// reason means adding a case to both switches.
        /// </summary>
        public static string English(GearReason reason)
        {
            switch (reason)
            {
                case GearReason.BestMelee: return "it is my best melee weapon by damage, skill, durability and stamina cost";
                case GearReason.BestMeleeShield: return "it is my best one-handed weapon and shield pair by damage, skill, durability and protection";
                case GearReason.ShieldBlocks: return "the shield stops part of a hit and the weapon in hand is one-handed";
                case GearReason.TwoHandedBeatsShield: return "the two-handed weapon gives more than a one-handed one with a shield";
                case GearReason.RangedShooter: return "the enemy shoots from afar, so answering a shooter with arrows is better";
                case GearReason.RangedNoApproach: return "I may not walk up to the enemy and the bow reaches it from here";
                case GearReason.RangedDistance: return "the enemy is still far away and I have arrows";
                case GearReason.RangedOnly: return "I have no other working weapon, only the bow with arrows";
                case GearReason.EnemyClose: return "the enemy came close and the bow is useless now";
                case GearReason.NoAmmoSwitch: return "the bow has no matching arrows left";
                case GearReason.WeaponBroken: return "the previous weapon is broken";
                case GearReason.WeaponUnusable: return "the previous weapon cannot make a stock attack";
                case GearReason.ToolToWeapon: return "a threat is near and I was holding a tool";
                case GearReason.BetterWeapon: return "it is clearly stronger than the previous one";
                case GearReason.AmmoBest: return "the strongest matching arrows I have";
                case GearReason.AmmoOut: return "the previous arrows ran out";
                case GearReason.BetterArmor: return "this armor protects clearly better than the previous one";
                case GearReason.ArmorEmptySlot: return "the slot was empty";
                case GearReason.ArmorBroken: return "the previous piece is broken and protects nothing";
                case GearReason.ShieldBroken: return "the previous shield is broken";
                case GearReason.ReadyAfterCombat: return "the fight is over, I take my main weapon back";
                case GearReason.Ordered: return "you asked me to choose my gear";
                case GearReason.Keep: return "everything is already the best choice";
                case GearReason.HoldBusy: return "I am attacking, blocking, dodging or swimming: no swap now";
                case GearReason.HoldInterval: return "I changed gear a moment ago: I wait to avoid flicker";
                case GearReason.HoldSmallGain: return "the swap gains too little to spend time on it";
                case GearReason.HoldWorkTool: return "my hands hold the tool of the current work, I leave it alone";
                case GearReason.HoldOverload: return "I am overloaded: optional swaps are postponed";
                case GearReason.NoGear: return "I have no gear to choose from";
                case GearReason.NoWeapon: return "I have no working weapon";
                case GearReason.StanceRanged: return "my combat stance is ranged and I have matching ammunition";
                case GearReason.StanceMelee: return "my combat stance is melee, so I do not take the bow";
                case GearReason.ResistanceBetter: return "it is clearly stronger against the resistances of this very enemy";
                // As in the Russian text, the half-damage threshold here is fixed wording and is
                // not computed.
                case GearReason.WorkToolFine: return "the weapon in my pack does less than half the damage of my work tool, so the tool does the fighting";
                case GearReason.RangedKeepRange: return "this enemy hits too hard to trade blows in melee and I am faster: I shoot and keep my distance";
                case GearReason.MeleeFight: return "I fight this one at melee range: the bow does not help against it, so I take my melee weapon";
                case GearReason.RangedBlindZone: return "the boss stands inside the blind zone of its ranged attacks and arrows that hit its weakness beat my melee weapon";
                case GearReason.ArmorResist: return "it resists what threatens me right now: the frost here or the damage of this enemy";
                case GearReason.ArmorSet: return "it completes a full set and the set bonus is useful now";
                // English fallback for any reason without a case.
                default: return "no reason recorded";
            }
        }

        /// <summary>
        /// Uses the same scheme as Key with the prefix "gear.group.", so Hands gives
        /// "gear.group.hands".
        /// </summary>
        public static string GroupKey(GearGroup group)
        {
            return "gear.group." + group.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Returns placement phrases that say where a piece goes, such as "into the hands".
        /// </summary>
        public static string GroupRussian(GearGroup group)
        {
            switch (group)
            {
                case GearGroup.Hands: return "в руки";
                case GearGroup.OffHand: return "во вторую руку";
                case GearGroup.Ammo: return "в колчан";
                case GearGroup.Chest: return "на торс";
                case GearGroup.Legs: return "на ноги";
                case GearGroup.Helmet: return "на голову";
                // Shoulders has no case of its own; any group not listed above, including an
                // undefined value, reads as "on the shoulders".
                default: return "на плечи";
            }
        }

        /// <summary>
        /// English placement phrases in the same order as GroupRussian.
        /// </summary>
        public static string GroupEnglish(GearGroup group)
        {
            switch (group)
            {
                case GearGroup.Hands: return "in hand";
                case GearGroup.OffHand: return "in the off-hand";
                case GearGroup.Ammo: return "as ammo";
                case GearGroup.Chest: return "on the chest";
                case GearGroup.Legs: return "on the legs";
                case GearGroup.Helmet: return "on the head";
                // As in the Russian switch, every group not listed above falls to the shoulders
                // phrase.
                default: return "on the shoulders";
            }
        }
    }
}
