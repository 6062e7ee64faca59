// Stand-in for the BepInEx loader: BepInEx.Configuration.AcceptableValueRange<T>; values are clamped into [min, max].
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass here; BepInEx requires minValue strictly below maxValue and
            // rejects null bounds.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) { var v = (T)value; return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v; }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlValue.Write(MinValue) + " to " + TomlValue.Write(MaxValue);
    }
}
