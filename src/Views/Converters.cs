/*
 * Defines the XAML value converters for the device dashboard and settings screens. They turn bound
 * model values into text, colors, visibility flags and image sources. Most converters read one
 * bound value; the multi-value ones receive an array whose slot order must match the order of the
 * bindings in XAML. Several converters ignore the bound value and read a Device from the
 * BindingContext of a view passed as ConverterParameter, so they re-evaluate only when their own
 * binding changes. Theme-aware converters look colors up in Application.Current.Resources by key;
 * the others return strings from the Colors class or literal hex strings.
 */
using System;
using Xamarin.Forms;
using ZalsaRio.Models;
using System.Globalization;
using I18NPortable;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms.Xaml;
using System.Linq;
using Xamarin.Essentials;
using Device = ZalsaRio.Models.Device;

namespace ZalsaRio.Views
{
    /// <summary>
    /// Base for single-value converters: subclasses supply only Convert, and ConvertBack passes the
    /// value back unchanged.
    /// </summary>
    public abstract class ConverterBase : IValueConverter, IMarkupExtension
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
        /// <summary>
        /// Returning the instance lets XAML create the converter inline as a markup extension,
        /// without declaring it as a resource first.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Base for multi-value converters; ConvertBack returns null, so two-way bindings through these
    /// converters write nothing back.
    /// </summary>
    public abstract class MultiConverterBase : IMultiValueConverter, IMarkupExtension
    {
        public abstract object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
        public virtual object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    /// <summary>
    /// Firmware version converter, which displays message that firmware must be updated in order to use app.
    /// </summary>
    public class FirmwareIsOld: ConverterBase
    {
        /// <summary>
        /// The bound value is the device's firmware-supported flag. A DFU-mode device found in the
        /// parameter Image's BindingContext suppresses the warning.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? firmwareSupported = (bool?)value;
            Xamarin.Forms.Image imagePassed = parameter as Xamarin.Forms.Image;
            Device device;


            if (imagePassed != null && imagePassed.BindingContext != null)
            {
                device = imagePassed.BindingContext as Device;
                if(device!=null && device.IsInDFUMode)
                {
                    return false; // Message and firmware icon must not appear.
                }
            }
            
            // A null flag means support is not known yet, and null == false is false, so the
            // warning stays hidden until the value is explicitly false.
            return firmwareSupported==false; // If false - message and firmware icon will appear.
        }
    }

