// Stand-in for the Microcharts.Forms library: the Xamarin.Forms view that shows a chart. With no
// screen to draw on, a redraw request raises RedrawRequested, and the host draws the chart to a
// PNG file with SavePng.
using System;
using System.IO;
using SkiaSharp;
using Xamarin.Forms;

namespace Microcharts.Forms
{
    public class ChartView : View
    {
        public static readonly BindableProperty ChartProperty = BindableProperty.Create(
            nameof(Chart), typeof(Chart), typeof(ChartView), null,
            propertyChanged: (bindable, oldValue, newValue) => ((ChartView)bindable).InvalidateSurface());

        public Chart Chart
        {
            get => (Chart)GetValue(ChartProperty);
            set => SetValue(ChartProperty, value);
        }

        /// <summary>How many redraws were requested so far.</summary>
        public int RedrawCount { get; private set; }

        public event EventHandler RedrawRequested;

        public void InvalidateSurface()
        {
            RedrawCount++;
            RedrawRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Draws the chart on a white background of the given size and saves it as a PNG file.</summary>
        public void SavePng(string path, int width, int height)
        {
            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            surface.Canvas.Clear(SKColors.White);
            Chart?.Draw(surface.Canvas, width, height);
            surface.Canvas.Flush();
            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            using var file = File.Create(path);
            png.SaveTo(file);
        }
    }
}
