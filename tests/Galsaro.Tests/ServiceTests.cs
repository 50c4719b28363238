/*
 * Drives GalsaroBackgroundService with device lines of seven semicolon-separated fields: roll,
 * pitch, then five buttons, each 1 when pressed. The tests check the cursor position, the click
 * and scroll lines printed to the console, and the events the service raises. They also cover WMI
 * device discovery and event filtering, using instances the tests provide, and the background
 * worker's life cycle. Each test gets a new instance, and click state is static, so the
 * constructor resets it and sends an all-released line before any test input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using QuasaTec.Cursor;
using QuasaTec.Service;
using QuasaTec.Service.Usb;
using Xunit;
using static QuasaTec.Tests.TestSupport;

namespace QuasaTec.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// All five buttons released, which ends a press so the next line counts as a new one.
        /// </summary>
        private const string Released = "0;0;0;0;0;0;0";
        /// <summary>
        /// A fixed 1000 by 800 screen size gives the mapped cursor positions known values.
        /// </summary>
        private readonly GalsaroBackgroundService _service = new GalsaroBackgroundService { ScreenWidth = 1000, ScreenHeight = 800 };

        public ServiceTests()
        {
            GalsaroBackgroundService.ResetClickState();
            _service.OnReadDataString(Released);
        }

        public void Dispose() => _service.Close();

        private static UserInputPointer.POINT Cursor()
        {
            // Reads the real system cursor, so these tests depend on the cursor the service has
            // just moved.
            UserInputPointer.GetCursorPos(out UserInputPointer.POINT point);
            return point;
        }

        /// <summary>
        /// Feeds the lines in order and returns everything written to the console while they were
        /// handled.
        /// </summary>
        private string Read(params string[] lines) => CaptureConsole(() => Array.ForEach(lines, _service.OnReadDataString));

        [Fact]
        public void LineMovesTheCursorWhereTheMappingSays()
        {
            // roll 15, pitch -15 over -60..60: pitch drives X, roll drives Y.
            _service.OnReadDataString("15;-15;0;0;0;0;0");
            // X is 45/120 of 1000, so 375, and Y is 75/120 of 800, so 500.
            Assert.Equal((375, 500), (Cursor().X, Cursor().Y));

            // Roll to X takes InvertY for X and InvertX for Y.
            _service.CursorMapDirection = CursorMapDirection.RollPitchToXY;
            _service.InvertX = true;
            _service.OnReadDataString("15;-15;0;0;0;0;0");
            // Roll 15 now gives X 625 without inversion, and pitch is mirrored onto Y, landing at
            // 499.
            Assert.Equal((625, 499), (Cursor().X, Cursor().Y));
        }

        [Fact]
        public void AsyncLineMovesAndClicks()
        {
            // Waits on the async variant so the move and the click are done before the asserts
            // run.
            string output = CaptureConsole(() => _service.OnReadDataStringAsync("15;-15;1;0;0;0;0").Wait());
            Assert.Equal((375, 500), (Cursor().X, Cursor().Y));
            Assert.Equal(1, CountLines(output, "Mouse Left Click"));
        }

        [Fact]
        public void ClicksAndKeyboardChordActOncePerPress()
        {
            var keyboardPoints = new List<UserInputPointer.POINT>();
            _service.OnKeyboardInvokeEventHandler += keyboardPoints.Add;
            // A is the first button field and B the second, and pressing both together is a chord.
            string A = "0;0;1;0;0;0;0", B = "0;0;0;1;0;0;0", AB = "0;0;1;1;0;0;0";

            // A held over two lines clicks once, and A again after a release clicks a second time.
            // B held twice right-clicks once. The chord clicks neither button and calls the
            // keyboard handler once per press, so twice here.
            string output = Read(A, A, Released, A, Released, B, B, Released, AB, AB, Released, AB);

            Assert.Equal(2, CountLines(output, "Mouse Left Click"));
            Assert.Equal(2, CountLines(output, "Mouse Left Click up"));
            Assert.Equal(1, CountLines(output, "Mouse Right Click"));
            Assert.Equal(2, keyboardPoints.Count);
        }

        [Fact]
        public void ScrollingRepeatsEveryLineUnlessEOrTheOtherScrollButtonIsHeld()
        {
            // The third button scrolls up on every line while held, so twice, and the fourth
            // scrolls down once. With the last button also held, neither one scrolls.
            string output = Read("0;0;0;0;1;0;0", "0;0;0;0;1;0;0", "0;0;0;0;0;1;0", "0;0;0;0;1;0;1", "0;0;0;0;0;1;1");
            Assert.Equal(2, CountLines(output, "Mouse Up Scroll"));
            Assert.Equal(1, CountLines(output, "Mouse Down Scroll"));
        }

        [Fact]
        public void ClickAndHeldButtonLandOnAWindow()
        {
            var events = new List<string>();
            using (var form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(400, 300, 200, 200) })
            {
                form.MouseDown += (sender, e) => events.Add("down " + e.Button);
                form.MouseUp += (sender, e) => events.Add("up " + e.Button);
                form.Show();
                Assert.True(WaitFor(() => form.Visible && form.IsHandleCreated));

                // Angles 0;0 put the cursor at (500, 400), inside the window.
                _service.OnReadDataString("0;0;1;0;0;0;0");
                Assert.True(WaitFor(() => events.Count == 2), string.Join(",", events));
                _service.OnReadDataString(Released);
                // The last button alone presses and holds the left button: two lines give one
                // down, and the 300 ms wait shows that no up follows until the release.
                _service.OnReadDataString("0;0;0;0;0;0;1");
                _service.OnReadDataString("0;0;0;0;0;0;1");
                Assert.True(WaitFor(() => events.Count == 3));
                WaitFor(() => false, 300);
                Assert.Equal(new[] { "down Left", "up Left", "down Left" }, events);
                _service.OnReadDataString(Released);
                Assert.True(WaitFor(() => events.Count == 4));
                Assert.Equal("up Left", events[3]);
            }
        }

        [Fact]
        public void CalibrationStoresTheCentreOnceAndCentresTheCursor()
        {
            var centres = new List<(double, double)>();
            _service.OnCenterCursorChangeEventHandler += (pitch, roll) => centres.Add((pitch, roll));

            // Pressing both scroll buttons together calibrates. The handler gets (pitch, roll), so
            // the line with roll 10 and pitch 20 stores (20, 10), and the cursor jumps to the
            // middle of the screen bounds.
            _service.OnReadDataString("10;20;0;0;1;1;0");
            UserInputPointer.Resolution bounds = UserInputPointer.GetResolution(4);
            Assert.Equal((bounds.width / 2, bounds.height / 2), (Cursor().X, Cursor().Y));
            // The same gesture still held on the next line stores nothing, so calibration happens
            // once per press.
            _service.OnReadDataString("30;40;0;0;1;1;0");

            Assert.Equal(new[] { (20d, 10d) }, centres);
            Assert.Equal((20d, 10d), (_service.CenterX, _service.CenterY));

            // An angle outside -180..180 is not stored.
            _service.OnReadDataString(Released);
            _service.OnReadDataString("200;40;0;0;1;1;0");
            Assert.Single(centres);
        }

        [Fact]
        public void OnOffGesturesSwitchTheDevice()
        {
            var states = new List<bool>();
            _service.OnEnableOperationChangeEventHandler += states.Add;

            // The second button with the third toggles the device: off here, and back on after the
            // click that is ignored while it is off.
            _service.OnReadDataString("0;0;0;1;1;0;0");
            string whileOff = Read("0;0;1;0;0;0;0", Released);
            _service.OnReadDataString("0;0;0;1;1;0;0");
            Assert.Equal(new[] { false, true }, states);
            Assert.Equal(0, CountLines(whileOff, "Mouse Left Click"));

            // D with E toggles on release only after DurationSwitch seconds.
            _service.OnReadDataString(Released);
            // Held D and E take effect on release only. With the default DurationSwitch, this
            // short press does not toggle, and after DurationSwitch is set to 0 the same press
            // does.
            _service.OnReadDataString("0;0;0;0;0;1;1");
            _service.OnReadDataString(Released);
            Assert.Equal(2, states.Count);
            _service.DurationSwitch = 0;
            _service.OnReadDataString("0;0;0;0;0;1;1");
            _service.OnReadDataString(Released);
            Assert.Equal(new[] { false, true, false }, states);
            Assert.False(_service.IsOperationEnable);
        }

        [Fact]
        public void FaultyLinesAreDropped()
        {
            _service.OnReadDataString("15;-15;0;0;0;0;0");
            // A line with too few fields and a line with a non-numeric angle are both dropped with
            // a mismatch message: no click, and the cursor stays where the valid line put it.
            string output = Read("1;2;3", "x;0;1;0;0;0;0");
            Assert.Equal(0, CountLines(output, "Mouse Left Click"));
            Assert.Contains("Mismatch device output", output);
            Assert.Equal((375, 500), (Cursor().X, Cursor().Y));
        }

        [Fact]
        public void DiscoveryFindsTheListedDeviceAndItsPort()
        {
            // Two devices are listed, and only the first one's VID and PID are in
            // DeviceInfo.GalsaroUsbDeviceInfos.
            UseWmiInstances("[Win32_PnPEntity]", @"DeviceID=USB\VID_10C4&PID_EA60\0001", "Caption=USB Serial Device (COM7)",
                "[Win32_PnPEntity]", @"DeviceID=USB\VID_046D&PID_C52B\0002", "Caption=USB Receiver");

            List<ManagementObject> devices = GalsaroBackgroundService.GetManagementObjectAll(DeviceInfo.GalsaroUsbDeviceInfos);

            // The port name is read from the matching device's caption.
            Assert.Equal("COM7", GalsaroBackgroundService.GetPortName(Assert.Single(devices)));

            // A composite device's parent entry has the ids but no port: the scan passes it by.
            UseWmiInstances("[Win32_PnPEntity]", @"DeviceID=USB\VID_10C4&PID_EA60\0001", "Caption=USB Composite Device");
            devices = GalsaroBackgroundService.GetManagementObjectAll(DeviceInfo.GalsaroUsbDeviceInfos);
            ManagementObject device = null;
            GalsaroBackgroundService.DoScan(ref devices, ref device, 115200, _service);
            Assert.Null(device);
            // OnMatch accepts a seven-field line with decimal angles and rejects one with four
            // fields.
            Assert.True(_service.OnMatch("12.5;-3.0;0;1;0;0;0", null));
            Assert.False(_service.OnMatch("12.5;-3.0;0;1", null));
        }

        [Fact]
        public void DiscoveryTakesListsAndArraysOnly()
        {
            UseWmiInstances("[Win32_PnPEntity]", @"DeviceID=USB\VID_0001&PID_0002\1", "[Win32_PnPEntity]", @"DeviceID=USB\VID_0003&PID_0004\2");
            var devices = new[] { new GalsaroUsbDeviceInfo(3, 4), new GalsaroUsbDeviceInfo(1, 2) };

            // Results follow the order of the given device infos, not the order of the WMI
            // instances.
            Assert.Equal(new[] { @"USB\VID_0003&PID_0004\2", @"USB\VID_0001&PID_0002\1" },
                GalsaroBackgroundService.GetManagementObjectAll(devices).ConvertAll(d => (string)d["DeviceID"]));
            Assert.Null(GalsaroBackgroundService.GetManagementObjectAll((IEnumerable<GalsaroUsbDeviceInfo>)null));
            // A null input returns null, and collections other than lists and arrays throw.
            Assert.Throws<NotImplementedException>(() => GalsaroBackgroundService.GetManagementObjectAll(new HashSet<GalsaroUsbDeviceInfo>(devices)));
        }

        [Fact]
        public void WatcherPassesOnOnlyTheListedDevicesEvents()
        {
            // Event type 2 is reported as an arrival and type 3 as a removal. The middle event is
            // for a device that is not listed.
            UseWmiInstances("[Win32_DeviceChangeEvent]", "EventType=2", @"DeviceId=USB\VID_10C4&PID_EA60\0001",
                "[Win32_DeviceChangeEvent]", "EventType=2", @"DeviceId=USB\VID_046D&PID_C52B\0002",
                "[Win32_DeviceChangeEvent]", "EventType=3", @"DeviceId=USB\VID_10C4&PID_EA60\0001");
            var watcher = new GalsaroManagementEventWatcher("SELECT * FROM Win32_DeviceChangeEvent", DeviceInfo.GalsaroUsbDeviceInfos);
            var seen = new List<string>();
            watcher.DeviceArrivedEventHandler += (id, e) => seen.Add("arrived " + id);
            watcher.DeviceRemovedEventHandler += (id, e) => seen.Add("removed " + id);

            foreach (ManagementBaseObject deviceEvent in new ManagementClass("Win32_DeviceChangeEvent").GetInstances())
                watcher.OnDeviceEventArrived(watcher, new EventArrivedEventArgs(deviceEvent));

            // The unlisted device's arrival is filtered out before any handler runs.
            Assert.Equal(new[] { @"arrived USB\VID_10C4&PID_EA60\0001", @"removed USB\VID_10C4&PID_EA60\0001" }, seen);
        }

        [Fact]
        public void RemovalReArmsAButtonHeldAtUnplug()
        {
            // The button is still held when the device is removed.
            string output = Read("0;0;1;0;0;0;0");
            _service.OnDeviceRemoved(@"USB\VID_10C4&PID_EA60\0001", null);
            // After removal, the same held line counts as a new press, so the button clicks again.
            output += Read("0;0;1;0;0;0;0");
            Assert.Equal(2, CountLines(output, "Mouse Left Click"));
        }

        [Fact]
        public void RunningServiceReadsTheScreenResolutionAndPollsUntilClosed()
        {
            GalsaroBackgroundService service = GalsaroBackgroundService.GetInstanceAndRun();
            try
            {
                // The size is read from the running display, replacing the fields' initial values.
                Assert.True(WaitFor(() => service.ScreenWidth == 1280 && service.ScreenHeight == 1024));
                // The worker keeps polling for the device, once a second, until it is closed.
                Assert.False(WaitFor(() => !service.IsBusy, 2500));
            }
            finally
            {
                service.Dispose();
            }
            // Disposing closes the service: the worker stops and the watcher is detached.
            Assert.True(WaitFor(() => !service.IsBusy));
            // Closing removes the arrival handler from the watcher.
            Assert.Null(service.GalsaroManagementEventWatcher.DeviceArrivedEventHandler);
        }

        [Fact]
        public void WorkerModeRunsAgainUntilClosed()
        {
            // Clears the WMI instance file that other tests set, so this test runs without it.
            Environment.SetEnvironmentVariable("WMI_INSTANCES_FILE", null);
            var service = new GalsaroBackgroundService { ContinuityMode = GalsaroBackgroundService.CONTINUITY_MODE_WORKER };
            int runs = 0;
            service.RunWorkerCompleted += (sender, e) => runs++;
            service.Run();
            // In worker mode, a finished run starts another, so RunWorkerCompleted fires more than
            // once.
            Assert.True(WaitFor(() => runs > 1));

            service.Close();
            Assert.True(WaitFor(() => !service.IsBusy));
            int seen = runs;
            // After Close, no run completes for a full second.
            Assert.False(WaitFor(() => runs > seen, 1000));
        }
    }
}
