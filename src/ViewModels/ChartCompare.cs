/*
 * Identifies a chart by device name and measurement type, with value equality over that pair.
 */
using ZalsaRio.Database;
using ZalsaRio.Models;
using ZalsaRio.Views;
using Microcharts;
using SkiaSharp;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZalsaRio.ViewModels
{
    public class ChartCompare
    {
        string DeviceName;
        MeasurementType Type;
        public ChartCompare(string deviceName, MeasurementType type)
        {
            Type = type;
            DeviceName = deviceName;
        }
        public override bool Equals(object obj)
        {
           
            ChartCompare c = (ChartCompare)obj;
            // Type is compared through its ToString text, DeviceName as a string value.
            return c.Type.ToString() == Type.ToString() && c.DeviceName == DeviceName;
        }
        public override int GetHashCode()
        {
            // Hashes the type alone. Equal instances share a Type and so still hash alike, while
            // charts of one type on different devices land in the same bucket.
            return (int)Type;
        }

        public static bool operator ==(ChartCompare lhs, ChartCompare rhs)
        {
            // object.Equals returns true for the same reference or two nulls and false when only
            // one is null, so Equals is reached only with two non-null instances.
            return object.Equals(lhs, rhs);
        }
        public static bool operator !=(ChartCompare lhs, ChartCompare rhs)
        {
            return !object.Equals(lhs, rhs);
        }

    }
}
