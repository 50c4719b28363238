/*
 * Prints diagnostics about the machine to the console: OS bitness, USB devices, screen sizes, the
 * on-screen keyboard and, last, the cursor position. MainDebug runs every step in a fixed order.
 * It pauses on Console.ReadLine at several points, so an operator must press Enter to move on. USB
 * devices come from WMI on Windows and from a libusb context on Unix, and both paths produce
 * UsbDeviceInfo objects. On Windows, vendor and product IDs that WMI leaves empty are cut out of
 * the device ID text by UsbDeviceInfoExt.GetProperty.
 */
using LibUsbDotNet.LibUsb;
using QuasaTec.Misc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using QuasaTec.Cursor;
using QuasaTec.Keyboard.Native;
using System.Drawing;
using static QuasaTec.Cursor.UserInputPointer;
using System.Windows.Forms;

namespace QuasaTec
{
    /// <summary>
    /// Static holder for the diagnostic run; it keeps no instance state, only the Debug switch.
    /// </summary>
    class ProgramDebug
    {
        /// <summary>
        /// Gates the on-screen keyboard path probes and the forced keyboard opening in MainDebug;
        /// it starts true and nothing in this class changes it.
        /// </summary>
        public static bool Debug = true;

        /// <summary>
        /// Runs every diagnostic in turn and never returns, because it ends in an endless
        /// cursor-polling loop. Without a directory argument the process's current directory is
        /// used, so config.ini is resolved against wherever the program was started.
        /// </summary>
        public static void MainDebug(string[] args, string currentDirectory = null) {
            if (currentDirectory == null) currentDirectory = Environment.CurrentDirectory;
            string environment = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            Console.WriteLine("Running in a " + environment + " environment.");
            ScanUsb();
            Console.WriteLine(Environment.MachineName);
            Console.WriteLine(Environment.OSVersion);
            var resolutionWidth = GetSystemMetrics(SM.CXVIRTUALSCREEN);
            var resolutionHeight = GetSystemMetrics(SM.CYVIRTUALSCREEN);
            Console.WriteLine($"Resolution: {resolutionWidth}x{resolutionHeight}");
            var resolution = GetResolution(1);
            Console.WriteLine($"Resolution: {resolution.width}x{resolution.height}");
            resolution = GetResolution(3);
            Console.WriteLine($"Resolution: {resolution.width}x{resolution.height}");

            // The path is only printed; the file is never opened, so a missing config.ini goes
            // unnoticed here.
            var path = Path.Combine(currentDirectory, "config.ini");
            Console.WriteLine("File path: " + path);
            Console.WriteLine("Directory path: " + Path.GetDirectoryName(path) + " from " + currentDirectory);

            // This is VirtualKeyboardNative's own Debug switch, separate from the Debug field of
            // this class.
            VirtualKeyboardNative.Debug = true;
            VirtualKeyboardNative.CloseVirtualKeyboard();
            if (Debug) {
                // SystemX86 resolves to the 32-bit system folder, so on a 64-bit OS this checks
                // SysWOW64 rather than System32.
                string oskPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "osk.exe");
                if (Helpers.IsFileExists(oskPath)) {
                    Console.WriteLine("osk.exe found: " + oskPath);
                }
                else {
                    Console.WriteLine("osk.exe not found");
                }
                // The probes below try a bare name, a doubled separator and both system folders,
                // printing each result so the operator can compare which path forms
                // Helpers.IsFileExists accepts.
                Console.WriteLine("osk " + (Helpers.IsFileExists("osk") ? "is exists" : "is not exists"));
                Console.WriteLine("C:\\Windows\\System32\\osk.exe " + (Helpers.IsFileExists("C:\\Windows\\System32\\osk.exe") ? "is exists" : "is not exists"));
                string probePath = "osk.exe";
                Console.WriteLine(probePath + " " + (Helpers.IsFileExists(probePath) ? "is exists" : "is not exists"));
                probePath = "C:\\\\Windows\\System32\\osk.exe";
                Console.WriteLine(probePath + " " + (Helpers.IsFileExists(probePath) ? "is exists" : "is not exists"));
                probePath = "C:\\Windows\\System32\\osk.exe";
                Console.WriteLine(probePath + " " + (Helpers.IsFileExists(probePath) ? "is exists" : "is not exists"));
                probePath = "C:\\Windows\\SysWOW64\\osk.exe";
                Console.WriteLine(probePath + " " + (Helpers.IsFileExists(probePath) ? "is exists" : "is not exists"));
            }
            if (Debug)
            {
                VirtualKeyboardNative.OpenVirtualKeyboard(VirtualKeyboardNative.KeyboardOsk);
                VirtualKeyboardNative.OpenVirtualKeyboardByForce();
            }
            // Each ReadLine holds the keyboard in its current state until Enter is pressed: first
            // after opening it, then after restoring it and bringing it forward, before it is
            // closed.
            Console.ReadLine();
            VirtualKeyboardNative.RestoreVirtualKeyboard();
            VirtualKeyboardNative.BringKeyboardToFront();
            Console.ReadLine();
            VirtualKeyboardNative.CloseVirtualKeyboard();

