/*
 * Three states, numbered Init = 0, Error = 1 and Ok = 2.
 */
using System.Windows;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
	public enum State
	{
		Init,
		Error,
		Ok
	}
}
