/*
 * Turns bound view-model values into display text, booleans and image names for the settings,
 * dashboard and language bindings. Most converters cast their value directly, so a value of
 * another type throws instead of falling through. Some converters also read the parameter,
 * expected to be a control whose BindingContext holds a device or dashboard view model, and any
 * other parameter gives the default result. Only AppCenterAllowed converts back.
 */
using System;
using System.Globalization;
using ZalsaRio.Models;
using DLToolkit.Forms.Controls;
using Xamarin.Forms;

namespace ZalsaRio.Views
{
    #region Settings parameters

    public class NoDataText: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws here, and a running firmware update takes priority
            // over the unsupported-firmware message.
            var isFirmwareUpdateOngoing = (bool) value;
            if (isFirmwareUpdateOngoing)
            {
                return I18NPortable.I18N.Current["dfuRecoverMessageShort"];
            }

            // Also, display message for unsupported version if it's the case
            if (parameter is Label label && label.BindingContext != null)
            {
                var device = label.BindingContext as Models.Device;
                // If the label's context is not a Device, device is null and null == false is
                // false, so the noData text is shown.
                if (device?.FirmwareSupported == false)
                {
                    return I18NPortable.I18N.Current["deviceUnsupportedAPIshort"];
                }
            }
            
            return I18NPortable.I18N.Current["noData"];
        }
    }

    public class FirmwareIsNewest : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The nullable cast maps null to false, so only an explicit true yields true.
            var isNewest = (bool?) value;
            return isNewest == true;
        }
    }

    public class AppCenterConverter: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // True only for Unknown; AllowSend and ForbidSend both give false.
            return (Database.DebuggingInfoSendStatus) value == Database.DebuggingInfoSendStatus.Unknown;
        }
    }

    public class AppCenterAllowed: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Database.DebuggingInfoSendStatus)value == Database.DebuggingInfoSendStatus.AllowSend;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only maps to AllowSend or ForbidSend, so Unknown can never be written back from the
            // toggle.
            return (bool) value ? Database.DebuggingInfoSendStatus.AllowSend : Database.DebuggingInfoSendStatus.ForbidSend;
        }
    }

    #endregion

    #region Dashboard elements
    
    public class TileTypeImage : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Large picks one image, and every other tile type, Compact included, gets the other.
            return (TileType) value == TileType.Large ? "tilebox.png" : "tile_bigger.png";
        }
    }
    
    public abstract class UseTilesBase : ConverterBase
    {
        /// <summary>
        /// Returns the dashboard's ServicesAvailable flag only when the parameter is a FlowListView
        /// bound to a DashboardViewModel; any other parameter or context gives false.
        /// </summary>
        protected bool ServicesAvailable(object parameter)
        {
            if (parameter is FlowListView flowListView && flowListView.BindingContext != null)
            {
                if (flowListView.BindingContext is ViewModels.DashboardViewModel dashboardViewModel)
                {
                    return dashboardViewModel.ServicesAvailable;
                }
            }
            return false;
        }
    }

    public class UseCompactTiles : UseTilesBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both conditions must hold, so while services are unavailable neither compact nor
            // large tiles are shown.
            return (TileType) value == TileType.Compact && ServicesAvailable(parameter);
        }
    }

    public class UseLargeTiles : UseTilesBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (TileType) value == TileType.Large && ServicesAvailable(parameter);
        }

    }
    #endregion

    #region Language
    public class LanguageName: ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only EN_US has a name; every other language and any non-Language value get an empty
            // string.
            if (value is Language language && language == Language.EN_US)
            {
                return "English";
            }

            return "";
        }
    }
    #endregion

}
