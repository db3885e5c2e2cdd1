/*
 * A one-way multi-binding converter. It finds, in a device's interface collection, the entry whose
 * Name matches the current interface and returns that entry's LinkSpeed text. It returns an empty
 * string when there is no match, when the speed is "0", or when any error occurs.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Collections.ObjectModel;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class LinkSpeedConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            try
            {


                // A values array with fewer than two items throws here; the catch below turns that
                // into "".
                var deviceInterfaces = values[0] as ObservableCollection<DeviceInterface>;
                var current = values[1] as Interface;

                if (deviceInterfaces == null || current == null)
                    return "";

                // If several entries share the name, the first one wins.
                var deviceInterface = deviceInterfaces.Where(x => x.Name == current.Name).FirstOrDefault();

                // A speed of "0" is shown as blank rather than as a number.
                if (deviceInterface != null && deviceInterface.LinkSpeed != "0")
                    return deviceInterface.LinkSpeed;
            }
            catch (Exception)
            {
            }
            return "";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
