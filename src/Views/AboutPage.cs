/*
 * Builds the About page in code: a translated title, the app name as a header, and the app
 * version.
 */
using System.Reflection;
using Xamarin.Forms;
using ZalsaRio.Services.Logger;

namespace ZalsaRio.Views
{
    /// <summary>
    /// The app's name and version.
    /// </summary>
    public class AboutPage : ContentPage
    {
        public AboutPage()
        {
            AppLogger.LogPageOpen("About");
            var translate = I18NPortable.I18N.Current;
            Title = translate["about"];
            // Reads the version of the assembly that contains App.
            var version = typeof(App).GetTypeInfo().Assembly.GetName().Version;
            Content = new StackLayout
            {
                Padding = new Thickness(20),
                Children =
                {
                    new Label { Text = translate["appName"], Style = (Style)Application.Current.Resources["HeaderText"] },
                    new Label { Text = $"{translate["version"]} {version.ToString(3)}", Style = (Style)Application.Current.Resources["TextLable"] }
                }
            };
        }
    }
}
