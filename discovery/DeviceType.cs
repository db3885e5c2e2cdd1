namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// The device types that discovery reports. A device names its type in the "type" text record
    /// by the member's name; a record that names no member reads as Core, the default.
    /// </summary>
    public enum DeviceType
    {
        Core,
        DXAmp,
        IOFrame,
        PageStation,
        TSC8,
        TSC7t,
        TSC7w,
        TSC3,
        TSC47G2,
        TSC55G2,
        TSC80G2,
        TSC116G2,
        TSCG35,
        TSCG37,
        TSCG310,
        IO1616,
        IO22,
        IOFrame8S,
        IO8Flex,
        CXQAmp,
        DPAAmp,
        NetworkedCamera,
        IOUsbBridge,
        IO510i,
        IO110f,
        NV_32_H_DEPRECATED,
        NV_32_H,
        DCIO,
        DCIOH,
        CMS5000,
        LCQLN
    }
}
