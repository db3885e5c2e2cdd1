/*
 * Names five states whose values follow their order, Idle = 0 to Retry = 4.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
	public enum EngineState
	{
		Idle,
		Start,
		Run,
		Stop,
		Retry
	}
}
