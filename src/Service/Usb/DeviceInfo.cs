using System.Collections.Generic;

namespace QuasaTec.Service.Usb {
    /// <summary>
    ///     The devices that the service and the watcher look for unless they are given others.
    /// </summary>
    public static class DeviceInfo {
        public static List<GalsaroUsbDeviceInfo> GalsaroUsbDeviceInfos { get; } = new List<GalsaroUsbDeviceInfo> { new GalsaroUsbDeviceInfo() };
    }
}