            // ScanScreens also blocks on Enter; the xrandr query runs only when Helpers.IsUnix
            // reports a Unix system.
            ScanScreens();
            if (Helpers.IsUnix()) ScanScreenUnix();

            // Both branches give UsbDeviceInfo lists. On Unix, Name holds the product string and
            // PnpDeviceId and Description stay null, so those fields print empty.
            var usbDevices = Helpers.IsUnix() ? GetUsbDevicesUnix() : GetUsbDevices();
            foreach (var item in usbDevices) {
                Console.WriteLine($"Device Name: {item.Name}, Product ID: {item.ProductId}, Vendor ID: {item.VendorId}");
                Console.WriteLine($"\tDevice ID: {item.DeviceId}, PNP Device ID: {item.PnpDeviceId}, Description: {item.Description}");
            }

            // Polls once a second forever; a failed GetCursorPos call just skips that second's
            // line.
            while (true) {
                if (GetCursorPos(out POINT lpPoint))
                    Console.WriteLine($"Cursor position: X:{lpPoint.X}, Y{lpPoint.Y}");
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Lists each monitor that the WinForms Screen class reports, from index 0 upward, then
        /// waits for Enter. SetDpiAwareness runs before Screen.AllScreens is read, so the bounds
        /// come from the DPI mode that call leaves in place.
        /// </summary>
        public static void ScanScreens() {
            UserInputPointer.SetDpiAwareness();
            Screen[] screens = Screen.AllScreens;

            Console.WriteLine("Number of Screens: {0}", screens.Length);
            Console.WriteLine();

            for (int i = 0; i < screens.Length; i++) {
                Screen screen = screens[i];

                Console.WriteLine("Screen {0}:", i);
                Console.WriteLine("  Device Name: {0}", screen.DeviceName);
                Console.WriteLine("  Bounds: {0}", screen.Bounds);
                Console.WriteLine("  Working Area: {0}", screen.WorkingArea);
                Console.WriteLine("  Primary Screen: {0}", screen.Primary);
                Console.WriteLine("  Resolution: {0}x{1}", screen.Bounds.Width, screen.Bounds.Height);
                Console.WriteLine("  Bits per Pixel: {0}", screen.BitsPerPixel);
                Console.WriteLine();
            }

            Console.ReadLine();
        }

        /// <summary>
        /// Runs xrandr and returns the size of the first mode string placed at offset +0+0. All
        /// output is read before WaitForExit, because waiting first can deadlock once the pipe
        /// buffer fills. For a line containing 1920x1080+0+0, groups 1 and 2 give Width 1920 and
        /// Height 1080, and X and Y stay 0. If xrandr cannot be started, Process.Start throws.
        /// </summary>
        public static Rectangle ScanScreenUnix() {
            Process process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.FileName = "xrandr";
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Match match = Regex.Match(output, @"(\d+)x(\d+)\+0\+0");
            // No monitor at the origin gives an empty rectangle.
            if (!match.Success) return Rectangle.Empty;
            string screenWidth = match.Groups[1].Value;
            string screenHeight = match.Groups[2].Value;
            Rectangle rectangle = new Rectangle { Width = int.Parse(screenWidth), Height = int.Parse(screenHeight) };
            Console.WriteLine($"Display Size is {screenWidth} x {screenHeight}");
            return rectangle;
        }

        /// <summary>
        /// Lists Win32_USBHub instances over WMI, printing each device ID and the VID and PID
        /// parsed from it, then waits for Enter. Any exception ends the whole scan with one error
        /// line and skips the Enter wait. This includes a null deviceid making ToString throw.
        /// </summary>
        public static void ScanUsb() {
            try
            {
                var win32USB = new ManagementClass("Win32_USBHub");
                foreach (var o in win32USB.GetInstances())
                {
                    var usb = (ManagementObject)o;
                    var deviceId = usb["deviceid"].ToString();
                    Console.WriteLine(deviceId);
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        Console.WriteLine("VID: " + UsbDeviceInfoExt.GetProperty(deviceId, UsbDeviceInfoExt.UsbDeviceProperty.Vid));
                        Console.WriteLine("PID: " + UsbDeviceInfoExt.GetProperty(deviceId, UsbDeviceInfoExt.UsbDeviceProperty.Pid));
                    }
                }
                Console.ReadLine();
            }
            catch (Exception e)
            {
                Console.WriteLine("USB scan error: " + e.Message);
            }
        }

