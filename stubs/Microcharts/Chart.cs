// Stand-in for the Microcharts library: charts drawn with SkiaSharp.
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Microcharts
{
    public class Entry
    {
        public Entry(float value)
        {
            Value = value;
        }

        public float Value { get; }
    }

    public abstract class Chart
    {
        /// <summary>
        /// In this stub LabelTextSize is stored but never read, unlike Microcharts, whose charts
        /// draw their entry labels at this size.
        /// </summary>
        public float LabelTextSize { get; set; } = 16;

        public IEnumerable<Entry> Entries { get; set; } = new List<Entry>();

        public void Draw(SKCanvas canvas, int width, int height) => DrawContent(canvas, width, height);

        public abstract void DrawContent(SKCanvas canvas, int width, int height);
    }

    /// <summary>Draws each entry as a dot, spread evenly across the width and scaled to the height.</summary>
    public class PointChart : Chart
    {
        const float PointSize = 14;

        public override void DrawContent(SKCanvas canvas, int width, int height)
        {
            var values = Entries.Select(e => e.Value).ToList();
            if (values.Count == 0)
                return;
            float min = values.Min(), max = values.Max();
            var range = max > min ? max - min : 1;
            using var paint = new SKPaint { Color = SKColors.SteelBlue, IsAntialias = true };
            for (var i = 0; i < values.Count; i++)
            {
                var x = (i + 0.5f) * width / values.Count;
                var y = height - PointSize - (values[i] - min) / range * (height - 2 * PointSize);
                canvas.DrawCircle(x, y, PointSize / 2, paint);
            }
        }
    }
}
