/*
 * Holds the app-wide display and behaviour preferences in memory. Load reads them all at once from
 * the settings database, and each setter writes its one field back through Save, which opens a
 * separate context for every change. SetProperty skips a value equal to the current one, so
 * assigning the current value neither saves nor raises a change.
 */
using I18NPortable;
using ZalsaRio.Database;

namespace ZalsaRio.Models
{
    /// <summary>
    /// App-wide user choices; every setter saves the new value to the settings file.
    /// </summary>
    public class Preferences : ObservableProperties
    {
        public static Preferences Current { get; } = new Preferences();

        private TemperatureUnit temperature;
        private PressureUnit pressure;
        private Language language;
        private ColorScheme colorScheme;
        private bool keepScreenOn;
        private string fullScreenSerial = "";
        private DebuggingInfoSendStatus debuggingInfoSend;

        /// <summary>
        /// Reads every preference within one database context, assigning the fields directly so no
        /// setter opens a second context.
        /// </summary>
        public void Load()
        {
            using (var database = new DatabaseContext())
            {
                var settings = database.settings;
                temperature = settings.Temperature;
                pressure = settings.Pressure;
                language = settings.Language;
                colorScheme = settings.Colors;
                keepScreenOn = settings.KeepScreenOn;
                // A missing stored serial becomes the empty string, the same as the field's
                // default meaning no full-screen sensor.
                fullScreenSerial = settings.FullScreenSensor ?? "";
                debuggingInfoSend = settings.DebugginInfoSend;
            }
            // An empty property name tells INotifyPropertyChanged listeners that every property
            // may have changed, so all bindings refresh after loading.
            OnPropertyChanged(string.Empty);
        }

        public TemperatureUnit Temperature
        {
            get => temperature;
            // SetProperty runs this save after assigning the field and before raising
            // PropertyChanged, so handlers see the new value already in the settings.
            set => SetProperty(ref temperature, value, () => Save(s => s.Temperature = value));
        }

        public PressureUnit Pressure
        {
            get => pressure;
            set => SetProperty(ref pressure, value, () => Save(s => s.Pressure = value));
        }

        public Language Language
        {
            get => language;
            set => SetProperty(ref language, value, () =>
            {
                Save(s => s.Language = value);
                // The UI locale is switched only after the choice is saved; ToLocale returns "en"
                // for every language.
                I18N.Current.Locale = value.ToLocale();
            });
        }

        public ColorScheme ColorScheme
        {
            get => colorScheme;
            set => SetProperty(ref colorScheme, value, () => Save(s => s.Colors = value));
        }

        public bool KeepScreenOn
        {
            get => keepScreenOn;
            set => SetProperty(ref keepScreenOn, value, () => Save(s => s.KeepScreenOn = value));
        }

        /// <summary>
        /// Serial of the sensor shown full screen, empty when none.
        /// </summary>
        public string FullScreenSerial
        {
            get => fullScreenSerial;
            set => SetProperty(ref fullScreenSerial, value, () => Save(s => s.FullScreenSensor = value));
        }

        public DebuggingInfoSendStatus DebuggingInfoSend
        {
            get => debuggingInfoSend;
            set => SetProperty(ref debuggingInfoSend, value, () => Save(s => s.DebugginInfoSend = value));
        }

        /// <summary>
        /// Each call opens and disposes its own context, and the lambda changes the settings object
        /// while that context is open.
        /// </summary>
        private static void Save(System.Action<Settings> change)
        {
            using (var database = new DatabaseContext())
            {
                change(database.settings);
            }
        }
    }
}
