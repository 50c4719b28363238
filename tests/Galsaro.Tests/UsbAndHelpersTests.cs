/*
 * Checks the USB id value type and its helpers: equality by VID and PID, hex parsing from strings,
 * building WMI LIKE filters, and matching id strings in hex or decimal. It also covers reading ids
 * from WMI device entries, and the platform, file, parsing and dictionary helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using QuasaTec.Misc;
using QuasaTec.Service;
using QuasaTec.Service.Usb;
using Xunit;
using static QuasaTec.Tests.TestSupport;

namespace QuasaTec.Tests
{
    public class UsbAndHelpersTests
    {
        [Fact]
        public void UsbIdsCompareByVidAndPid()
        {
            // The parameterless constructor gives VID 10C4 and PID EA60.
            Assert.Equal(new GalsaroUsbDeviceInfo(0x10c4, 0xea60), new GalsaroUsbDeviceInfo());
            // Order matters: the first value is the VID and the second the PID.
            Assert.NotEqual(new GalsaroUsbDeviceInfo(1, 2), new GalsaroUsbDeviceInfo(2, 1));
            Assert.Equal(16370, new GalsaroUsbDeviceInfo("1", " 2 ").GetHashCode());
            // String ids are read as hex, so "10C4" and "EA60" equal the defaults.
            Assert.Equal(new GalsaroUsbDeviceInfo(), new GalsaroUsbDeviceInfo("10C4", "EA60"));
            Assert.Contains(new GalsaroUsbDeviceInfo(0x1234, 0xABCD), new GalsaroManagementEventWatcher("1234", "ABCD").GalsaroUsbDeviceInfos);
        }

        [Fact]
        public void UsbIdGroupsJoinListsAndArraysOnly()
        {
            var devices = new List<GalsaroUsbDeviceInfo> { new GalsaroUsbDeviceInfo(1, 2), new GalsaroUsbDeviceInfo(3, 4) };
            // A list becomes one LIKE pattern per device, joined with OR.
            Assert.Equal("(%VID_1&PID_2%) OR (%VID_3&PID_4%)", GalsaroUsbDeviceInfoHelpers.ToString(devices));
            Assert.Equal("(VID=1,PID=2)", devices.ToArray()[0].ToString(",", "=", usingLike: false));
            // A set is neither a list nor an array and gives an empty string.
            Assert.Equal("", GalsaroUsbDeviceInfoHelpers.ToString(new HashSet<GalsaroUsbDeviceInfo>(devices)));
        }

        [Fact]
        public void DeviceIdContainsMatchesHexOrDecimal()
        {
            var device = new GalsaroUsbDeviceInfo(0x1A, 0x2B);
            // Matching ignores case, and the hex ids appear zero-padded to four digits.
            Assert.True(@"usb\vid_001a&pid_002b\1".Contains(device));
            // With false, the ids are matched in decimal: 0x1A is 26 and 0x2B is 43, and the hex
            // form no longer matches.
            Assert.True(@"USB\VID_26&PID_43".Contains(device, false));
            Assert.False(@"USB\VID_001A&PID_002B".Contains(device, false));

            var devices = new List<GalsaroUsbDeviceInfo> { new GalsaroUsbDeviceInfo(1, 1), device };
            // With an OR combiner, a match on any device is enough.
            Assert.True(@"USB\VID_001A&PID_002B".Contains(devices, (prev, next) => prev | next));
            Assert.False(@"USB\VID_0009&PID_0009".Contains(devices, (prev, next) => prev | next));
            // Without a combiner, this id does not match the list even though its second device
            // matches.
            Assert.False(@"USB\VID_001A&PID_002B".Contains(devices));
            Assert.False(@"USB\VID_001A&PID_002B".Contains(new List<GalsaroUsbDeviceInfo>()));
        }

        [Fact]
        public void UsbDeviceInfoFromWmiTakesIdsFromTheDeviceId()
        {
            UseWmiInstances("[Win32_USBHub]", "Caption=Hub", @"DeviceID=USB\VID_1234&PID_5678\0001",
                "[Win32_USBHub]", "Caption=Typed", @"DeviceID=USB\VID_1234&PID_5678\0002", "VendorID=abcd");
            var infos = new List<UsbDeviceInfo>();
            foreach (ManagementBaseObject hub in new ManagementObjectSearcher("Select * From Win32_USBHub").Get())
                infos.Add(new UsbDeviceInfo(hub));

            // With no VendorID property, both ids are cut from the DeviceID, and a missing
            // Description stays null.
            Assert.Equal(("Hub", "1234", "5678", null), (infos[0].Caption, infos[0].VendorId, infos[0].ProductId, infos[0].Description));
            // A VendorID property is used as it is, and ProductId is then left null.
            Assert.Equal(("abcd", null), (infos[1].VendorId, infos[1].ProductId));
            Assert.Equal("5678", UsbDeviceInfoExt.GetProperty(@"USB\VID_1234&PID_5678\0001", UsbDeviceInfoExt.UsbDeviceProperty.Pid));
            // A lower-case id with no PID part gives an empty string, not null.
            Assert.Equal("", UsbDeviceInfoExt.GetProperty(@"usb\vid_1234", UsbDeviceInfoExt.UsbDeviceProperty.Vid));
        }

        [Fact]
        public void PlatformChecksAgreeWithTheRuntime()
        {
            bool linux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            // IsWindows is asserted false, so these tests assume a non-Windows host.
            Assert.Equal((false, linux, linux), (Helpers.IsWindows(), Helpers.IsUnix(), Helpers.IsLinuxDistro()));
            Assert.Equal((false, linux), (Helpers.IsWindows(false), Helpers.IsUnix(false)));
        }

        [Fact]
        public void FileChecksAndParsing()
        {
            string file = Path.Combine(NewDirectory(), "new.txt");
            // Both checks are false for a file that does not exist yet.
            Assert.False(Helpers.IsFileAvailable(file));
            Assert.False(Helpers.IsFileExists(file));
            File.WriteAllText(file, "");
            Assert.True(Helpers.IsFileAvailable(file));

            // A null value returns the given default.
            Assert.Equal(7, ((object)null).ParseToDouble(7));
            Assert.Equal(4, 4L.ParseToDouble());
            Assert.Equal(200, "200".ParseToByte());
            // 300 does not fit in a byte, so the conversion throws.
            Assert.Throws<OverflowException>(() => 300.ParseToByte());
        }

        [Fact]
        public void DictionaryEqualsIsTrueOnlyWhenCountKeysAndValuesMatch()
        {
            var first = new Dictionary<string, int> { { "a", 1 } };
            Assert.True(Helpers.Equals(first, new Dictionary<string, int> { { "a", 1 } }));
            // The same key with a different value is unequal, as are a different key and a larger
            // count.
            Assert.False(Helpers.Equals(first, new Dictionary<string, int> { { "a", 2 } }));
            Assert.False(Helpers.Equals(first, new Dictionary<string, int> { { "b", 1 } }));
            Assert.False(Helpers.Equals(first, new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }));
        }
    }
}
