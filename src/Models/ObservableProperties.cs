using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalsaRio.Models
{
    public class ObservableProperties : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An unchanged value does nothing; otherwise the field is assigned, onChanged runs, and
        /// then the change is raised.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, Action onChanged = null, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Screen dimensions compared by value.
    /// </summary>
    public struct ScreenSize : IEquatable<ScreenSize>
    {
        public double Width { get; }
        public double Height { get; }
        public bool Landscape => Width > Height;

        public ScreenSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public bool Equals(ScreenSize other) => Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is ScreenSize other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public static bool operator ==(ScreenSize a, ScreenSize b) => a.Equals(b);
        public static bool operator !=(ScreenSize a, ScreenSize b) => !a.Equals(b);
    }

    /// <summary>
    /// One choice on the parameter-select page: the text shown and the value it stands for.
    /// </summary>
    public class Parameter
    {
        public string Text { get; set; }
        public object Value { get; set; }
    }
}
