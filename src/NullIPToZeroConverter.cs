/*
 * Turns a CommunicationMethod into display text for a binding: its IP when the method is present
 * and valid, and otherwise a fixed message that the device can't be reached. ConvertBack returns
 * null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using TALDEZA.LanviNix.Discovery;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class NullIPToZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var com = value as CommunicationMethod;
            if (com == null || com.IsValid == false)
                return "Unable to contact device.";
            return com.IP;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
