namespace ZalsaRio.Models
{
    /// <summary>
    /// The four measured quantities; CSV columns and log downloads follow this order.
    /// </summary>
    public enum MeasurementType
    {
        Co2,
        Temperature,
        Humidity,
        Pressure
    }

    public enum Co2LevelIndication
    {
        Standard,
        Reverse,
        Custom,
        ReverseCustom,
        Plant
    }

    /// <summary>
    /// The value is the interval in minutes; Null (and Off) means the interval is not known yet.
    /// </summary>
    public enum RefreshInterval
    {
        Null = 0,
        Off = 0,
        One = 1,
        Two = 2,
        Five = 5,
        Ten = 10
    }

    public enum BuzzerStatus
    {
        None,
        Off,
        ThresholdOnce,
        ThresholdEach
    }

    public enum BLERange
    {
        Normal,
        Extended
    }

    public enum MeasurementStateEnum
    {
        NotMeasuring,
        Recent
    }

    /// <summary>
    /// A 2-bit field of the sensor's status and advertisement.
    /// </summary>
    public enum DeviceCalibrationStatus
    {
        CO2_CAL_DONE = 0,
        CO2_CAL_IN_PROGRESS,
        CO2_CAL_IN_ERROR_STATE
    }

    public enum DeviceConnectionStatus
    {
        OutOfRange,
        ConnectionSuccessful,
        Undefined,
        Busy
    }

    public enum OpenCharacteristic
    {
        Minimized,
        OpenFormat
    }

    public enum TileType
    {
        Large,
        Compact
    }

    public enum TemperatureUnit
    {
        Celsius,
        Fahrenheit
    }

    public enum PressureUnit
    {
        hPa,
        mmHg,
        inHg,
        atm,
        psi
    }

    public enum Language
    {
        EN_US
    }

    public enum ColorScheme
    {
        Off,
        Dark,
        Light
    }

    /// <summary>
    /// The two low bits of the sensor's measurement flags.
    /// </summary>
    public enum CO2LevelStatusColor
    {
        NoColor = 0,
        Green,
        Yellow,
        Red
    }
}

namespace ZalsaRio.Database
{
    public enum DebuggingInfoSendStatus
    {
        Unknown = 0,
        AllowSend,
        ForbidSend
    }
}

namespace ZalsaRio.Services
{
    /// <summary>
    /// The lowest value is the most urgent.
    /// </summary>
    public enum JobPriority
    {
        UserHigh,
        UserAverage,
        FocusHigh,
        RoutineHigh,
        RoutineLow
    }

    public enum TaskType
    {
        Read,
        Write,
        ControlledRead,
        StreamRead
    }
}

namespace ZalsaRio.Services.Logger
{
    public enum LoggerEventType
    {
        LifeCycleHooks,
        PageOpen,
        DevicePair,
        FirmwareUpgrade,
        Calibration,
        DeviceSettings
    }
}

namespace ZalsaRio.Services.PELLATECExtensions
{
    public enum FirmwareUpgradeType
    {
        Bootloader,
        Firmware,
        SoftdeviceBootloader
    }
}
