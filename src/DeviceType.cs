/*
 * Enumerates the device kinds the configurator distinguishes. Most members carry a Description
 * attribute holding a display label, and several share one label: "I/O Frame", "Amplifier" and
 * "4.0 Touch Screen Controller" each tag more than one member. Core, TSC8, TSC7t, TSC7w, DCIO,
 * DCIOH and DeterminedCore have no attribute.
 */
using System.ComponentModel;
using System.Windows;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
	public enum DeviceType
	{
		/// <summary>
		/// Values are implicit and sequential from Core = 0, so inserting or reordering members
		/// changes the number of every later member.
		/// </summary>
		Core,
		[Description("Rack I/O Frame")]
		IOFrame,
		[Description("I/O Frame")]
		PageStation,
		TSC8,
		TSC7t,
		TSC7w,
		[Description("Touch Screen Controller 3")]
		TSC3,
		[Description("Amplifier")]
		DXAmp,
		[Description("I/O Frame")]
		IO1616,
		[Description("I/O Frame")]
		IO22,
		[Description("I/O Frame")]
		CXQAmp,
		[Description("Amplifier")]
		DPAAmp,
		[Description("Rack I/O Frame")]
		IOFrame8S,
		[Description("I/O Frame")]
		IO8Flex,
		[Description("Camera")]
		NetworkedCamera,
		[Description("USB Bridge")]
		IOUsbBridge,
		[Description("4.0 I/O Frame")]
		IO510i,
		[Description("I/O Conference Frame")]
		IO110f,
		[Description("4.0 Touch Screen Controller")]
		TSC47G2,
		[Description("4.0 Touch Screen Controller")]
		TSC55G2,
		[Description("4.0 Touch Screen Controller")]
		TSC80G2,
		[Description("4.0 Touch Screen Controller")]
		TSC116G2,
		[Description("NV_32_H")]
		NV_32_H,
		/// <summary>
		/// This label differs from NV_32_H's only in using hyphens instead of underscores.
		/// </summary>
		[Description("NV-32-H")]
		NV_32_HD_DEPRECATED,
		DCIO,
		DCIOH,
		[Description("4.0 Controller")]
		CMS5000,
		[Description("4.0 Touch Screen Controller")]
		TSCG35,
		[Description("4.0 Touch Screen Controller")]
		TSCG37,
		[Description("4.0 Touch Screen Controller")]
		TSCG310,
        [Description("LCQ-LN")]
        LCQLN,
        DeterminedCore
    }
}
