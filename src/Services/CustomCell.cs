/*
 * Declares CustomCell, a plain class holding one settable Text string, deriving from no
 * Xamarin.Forms type.
 */
using Xamarin.Forms;

namespace ZalsaRio.Services
{
    public class CustomCell
    {
        public string Text { get; set; }
    }
}
