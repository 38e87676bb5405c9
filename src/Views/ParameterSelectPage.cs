/*
 * Builds in code a list page over a ParameterSelectViewModel's ItemsList that shows each
 * Parameter's Text. A tapped entry is passed to OnParameterSelected, and then the page closes
 * through DoClosePage.
 */
using Xamarin.Forms;
using ZalsaRio.Models;
using ZalsaRio.ViewModels;

namespace ZalsaRio.Views
{
    /// <summary>
    /// Lists the choices of a ParameterSelectViewModel; a tapped choice is handed on and the page
    /// closes.
    /// </summary>
    public class ParameterSelectPage : ContentPage
    {
        public ParameterSelectPage(ParameterSelectViewModel viewModel)
        {
            BindingContext = viewModel;
            // Gives the view model this page's navigation, which DoClosePage needs to close the
            // page.
            viewModel.Navigation = Navigation;
            Title = viewModel.Translate[viewModel.IsDeviceSelect ? "selectSensor" : "selectMeasurement"];
            var list = new ListView
            {
                ItemsSource = viewModel.ItemsList,
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, nameof(Parameter.Text));
                    return cell;
                })
            };
            list.ItemTapped += async (sender, e) =>
            {
                // The callback runs before the page closes; with no callback set, the page still
                // closes.
                viewModel.OnParameterSelected?.Invoke((Parameter)e.Item);
                await viewModel.DoClosePage();
            };
            Content = list;
        }
    }
}
