using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One parsed JSON value from a language-module reply. Members keeps an object's keys in the
    /// order they came; Items an array's values. Text is the string of a String, Number the value
    /// of a Number, Boolean the value of a Boolean.
    /// </summary>
    public sealed class LanguageJsonValue
    {
        private static readonly KeyValuePair<string, LanguageJsonValue>[] NoMembers = new KeyValuePair<string, LanguageJsonValue>[0];
        private static readonly LanguageJsonValue[] NoItems = new LanguageJsonValue[0];

        public LanguageJsonKind Kind { get; }
        public string Text { get; }
        public double Number { get; }
        public bool Boolean { get; }
        public IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> Members { get; }
        public IReadOnlyList<LanguageJsonValue> Items { get; }

        /// <summary>A Number with no fraction part, such as 3 or -12 (3.0 counts as well).</summary>
        public bool IsInteger => Kind == LanguageJsonKind.Number && Number == System.Math.Floor(Number);

        private LanguageJsonValue(LanguageJsonKind kind, string text, double number, bool boolean,
            IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> members, IReadOnlyList<LanguageJsonValue> items)
        {
            Kind = kind;
            Text = text ?? "";
            Number = number;
            Boolean = boolean;
            Members = members ?? NoMembers;
            Items = items ?? NoItems;
        }

        public static readonly LanguageJsonValue Null = new LanguageJsonValue(LanguageJsonKind.Null, "", 0d, false, null, null);
        public static LanguageJsonValue Of(bool value) => new LanguageJsonValue(LanguageJsonKind.Boolean, "", 0d, value, null, null);
        public static LanguageJsonValue Of(double value) => new LanguageJsonValue(LanguageJsonKind.Number, "", value, false, null, null);
        public static LanguageJsonValue Of(string value) => new LanguageJsonValue(LanguageJsonKind.String, value, 0d, false, null, null);
        public static LanguageJsonValue Object(IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> members) =>
            new LanguageJsonValue(LanguageJsonKind.Object, "", 0d, false, members, null);
        public static LanguageJsonValue Array(IReadOnlyList<LanguageJsonValue> items) =>
            new LanguageJsonValue(LanguageJsonKind.Array, "", 0d, false, null, items);

        /// <summary>The value under an object's key (ordinal match); false for a missing key or a non-object.</summary>
        public bool TryGetMember(string key, out LanguageJsonValue value)
        {
            value = null;
            if (Kind != LanguageJsonKind.Object) return false;
            for (int i = 0; i < Members.Count; i++)
            {
                if (string.Equals(Members[i].Key, key, System.StringComparison.Ordinal))
                {
                    value = Members[i].Value;
                    return true;
                }
            }
            return false;
        }
    }
}
