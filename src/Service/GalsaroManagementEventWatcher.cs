/*
 * Watches management events for USB devices and reports arrivals and removals of devices whose id
 * carries one of a list of VID/PID pairs. Every constructor subscribes OnDeviceEventArrived to
 * EventArrived exactly once. The pairs start from the shared default list, which a constructor may
 * copy and extend with one more pair or replace outright. Each event is sorted by its EventType
 * value, and its DeviceId is matched against the pairs. A match goes to the arrival or removal
 * handler together with the raw event. Close detaches the handler, and Dispose stops the watcher
 * after the base disposal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using QuasaTec.Properties;
using QuasaTec.Service.Usb;

namespace QuasaTec.Service {
    /// <summary>
    ///     This class handle USB event device (Common Windows Device Events)
    ///     Can used for another device just refer to <see cref="DeviceId" />
    /// </summary>
    public class GalsaroManagementEventWatcher : ManagementEventWatcher {
        /// <summary>
        ///     Device Id of the intended device that arrived
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Called with the matching device id and the raw event after a removal, or with the last
        /// stored DeviceId when reading a removal event fails; a null handler is skipped.
        /// </summary>
        public DeviceRemovedEventHandler DeviceRemovedEventHandler { get; set; }
        /// <summary>
        /// Called with the matching device id and the raw event after an arrival; it runs on
        /// whatever thread raises EventArrived.
        /// </summary>
        public DeviceArrivedEventHandler DeviceArrivedEventHandler { get; set; }

        /// <summary>
        /// Static, so this one setting turns console logging on or off for every watcher at once.
        /// </summary>
        public static bool Debug { get; set; } = true;

        /// <summary>
        /// Starts from the shared default list; the constructors that add a pair copy it first with
        /// ToList, so adding a pair leaves the shared list as it was.
        /// </summary>
        public IEnumerable<GalsaroUsbDeviceInfo> GalsaroUsbDeviceInfos { get; set; } = DeviceInfo.GalsaroUsbDeviceInfos;

        #region Constructors

        /// <summary>
        /// Uses the base watcher with no query set, and falls back to an empty list when the shared
        /// default is null, so the filter in the handler always has a sequence to read.
        /// </summary>
        public GalsaroManagementEventWatcher() {
            EventArrived += OnDeviceEventArrived;
            if (GalsaroUsbDeviceInfos == null)
                GalsaroUsbDeviceInfos = new List<GalsaroUsbDeviceInfo>();
        }

        /// <summary>
        /// Adds one numeric pair to a copy of the defaults; an event then matches when its id holds
        /// this pair or any default one, because the handler ORs the tests.
        /// </summary>
        public GalsaroManagementEventWatcher(int vid, int pid) : this() {
            var items = GalsaroUsbDeviceInfos.ToList();
            items.Add(new GalsaroUsbDeviceInfo(vid, pid));
            GalsaroUsbDeviceInfos = items;
        }

        /// <summary>
        /// Both strings are parsed as hexadecimal numbers, the form USB ids are written in, so
        /// "10C4" gives 0x10C4.
        /// </summary>
        public GalsaroManagementEventWatcher(string vid, string pid) : this(int.Parse(vid, NumberStyles.HexNumber), int.Parse(pid, NumberStyles.HexNumber)) { }

        /// <summary>
        /// Same as the numeric pair constructor, except that the watcher runs the given query text.
        /// </summary>
        public GalsaroManagementEventWatcher(string query, int vid, int pid) : this(query) {
            var items = GalsaroUsbDeviceInfos.ToList();
            items.Add(new GalsaroUsbDeviceInfo(vid, pid));
            GalsaroUsbDeviceInfos = items;
        }

        /// <summary>
        /// The pair text goes to the GalsaroUsbDeviceInfo string constructor, so it must be hex,
        /// and any parse error surfaces from this constructor.
        /// </summary>
        public GalsaroManagementEventWatcher(string query, string vid, string pid) : this(query) {
            var items = GalsaroUsbDeviceInfos.ToList();
            items.Add(new GalsaroUsbDeviceInfo(vid, pid));
            GalsaroUsbDeviceInfos = items;
        }

        public GalsaroManagementEventWatcher(string query, GalsaroUsbDeviceInfo galsaroUsbDeviceInfo) : this(query) {
            var items = GalsaroUsbDeviceInfos.ToList();
            items.Add(galsaroUsbDeviceInfo);
            GalsaroUsbDeviceInfos = items;
        }

        /// <summary>
        /// Replaces the defaults rather than adding to them, so only the given pairs are matched.
        /// </summary>
        public GalsaroManagementEventWatcher(string query, IEnumerable<GalsaroUsbDeviceInfo> galsaroUsbDeviceInfos) : this(
            query) {
            GalsaroUsbDeviceInfos = galsaroUsbDeviceInfos;
        }

        #endregion

        #region Constructor overload

        /// <summary>
        ///     Constructor that takes an EventQuery.
        ///     Doesn't has <see cref="GalsaroUsbDeviceInfo" />
        /// </summary>
        /// <param name="query"></param>
        public GalsaroManagementEventWatcher(EventQuery query) : base(null, query, null) {
            EventArrived += OnDeviceEventArrived;
        }

        /// <summary>
        ///     Constructor that takes an EventQuery.
        ///     Doesn't has <see cref="GalsaroUsbDeviceInfo" />
        /// </summary>
        /// <param name="query"></param>
        public GalsaroManagementEventWatcher(string query) : base(null, new EventQuery(query)) {
            EventArrived += OnDeviceEventArrived;
        }

        public GalsaroManagementEventWatcher(ManagementScope scope, EventQuery query) : base(scope, query) {
            EventArrived += OnDeviceEventArrived;
        }

        public GalsaroManagementEventWatcher(string scope, string query, EventWatcherOptions options) : base(scope,
            query, options) {
            EventArrived += OnDeviceEventArrived;
        }

        public GalsaroManagementEventWatcher(ManagementScope scope, EventQuery query, EventWatcherOptions options) : base(
            scope, query, options) {
            EventArrived += OnDeviceEventArrived;
        }

        #endregion


        /// <summary>
        ///     This Event is For specific intended device that we set <see cref="DeviceId" />
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDeviceEventArrived(object sender, EventArrivedEventArgs e) {
            var newEvent = e.NewEvent;
            var intendedDeviceId = string.Empty;
            // EventType 2 is handled as an arrival and 3 as a removal; any other value falls
            // through the switch and nothing is reported.
            var type = newEvent.Properties["EventType"].Value.ToString();
            switch (type) {
                case "2": {
                    /* New device arrival for the intended devices */
                    try {
                        // A null DeviceId leaves the id empty, and an empty id holds no VID_ text,
                        // so the filter below returns without calling any handler.
                        if (newEvent.Properties["DeviceId"].Value != null)
                            intendedDeviceId = newEvent.Properties["DeviceId"].Value.ToString();

                        // filtering VID PID false must match one 
                        if (!intendedDeviceId.Contains(GalsaroUsbDeviceInfos, (prev, next) => prev | next)) return;
                        // Only arrivals record DeviceId; removals leave it unchanged, so it keeps
                        // the last matched arrival for the removal fallback below.
                        DeviceId = intendedDeviceId;
                        if (Debug)
                            Console.WriteLine(Resources.GalsaroManagementEventWatcher_OnDeviceEventArrived_Device_Connected);

                        DeviceArrivedEventHandler?.Invoke(intendedDeviceId, newEvent);
                    }
                    catch (ManagementException exception) {
                        // A failure while reading an arrival event is only logged; the arrival
                        // handler is not called.
                        if (Debug)
                            Console.WriteLine(@"Unknown error during device arrival :" + exception.Message + " \r\n " +
                                              exception.StackTrace);
                    }

                    break;
                }
                case "3": {
                    /* Device removal for the intended devices */
                    try {
                        if (newEvent.Properties["DeviceId"].Value != null)
                            intendedDeviceId = newEvent.Properties["DeviceId"].Value.ToString();

                        // Filtered the same way as arrivals: finding any one listed pair in the id
                        // is enough.
                        if (!intendedDeviceId.Contains(GalsaroUsbDeviceInfos, (prev, next) => prev | next)) return;
                        if (Debug)
                            Console.WriteLine(
                                Resources.GalsaroManagementEventWatcher_OnDeviceEventArrived_Device_Disconnected);

                        DeviceRemovedEventHandler?.Invoke(intendedDeviceId, newEvent);
                    }
                    catch (ManagementException exception) {
                        if (Debug)
                            Console.WriteLine(@"Unknown error during device removal :" + exception.Message + " \r\n " +
                                              exception.StackTrace);

                        // If the removal event cannot be read, the removal is still reported using
                        // the id of the last matched arrival, provided one has been recorded.
                        if (DeviceRemovedEventHandler != null && !string.IsNullOrEmpty(DeviceId))
                            DeviceRemovedEventHandler.Invoke(DeviceId, newEvent);
                    }

                    break;
                }
            }
        }


        /// <summary>
        /// Only detaches the handler; this call does not stop the watcher, so events can still
        /// arrive but are no longer reported.
        /// </summary>
        public void Close() {
            EventArrived -= OnDeviceEventArrived;
        }

        /// <summary>
        /// Stop is called only after the base disposal has run.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            Stop();
        }
    }
}
