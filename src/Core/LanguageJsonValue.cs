using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One value read by <see cref="LanguageJsonParser"/>: null, a boolean, a number, a string, an
    /// array of values or an object whose members keep the order they were written in.
    /// </summary>
    public sealed class LanguageJsonValue
    {
        private static readonly IReadOnlyList<LanguageJsonValue> NoItems = System.Array.Empty<LanguageJsonValue>();
        private static readonly IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> NoMembers = System.Array.Empty<KeyValuePair<string, LanguageJsonValue>>();

        public LanguageJsonKind Kind { get; }
        public bool Boolean { get; }
        public double Number { get; }
        public string Text { get; }
        public IReadOnlyList<LanguageJsonValue> Items { get; }
        public IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> Members { get; }

        /// <summary>A number with no fraction that a long holds exactly.</summary>
        public bool IsInteger => Kind == LanguageJsonKind.Number && Math.Floor(Number) == Number && Math.Abs(Number) <= 9007199254740992d;

        private LanguageJsonValue(LanguageJsonKind kind, bool boolean, double number, string text,
            IReadOnlyList<LanguageJsonValue> items, IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> members)
        {
            Kind = kind;
            Boolean = boolean;
            Number = number;
            Text = text ?? "";
            Items = items ?? NoItems;
            Members = members ?? NoMembers;
        }

        public static LanguageJsonValue Null() => new LanguageJsonValue(LanguageJsonKind.Null, false, 0, "", null, null);
        public static LanguageJsonValue Of(bool value) => new LanguageJsonValue(LanguageJsonKind.Boolean, value, 0, "", null, null);
        public static LanguageJsonValue Of(double value) => new LanguageJsonValue(LanguageJsonKind.Number, false, value, "", null, null);
        public static LanguageJsonValue Of(string value) => new LanguageJsonValue(LanguageJsonKind.String, false, 0, value, null, null);
        public static LanguageJsonValue Array(IReadOnlyList<LanguageJsonValue> items) => new LanguageJsonValue(LanguageJsonKind.Array, false, 0, "", items, null);
        public static LanguageJsonValue Object(IReadOnlyList<KeyValuePair<string, LanguageJsonValue>> members) => new LanguageJsonValue(LanguageJsonKind.Object, false, 0, "", null, members);

        /// <summary>The member of an object by its exact name; false for a missing name or a non-object.</summary>
        public bool TryGetMember(string name, out LanguageJsonValue value)
        {
            foreach (KeyValuePair<string, LanguageJsonValue> member in Members)
            {
                if (string.Equals(member.Key, name, StringComparison.Ordinal))
                {
                    value = member.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }
    }
}
