namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Разовое пояснение об обходе огней и печей дома.</summary>
    public static class BaseRoundsNotice
    {
        /// <summary>Отметка дома: пояснение было показано.</summary>
        public const int Said = 1;

        /// <summary>
        /// Due treats only a saved mark of 0 as not shown, so Said or any other nonzero mark
        /// suppresses the notice.
        /// </summary>
        public const string Key = "autowork.notice.baserounds";

        /// <summary>
        /// Ru and En must name the same opt-out phrase and the same [Autonomy] BaseRounds setting.
        /// </summary>
        public const string Ru =
            "Теперь я сам поддерживаю огонь и печи дома из сундуков, из которых мне можно брать. Не хочешь — скажи «не трогай этот сундук» или выключи [Autonomy] BaseRounds.";

        public const string En =
            "From now on I keep the fires and furnaces at home going myself, with what the chests I may take from hold. If you do not want that, say \"do not touch this chest\" or switch off [Autonomy] BaseRounds.";

        /// <summary>Виды работы, которые тратят припасы из сундуков.</summary>
        public static bool Spends(AutoWorkKind kind) => kind == AutoWorkKind.Refuel || kind == AutoWorkKind.TendSmelter;

        /// <summary>Пора ли показать пояснение: вид тратит припасы, а отметки ещё нет.</summary>
        public static bool Due(AutoWorkKind kind, int savedMark) => Spends(kind) && savedMark == 0;
    }
}
