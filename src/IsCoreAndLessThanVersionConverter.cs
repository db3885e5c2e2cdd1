/*
 * A one-way WPF multi-binding converter. It yields true only for a Core device whose OS version
 * string is older than the version passed as the converter parameter. It also yields true when
 * either version is missing or can't be parsed.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class IsCoreAndLessThanVersionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Exactly two bound values are needed: a DeviceType, then an OS version string.
            // UnsetValue arrives while a binding hasn't resolved yet.
            if (values == null || values.Length != 2 || values.Any(x => x == null || x == System.Windows.DependencyProperty.UnsetValue))
                return false;
            var deviceType = (DeviceType)values[0];
            var osVersionString = values[1] as string;
            var testVersion = parameter as string;
            
            if (deviceType == DeviceType.Core)
            {
                System.Version osVersion, parsedTestVersion;
                if (!string.IsNullOrEmpty(osVersionString) && !string.IsNullOrEmpty(testVersion)
                    && System.Version.TryParse(osVersionString, out osVersion)
                    && System.Version.TryParse(testVersion, out parsedTestVersion))
                {
                    // The comparison is strict: with the parameter "5.0", an OS version of "4.9"
                    // gives true, while "5.0" or "5.1" gives false.
                    if (osVersion < parsedTestVersion)
                        return true;
                    else
                        return false;
                }
                // A Core device with an empty or unparseable version on either side counts as
                // older.
                return true;
            }
            else
                return false;

        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only target-to-source conversion is supported; this throws if a binding tries to
            // write back.
            throw new NotImplementedException();
        }
    }
}
