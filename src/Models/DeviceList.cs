/*
 * Keeps the user's sensor list in memory and mirrors additions and removals into the settings
 * database; records loaded by LoadFromDb are added without being written back. A lock guards the
 * underlying items on insert, remove and enumeration. GetEnumerator copies the items under that
 * lock, so callers on other threads can iterate while the list changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalsaRio.Database;

namespace ZalsaRio.Models
{
    /// <summary>
    /// The user's sensors ("My devices"). Adding or removing a sensor updates the settings file.
    /// The BLE service enumerates the list from other threads, so enumeration walks a snapshot.
    /// </summary>
    public class DeviceList : ObservableCollection<Device>, IEnumerable<Device>
    {
        public static DeviceList Current { get; } = new DeviceList();

        private readonly object sync = new object();
        /// <summary>
        /// While set, this makes InsertItem skip the database write. It is cleared in finally so
        /// that a failing Device constructor cannot leave writes switched off.
        /// </summary>
        private bool loading;

        public void LoadFromDb(Preferences preferences)
        {
            List<Database.Device> saved;
            using (var database = new DatabaseContext())
            {
                // The saved records are copied into a list inside the context so they stay usable
                // after it is disposed.
                saved = database.settings.Devices.Values.ToList();
            }
            loading = true;
            try
            {
                foreach (var dbDevice in saved)
                {
                    Add(new Device(dbDevice, preferences));
                }
            }
            finally
            {
                loading = false;
            }
        }

        public new IEnumerator<Device> GetEnumerator()
        {
            lock (sync)
            {
                return Items.ToList().GetEnumerator();
            }
        }

        protected override void InsertItem(int index, Device item)
        {
            if (!loading)
            {
                // The context opened under the device's name with AddNewDevice gives a record that
                // is filled in before the context is disposed; LoRa is stored as 1 or 0.
                using (var database = new DatabaseContext(item.Name, AddNewDevice: true))
                {
                    var record = database.device;
                    record.DisplayName = item.DisplayName;
                    record.SerialNumber = item.SerialNumber;
                    record.HardwareVersion = item.Hardware;
                    record.FirmwareVersion = item.Firmware?.ToString();
                    record.DeviceId = item.Id;
                    record.LastOpenedFullGraph = item.LastOpenedChartType;
                    record.Co2Indication = item.CO2LevelIndication;
                    record.Co2Yellow = item.CO2LevelYellow;
                    record.Co2Red = item.CO2LevelRed;
                    record.Co2CustomYellow = item.CO2CustomLevelYellow;
                    record.Co2CustomRed = item.CO2CustomLevelRed;
                    record.Interval = item.MeasurementInterval;
                    record.Buzzer = item.BuzzerStatus;
                    record.BLEMode = item.BLERange;
                    record.OpenChar = item.OpenCharacteristic;
                    record.LoRa = item.LoRaEnabled ? 1 : 0;
                }
            }
            // The database write happens before the lock is taken, so the lock covers only the
            // change to the list.
            lock (sync)
            {
                base.InsertItem(index, item);
            }
        }

        protected override void RemoveItem(int index)
        {
            // The item is read before removal because its Name is the key removed from
            // settings.Devices.
            var item = this.Items[index];
            using (var database = new DatabaseContext())
            {
                database.settings.Devices.Remove(item.Name);
            }
            lock (sync)
            {
                base.RemoveItem(index);
            }
        }
    }
}
