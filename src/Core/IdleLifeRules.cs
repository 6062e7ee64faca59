namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One idle life, as the world picks it: what the pawn does, where it stops, and for how long.
    /// </summary>
    public readonly struct IdleChoice
    {
        public IdleChoice(IdleActivity activity, IdleSitPlace place, float seconds)
        {
            this.Activity = activity;
            this.Place = place;
            this.Seconds = seconds;
        }

        public IdleActivity Activity { get; }

        /// <summary>
        /// Only a sit chooses a place: a pawn that wanders finds its own spot as it goes.
        /// </summary>
        public IdleSitPlace Place { get; }

        public float Seconds { get; }

        public static IdleChoice None
        {
            // Seat is only a filler here: Place carries meaning only for a Sit.
            get { return new IdleChoice(IdleActivity.None, IdleSitPlace.Seat, 0f); }
        }

        public override string ToString()
        {
            // Example: a Sit at Seat for 12.6 seconds prints "Sit/Seat/13". The seconds are
            // rounded with the current culture.
            return this.Activity + (this.Activity == IdleActivity.Sit ? "/" + this.Place : "")
                                 + "/" + this.Seconds.ToString("0");
        }
    }

    /// <summary>
    /// The draws an idle life is built from. Each field is clamped into [0, 1).
    /// </summary>
    public readonly struct IdleRoll
    {
        public IdleRoll(double chat, double pick, double length)
        {
            this.Chat = Clamp(chat);
            this.Pick = Clamp(pick);
            this.Length = Clamp(length);
        }

        public double Chat { get; }

        public double Pick { get; }

        public double Length { get; }

        private static double Clamp(double v)
        {
            // NaN, infinities and negative values become 0, and 1 or more becomes 0.999999. So a
            // draw multiplied by a count and truncated always stays below that count.
            return double.IsNaN(v) || double.IsInfinity(v) ? 0d : v < 0d ? 0d : v >= 1d ? 0.999999d : v;
        }
    }
}
