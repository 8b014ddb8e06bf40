using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using PldConfigurator.Enums;

namespace PldConfigurator.Converters
{
    /// <summary>
    /// true -> Collapsed, false -> Visible (the shading over the parameter lists while the driver is
    /// offline, NoDataView while no device is connected).
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Visible when the UiDeviceState is one of the comma-separated names in the parameter
    /// (e.g. "Connecting,Disconnecting"), otherwise Collapsed.
    /// </summary>
    public class UiDeviceStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is UiDeviceState state && ((string)parameter).Split(',').Any(n => n.Trim() == state.ToString())
                ? Visibility.Visible
                : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// true when every flag of the parameter is set in the bound flags value (a graph channel in
    /// PiParametersViewModel.GraphData). One way: the check boxes change the value by command.
    /// </summary>
    public class FlagToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Enum flags && parameter is Enum flag && flags.HasFlag(flag);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
