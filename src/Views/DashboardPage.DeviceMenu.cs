/*
 * Handles a tap on a device's menu on the dashboard. A device that is not in DFU mode and has
 * supported firmware opens its settings page directly. Otherwise an action sheet offers recovery
 * or upgrade (only if the device can connect), removal from the device list, or cancel. Each
 * chosen option is confirmed with an alert before the firmware upgrade runs or the device is
 * removed from the view model's list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZalsaRio.ViewModels;
using ZalsaRio.Models;
using ZalsaRio.Services;
using DLToolkit.Forms.Controls;
using Xamarin.Essentials;
using Microsoft.AppCenter.Analytics;
using Xamarin.CommunityToolkit.Extensions;

namespace ZalsaRio.Views
{
    public partial class DashboardPage : ContentPage
    {
        private async void DeviceMenu_Clicked(object obj)
        {
            // Ignores taps while an earlier call is still navigating or building its menu.
            if (IsBusy)
                return;

            IsBusy = true;
            var device = (Models.Device)obj;

            if (!device.IsInDFUMode && device.FirmwareSupported == true)
            {
                await Navigation.PushAsync(new DeviceSettingsPage(device, viewModel.DeviceList, BleService));
                IsBusy = false;
                return;
            }

            var items = new List<string>();
            string msg;
            string firstOption = null;
            if (device.IsInDFUMode)
            {
                msg = string.Format("{0}: {1}", device.DisplayText, viewModel.Translate["dfuRecoverMessageShort"]);
                firstOption = viewModel.Translate["dfuStartRecovery"];
            }
            else
            {
                msg = string.Format("{0}: {1}", device.DisplayText, viewModel.Translate["deviceUnsupportedAPIshort"]);
                firstOption = viewModel.Translate["startUpgrade"];
            }
            if (device.CanConnect())
            {
                items.Add(firstOption);
            }
            items.Add(viewModel.Translate["removeFromMyDevicesPrompt"]);
            items.Add(viewModel.Translate["cancel"]);

            // The busy flag is cleared before the action sheet opens, so it does not stay set
            // while the user decides.
            IsBusy = false;
            var choice = await DisplayActionSheet(msg, null, null, items.ToArray());
            // Choices are matched by their translated text. Choosing cancel, or any other text,
            // matches neither branch and nothing happens.
            if (choice == firstOption)
            {
                var perform = await DisplayAlert(firstOption, viewModel.Translate["upgradeMessage"], viewModel.Translate["upgradeAccept"], viewModel.Translate["cancel"]);
                if (perform)
                {
                    await FirmwareUpgradePage.PerformUpgrade(device, BleService);
                }
            }
            else if (choice == viewModel.Translate["removeFromMyDevicesPrompt"])
            {
                var askAccept = await DisplayAlert(device.DisplayText, viewModel.Translate["removeFromMyDevicesPrompt"], viewModel.Translate["accept"], viewModel.Translate["cancel"]);
                if (askAccept)
                {
                    viewModel.DeviceList.Remove(device);
                }
            }

        }
    }
}
