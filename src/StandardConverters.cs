/*
 * WPF binding converters. One maps an interface mode to an enabled flag and back, with an option
 * to invert. Another reports whether a device is a Core whose version meets a minimum passed as
 * the converter parameter. CoreOperationMode is a title and value pair.
 */
using Microsoft.Win32;
using TALDEZA.LanviNix.Discovery;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace TALDEZA.LanviNix.DeviceConfigurator {
  public class InterfaceEnabledConverter : IValueConverter {

    public bool IsInverted { get; set; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      if (IsInverted) {
        // Inverted: true only for Off.
        return ((InterfaceMode)value) == InterfaceMode.Off;
      } else {
        return ((InterfaceMode)value) != InterfaceMode.Off;
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      if (IsInverted) {
        // Back-conversion yields Auto for an enabled interface and Off otherwise; a Static mode
        // is not restored.
        return (bool)value ? InterfaceMode.Off : InterfaceMode.Auto;
      } else {
        // Not inverted: checked gives Auto and unchecked gives Off.
        return (bool)value ? InterfaceMode.Auto : InterfaceMode.Off;
      }
    }
  }

  public class CoreOperationMode {
    public string Title { get; set; }
    public string Value { get; set; }

    public CoreOperationMode() {
    }
  }

  public class IsCoreAndGreaterThanOrEqVersionConverter : IMultiValueConverter {
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      // any null or DependencyProperty.UnsetValue and we can't do the comparison
      if (values == null || values.Length != 2 || values.Any(x => x == null || x == DependencyProperty.UnsetValue)) {
        return false;
      }
      var type = (DeviceType)values[0];
      var val1 = values[1] as string;
      var val2 = parameter as string;

      // we are filtering on core, so we need to eliminate everything but cores
      if (type == DeviceType.Core) {
        Version v1, v2;
        // On a Core, a missing or unparsable version gives true. For example, "2.1" against the
        // parameter "2.0" gives true, and "1.9" gives false.
        if (!string.IsNullOrEmpty(val1) && !string.IsNullOrEmpty(val2) && Version.TryParse(val1, out v1) && Version.TryParse(val2, out v2)) {
          if (v1 >= v2) {
            return true;
          }
          return false;
        }
        return true;
      }
      // Any device type other than Core gives false.
      return false;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
      // One-way only: converting back always throws.
      throw new NotSupportedException();
    }
  }
}
