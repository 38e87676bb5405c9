/*
 * Adds a settable static foreground flag, initially true, and loads the App's XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZalsaRio
{
    public partial class App : Application
    {
        public static bool IsForeground { get; set; } = true;

        private void __InitComponentRuntime()
        {
            this.LoadFromXaml(typeof(App));
        }
    }
}
