/*
 * Base for the view models: Title and IsBusy raise change notifications through SetProperty,
 * Translate exposes the current translations, and Open and DoClosePage push and pop pages. IsBusy
 * also acts as a guard, so a second Open is ignored while one push is still running.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using I18NPortable;
using Xamarin.Forms;
using ZalsaRio.Models;

namespace ZalsaRio.ViewModels
{
    public class BaseViewModel : ObservableProperties
    {
        public INavigation Navigation { get; set; }

        /// <summary>
        /// Translations for the bindings, e.g. {Binding Translate[cancel]}.
        /// </summary>
        public II18N Translate => I18N.Current;

        private string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        private bool isBusy;
        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        /// <summary>
        /// A plain auto-property; unlike IsBusy it raises no change notification.
        /// </summary>
        public bool IsBusyRefersh { get; set; }

        public ICommand ClosePage => new Command(async () => await DoClosePage());

        public ICommand ChangeIndication { get; protected set; }

        public void SetBusy()
        {
            IsBusy = true;
        }

        public void ClearBusy()
        {
            IsBusy = false;
        }

        public bool NotBusy()
        {
            return !IsBusy;
        }

        /// <summary>
        /// Pushes the page made by the factory, unless another command is busy.
        /// </summary>
        protected async Task Open(System.Func<Page> page)
        {
            // Returns without pushing while busy, so repeated taps open at most one page.
            if (IsBusy)
                return;
            try
            {
                SetBusy();
                await Navigation.PushAsync(page());
            }
            finally
            {
                // Cleared in finally, so a failing push does not leave the view model busy.
                ClearBusy();
            }
        }

        public async Task DoClosePage()
        {
            await Navigation.PopAsync();
        }
    }
}
