/*
 * Three interface modes, numbered Off = 0, Auto = 1 and Static = 2.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
	public enum InterfaceMode
	{
		Off,
		Auto,
		Static
	}
}
