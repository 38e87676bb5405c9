/*
 * Declares BorderlessEntry, a Xamarin.Forms Entry subclass that adds no members or behavior.
 */
using Xamarin.Forms;

namespace ZalsaRio.Services
{
    public class BorderlessEntry : Entry
    {
        
		public BorderlessEntry()
        {
            
        }
        
    }
}