    /// <summary>
    /// Chooses the unit label color: Colors.ActiveTextUnits for a Recent measurement,
    /// Colors.InactiveText for any other state.
    /// </summary>
    public class MeasurementStateTextColorUnits: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;
            return state == MeasurementStateEnum.Recent ? Colors.ActiveTextUnits : Colors.InactiveText;
        }
    }

    public class MeasurementStateTextColor : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;
            return state == MeasurementStateEnum.Recent ? Colors.ActiveText: Colors.InactiveText;
        }
    }

    /// <summary>
    /// Determines measurement's state opacity for CO2 dashboard
    /// </summary>
    public class CO2DashboardOpacity : ConverterBase
    {
        /// <summary>
        /// Recent measurements are fully opaque and any other state is dimmed to 0.3.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;
            return state == MeasurementStateEnum.Recent ? 1f : 0.3; 
        }
    }

    public class MeasurementUnitColor : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;
            return state == MeasurementStateEnum.Recent ? Colors.ActiveTextUnits : Colors.InactiveText;
        }
    }
    public class MeasurementTextColor : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;
            return state == MeasurementStateEnum.Recent ? Colors.ActiveText : Colors.InactiveText ;
        }
    }

    /// <summary>
    /// The parameter names a color role (Background, TextBack, Text or StatusBar), and the scheme
    /// picks the dark or light resource key for that role.
    /// </summary>
    public class ColorSchemeColor : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ColorScheme)
            {
                ColorScheme scheme = (ColorScheme)value;
                string colorKey = "";

                if (parameter.Equals("Background"))
                    colorKey = scheme == ColorScheme.Dark ? "DashDarkBackground" : "DashBackground";

                if (parameter.Equals("TextBack"))
                    colorKey = scheme == ColorScheme.Dark ? "TextDarkBackground" : "TextBackground";


                if (parameter.Equals("Text"))
                    colorKey = scheme == ColorScheme.Dark ? "ActiveDarkText" : "ActiveText";

                if (parameter.Equals("StatusBar"))
                    colorKey = scheme == ColorScheme.Dark ? "DarkStatusBar" : "StatusBar";

                // A role that matches none of the four names leaves the key empty and falls
                // through to Transparent; a non-ColorScheme value does the same. The key must be
                // present in the application resources as a Color, because the cast is unchecked.
                if (colorKey != "")
                    return (Color)Application.Current.Resources[colorKey];

            }
            return Color.Transparent;
        }
    }

    /// <summary>
    /// values[0] is the measurement state and values[1] the color scheme. Dark scheme uses the dark
    /// text pair; every other scheme uses the light pair.
    /// </summary>
    public class MeasurementSchemeColor : MultiConverterBase
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With a missing binding this returns false, not a color string.
            if (values.Length < 2 || values[0] == null || values[1] == null)
                return false;

            if(values[1].Equals(ColorScheme.Dark))
            {
                MeasurementStateEnum state = (MeasurementStateEnum)values[0];
                return state == MeasurementStateEnum.Recent ? Colors.ActiveDarkText : Colors.InactiveDarkText;
            }

            MeasurementStateEnum activeState = (MeasurementStateEnum)values[0];
                return activeState == MeasurementStateEnum.Recent ? Colors.ActiveTextUnits : Colors.InactiveText;

        }
    }

    public class BatteryColumnNo: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Yields 1 when the bound value equals ColorScheme.Off and 0 otherwise, for use as a
            // Grid column index.
            return value.Equals(ColorScheme.Off) ? 1 : 0;
        }
    }

    public class BatteryIsBad : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Levels 0 to 19 count as low; 20 and above do not.
            Int32 level = (int)value;
            return level < 20;
        }
    }

    public class IsNotConnectable : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Every status other than ConnectionSuccessful, including connecting states, counts as
            // not connectable.
            DeviceConnectionStatus status = (DeviceConnectionStatus)value;
            return status != DeviceConnectionStatus.ConnectionSuccessful;
        }
    }

    public class IsFailedCalibration : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (DeviceCalibrationStatus)value == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE;
        }
    }

    public class IsCalibrating : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (DeviceCalibrationStatus)value == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS;
        }
    }

    /// <summary>
    /// values[0] is a visibility flag and values[1] a count; for example (true, 0) gives false, and
    /// (true, 3) gives true.
    /// </summary>
    public class TilesVisible : MultiConverterBase
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || values[0] == null || values[1]==null)
                return false;

            return (bool)values[0] && (int)values[1] > 0;
        }
    }

    /// <summary>
    /// Slots are calibration status, expired flag, tiles-visible flag and color scheme. The
    /// parameter is the font size as an integer string.
    /// </summary>
    public class StatusGlyph : MultiConverterBase
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 4 || values[0] == null || values[1] == null || values[2] == null || values[3]==null)
                return null;
            FontImageSource source = new FontImageSource();
            string glyph = "\uE806";



            // The checks run in sequence and each may overwrite the glyph, so later ones take
            // priority. For example, calibration in progress plus an expired flag of true ends
            // with the expired glyph.
            if (values[0] is DeviceCalibrationStatus)
            {
                DeviceCalibrationStatus status = (DeviceCalibrationStatus)values[0];

                if (status == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS)
                    glyph = "\uE819";
                else
                if (status == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE)
                    glyph = "\uE816";

            }

            if (values[1] is bool)
            {
                bool isExpired = (bool)values[1];
                if (isExpired)
                    glyph = "\uE818";

            }

            // A hidden tiles area selects the same glyph as the expired state.
            if (values[2] is bool)
            {
                bool TilesVisible = (bool)values[2];
                if (!TilesVisible)
                    glyph = "\uE818";
            }

            if (values[3] is ColorScheme)
            {
                ColorScheme scheme = (ColorScheme)values[3];
                string arg = parameter as string;

                // Without a string parameter there is no size, and the method returns null.
                // int.Parse fails on a parameter that is not an integer.
                if (arg != null)
                {
                    string themeColorKey = scheme == ColorScheme.Dark ? "ActiveDarkText" : "ActiveText";
                    Color themeColor = (Color)Application.Current.Resources[themeColorKey];
                    // The icon color follows the theme text color from the application resources,
                    // so the glyph matches the surrounding text in both schemes.
                    return new FontImageSource() { Glyph = glyph, FontFamily = "DraroroFont", Size = int.Parse(arg), Color = themeColor };
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Arane dashbaoard icons - both for device and for screen
    /// </summary>
    public class StatusIcon : MultiConverterBase
    {
        /// <summary>
        /// Slots are connection status, calibration status, and two booleans. The first matching
        /// rule wins: out of range, calibrating, calibration failed, then the booleans, then the
        /// default icon.
        /// </summary>
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 4 || values[0] == null || values[1] == null || values[2] == null || values[3] == null)
                return null;

            if (((DeviceConnectionStatus)values[0]) == DeviceConnectionStatus.OutOfRange)
                return ImageSource.FromFile("bluetoothred.png");
            else
            if (((DeviceCalibrationStatus)values[1]) == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS)
                return ImageSource.FromFile("calibrationInProcess.png");
            else
            if (((DeviceCalibrationStatus)values[1]) == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE)
                return ImageSource.FromFile("calibrationFailed.png");
            else
            if ((bool)values[2] || !(bool)values[3])
                return ImageSource.FromFile("dfu_mode.png");
            else
                return ImageSource.FromFile("bluetoothblack.png");
        }
    }

    public class InactiveDeviceVisible: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Stays visible for every status except OutOfRange.
            return !((DeviceConnectionStatus)value == DeviceConnectionStatus.OutOfRange);
        }
    }

    /// <summary>
    /// Shared logic for the connection icon. The bound value is ignored; the Device comes from the
    /// BindingContext of the Image passed as ConverterParameter.
    /// </summary>
    public abstract class ConnectionStatusConverter: ConverterBase
    {
        /// <summary>
        /// Returns visibility and image file name together, so the visibility and image converters
        /// apply identical rules. Later checks override earlier ones.
        /// </summary>
        protected ValueTuple<bool, string> StateVisibleAndName(object value, object parameter)
        {
            string resName = "bluetoothblack.png";
            bool isVisible = false; // Black bluetooth icon on the top right corner is hidden...

            Xamarin.Forms.Image objPassed = parameter as Xamarin.Forms.Image;
            if (objPassed != null && objPassed.BindingContext != null)
            {
                Device device = objPassed.BindingContext as Device;
                if (device != null)
                {
                    // Out of range shows the red icon. The file name stays red even if a later
                    // rule hides it, for example when an out-of-range device is also in DFU mode.
                    if (device.ConnectionStatus == DeviceConnectionStatus.OutOfRange)
                    {
                        resName = "bluetoothred.png";
                        isVisible = true;
                    }

                    if (device.ConnectionStatus == DeviceConnectionStatus.Undefined || device.ConnectionStatus == DeviceConnectionStatus.Busy)
                        isVisible = true; // Device is connecting, visible spinner.
                    
                    if (device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS || device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE)
                        isVisible = false; // When calibration is in progress, connection state icons must be hidden
                    
                    if (device.IsInDFUMode)
                        isVisible = false; // In DFU mode all connection icon must be hiden.


                }
            }
            return (isVisible, resName);
        }
    }

    /// <summary>
    /// Exposes only the visibility half of the shared rule.
    /// </summary>
    public class ConnectionStatusVisible: ConnectionStatusConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return StateVisibleAndName(value, parameter).Item1;
        }
    }

    /// <summary>
    /// Exposes only the image file name half of the shared rule; it defaults to the black icon when
    /// no Device is found.
    /// </summary>
    public class ConnectionStatusImage : ConnectionStatusConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return StateVisibleAndName(value, parameter).Item2;
        }
    }

    /// <summary>
    /// Returns visible by default, so a missing or non-Device context keeps the text shown. The
    /// bound value is not used.
    /// </summary>
    public class InactiveDeviceText : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool visible = true;
            StackLayout objPassed = parameter as StackLayout; // Parameter is device stack layout, we need the common binding context...
            if (objPassed != null && objPassed.BindingContext != null)
            {
                Device device = objPassed.BindingContext as Device;
                if (device != null)
                {
                    var status = device.ConnectionStatus;
                    var isCalibrating = device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_PROGRESS;
                    var isFailedCalibration = device.CalibrationStatus == DeviceCalibrationStatus.CO2_CAL_IN_ERROR_STATE;
                    var isInDFuMode = device.IsInDFUMode;
                    var firmwareSupported = device.FirmwareSupported;


                    // The rules run in order and later ones override earlier ones: connecting
                    // re-shows the text, while calibration and DFU hide it whatever the connection
                    // status.
                    if (status == DeviceConnectionStatus.OutOfRange)
                        visible = false;


                    if (status == DeviceConnectionStatus.Undefined || status == DeviceConnectionStatus.Busy)
                        visible = true; // Device is connecting, visible spinner.


                    if (isCalibrating)
                        visible = false; // When calibration is in progress, connection state icons must be hidden

                    if (isFailedCalibration)
                        visible = false; // When calibration has failed, connection state icons must be hidden

                    if (isInDFuMode)
                        visible = false; // In DFU mode all connection icon must be hiden.

                    // Reached only in DFU mode, where the previous rule has already hidden the
                    // text.
                    if (firmwareSupported != null && device.IsInDFUMode)
                        visible = false;
                }
            }
            return visible;
        }
    }

    /// <summary>
    /// Keys on connection status: only OutOfRange selects the disabled CO2 image.
    /// </summary>
    public class InactiveDeviceC02Image : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DeviceConnectionStatus status = (DeviceConnectionStatus)value;

            if (status == DeviceConnectionStatus.OutOfRange)
                return "co2_disable.png";

            return "co2.png";
        }
    }

    /// <summary>
    /// Gray temperature image when the device is out of range; normal image otherwise.
    /// </summary>
    public class InactiveDeviceTempImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DeviceConnectionStatus status = (DeviceConnectionStatus)value;

            if (status == DeviceConnectionStatus.OutOfRange)
                return "temp_gray.png";

            return "temp.png";
        }
    }

    /// <summary>
    /// Gray humidity image when the device is out of range; normal image otherwise.
    /// </summary>
    public class InactiveDeviceHumidityImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DeviceConnectionStatus status = (DeviceConnectionStatus)value;

            if (status == DeviceConnectionStatus.OutOfRange)
                return "humidity_gray.png";

            return "humidity.png";
        }
    }

    /// <summary>
    /// Gray pressure image when the device is out of range; normal image otherwise.
    /// </summary>
    public class InactiveDevicePressureImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DeviceConnectionStatus status = (DeviceConnectionStatus)value;

            if (status == DeviceConnectionStatus.OutOfRange)
                return "pressure_gray.png";

            return "pressure.png";
        }
    }

    /// <summary>
    /// Keys on measurement state instead: any state other than Recent grays the CO2 icon.
    /// </summary>
    public class CO2DashboardImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            MeasurementStateEnum state = (MeasurementStateEnum)value;

            if (state != MeasurementStateEnum.Recent)
                return "co2_disable.png";

            return "co2.png";
        }
    }

    /// <summary>
    /// Gray temperature icon for any state other than Recent.
    /// </summary>
    public class TempDashboardImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;

            if (state != MeasurementStateEnum.Recent)
                return "temp_gray.png";

            return "temp.png";
        }
    }

    /// <summary>
    /// Gray humidity icon for any state other than Recent.
    /// </summary>
    public class HumidityDashboardImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;

            if (state != MeasurementStateEnum.Recent)
                return "humidity_gray.png";

            return "humidity.png";
        }
    }

    /// <summary>
    /// Gray pressure icon for any state other than Recent.
    /// </summary>
    public class PressureDashboardImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            MeasurementStateEnum state = (MeasurementStateEnum)value;

            if (state != MeasurementStateEnum.Recent)
                return "pressure_gray.png";

            return "pressure.png";
        }
    }


    /// <summary>
    /// Dynamic change of the back color on the dashboard apge for DFU mode - green or orange.
    /// </summary>
    public class DeviceInDFUModeBackground : ConverterBase
    {
        /// <summary>
        /// The non-DFU value equals the current Colors.StatusBar and Colors.Focus strings, but it
        /// is written here as a literal, so changing those fields does not change it.
        /// </summary>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isDFU = (bool)value;
            if (isDFU)
                return "#FFAB91"; // Orange background
            else
                return "#2D9397"; // Green background;
        }
    }

    public class DeviceThemeColor : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The non-DFU value matches the current Colors.ActiveText string but is a literal, not
            // a reference to that field.
            bool isDFU = (bool)value;
            if (isDFU)
                return "#FFFFFF";
            else
                return "#333333";
        }
    }

 

    public class Co2OrError: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // float.MaxValue marks a reading with no valid value and shows N/A. Other values are
            // formatted with the current culture.
            float val = (float)value;


            if (val == float.MaxValue)
                return "N/A";
            else
                return val.ToString().Trim();
        }
    }

    public class NotConnectableTranslate : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var status = (DeviceConnectionStatus)value;

            // Any status other than ConnectionSuccessful shows the translated notConnectable text;
            // a connected device shows a dash.
            if (status != DeviceConnectionStatus.ConnectionSuccessful)
                return I18N.Current["notConnectable"];
            else
                return "-";
        }
    }

    public class HumidityMeasurement : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // NaN marks a missing humidity reading and produces an empty string rather than NaN
            // text.
            float humidity = (float)value;
            if (Single.IsNaN(humidity))
                return "";

            return humidity.ToString();
        }
    }

    public class PressureUnitText : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Shows the enum member name; any other value gives an empty string.
            if (value is PressureUnit)
            {
                return ((PressureUnit)value).ToString();
            }

            return "";
        }
    }

    /// <summary>
    /// values[0] is pressure in pascals as a boxed float, and values[1] is the display unit.
    /// </summary>
    public class PressureMeasurement : MultiConverterBase
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The NaN check casts values[0] to float, so the first slot must hold a float for the
            // rest of the method to run.
            if (values.Length < 2 || values[0] == null || values[1] == null || Single.IsNaN((float)values[0]))
                return "";

            if (values[0] is float)
            {
                float value = (float)values[0];
                if (values[1] is PressureUnit)
                {
                    PressureUnit unit = (PressureUnit)values[1];
                    // Converts from pascals to the selected unit before formatting, so the unit
                    // decides both the scale and the decimal places.
                    value = (float)PressureUnitExtended.FromPa(unit, value); // Value from device is in Pa...

                    // Builds a format string from the unit's precision. For example, precision 2
                    // gives {0:0.00}, so 1013.254 prints as 1013.25, and precision 0 gives {0:0}.
                    var measurementHolder = new System.Text.StringBuilder("{0:0");
                    if (PressureUnitExtended.Precision(unit) > 0)
                        measurementHolder.Append("." + new string('0', PressureUnitExtended.Precision(unit)));
                    measurementHolder.Append("}");

                    return String.Format(measurementHolder.ToString(), value).Trim();
                }
            }

            return "";
        }
    }

    public class TemperatureUnitCode : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Delegates to the unit's short code.
            return TemperatureUnitExtended.ToChar((TemperatureUnit)value);
        }
    }

    public class TemperatureUnitName : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Shows the enum member name of the temperature unit.
            return ((TemperatureUnit)value).ToString();
        }
    }

    public class ColorSchemeName : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Uses the color scheme's ToText extension, so the label comes from that method, not
            // from the enum name.
            return ((ColorScheme)value).ToText();
        }
    }

    public class TemperatureMeasurement : MultiConverterBase
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || values[0] == null || values[1] == null || Single.IsNaN((float)values[0])) // First value is temp. plain value from device in Celsius, second is user setting - Celsius, Farenheit.
                return "";

            if (values[0] is float)
            {
                float value = (float)values[0];
                if (values[1] is TemperatureUnit)
                {
                    TemperatureUnit temperatureUnit = (TemperatureUnit)values[1];
                    // Always one decimal place. For example, 21.46 in Celsius prints as 21.5 when
                    // the unit is Celsius.
                    return String.Format("{0:0.0}", TemperatureUnitExtended.FromCelsius(temperatureUnit, value));
                }
            }

            return "";
        }
    }



    /// <summary>
    /// Fills two placeholders in the translated message: [0] gets the interval's text, and [1] gets
    /// the history length in days.
    /// </summary>
    public class MeasurementIntervalMessage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is RefreshInterval)
            {
                RefreshInterval interval = (RefreshInterval)value;
                // Interval One pairs with 3½ days of history; every other interval pairs with 7.
                string historyDays = interval == RefreshInterval.One ? "3½" : "7";
                return I18N.Current["measurementIntervalMessage"].Replace("[0]", interval.ToText()).Replace("[1]", historyDays);
            }

            return "";
        }
    }


    /// <summary>
    /// The parameter takes precedence over the bound value, so an option item can pass its own
    /// interval and show that name whatever the current setting is.
    /// </summary>
    public class MeasurementIntervalName : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is RefreshInterval)
            {
                RefreshInterval mode = (RefreshInterval)parameter;
                return mode.ToText();
            }
            else if (value is RefreshInterval)
            {
                RefreshInterval mode = (RefreshInterval)value;
                return mode.ToText();
            }   

            return "";
        }
    }

    public class BuzzerStatusName : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // As with intervals, a BuzzerStatus in the parameter wins over the bound value.
            if (parameter is BuzzerStatus)
            {
                BuzzerStatus buzzerStatus = (BuzzerStatus)parameter;
                return buzzerStatus.ToText();
            }
            else if (value is BuzzerStatus)
            {
                BuzzerStatus buzzerStatus = (BuzzerStatus)value;
                return buzzerStatus.ToText();
            }

            return "";
        }
    }

    /// <summary>
    /// values[0] is the alert threshold and values[1] the CO2 level indication; the parameter is
    /// the buzzer status that the text describes.
    /// </summary>
    public class Co2BuzzerText : MultiConverterBase
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || values[0] == null || values[1] == null)
                return "";

            if (values[0] is int)
            {
                int alertThreshold = (int)values[0];

                if(values[1] is Co2LevelIndication)
                {
                    Co2LevelIndication indication = (Co2LevelIndication)values[1];

                    if(parameter is BuzzerStatus)
                    {
                        BuzzerStatus status = (BuzzerStatus)parameter;
                        string translated="";
                        // ReverseCustom indication selects the below-threshold wording, and any
                        // other indication selects the over-threshold wording. Statuses other than
                        // the two threshold modes leave the text empty.
                        if (status == BuzzerStatus.ThresholdOnce)
                        {
                            translated = indication == Co2LevelIndication.ReverseCustom ? I18N.Current["buzzerBeepWhenCrossingBelow"] : I18N.Current["buzzerBeepWhenCrossingOver"];
                        }

                        if (status == BuzzerStatus.ThresholdEach)
                        {
                            translated = indication == Co2LevelIndication.ReverseCustom ? I18N.Current["buzzerBeepEveryWhenBelow"] : I18N.Current["buzzerBeepEveryWhenOver"];
                        }

                        // Puts the threshold into the [0] placeholder. For example, 1000 in a
                        // ThresholdEach, non-reverse message gives the every-when-over text with
                        // 1000 inserted.
                        return translated.Replace("[0]", alertThreshold.ToString());
                    }
                }
            }

            return "";
        }
    }

    /// <summary>
    /// A BLERange parameter takes precedence over the bound value, the same pattern as the interval
    /// and buzzer name converters.
    /// </summary>
    public class BLERangeName : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is BLERange)
            {
                BLERange range = (BLERange)parameter;
                return range.ToText();
            }
            else if (value is BLERange)
            {
                BLERange range = (BLERange)value;
                return range.ToText();
            }

            return "";
        }
    }


    /// <summary>
    /// The bound value is a CO2 reading, and the parameter is a Label whose Text names the scale.
    /// Null values, non-integer text and a missing Label all fall through to the default gray.
    /// </summary>
    public class ChartCO2MaxColor : ConverterBase
    {
        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                Label l = parameter as Label;
                if (l != null)
                {
                    string scaleName = l.Text.ToString();
                    bool isNumeric =int.TryParse(value.ToString(), out int n);
                    if (isNumeric)
                    {
                        // The parse succeeded above, so this second parse yields the same number
                        // as n.
                        int co2 = int.Parse(value.ToString());

                        // The Human scale rises with CO2, using the Constants thresholds: up to
                        // the yellow limit, up to the red limit, then above it.
                        if (scaleName.Equals("Human"))
                        {
                            if (co2 <= Constants.STANDARD_CO2_YELLOW)
                            {
                                return "#089851";
                            }
                            else if (co2 > Constants.STANDARD_CO2_YELLOW && co2 <= Constants.STANDARD_CO2_RED)
                            {
                                return "#F29400";
                            }
                            else if (co2 > Constants.STANDARD_CO2_RED)
                            {
                                return "#CF1E2E";
                            }
                        }
                        else
                        {
                            // Any other scale runs the opposite way with fixed limits. For
                            // example, 450 is at most 500 and above 300, so it gets the middle
                            // color, and 300 gets the last color.
                            if (co2 > 500)
                            {
                                return "#089851";
                            }
                            else if (co2 <= 500 && co2 > 300)
                            {
                                return "#F29400";
                            }
                            else if (co2 <= 300)
                            {
                                return "#CF1E2E";
                            }
                        }
                    }
                }
            }

            return "#3e3e3e";
        }
    }

    public class RadioButtonSelected : ConverterBase
    {
        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // A selected button gets Colors.Focus and an unselected one gets Colors.Background;
            // the value must be a boxed bool.
            if (!(bool)value)
            {
                return Colors.Background;
            }
            else
            {
                return Colors.Focus;
            }
        }
    }
}
