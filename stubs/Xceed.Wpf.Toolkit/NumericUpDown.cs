// Stand-in for the few Extended.Wpf.Toolkit controls that Galsaro.xaml uses, so that the markup
// compiles where the package can't be had; Windows builds use the package itself.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.Primitives;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.Primitives")]

namespace Xceed.Wpf.Toolkit.Primitives
{
    public abstract class InputBase : Control
    {
    }
}

namespace Xceed.Wpf.Toolkit
{
    public class WatermarkTextBox : TextBox
    {
    }

    public abstract class CommonNumericUpDown<T> : InputBase where T : struct, IFormattable, IComparable<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T?),
            typeof(CommonNumericUpDown<T>), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((CommonNumericUpDown<T>)d).ValueChanged?.Invoke(d, new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue))));

        public T? Value
        {
            get => (T?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public T? Minimum { get; set; }

        public T? Maximum { get; set; }

        public T? Increment { get; set; }

        public T? DefaultValue { get; set; }

        public string FormatString { get; set; }

        /// <summary>Raised when Value changes, with the old and the new value.</summary>
        public event RoutedPropertyChangedEventHandler<object> ValueChanged;
    }

    public class DoubleUpDown : CommonNumericUpDown<double>
    {
    }

    public class IntegerUpDown : CommonNumericUpDown<int>
    {
    }
}
