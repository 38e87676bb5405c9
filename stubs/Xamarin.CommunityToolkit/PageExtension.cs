// Stand-in for the Xamarin.CommunityToolkit library: a toast shown on a page, printed as a line.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class PageExtension
    {
        public static Task DisplayToastAsync(this Page page, string message, int durationMilliseconds = 3000)
        {
            Console.WriteLine($"toast: {message}");
            return Task.CompletedTask;
        }
    }
}
