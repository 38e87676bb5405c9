/*
 * Holds app-wide preferences together with a dictionary of Device records keyed by string, and
 * gives the whole set value equality. The constructor creates an empty dictionary, so a new
 * instance starts with no devices. Equals checks the scalar fields and the device count first. It
 * then looks up every key of this instance in the other and compares the stored devices with
 * Device's value-based operator. GetHashCode uses only the device count, not the entries.
 */
using ZalsaRio.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZalsaRio.Database
{
    public class Settings
    {
        public Dictionary<string, Device> Devices;
        public TileType ListViewType = TileType.Large;
        public TemperatureUnit Temperature;
        public PressureUnit Pressure;
        public Language Language;
        public DebuggingInfoSendStatus DebugginInfoSend;
        public bool IsDiagnostic;
        public bool KeepScreenOn;
        public ColorScheme Colors;
        public string FullScreenSensor = "";

        public Settings()
        {
            Devices = new Dictionary<string, Device>();
        }

        public override bool Equals(object obj)
        {
            Settings other = obj as Settings;
            // The cheap checks run first. A differing count rejects at once, and an equal count
            // guarantees that once every key below is found, both dictionaries hold the same key
            // set.
            if (other != null
                    && Devices.Count == other.Devices.Count
                    && Temperature == other.Temperature
                    && Pressure == other.Pressure
                    && Language == other.Language
                    && DebugginInfoSend == other.DebugginInfoSend
                    && ListViewType == other.ListViewType
                    && IsDiagnostic == other.IsDiagnostic
                    && KeepScreenOn == other.KeepScreenOn
                    && Colors == other.Colors
                    && FullScreenSensor == other.FullScreenSensor)
            {
                foreach (KeyValuePair<string, Device> item in Devices)
                {
                    // Device's overloaded != compares field by field. A stored device with one
                    // changed field, say IsFavorite, makes the settings unequal even when the key
                    // is present.
                    if (!other.Devices.ContainsKey(item.Key) || other.Devices[item.Key] != item.Value)
                        return false;
                }
            }
            else
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            HashCode hashCode = new HashCode();

            // Only the count stands for the dictionary. Settings whose devices differ but number
            // the same can collide, which is allowed because equal settings always have equal
            // counts.
            hashCode.Add<int>(Devices.Count);
            hashCode.Add<TemperatureUnit>(Temperature);
            hashCode.Add<PressureUnit>(Pressure);
            hashCode.Add<Language>(Language);
            hashCode.Add<DebuggingInfoSendStatus>(DebugginInfoSend);
            hashCode.Add<TileType>(ListViewType);
            hashCode.Add<bool>(IsDiagnostic);
            hashCode.Add<bool>(KeepScreenOn);
            hashCode.Add<ColorScheme>(Colors);
            hashCode.Add<string>(FullScreenSensor);

            return hashCode.ToHashCode();
        }


        public static bool operator ==(Settings a, Settings b)
        {
            // Same null handling as Device: both null is equal, a null left side alone is unequal,
            // and otherwise Equals decides.
            if (EqualityComparer<Settings>.Default.Equals(a, null) && EqualityComparer<Settings>.Default.Equals(b, null))
                return true;
            if (EqualityComparer<Settings>.Default.Equals(a, null))
                return false;
            return a.Equals(b);
        }

        public static bool operator !=(Settings settings1, Settings settings2)
        {
            return !(settings1 == settings2);
        }
    }
}
