// Stand-in for the DLToolkit.Forms.Controls library: its list view, here a plain Xamarin.Forms
// ListView.
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    public class FlowListView : ListView
    {
        /// <summary>Called once at start-up; this stand-in has nothing to register.</summary>
        public static void Init()
        {
        }
    }
}
