/*
 * Reads the minimap's private pin list through reflection and returns it either as the raw list,
 * or as detached info records for all pins or for only those that MapMarkerRules.IsOurs accepts.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public static class MapMarkerProbe
    {
        public const string Tag = "[LC] ";
        /// <summary>
        /// DeclaredOnly limits the lookup to fields declared on Minimap itself; if there is no such
        /// field this stays null.
        /// </summary>
        private static readonly FieldInfo Pins = typeof(Minimap).GetField(
            "m_pins", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

        /// <summary>
        /// Returns the minimap's own list object, not a copy, or null when there is no minimap or
        /// the field is absent or has another type.
        /// </summary>
        internal static List<Minimap.PinData> RawPins()
        {
            Minimap map = Minimap.instance;
            if (map == null || Pins == null || Pins.FieldType != typeof(List<Minimap.PinData>))
            {
                return null;
            }
            return Pins.GetValue(map) as List<Minimap.PinData>;
        }

        /// <summary>
        /// Never returns null: a missing list gives an empty result, null pins are skipped and a
        /// null name becomes an empty string.
        /// </summary>
        public static List<MapMarkerPinInfo> AllPins()
        {
            List<MapMarkerPinInfo> result = new List<MapMarkerPinInfo>();
            List<Minimap.PinData> raw = RawPins();
            if (raw == null)
            {
                return result;
            }
            foreach (Minimap.PinData pin in raw)
            {
                if (pin == null)
                {
                    continue;
                }
                result.Add(new MapMarkerPinInfo
                {
                    Name = pin.m_name ?? "",
                    Type = pin.m_type.ToString(),
                    X = pin.m_pos.x,
                    Z = pin.m_pos.z,
                    Save = pin.m_save,
                });
            }
            return result;
        }

        // Only OUR pins — the read side of the hard rule.
        public static List<MapMarkerPinInfo> OurPins()
        {
            List<MapMarkerPinInfo> result = new List<MapMarkerPinInfo>();
            foreach (MapMarkerPinInfo pin in AllPins())
            {
                if (MapMarkerRules.IsOurs(pin.Name))
                {
                    result.Add(pin);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// A snapshot of one pin that keeps only the x and z of its position.
    /// </summary>
    public sealed class MapMarkerPinInfo
    {
        public string Name = "";
        public string Type = "";
        public float X;
        public float Z;
        public bool Save;
    }
}
