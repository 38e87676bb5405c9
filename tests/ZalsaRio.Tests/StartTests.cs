/*
 * Starts the app with no simulated sensors and no settings file, and expects a NavigationPage
 * whose root is the dashboard showing "My devices".
 */
using ExampleHost;
using Xamarin.Forms;
using Xunit;
using ZalsaRio.Views;

namespace ZalsaRio.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_app_starts_with_the_dashboard_as_navigation_root()
        {
            var app = TestApp.Start(null);

            var navigation = Assert.IsType<NavigationPage>(app.MainPage);
            Assert.IsType<DashboardPage>(navigation.Navigation.NavigationStack[0]);
            Assert.Contains("My devices", Host.Render());
        }
    }
}
