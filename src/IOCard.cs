/*
 * Holds an I/O card's name and type as two settable strings.
 */
using System;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public class IOCard
    {
        public String Name { get; set; }
        public String Type { get; set; }
    }
}
