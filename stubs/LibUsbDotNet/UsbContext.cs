// Stand-in for the LibUsbDotNet package where it can't be had: UsbContext.List reads the USB
// devices from Linux's sysfs folder (idVendor, idProduct, product of each device), or from the
// folder that the environment variable USB_SYSFS_DIR names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibUsbDotNet.LibUsb
{
    public class UsbDeviceInfo
    {
        public string Product { get; internal set; }
    }

    public class UsbDevice
    {
        public UsbDeviceInfo Info { get; } = new UsbDeviceInfo();

        public ushort VendorId { get; internal set; }

        public ushort ProductId { get; internal set; }
    }

    public class UsbContext : IDisposable
    {
        public List<UsbDevice> List()
        {
            var folder = Environment.GetEnvironmentVariable("USB_SYSFS_DIR");
            if (string.IsNullOrEmpty(folder)) folder = "/sys/bus/usb/devices";
            if (!Directory.Exists(folder)) return new List<UsbDevice>();
            return Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => File.Exists(Path.Combine(d, "idVendor")) && File.Exists(Path.Combine(d, "idProduct")))
                .Select(d =>
                {
                    var device = new UsbDevice
                    {
                        VendorId = ushort.Parse(File.ReadAllText(Path.Combine(d, "idVendor")).Trim(), NumberStyles.HexNumber),
                        ProductId = ushort.Parse(File.ReadAllText(Path.Combine(d, "idProduct")).Trim(), NumberStyles.HexNumber)
                    };
                    var product = Path.Combine(d, "product");
                    device.Info.Product = File.Exists(product) ? File.ReadAllText(product).Trim() : null;
                    return device;
                }).ToList();
        }

        public void Dispose() { }
    }
}
