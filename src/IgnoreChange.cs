/*
 * Marker attribute with no data; CheckDirty skips properties that carry it.
 */
using System;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class IgnoreChange : Attribute
    {
        public IgnoreChange()
        {
        }
    }
}
