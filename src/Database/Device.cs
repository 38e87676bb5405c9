/*
 * Holds the stored identity and options of one device and gives it value equality. The options
 * cover naming, a favorite flag, serial and version strings, a Guid, the last full graph shown,
 * CO2 threshold choices, and several radio and refresh settings. Equals, GetHashCode and the ==
 * and != operators all work over the same eighteen fields. Two separately built instances with
 * identical fields therefore count as equal and hash alike.
 */
using ZalsaRio.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZalsaRio.Database
{
    public class Device
    {
        public string Name;
        public string DisplayName;
        public bool IsFavorite;
        public string SerialNumber;
        public string HardwareVersion;
        public string FirmwareVersion;
        /// <summary>
        /// Starts as Guid.Empty, so two instances whose id was never set still compare equal on
        /// this field.
        /// </summary>
        public Guid DeviceId = Guid.Empty;

        public MeasurementType LastOpenedFullGraph = MeasurementType.Co2;

        public Co2LevelIndication Co2Indication = Co2LevelIndication.Standard;

        /// <summary>
        /// The default comes from Constants, while the custom pair below keeps its own values (800
        /// and 1000), so both sets are held side by side.
        /// </summary>
        public int Co2Yellow = Constants.STANDARD_CO2_YELLOW;

        public int Co2Red = Constants.STANDARD_CO2_RED;

        public int Co2CustomYellow = 800;

        public int Co2CustomRed = 1000;

        public RefreshInterval Interval;
        public BuzzerStatus Buzzer;
        public BLERange BLEMode;
        public OpenCharacteristic OpenChar;
        public int LoRa;

        public override bool Equals(object obj)
        {
            // Using as means a null or non-Device argument yields false instead of throwing, and
            // an instance of a derived type still passes.
            Device other = obj as Device;
            if (other == null)
                return false;
            // Strings compare by value, DeviceId through Guid.Equals, and the enum and int fields
            // by value. A single differing field, for example LoRa 1 against 2, makes the result
            // false.
            return
                Name == other.Name
                && DisplayName == other.DisplayName
                && IsFavorite == other.IsFavorite
                && SerialNumber == other.SerialNumber
                && HardwareVersion == other.HardwareVersion
                && FirmwareVersion == other.FirmwareVersion
                && DeviceId.Equals(other.DeviceId)
                && LastOpenedFullGraph == other.LastOpenedFullGraph
                && Co2Indication == other.Co2Indication
                && Co2Yellow == other.Co2Yellow
                && Co2Red == other.Co2Red
                && Co2CustomYellow == other.Co2CustomYellow
                && Co2CustomRed == other.Co2CustomRed
                && Interval == other.Interval
                && Buzzer == other.Buzzer
                && BLEMode == other.BLEMode
                && OpenChar == other.OpenChar
                && LoRa == other.LoRa;
        }

        /// <summary>
        /// Adds every field that Equals compares, so equal devices produce equal hash codes.
        /// HashCode is seeded per process, so these values are not stable across runs.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hashCode = new HashCode();

            hashCode.Add<string>(Name);
            hashCode.Add<string>(DisplayName);
            hashCode.Add<bool>(IsFavorite);
            hashCode.Add<string>(SerialNumber);
            hashCode.Add<string>(HardwareVersion);
            hashCode.Add<string>(FirmwareVersion);
            hashCode.Add<Guid>(DeviceId);
            hashCode.Add<MeasurementType>(LastOpenedFullGraph);
            hashCode.Add<Co2LevelIndication>(Co2Indication);
            hashCode.Add<int>(Co2Yellow);
            hashCode.Add<int>(Co2Red);
            hashCode.Add<int>(Co2CustomYellow);
            hashCode.Add<int>(Co2CustomRed);
            hashCode.Add<RefreshInterval>(Interval);
            hashCode.Add<BuzzerStatus>(Buzzer);
            hashCode.Add<BLERange>(BLEMode);
            hashCode.Add<OpenCharacteristic>(OpenChar);
            hashCode.Add<int>(LoRa);

            return hashCode.ToHashCode();
        }

        public static bool operator ==(Device a, Device b)
        {
            // Two nulls count as equal. The null tests go through EqualityComparer rather than ==,
            // which keeps them from calling this operator again.
            if (EqualityComparer<Device>.Default.Equals(a, null) && EqualityComparer<Device>.Default.Equals(b, null))
                return true;
            // Here only a is null, so b is not and they differ. When a is set, Equals returns
            // false for a null b.
            if (EqualityComparer<Device>.Default.Equals(a, null))
                return false;
            return a.Equals(b);
        }

        /// <summary>
        /// Defined as the negation of ==, so the null rules above apply unchanged.
        /// </summary>
        public static bool operator !=(Device device1, Device device2)
        {
            return !(device1 == device2);
        }
    }
}
