/*
 * Describes a USB device by a vendor and product id pair and matches such pairs against device id
 * strings. Equality and the hash code both use only the two ids, so pairs work as set or
 * dictionary keys. The helpers render one pair or a list of pairs as bracketed pattern text. They
 * also test whether a device id holds the VID_ and PID_ parts of a pair, folding those tests over
 * many pairs with a chosen combiner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuasaTec.Service.Usb {
    /// <summary>
    ///     Definition for Galsaro Usb devices
    /// </summary>
    public class GalsaroUsbDeviceInfo {
        public int Vid { get; set; } = 0x10c4;
        public int Pid { get; set; } = 0xea60;

        public GalsaroUsbDeviceInfo() { }

        public GalsaroUsbDeviceInfo(string vid, string pid) {
            // A null or blank argument becomes "", which int.Parse rejects with FormatException;
            // the text is read as hex, the form USB ids are written in, so "10C4" gives 0x10C4.
            Vid = int.Parse(vid?.Trim() ?? "", NumberStyles.HexNumber);
            Pid = int.Parse(pid?.Trim() ?? "", NumberStyles.HexNumber);
        }

        public GalsaroUsbDeviceInfo(int vid, int pid) {
            Vid = vid;
            Pid = pid;
        }

        public override int GetHashCode() {
            try {
                unchecked // Overflow is fine, just wrap
                {
                    // Worked example: Vid 1 and Pid 2 give 17 * 31 = 527, then (527 + 1) * 31 =
                    // 16368, then 16368 + 2 = 16370.
                    return (((17 * 31) + Vid.GetHashCode()) * 31) + Pid.GetHashCode();
                }
            }
            catch {
                return (Vid << 8) | Pid;
            }
        }

        public override bool Equals(object obj) {
            // Compares only Vid and Pid, matching GetHashCode; null or any other type gives false.
            return (obj is GalsaroUsbDeviceInfo device) && (Vid == device.Vid) && (Pid == device.Pid);
        }
    }

    public static class GalsaroUsbDeviceInfoHelpers {
        /// <summary>
        /// With the defaults, Vid 0x10C4 and Pid 0xEA60 give (%VID_4292&amp;PID_60000%), because
        /// the ids are written in decimal here. Setting usingLike to false drops the percent signs,
        /// and a null pair gives an empty string. Since object has an instance ToString, calling
        /// info.ToString() with no arguments calls that method instead of this one.
        /// </summary>
        public static string ToString(this GalsaroUsbDeviceInfo galsaroUsbDeviceInfo, string delimiter = "&",
            string equivalentSymbol = "_", string vidKey = "VID", string pidKey = "PID", bool usingLike = true) {
            return galsaroUsbDeviceInfo != null
                ? $@"({(usingLike ? "%" : "")}{vidKey}{equivalentSymbol}{galsaroUsbDeviceInfo.Vid}{delimiter}{pidKey}{equivalentSymbol}{galsaroUsbDeviceInfo.Pid}{(usingLike ? "%" : "")})"
                : string.Empty;
        }

        /// <param name="galsaroUsbDeviceInfos"></param>
        /// <param name="delimiterEachGroup"> Available value and or, and'or' join same products * Ex.: (1,2),(1,3) = () oR () * </param>

        // ReSharper disable once InconsistentNaming
        public static string ToString(this IEnumerable<GalsaroUsbDeviceInfo> galsaroUsbDeviceInfos,
            string delimiterEachGroup = "OR", string delimiter = "&", string equivalentSymbol = "_", string vidKey = "VID",
            string pidKey = "PID", bool usingLike = true) {
            // Only a List or an array is rendered; any other sequence type skips the switch and
            // returns this empty string.
            var output = "";
            switch (galsaroUsbDeviceInfos)
            {
                case List<GalsaroUsbDeviceInfo> groupInfos:
                {
                    if (!groupInfos.Any()) return string.Empty;
                    var length = groupInfos.Count;
                    if (length == 1) return ToString(groupInfos[0], delimiter, equivalentSymbol, vidKey, pidKey, usingLike);

                    // Every pair except the last is followed by the group delimiter padded with
                    // spaces, so pairs (1,2) and (1,3) give (%VID_1&PID_2%) OR (%VID_1&PID_3%).
                    output = groupInfos.Select((galsaroUsbDeviceInfo, index) => new {Index = index, DeviceInfo = galsaroUsbDeviceInfo})
                        .Aggregate(output, (current, item) => current +
                                                              ToString(item.DeviceInfo, delimiter, equivalentSymbol,
                                                                  vidKey, pidKey, usingLike) +
                                                              (item.Index == length - 1
                                                                  ? ""
                                                                  : $@" {delimiterEachGroup} ")
                        );
                    break;
                }
                case GalsaroUsbDeviceInfo[] deviceInfoArray:
                {
                    if (!deviceInfoArray.Any()) return string.Empty;
                    var length = deviceInfoArray.Length;
                    if (length == 1) return ToString(deviceInfoArray[0], delimiter, equivalentSymbol, vidKey, pidKey, usingLike);

                    output = deviceInfoArray.Select((galsaroUsbDeviceInfo, index) => new {Index = index, DeviceInfo = galsaroUsbDeviceInfo})
                        .Aggregate(output, (current, item) => current +
                                                              ToString(item.DeviceInfo, delimiter, equivalentSymbol,
                                                                  vidKey, pidKey, usingLike) +
                                                              (item.Index == length - 1
                                                                  ? ""
                                                                  : $@" {delimiterEachGroup} ")
                        );
                    break;
                }
            }

            return output;
        }

        /// <summary>
        /// With caseSensitive true, the id is upper-cased and each id is written as four-digit
        /// upper-case hex, so Vid 0x10C4 is sought as VID_10C4. With false, the id is used as given
        /// and the ids are written in decimal, as VID_4292. Both parts must be present, and a null
        /// pair gives false.
        /// </summary>
        public static bool Contains(this string deviceId, GalsaroUsbDeviceInfo galsaroUsbDeviceInfo,
            bool caseSensitive = true) {
            if (galsaroUsbDeviceInfo == null) return false;
            return caseSensitive
                ? deviceId.ToUpper().Contains($"VID_{galsaroUsbDeviceInfo.Vid:X4}") &&
                  deviceId.ToUpper().Contains($"PID_{galsaroUsbDeviceInfo.Pid:X4}")
                : deviceId.Contains($"VID_{galsaroUsbDeviceInfo.Vid}") &&
                  deviceId.Contains($"PID_{galsaroUsbDeviceInfo.Pid}");
        }

        public static bool Contains(this string deviceId, IEnumerable<GalsaroUsbDeviceInfo> galsaroUsbDeviceInfos,
            Func<bool, bool, bool> compare = null) {
            var matches = true;
            // Null or empty collections of the listed types give false before any test, as do some
            // of those types when their first item is null. Other sequence types skip this guard,
            // and an empty one leaves matches at true.
            if (galsaroUsbDeviceInfos == null ||
                galsaroUsbDeviceInfos is GalsaroUsbDeviceInfo[] arr && (!arr.Any() || arr.First() == null) ||
                galsaroUsbDeviceInfos is List<GalsaroUsbDeviceInfo> list && !list.Any() ||
                galsaroUsbDeviceInfos is HashSet<GalsaroUsbDeviceInfo> set && (!set.Any() || set.First() == null) ||
                galsaroUsbDeviceInfos is Queue<GalsaroUsbDeviceInfo> queue && (!queue.Any() || queue.First() == null) ||
                galsaroUsbDeviceInfos is Stack<GalsaroUsbDeviceInfo> stack && (!stack.Any() || stack.First() == null) ||
                galsaroUsbDeviceInfos is LinkedList<GalsaroUsbDeviceInfo> linkedList &&
                (!linkedList.Any() || linkedList.First() == null) ||
                galsaroUsbDeviceInfos is System.Collections.ObjectModel.ObservableCollection<GalsaroUsbDeviceInfo>
                    obsCollection && (!obsCollection.Any() || obsCollection.First() == null)) return false;
            // The running result starts at the first device's hex match. Each further match is
            // folded in with compare, or ANDed when compare is null, so without a combiner every
            // listed device must match, and with (prev, next) => prev | next one is enough.
            var first = true;
            // A null item after the first tests false through the single-pair Contains instead of
            // throwing.
            foreach (var galsaroUsbDeviceInfo in galsaroUsbDeviceInfos) {
                if (first)
                    matches = deviceId.Contains(galsaroUsbDeviceInfo, true);
                else if (compare != null)
                    matches = compare(matches, deviceId.Contains(galsaroUsbDeviceInfo, true));
                else
                    matches = matches & deviceId.Contains(galsaroUsbDeviceInfo);
                first = false;
            }

            // Example with the OR combiner: the id USB\VID_10C4&PID_EA60 against pairs (0x10C4,
            // 0xEA60) and (0x1234, 0x5678) gives true for the first pair, then true | false =
            // true.
            return matches;
        }
    }
}
