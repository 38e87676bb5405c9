// Stand-in for the FFImageLoading.Svg.Forms library: an SVG image source, here a file image
// source that names the SVG file.
using Xamarin.Forms;

namespace FFImageLoading.Svg.Forms
{
    public static class SvgImageSource
    {
        public static ImageSource FromFile(string name) => ImageSource.FromFile(name);
    }
}