        /// <summary>
        /// Gathers hubs and error-free PnP entities into one list. Nothing removes a device that
        /// both queries return, so duplicates are possible.
        /// </summary>
        private static List<UsbDeviceInfo> GetUsbDevices() {
            var usbDevices = new List<UsbDeviceInfo>();
            var hubSearcher = new ManagementObjectSearcher("Select * From Win32_USBHub");
            var entitySearcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            AppendToCollectionUsbInfos(ref usbDevices, ref hubSearcher);
            AppendToCollectionUsbInfos(ref usbDevices, ref entitySearcher);
            return usbDevices;
        }

        /// <summary>
        /// Wraps each result in UsbDeviceInfo and keeps only those with a non-empty caption. It
        /// disposes the searcher passed in, so the caller cannot reuse that searcher after this
        /// call.
        /// </summary>
        public static void AppendToCollectionUsbInfos(ref List<UsbDeviceInfo> collection, ref ManagementObjectSearcher objectSearcher) {
            var results = objectSearcher.Get();
            if (results.Count > 0) {
                foreach (var device in results) {
                    var info = new UsbDeviceInfo(device);
                    if (!string.IsNullOrEmpty(info.Caption))
                        collection.Add(info);
                }
            }
            objectSearcher.Dispose();
            results.Dispose();
        }

        /// <summary>
        /// Enumerates devices through a libusb context. Convert.ToString writes the numeric IDs in
        /// decimal, so vendor 0x1234 appears as 4660, unlike the four hex characters parsed on
        /// Windows. Caption stays null on this path.
        /// </summary>
        private static List<UsbDeviceInfo> GetUsbDevicesUnix() {
            var deviceList = new List<UsbDeviceInfo>();
            var context = new UsbContext();
            var usbDevices = context.List();
            foreach (var device in usbDevices) {
                deviceList.Add(new UsbDeviceInfo(
                    device.Info.Product,
                    device.Info.Product,
                    Convert.ToString(device.VendorId),
                    Convert.ToString(device.ProductId)
                ));
                Console.WriteLine("Vendor ID: {0}", device.VendorId);
                Console.WriteLine("Product ID: {0}", device.ProductId);
                Console.WriteLine();
            }
            context.Dispose();
            return deviceList;
        }
    }

    /// <summary>
    /// Plain record of one USB device. Every property has a private setter, so values are fixed by
    /// whichever constructor is used, and any property that constructor leaves out stays null.
    /// </summary>
    public class UsbDeviceInfo {
        public UsbDeviceInfo(string caption) {
            Caption = caption;
        }

