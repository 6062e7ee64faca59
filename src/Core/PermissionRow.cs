/*
 * Holds the permission screen's data: one row per permission and a snapshot that groups the rows.
 * Each row builds its title, explanation and phrase localisation keys from one stem. A row also
 * reports whether it can be changed. The snapshot carries the presence block for the whole screen
 * and finds rows by id.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One rendered permission row with its localisation keys and optional action.</summary>
    public sealed class PermissionRow
    {
        public PermissionId Id { get; }
        public PermissionSection Section { get; }
        public PermissionControl Control { get; }
        public PermissionValue Value { get; }
        public PermissionBlock Block { get; }
        public string TitleKey { get; }
        public string ExplainKey { get; }
        public string PhraseKey { get; }
        public string ButtonKey { get; }
        public string StateKey { get; }
        public string[] StateArgs { get; }
        public string NoteKey { get; }
        public PermissionAction Action { get; }
        /// <summary>
        /// Only On counts as checked; every other value reads as unchecked.
        /// </summary>
        public bool Checked { get { return Value == PermissionValue.On; } }

        /// <summary>Whether this row is an unblocked control that carries an action.</summary>
        public bool CanChange { get { return Control != PermissionControl.Display && Block == PermissionBlock.None && Action.HasIntent; } }

        internal PermissionRow(PermissionId id, PermissionSection section, PermissionControl control, PermissionValue value, PermissionBlock block,
                               string stem, string stateKey, string[] stateArgs, string noteKey, PermissionAction action, string buttonKey = "")
        {
            Id = id;
            Section = section;
            Control = control;
            Value = value;
            Block = block;
            // A stem of x yields perm.x.title, perm.x.explain and perm.x.phrase.
            TitleKey = "perm." + stem + ".title";
            ExplainKey = "perm." + stem + ".explain";
            PhraseKey = "perm." + stem + ".phrase";
            // The button key is taken as given and defaults to empty, unlike the three
            // stem-derived keys.
            ButtonKey = buttonKey;
            StateKey = stateKey;
            StateArgs = stateArgs;
            NoteKey = noteKey;
            Action = action;
        }
    }

    public sealed class PermissionsSnapshot
    {
        private readonly PermissionRow[] rows;

        public IReadOnlyList<PermissionRow> Rows { get { return rows; } }
        /// <summary>
        /// Editable derives from this value; a row's CanChange does not consult it.
        /// </summary>
        public PermissionBlock Presence { get; }

        /// <summary>False when presence blocks editing.</summary>
        public bool Editable { get { return Presence == PermissionBlock.None; } }

        internal PermissionsSnapshot(PermissionBlock presence, PermissionRow[] rows)
        {
            Presence = presence;
            // The array is stored as given, not copied, and Rows exposes that same array.
            this.rows = rows;
        }

        /// <summary>
        /// Linear scan that returns the first row with a matching id, or null when none matches.
        /// </summary>
        public PermissionRow Find(PermissionId id)
        {
            foreach (PermissionRow row in rows)
            {
                if (row.Id == id)
                {
                    return row;
                }
            }
            return null;
        }
    }
}
