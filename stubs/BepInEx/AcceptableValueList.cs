// Stand-in for the BepInEx loader: BepInEx.Configuration.AcceptableValueList<T>; a value not in the list becomes the first one.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // A null list throws ArgumentException in this stub, where BepInEx throws
            // ArgumentNullException; an empty list throws ArgumentException in both.
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public virtual T[] AcceptableValues { get; }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlValue.Write(x)));
    }
}