        public UsbDeviceInfo(string deviceId, string pnpDeviceId, string description) {
            DeviceId = deviceId;
            PnpDeviceId = pnpDeviceId;
            Description = description;
        }

        public UsbDeviceInfo(string name, string deviceId, string vendorId, string productId) {
            Name = name;
            DeviceId = deviceId;
            VendorId = vendorId;
            ProductId = productId;
        }

        public UsbDeviceInfo(string name, string deviceId, string vendorId, string productId, string pnpDeviceId, string description)
            : this(name, deviceId, vendorId, productId) {
            PnpDeviceId = pnpDeviceId;
            Description = description;
        }

        public UsbDeviceInfo(string caption, string name, string deviceId, string vendorId, string productId, string pnpDeviceId, string description)
            : this(name, deviceId, vendorId, productId, pnpDeviceId, description) {
            Caption = caption;
        }

        /// <summary>
        /// Reads each WMI property through TryGetPropertyValue, so a property the WMI class lacks
        /// becomes null instead of throwing.
        /// </summary>
        public UsbDeviceInfo(ManagementBaseObject managementBaseObject) {
            Caption = (string)managementBaseObject.TryGetPropertyValue("Caption");
            Name = (string)managementBaseObject.TryGetPropertyValue("Name");
            DeviceId = (string)managementBaseObject.TryGetPropertyValue("DeviceID");
            VendorId = (string)managementBaseObject.TryGetPropertyValue("VendorID");
            ProductId = (string)managementBaseObject.TryGetPropertyValue("ProductID");
            PnpDeviceId = (string)managementBaseObject.TryGetPropertyValue("PNPDeviceID");
            Description = (string)managementBaseObject.TryGetPropertyValue("Description");
            // Falls back to parsing DeviceId only when both VendorId and ProductId are empty and
            // DeviceId is present. If either ID came from WMI, neither one is parsed.
            if (!string.IsNullOrEmpty(VendorId) || !string.IsNullOrEmpty(ProductId) || string.IsNullOrEmpty(DeviceId)) return;
            VendorId = UsbDeviceInfoExt.GetProperty(DeviceId, UsbDeviceInfoExt.UsbDeviceProperty.Vid);
            ProductId = UsbDeviceInfoExt.GetProperty(DeviceId, UsbDeviceInfoExt.UsbDeviceProperty.Pid);
        }

        public string Caption { get; private set; }

        public string DeviceId { get; private set; }

        /// <summary>
        /// Plug and play device Id
        /// </summary>
        public string PnpDeviceId { get; private set; }

        public string Description { get; private set; }

        public string Name { get; private set; }

        public string VendorId { get; private set; }

        public string ProductId { get; private set; }
    }

    public static class UsbDeviceInfoExt {
        /// <summary>
        /// GetPropertyValue throws ManagementException for a property name the object does not
        /// have. That case becomes null, while any other exception still propagates.
        /// </summary>
        public static object TryGetPropertyValue(this ManagementBaseObject wmiObj, string propertyName) {
            try {
                return wmiObj.GetPropertyValue(propertyName);
            } catch (ManagementException) {
                return null;
            }
        }

        public enum UsbDeviceProperty { Vid, Pid }

        /// <summary>
        /// Returns the four characters after the first VID_ or PID_ in the ID, or an empty string
        /// when the marker is absent. For USB\VID_1234&amp;PID_ABCD\..., Vid gives 1234 and Pid
        /// gives ABCD. Fewer than four characters after the marker make Substring throw, and a null
        /// rawId throws at IndexOf.
        /// </summary>
        public static string GetProperty(string rawId, UsbDeviceProperty property) {
            var startIndex = -1;
            switch (property) {
                case UsbDeviceProperty.Vid:
                    startIndex = rawId.IndexOf("VID_", StringComparison.Ordinal);
                    break;
                case UsbDeviceProperty.Pid:
                    startIndex = rawId.IndexOf("PID_", StringComparison.Ordinal);
                    break;
            }
            if (startIndex == -1)
                return string.Empty;
            return rawId.Substring(startIndex + 4).Substring(0, 4);
        }
    }

}
