/*
 * Turns lines from a serial orientation device into mouse input. A WMI device-change watcher and a
 * BackgroundWorker pass both call ScanForDevice. It queries USB entities matching
 * GalsaroUsbDeviceInfos, and DoScan keeps the first whose first line has at least seven
 * semicolon-separated fields. OnFound then opens that port with Handler attached. Each received
 * line is parsed into roll, pitch and five button states and sent, in a fixed order, through
 * cursor movement, clicks, scrolling, the hold, keyboard and calibration gestures, and the on/off
 * switch, in a sync or async variant chosen by UseAsyncTask. One-shot actions rely on static flags
 * shared by every instance. The constructor already starts the watcher, Run starts the worker, and
 * Close or Dispose stops both and releases the port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using QuasaTec.Cursor;
using QuasaTec.Cursor.Async;
using QuasaTec.Properties;
using QuasaTec.Service.Usb;
using Microsoft.Win32;

namespace QuasaTec.Service
{
    /// <summary>
    /// Inherits BackgroundWorker for the polling loop and implements the scan-match callback
    /// itself, so DoScan is handed this instance and calls back into OnMatch. Mapping and button
    /// settings are public properties read on every received line, so changing them while a port is
    /// open takes effect from the next line.
    /// </summary>
    public class GalsaroBackgroundService : BackgroundWorker, IOnGalsaroDeviceScanMatch, IOnGalsaroDeviceConnectedAsync, IOnGalsaroDeviceReadStringAsync
    {
        /// <summary>
        /// Gates cursor movement, clicks, scrolling and the hold, keyboard and calibration
        /// gestures. ProcessSwitchOnOff does not check it, so the switch gestures can turn
        /// processing back on after turning it off.
        /// </summary>
        public bool IsOperationEnable { get; set; } = true;
        /// <summary>
        /// Size handed to CursorMapping. The defaults hold only until AdaptScreenResolution
        /// overwrites them with the resolution it reads.
        /// </summary>
        public int ScreenWidth { get; set; } = 1152;
        public int ScreenHeight { get; set; } = 864;
        /// <summary>
        /// Pitch limits passed to CursorMapping. The calibrated path in ProcessCursorMovement also
        /// shifts them by CenterY and compares the result against -180 and 180.
        /// </summary>
        public double PitchMin { get; set; } = -60;
        public double PitchMax { get; set; } = 60;
        /// <summary>
        /// Roll limits, shifted by CenterX in the same calibrated range check.
        /// </summary>
        public double RollMin { get; set; } = -60;
        public double RollMax { get; set; } = 60;
        /// <summary>
        /// Chooses which resolution AdaptScreenResolution reads, and is passed to every Move call.
        /// </summary>
        public bool MultipleScreen { get; set; } = true;
        /// <summary>
        /// Consulted only once a centre is calibrated: true picks MapToCursorWithRatioCorrection,
        /// false the range-checked paths.
        /// </summary>
        public bool UseRatioMapping { get; set; } = true;
        /// <summary>
        /// Milliseconds the async hold gesture waits after pressing the left button. That handler
        /// call, and the rest of its line, do not finish before it ends.
        /// </summary>
        public int HoldDelay { get; set; } = 2000;
        /// <summary>
        /// Vendor/product pairs searched on each scan and handed to the watcher.
        /// GetManagementObjectAll accepts only a List or an array here: null makes it return null,
        /// and any other sequence type makes it throw NotImplementedException.
        /// </summary>
        public IEnumerable<GalsaroUsbDeviceInfo> GalsaroUsbDeviceInfos { get; set; } = DeviceInfo.GalsaroUsbDeviceInfos;

        /// <summary>
        /// Attached to DataReceived of the working port. OnFound, OnDeviceRemoved and Close detach
        /// this same delegate, so replacing it while a port is open leaves the old delegate
        /// attached.
        /// </summary>
        public SerialDataReceivedEventHandler Handler { get; set; }
        /// <summary>
        /// Used both for DoScan's probe port and for the working port opened in OnFound, so the
        /// device must send at this rate during both.
        /// </summary>
        public int BaudRate { get; set; } = 115200;
        /// <summary>
        /// Applied only to the working port. DoScan's probe port keeps SerialPort's default DTR
        /// setting.
        /// </summary>
        public bool DtrEnable { get; set; } = true;

        /// <summary>
        /// Candidates from the latest scan, kept so Close and Dispose can dispose them. Each scan
        /// overwrites it.
        /// </summary>
        private List<ManagementObject> _devices;
        /// <summary>
        /// Field separator of a device line. OnMatch checks the field count.
        /// </summary>
        private readonly char _delimiter = ';';
        /// <summary>
        /// One port object per instance, created by the first OnFound and reused afterwards by
        /// changing its name and settings. ScanForDevice rescans only while this is null or closed.
        /// </summary>
        private SerialPort _currentPort;
        /// <summary>
        /// Held by each scan, so a device arrival and the worker never scan at the same time.
        /// </summary>
        private readonly object _scanLock = new object();
        /// <summary>
        /// Set by Close and cleared by Run, so worker mode does not start again after Close even
        /// when the cancellation came after the run's last look at CancellationPending.
        /// </summary>
        private volatile bool _closed;

        /// <summary>
        /// Public field read by Start, OnDoWork and OnRunWorkerCompleted, so set it before Run. The
        /// constructor's Start sees the initializer value, so the worker-mode screen read in Start
        /// does not happen during construction.
        /// </summary>
        public int ContinuityMode = CONTINUITY_MODE_WHILE_ADVANCED;

        /// <summary>
        /// WHILE sleeps one second after each pass, WORKER does one pass per RunWorkerAsync and
        /// restarts from OnRunWorkerCompleted, and WHILE_ADVANCED starts passes one second apart.
        /// With any other value OnDoWork returns at once.
        /// </summary>
        public const int CONTINUITY_MODE_WHILE = 1;
        public const int CONTINUITY_MODE_WORKER = 2;
        public const int CONTINUITY_MODE_WHILE_ADVANCED = 3;

        /// <summary>
        ///     Button A value, so it can be used on several device variants.
        ///     Trigger on device button value.
        /// </summary>
        public byte ButtonClickValueA { get; set; } = 1;

        /// <summary>
        ///     Button B value, so it can be used on several device variants.
        ///     Trigger on device button value.
        /// </summary>
        public byte ButtonClickValueB { get; set; } = 1;

        /// <summary>
        ///     Button C value, so it can be used on several device variants.
        ///     Trigger on device button value.
        /// </summary>
        public byte ButtonClickValueC { get; set; } = 1;

        /// <summary>
        ///     Button D value, so it can be used on several device variants.
        ///     Trigger on device button value.
        /// </summary>
        public byte ButtonClickValueD { get; set; } = 1;

        /// <summary>
        ///     Button E value, so it can be used on several device variants.
        ///     Trigger on device button value.
        /// </summary>
        public byte ButtonClickValueE { get; set; } = 1;

        /* GLOBAL VARIABLES */
        private static double _halfWidth;
        /// <summary>
        /// Halves of the second resolution AdaptScreenResolution reads, cast to int when passed to
        /// the calibrated mapping. Being static, the instance that adapted last sets them for all.
        /// </summary>
        private static double _halfHeight;
        /// <summary>
        /// Moment the D+E hold gesture began. It is static like the flags, so it is shared by every
        /// instance.
        /// </summary>
        private static DateTime _gestureStartTimeSwitch;
        /// <summary>
        /// Edge flags, where true means armed. An action fires only while its flag is true and then
        /// clears it, and releasing its buttons sets it back. Holding a combination across many
        /// lines therefore fires once.
        /// </summary>
        private static bool _stateSwitch = true;
        private static bool _stateHoldSwitch = true;
        /// <summary>
        /// Seconds D and E must be held before their release toggles IsOperationEnable. It is
        /// compared with total elapsed seconds, so 5 means at least 5.0 s.
        /// </summary>
        public byte DurationSwitch { get; set; } = 5;

        /// <summary>
        /// The left-click flag is false from a left click until the buttons are up, and the hold
        /// flag is false while the E gesture keeps the left button down.
        /// </summary>
        private static bool _stateLeftClick = true;
        private static bool _stateRightClick = true;
        private static bool _stateHoldLeftClick = true;
        /// <summary>
        /// The keyboard flag re-arms once A and B are both up, and the calibrate flag once C and D
        /// are both up.
        /// </summary>
        private static bool _stateKeyboard = true;
        private static bool _stateCalibrate = true;

        /// <summary>
        /// Selects which UserInputPointer call a click uses. Any other MouseMode sends no click but
        /// still clears the click flag.
        /// </summary>
        public const int MOUSE_MODE_MOUSE_EVENT = 1;
        public const int MOUSE_MODE_SEND_INPUT = 2;

        /// <summary>
        /// Static, so one setting applies to every instance.
        /// </summary>
        public static int MouseMode { get; set; } = MOUSE_MODE_SEND_INPUT;

        /* CALIBRATION */
        /// <summary>
        ///     Calibration value triggered from Pitch. The pitch value will be centered for computing the offset between
        ///     PitchMax and PitchMin.
        /// </summary>
        public double CenterX { get; set; }

        /// <summary>
        ///     Calibration value triggered from Roll. The roll value will be centered for computing the offset between RollMax
        ///     and RollMin.
        /// </summary>
        public double CenterY { get; set; }

        /// <summary>
        /// Gates the disposals in the scan, open and close paths, across static helpers and
        /// instances alike. GetPortName and Dispose(bool) dispose regardless of it.
        /// </summary>
        public static bool UsingDisposable = true;

        /// <summary>
        /// Milliseconds DoScan waits for a candidate's first line.
        /// </summary>
        public static int ScanReadTimeout = 2000;

        /// <summary>
        /// Static and true by default, so console tracing is on for every instance until turned
        /// off.
        /// </summary>
        public static bool Debug
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Together with Debug, enables per-line cursor tracing and the log of lines that
        /// OnReadDataString rejects.
        /// </summary>
        public static bool DebugDataStream
        {
            get;
            set;
        } = true;

        #region -------- EVENT HANDLER DEFINITION --------

        /* ------------------------------ CURSOR CENTER ------------------------------ */
        /// <summary>
        ///     Trigger this event when the center is being modified
        /// </summary>
        public event OnCenterCursorChangeEventHandler OnCenterCursorChangeEventHandler;

        /// <summary>
        ///     Trigger this event ASYNC when the center is being modified
        /// </summary>
        public event OnCenterCursorChangeEventAsyncHandler OnCenterCursorChangeEventAsyncHandler;

        /* ------------------------------ KEYBOARD ------------------------------ */
        /// <summary>
        ///     Trigger this event when keyboard is being toggled
        /// </summary>
        public event OnKeyboardInvokeEventHandler OnKeyboardInvokeEventHandler;

        /// <summary>
        ///     Trigger this event ASYNC when keyboard is being toggled
        /// </summary>
        public event OnKeyboardInvokeEventAsyncHandler OnKeyboardInvokeEventAsyncHandler;

        /* ------------------------------ ENABLE OPERATION ------------------------------ */
        /// <summary>
        ///     Trigger this event when this operation is being disabled
        /// </summary>
        public event OnEnableOperationChangeEventHandler OnEnableOperationChangeEventHandler;

        /// <summary>
        ///     Trigger this event ASYNC when this operation is being disabled
        /// </summary>
        public event OnEnableOperationChangeEventAsyncHandler OnEnableOperationChangeEventAsyncHandler;

        #endregion -------- EVENT HANDLER DEFINITION --------

        /// <summary>
        ///     CursorMapDirection if RollPitchToXY, mapping is rotated for 90 degree to the right and mirrored to the right
        /// </summary>
        public CursorMapDirection CursorMapDirection { get; set; }

        /// <summary>
        ///    If X direction is towards left. The pitch value will be mirrored to the left.
        /// </summary>
        public bool InvertX { get; set; }

        /// <summary>
        ///    If Y direction is towards down. The roll value will be mirrored to the bottom.
        /// </summary>
        public bool InvertY { get; set; }

        /// <summary>
        /// Matched management object from a successful scan. ScanForDevice keeps the previous value
        /// when a scan finds nothing.
        /// </summary>
        public ManagementObject Device { get; private set; }
        /// <summary>
        /// Created once by Start and reused afterwards. It raises the arrival and removal handlers.
        /// </summary>
        public GalsaroManagementEventWatcher GalsaroManagementEventWatcher { get; private set; }
        /// <summary>
        /// Read by Handler on every DataReceived event, so it can be switched while a port is open.
        /// </summary>
        public bool UseAsyncTask { get; set; }

        /// <summary>
        /// WorkerSupportsCancellation must be true or CancelAsync in Close throws. The constructor
        /// also calls Start, so the device watcher runs even if Run is never called.
        /// </summary>
        public GalsaroBackgroundService()
        {
            WorkerSupportsCancellation = true;

            // SerialPort raises DataReceived on a separate thread. In async mode the returned task
            // is not awaited and its continuation is empty, so the event returns without waiting
            // for processing to end.
            Handler = (sender, e) =>
            {
                if (UseAsyncTask)
                {
                    OnReadAsync(sender, e).ContinueWith(task => { });
                }
                else
                {
                    OnRead(sender, e);
                }
            };

            Start();
        }

        /// <summary>
        /// Creates the watcher only once but subscribes the handlers on every call, so each Start
        /// needs a matching Stop or the handlers run twice per event. Screen size is read here only
        /// in worker mode, because the loop modes read it at the start of OnDoWork.
        /// </summary>
        public void Start()
        {
            if (GalsaroManagementEventWatcher == null)
                GalsaroManagementEventWatcher = new GalsaroManagementEventWatcher("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3", GalsaroUsbDeviceInfos);

            GalsaroManagementEventWatcher.DeviceArrivedEventHandler += OnDeviceArrived;
            GalsaroManagementEventWatcher.DeviceRemovedEventHandler += OnDeviceRemoved;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

            if (ContinuityMode == CONTINUITY_MODE_WORKER)
            {
                AdaptScreenResolution();
            }

            GalsaroManagementEventWatcher.Start();
        }

        // resetting Cursor to be able to restart
        public static void ResetClickState()
        {
            // The flags are static, so this re-arms every edge-triggered action for all instances.
            // Its only button event releases a left button still held for a drag.
            if (!_stateHoldLeftClick) UserInputPointer.LeftClickUp();
            // Setting every flag true means the next line carrying a gesture fires again, even if
            // its buttons were never released.
            _stateLeftClick = true;
            _stateRightClick = true;
            _stateHoldLeftClick = true;
            _stateKeyboard = true;
            _stateCalibrate = true;
            _stateSwitch = true;
            _stateHoldSwitch = true;
        }

        /// <summary>
        /// Releases a held drag and re-arms the flags before detaching. The working port stays
        /// open, so lines keep arriving after Stop. Close is what also closes the port.
        /// </summary>
        public void Stop()
        {
            ResetClickState();
            GalsaroManagementEventWatcher.DeviceArrivedEventHandler -= OnDeviceArrived;
            GalsaroManagementEventWatcher.DeviceRemovedEventHandler -= OnDeviceRemoved;
            GalsaroManagementEventWatcher.Close();
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            GalsaroManagementEventWatcher.Stop();
        }

        /// <summary>
        /// deviceId is not used: any arrival triggers a full rescan, which does nothing while the
        /// working port is open.
        /// </summary>
        public void OnDeviceArrived(string deviceId, ManagementBaseObject obj)
        {
            // The ordering of the Windows events may cause the server to find the wrong device
            ScanForDevice();
        }

        /// <summary>
        /// Rescans only while no port is open, so another device arriving does not disturb a live
        /// connection. Both the device arrival and the worker scan through here, one at a time.
        /// </summary>
        private void ScanForDevice()
        {
            // The lock covers querying, probing and opening. An arrival during a worker pass
            // therefore waits, for up to ScanReadTimeout per silent candidate.
            lock (_scanLock)
            {
                if (_currentPort == null || !_currentPort.IsOpen)
                {
                    // A fresh query each time, so devices plugged in since the last pass are
                    // included.
                    _devices = GetManagementObjectAll(GalsaroUsbDeviceInfos);
                    // A property cannot be passed by ref, so the value goes through a local and
                    // back. DoScan assigns it only on a match, so without one Device keeps the
                    // earlier object.
                    ManagementObject device = Device;
                    DoScan(ref _devices, ref device, BaudRate, this);
                    Device = device;

                    // Device stays non-null after any earlier match, so OnFound runs again with
                    // the stored object whenever the port is closed.
                    if (Device != null)
                        OnFound(device, BaudRate);

                    // Runs after OnFound has read the port name, so the candidates and the match
                    // are no longer needed.
                    if (UsingDisposable)
                    {
                        DisposeManagementObjects(_devices);
                        device?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// ResetClickState runs on every removal, so a held drag is released and the gestures
        /// re-armed even when some other device was unplugged. The port is closed only when the
        /// removed ID equals Device's DeviceID. A closed port is what lets the next ScanForDevice
        /// reconnect.
        /// </summary>
        public void OnDeviceRemoved(string deviceId, ManagementBaseObject obj)
        {
            ResetClickState();
            if (Device == null || _currentPort == null || !OnMatchGivenIdentifier(Device, deviceId) || !_currentPort.IsOpen) 
                return;
            // Detached before closing. OnFound attaches it again when it reopens the port.
            _currentPort.DataReceived -= Handler;
            _currentPort.Close();
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the stored DeviceID with the ID from the removal
        /// event, so IDs differing only in letter case do not match.
        /// </summary>
        public static bool OnMatchGivenIdentifier(ManagementObject device, string deviceId)
        {
            return string.Compare((string)device.TryGetPropertyValue("DeviceID"), deviceId, StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// Keeps the screen size and halves current when the display layout changes. It is
        /// subscribed in Start and removed in Stop.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs e) => AdaptScreenResolution();

        /// <summary>
        /// Runs on the worker's thread. Every mode calls DoPrimaryWork, which scans only while no
        /// port is open, so a connected device costs one IsOpen check per pass.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            base.OnDoWork(e);
            switch (ContinuityMode)
            {
                // One pass only. OnRunWorkerCompleted starts the next one.
                case CONTINUITY_MODE_WORKER:
                    {
                        DoPrimaryWork();
                        if (Debug) Console.WriteLine("Do work in the background: worker loop");
                        // CancellationPending is cleared again before OnRunWorkerCompleted runs,
                        // so a cancellation is handed on as e.Cancelled.
                        e.Cancel = CancellationPending;
                        break;
                    }

                // The one-second sleep means a cancel can take up to a second plus one scan to
                // take effect.
                case CONTINUITY_MODE_WHILE:
                    AdaptScreenResolution();
                    while (!CancellationPending)
                    {
                        DoPrimaryWork();
                        Thread.Sleep(1000);
                    }
                    break;

                case CONTINUITY_MODE_WHILE_ADVANCED:
                    {
                        AdaptScreenResolution();
                        TimeSpan duration = TimeSpan.FromMilliseconds(1000);

                        while (!CancellationPending)
                        {
                            // Example: a pass of 300 ms leaves remainingTime at 700 ms, so passes
                            // begin one second apart.
                            DateTime startTime = DateTime.Now;
                            DoPrimaryWork();
                            TimeSpan operationDuration = DateTime.Now - startTime;
                            TimeSpan remainingTime = duration - operationDuration;

                            // Checked again so a Close during a long scan ends the loop without
                            // the final wait.
                            if (CancellationPending)
                                break;

                            // A predicate that never turns true makes SpinUntil simply wait out
                            // remainingTime; a pass that took the whole second waits no more.
                            if (remainingTime > TimeSpan.Zero)
                                SpinWait.SpinUntil(() => false, remainingTime);
                        }
                        break;
                    }

            }
        }

        /// <summary>
        /// In worker mode this is the loop: each completed pass starts the next one at once, with
        /// no pause between passes.
        /// </summary>
        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            base.OnRunWorkerCompleted(e);
            if (ContinuityMode == CONTINUITY_MODE_WORKER)
                if (!e.Cancelled && !_closed)
                    RunWorkerAsync();
        }

        /// <summary>
        /// The cursor position is logged only when a port object exists but is closed, as after a
        /// removal or a failed open. Scanning follows in every case.
        /// </summary>
        private void DoPrimaryWork()
        {
            if (_currentPort != null && !_currentPort.IsOpen)
            {
                if (Debug && UserInputPointer.GetCursorPos(out UserInputPointer.POINT lpPoint))
                {
                    // The resource text is formatted once with the numbers 0 and 1, and the result
                    // is used as the format for the cursor coordinates.
                    Console.WriteLine(string.Format(Resources.GalsaroBackgroundService_OnDoWork_Cursor_position_X05_Y15_, 0, 1), lpPoint.X, lpPoint.Y);
                }
            }
            ScanForDevice();
        }

        /// <summary>
        /// Opens the working port for the matched device. The first call creates _currentPort, and
        /// later calls reuse it. PortName can be changed only while the port is closed, hence the
        /// early return when open. The handler is removed before being added, so it stays attached
        /// exactly once however often OnFound runs. Open failures are logged rather than thrown, so
        /// the next pass scans again.
        /// </summary>
        protected void OnFound(ManagementObject managementObject, int baudRate)
        {
            if (_currentPort == null)
            {
                _currentPort = new SerialPort(GetPortName(managementObject), baudRate)
                {
                    DtrEnable = DtrEnable
                };
                _currentPort.DataReceived -= Handler;
                _currentPort.DataReceived += Handler;
                if (_currentPort.IsOpen)
                    return;
                try
                {
                    _currentPort.Open();
                }
                catch (UnauthorizedAccessException e)
                {
                    // Typically raised when another process already holds the COM port.
                    if (Debug) Console.WriteLine("Failed (UnauthorizedAccessException): " + e.Message);
                    if (_currentPort.IsOpen)
                        _currentPort.Close();
                    if (UsingDisposable)
                    {
                        _currentPort?.Dispose();
                        managementObject?.Dispose();
                    }
                }
                catch (Exception e)
                {
                    if (Debug) Console.WriteLine("Failed (Exception): " + e.Message);
                    if (_currentPort.IsOpen)
                        _currentPort.Close();
                    if (UsingDisposable)
                    {
                        _currentPort?.Dispose();
                        managementObject?.Dispose();
                    }
                }
            }
            else
            {
                if (_currentPort.IsOpen)
                    return;
                _currentPort.PortName = GetPortName(managementObject);
                _currentPort.BaudRate = baudRate;
                _currentPort.DtrEnable = DtrEnable;
                _currentPort.DataReceived -= Handler;
                _currentPort.DataReceived += Handler;
                try
                {
                    _currentPort.Open();
                }
                catch (UnauthorizedAccessException e)
                {
                    if (Debug) Console.WriteLine("Failed (UnauthorizedAccessException): " + e.Message);
                    if (_currentPort.IsOpen)
                        _currentPort.Close();
                    if (UsingDisposable)
                    {
                        _currentPort?.Dispose();
                        managementObject?.Dispose();
                    }
                }
                catch (Exception e)
                {
                    if (Debug) Console.WriteLine("Failed (Exception): " + e.Message);
                    if (_currentPort.IsOpen)
                        _currentPort.Close();
                    if (UsingDisposable)
                    {
                        _currentPort?.Dispose();
                        managementObject?.Dispose();
                    }
                }
            }

        }

        /// <summary>
        /// Stop goes first so no arrival rescans while the port is being closed. The port is
        /// detached and closed before disposal. _closed is set before CancelAsync so
        /// OnRunWorkerCompleted sees it in worker mode. CancelAsync only requests cancellation and
        /// does not wait for a running pass.
        /// </summary>
        public void Close()
        {
            Stop();
            if (_currentPort != null) _currentPort.DataReceived -= Handler;
            _currentPort?.Close();
            if (UsingDisposable)
            {
                _currentPort?.Dispose();
                Device?.Dispose();
                DisposeManagementObjects(_devices);
            }
            _closed = true;
            CancelAsync();
        }

        /// <summary>
        /// Routes to Dispose(true), which calls Close.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
        }

        /// <summary>
        /// Accepts a null sequence and null entries. ToList takes a snapshot before anything is
        /// disposed.
        /// </summary>
        public static void DisposeManagementObjects(IEnumerable<ManagementObject> devices)
        {
            List<ManagementObject> deviceList = devices?.ToList();
            if (deviceList != null && deviceList.Count > 0)
            {
                foreach (ManagementObject device in deviceList)
                {
                    device?.Dispose();
                }
            }
        }

        /// <summary>
        /// Device and _devices are disposed here regardless of UsingDisposable, after Close has
        /// possibly disposed them already.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Release unmanaged resources. If disposing is true,
            // release managed resources too: Close closes the port and detaches the watcher and
            // display handlers, which would otherwise keep this instance alive.
            if (disposing) Close();
            Device?.Dispose();
            DisposeManagementObjects(_devices);
            // Call base class implementation.
            base.Dispose(disposing);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A line qualifies when splitting on ';' gives at least seven fields: roll, pitch and five
        /// buttons. '10;-5;0;0;0;0;0' has seven and matches, while '10;-5;0;0;0;0' has six and
        /// fails. Extra fields are ignored and empty fields still count. Only the count is checked,
        /// so text in a number field passes here and fails later in parsing.
        /// </summary>
        public bool OnMatch(string dataLine, SerialPort serialPort)
        {
            return dataLine.Split(_delimiter).Length >= 7;
        }

        /// <summary>
        /// Takes the text from the last "(COM" in Caption and strips the parentheses, so "USB
        /// Serial Device (COM7)" gives "COM7". A caption without "(COM", such as a composite
        /// device's parent entry, gives null. The object passed in is disposed before returning.
        /// </summary>
        public static string GetPortName(ManagementObject managementObject)
        {
            string caption = (string)managementObject.GetPropertyValue("Caption");
            int portIndex = caption?.LastIndexOf("(COM", StringComparison.Ordinal) ?? -1;
            string portName = portIndex < 0 ? null : caption.Substring(portIndex).Replace("(", string.Empty).Replace(")", string.Empty);
            managementObject.Dispose();
            return portName;
        }

        /// <summary>
        /// The working port has no ReadTimeout, so ReadLine waits until a full line arrives. Lines
        /// that fail OnMatch are dropped here without closing the port.
        /// </summary>
        public async Task OnReadAsync(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = (SerialPort)sender;
            string readString = serialPort.ReadLine();
            if (OnMatch(readString, serialPort))
                await OnReadDataStringAsync(readString);
        }
        /// <summary>
        /// Same steps as OnReadAsync, but the whole chain runs synchronously on the event thread.
        /// </summary>
        public void OnRead(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = (SerialPort)sender;
            string readString = serialPort.ReadLine();
            if (OnMatch(readString, serialPort))
                OnReadDataString(readString);
        }

        /// <summary>
        /// Makes two reads. The first, chosen by MultipleScreen and IsTouchScreen, sets the size
        /// the cursor is mapped over. The second sets the static halves passed to the calibrated
        /// mapping. If the second read returns 1366 by 768, the halves are 683 and 384.
        /// </summary>
        private void AdaptScreenResolution()
        {
            UserInputPointer.Resolution screenResolution = UserInputPointer.GetResolution(MultipleScreen ? UserInputPointer.IsTouchScreen() ? 5 : 1 : 2);
            ScreenWidth = screenResolution.width;
            ScreenHeight = screenResolution.height;
            screenResolution = UserInputPointer.GetResolution(4);
            _halfWidth = screenResolution.width / 2d;
            _halfHeight = screenResolution.height / 2d;
        }

        /// <summary>
        /// Fields are parsed by position: 0 is roll, 1 is pitch, and 2 to 6 are buttons A to E. The
        /// 'Called' line is written even with Debug off.
        /// </summary>
        public async Task OnReadDataStringAsync(string dataStream)
        {
            string[] dataLine = dataStream.Split(_delimiter);
            Console.WriteLine(@"OnReadDataString Called");
            // A non-matching line closes the working port, which lets the next scan reconnect. On
            // the usual path OnReadAsync has already filtered such lines out.
            if (!OnMatch(dataStream, _currentPort))
            {
                if (_currentPort != null && _currentPort.IsOpen)
                {
                    _currentPort.Close();
                }
                if (Debug && DebugDataStream)
                {
                    Console.WriteLine("Mismatch device output. Device is faulty. Output: " + dataStream);
                }
            }
            else if (OnMatch(dataStream, _currentPort))
            {
                // Any parse failure, such as 'abc' in an angle or '1.0' as a button, drops the
                // whole line before anything moves. An exception in a later step skips the
                // remaining steps of that line.
                try
                {
                    double roll = double.Parse(dataLine[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture);
                    double pitch = double.Parse(dataLine[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture);
                    // Angles use the invariant culture, so '12.5' parses on every system, while
                    // buttons use int.Parse with the current culture. A button counts as pressed
                    // only when its number equals the configured value: with ButtonClickValueA at
                    // 1, '1' presses A, and '0' or '2' do not.
                    bool btnA = int.Parse(dataLine[2]) == ButtonClickValueA;
                    bool btnB = int.Parse(dataLine[3]) == ButtonClickValueB;
                    bool btnC = int.Parse(dataLine[4]) == ButtonClickValueC;
                    bool btnD = int.Parse(dataLine[5]) == ButtonClickValueD;
                    bool btnE = int.Parse(dataLine[6]) == ButtonClickValueE;

                    // The cursor moves first, so clicks land at this line's position. The switch
                    // runs last and ignores IsOperationEnable, so it still works while everything
                    // else is off, and a toggle affects only later lines.
                    await ProcessCursorMovementAsync(roll, pitch, btnA, btnB, btnC, btnD);
                    await ProcessMouseClicksAsync(btnA, btnB);
                    await ProcessScrollingAsync(btnC, btnD, btnE);
                    await OnReadDataStringMiscellaneousAsync(btnA, btnB, btnC, btnD, btnE, roll, pitch);
                    await ProcessSwitchOnOffAsync(btnC, btnB, btnD, btnE);

                }
                catch (Exception ex)
                {
                    if (Debug)
                    {
                        Console.WriteLine("Mismatch device output. Device is faulty. Output: " + dataStream + ". Error: " + ex.Message);
                    }
                }
            }
            else
            {
                if (Debug)
                {
                    Console.WriteLine("Mismatch device output. Device is faulty. Output: " + dataStream);
                }
            }

        }

        /// <summary>
        /// Same checks, parsing and order as OnReadDataStringAsync, with the synchronous input
        /// calls.
        /// </summary>
        public void OnReadDataString(string dataStream)
        {
            string[] dataLine = dataStream.Split(_delimiter);
            Console.WriteLine(@"OnReadDataString Called");
            if (!OnMatch(dataStream, _currentPort))
            {
                if (_currentPort != null && _currentPort.IsOpen)
                {
                    _currentPort.Close();
                }
                if (Debug && DebugDataStream)
                {
                    Console.WriteLine("Mismatch device output. Device is faulty. Output: " + dataStream);
                    return;
                }
            }
            else if (OnMatch(dataStream, _currentPort))
            {
                try
                {
                    double roll = double.Parse(dataLine[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture);
                    double pitch = double.Parse(dataLine[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture);
                    bool btnA = int.Parse(dataLine[2]) == ButtonClickValueA;
                    bool btnB = int.Parse(dataLine[3]) == ButtonClickValueB;
                    bool btnC = int.Parse(dataLine[4]) == ButtonClickValueC;
                    bool btnD = int.Parse(dataLine[5]) == ButtonClickValueD;
                    bool btnE = int.Parse(dataLine[6]) == ButtonClickValueE;

                    ProcessCursorMovement(roll, pitch, btnA, btnB, btnC, btnD);
                    ProcessMouseClicks(btnA, btnB);
                    ProcessScrolling(btnC, btnD, btnE);
                    OnReadDataStringMiscellaneous(btnA, btnB, btnC, btnD, btnE, roll, pitch);
                    ProcessSwitchOnOff(btnC, btnB, btnD, btnE);

                }
                catch (Exception e)
                {
                    if (Debug)
                    {
                        Console.WriteLine("Mismatch device output. Device is faulty. Output: " + dataStream + ". Error: " + e.Message);
                    }
                }

            }
            else
            {
                if (Debug)
                {
                    Console.WriteLine("Mismatch device output. Device is faulty. Output: " + dataStream);
                }
            }
        }

        /// <summary>
        /// Chooses a CursorMapping method from the calibration state. Both centres at zero means
        /// uncalibrated and uses the plain overload. Otherwise UseRatioMapping selects ratio
        /// correction, and failing that the bound-corrected overload is used while the shifted
        /// ranges stay within ±180, or the centred MapToCursor overload when they do not.
        /// RollPitchToXY swaps the angles, limits, centres and inversions, and any other direction
        /// uses the PitchRollToXY order.
        /// </summary>
        private async Task ProcessCursorMovementAsync(double roll, double pitch, bool btnA, bool btnB, bool btnC, bool btnD)
        {
            if (!IsOperationEnable) return;
            UserInputPointer.POINT point;
            // A calibration taken at exactly 0,0 leaves both centres zero, so this path stays in
            // use.
            if (CenterY == 0 && CenterX == 0)
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, InvertX, InvertY, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursor(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, InvertY, InvertX, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, InvertX, InvertY, PitchMin, RollMin);
                            break;
                        }

                }
            }
            else if (UseRatioMapping)
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursorWithRatioCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursorWithRatioCorrection(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, CenterY, CenterX, InvertY, InvertX, (int)_halfWidth, (int)_halfHeight, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursorWithRatioCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                }
            }
            else if (PitchMin + CenterY >= -180 && PitchMax + CenterY <= 180 && RollMin + CenterX >= -180 && RollMax + CenterX <= 180)
            {
                // Reached while the pitch limits shifted by CenterY and the roll limits shifted by
                // CenterX all stay within -180..180. With the ±60 defaults, CenterY 100 gives
                // PitchMax+CenterY = 160 and passes. CenterY 130 gives 190, so the centred
                // MapToCursor branch below is used.
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursorWithBoundCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursorWithBoundCorrection(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, CenterY, CenterX, InvertY, InvertX, (int)_halfWidth, (int)_halfHeight, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursorWithBoundCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                }
            }
            else
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursor(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, CenterY, CenterX, InvertY, InvertX, (int)_halfWidth, (int)_halfHeight, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                }
            }
            int cursorX = point.X;
            int cursorY = point.Y;

            // Awaited, so the clicks that follow act at the new position.
            await UserInputPointerAsync.Move(cursorX, cursorY, MultipleScreen);

            // Traces the angle ranges, the computed position, four button states and the cursor
            // position read back after the move. The resource supplies the layout.
            if (Debug && DebugDataStream)
            {
                UserInputPointer.GetCursorPos(out UserInputPointer.POINT p);
                Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString2_, PitchMin, pitch, PitchMax, 0, cursorX, ScreenWidth, RollMin, roll, RollMax, 0, cursorY, ScreenHeight, (btnA ? "1" : "0"), (btnB ? "1" : "0"), (btnC ? "1" : "0"), (btnD ? "1" : "0"), p.X, p.Y);
            }

        }

        /// <summary>
        /// Synchronous twin of ProcessCursorMovementAsync, with the same branch selection.
        /// </summary>
        private void ProcessCursorMovement(double roll, double pitch, bool btnA, bool btnB, bool btnC, bool btnD)
        {
            if (!IsOperationEnable) return;
            UserInputPointer.POINT point;
            if (CenterY == 0 && CenterX == 0)
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, InvertX, InvertY, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursor(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, InvertY, InvertX, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, InvertX, InvertY, PitchMin, RollMin);
                            break;
                        }

                }
            }
            else if (UseRatioMapping)
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursorWithRatioCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursorWithRatioCorrection(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, CenterY, CenterX, InvertY, InvertX, (int)_halfWidth, (int)_halfHeight, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursorWithRatioCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                }
            }
            else if (PitchMin + CenterY >= -180 && PitchMax + CenterY <= 180 && RollMin + CenterX >= -180 && RollMax + CenterX <= 180)
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursorWithBoundCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursorWithBoundCorrection(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, CenterY, CenterX, InvertY, InvertX, (int)_halfWidth, (int)_halfHeight, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursorWithBoundCorrection(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                }
            }
            else
            {
                switch (CursorMapDirection)
                {
                    case CursorMapDirection.PitchRollToXY:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                    case CursorMapDirection.RollPitchToXY:
                        {
                            point = CursorMapping.MapToCursor(roll, pitch, RollMax, PitchMax, ScreenWidth, ScreenHeight, CenterY, CenterX, InvertY, InvertX, (int)_halfWidth, (int)_halfHeight, RollMin, PitchMin);
                            break;
                        }
                    default:
                        {
                            point = CursorMapping.MapToCursor(pitch, roll, PitchMax, RollMax, ScreenWidth, ScreenHeight, CenterX, CenterY, InvertX, InvertY, (int)_halfWidth, (int)_halfHeight, PitchMin, RollMin);
                            break;
                        }
                }
            }
            int cursorX = point.X;
            int cursorY = point.Y;

            UserInputPointer.Move(cursorX, cursorY, MultipleScreen);

            if (Debug && DebugDataStream)
            {
                UserInputPointer.GetCursorPos(out UserInputPointer.POINT p);
                Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString2_, PitchMin, pitch, PitchMax, 0, cursorX, ScreenWidth, RollMin, roll, RollMax, 0, cursorY, ScreenHeight, (btnA ? "1" : "0"), (btnB ? "1" : "0"), (btnC ? "1" : "0"), (btnD ? "1" : "0"), p.X, p.Y);
            }

        }

        /// <summary>
        /// A alone gives one left click per press, and B alone gives one right click. A and B
        /// together click neither, leaving that pair to the keyboard gesture. Example: lines with A
        /// pressed, pressed, released click once, and pressing A again clicks again.
        /// </summary>
        private void ProcessMouseClicks(bool btnA, bool btnB)
        {
            if (!IsOperationEnable) return;
            if (btnA && !btnB && _stateLeftClick)
            {
                switch (MouseMode)
                {
                    case MOUSE_MODE_MOUSE_EVENT:
                        {
                            UserInputPointer.DoMouseClick();
                            break;
                        }

                    case MOUSE_MODE_SEND_INPUT:
                        {
                            UserInputPointer.LeftClick();
                            break;
                        }
                }
                _stateLeftClick = false;

                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Left_Click);
                }
            }
            else if (!btnA && !btnB && !_stateLeftClick)
            {
                // Requires B up as well: releasing A while still holding B keeps the left click
                // disarmed until B is released.
                _stateLeftClick = true;
                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Left_Click_Up);
                }
            }

            if (btnB)
            {
                if (!btnA && _stateRightClick)
                {
                    switch (MouseMode)
                    {
                        case MOUSE_MODE_MOUSE_EVENT:
                            {
                                UserInputPointer.DoMouseRClick();
                                break;
                            }

                        case MOUSE_MODE_SEND_INPUT:
                            {
                                UserInputPointer.RightClick();
                                break;
                            }
                    }
                    _stateRightClick = false;
                    if (Debug)
                    {
                        Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Right_Click);
                    }
                }
            }
            else if (!_stateRightClick)
            {
                // Re-arms as soon as B is up, whatever A does.
                _stateRightClick = true;
            }
        }
        /// <summary>
        /// Async twin. Here the left click re-arms when A is up, even if B is still held.
        /// </summary>
        private async Task ProcessMouseClicksAsync(bool btnA, bool btnB)
        {
            if (!IsOperationEnable) return;
            if (btnA && !btnB && _stateLeftClick)
            {
                switch (MouseMode)
                {
                    case MOUSE_MODE_MOUSE_EVENT:
                        {
                            await UserInputPointerAsync.DoMouseClick();
                            break;
                        }

                    case MOUSE_MODE_SEND_INPUT:
                        {
                            await UserInputPointerAsync.LeftClick();
                            break;
                        }
                }
                _stateLeftClick = false;

                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Left_Click);
                }
            }
            else if (!btnA && !_stateLeftClick)
            {
                _stateLeftClick = true;
            }

            if (btnB)
            {
                if (!btnA && _stateRightClick)
                {
                    switch (MouseMode)
                    {
                        case MOUSE_MODE_MOUSE_EVENT:
                            {
                                await UserInputPointerAsync.DoMouseRClick();
                                break;
                            }

                        case MOUSE_MODE_SEND_INPUT:
                            {
                                await UserInputPointerAsync.RightClick();
                                break;
                            }
                    }
                    _stateRightClick = false;
                    if (Debug)
                    {
                        Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Right_Click);
                    }
                }
            }
            else if (!_stateRightClick)
            {
                _stateRightClick = true;
            }
        }

        /// <summary>
        /// Has no edge flag: every line with C alone calls ScrollUp once, and every line with D
        /// alone calls ScrollDown, so a held button repeats at the device's line rate. While E is
        /// held neither fires, and C with D together, the calibration pair, scrolls neither.
        /// </summary>
        private void ProcessScrolling(bool btnC, bool btnD, bool btnE)
        {
            if (!IsOperationEnable) return;
            if (btnC && !btnD && !btnE)
            {

                UserInputPointer.ScrollUp();
                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Up_Scroll);
                }
            }

            if (btnD && !btnC && !btnE)
            {
                UserInputPointer.ScrollDown();
                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Down_Scroll);
                }
            }
        }
        /// <summary>
        /// Async twin with the same conditions and no edge flag.
        /// </summary>
        private async Task ProcessScrollingAsync(bool btnC, bool btnD, bool btnE)
        {
            if (!IsOperationEnable) return;
            if (btnC && !btnD && !btnE)
            {
                await UserInputPointerAsync.ScrollUp();
                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Up_Scroll);
                }
            }

            if (btnD && !btnC && !btnE)
            {
                await UserInputPointerAsync.ScrollDown();
                if (Debug)
                {
                    Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Mouse_Down_Scroll);
                }
            }
        }

        /// <summary>
        /// Two gestures flip IsOperationEnable, each with its own edge flag. C with B
        /// toggles at once. D with E toggles when both are released after being held for at least
        /// DurationSwitch seconds. With the default of 5, a release after 6 s toggles and a release
        /// after 3 s only re-arms. When an async handler is subscribed it is raised in place of the
        /// sync event, never both.
        /// </summary>
        private void ProcessSwitchOnOff(bool btnC, bool btnB, bool btnD, bool btnE)
        {
            // The C+B toggle fires on the first line where the pair is seen. It re-arms only once
            // C and B are both up, so releasing only C keeps it disarmed.
            if (btnC)
            {
                if (btnB && _stateSwitch)
                {
                    IsOperationEnable = !IsOperationEnable;
                    // The async handler is called without awaiting, so this synchronous path does
                    // not wait for it.
                    if (OnEnableOperationChangeEventAsyncHandler != null)
                    {
                        OnEnableOperationChangeEventAsyncHandler.Invoke(IsOperationEnable);
                    }
                    else
                    {
                        OnEnableOperationChangeEventHandler?.Invoke(IsOperationEnable);
                    }
                    _stateSwitch = false;
                }
            }
            else if (!btnB && !_stateSwitch)
            {
                _stateSwitch = true;
            }

            // The timer starts when D and E are first down together. Releasing E while D is still
            // held leaves the gesture pending until both are up. Pressing again in between does
            // not restart the timer, because the flag is still false. The same E press also holds
            // the left button down in OnReadDataStringMiscellaneous while processing is on.
            if (btnE)
            {
                if (btnD && _stateHoldSwitch)
                {
                    _stateHoldSwitch = false;
                    _gestureStartTimeSwitch = DateTime.Now;
                }
            }
            else if (!btnD && !_stateHoldSwitch)
            {
                // Example with DurationSwitch 5: a start at 0 s and a release at 4.9 s give 4.9,
                // below 5, so nothing toggles. A release at exactly 5.0 s toggles. Either way the
                // flag below re-arms.
                if ((DateTime.Now - _gestureStartTimeSwitch).TotalSeconds >= DurationSwitch)
                {
                    IsOperationEnable = !IsOperationEnable;
                    if (OnEnableOperationChangeEventAsyncHandler != null)
                    {
                        OnEnableOperationChangeEventAsyncHandler.Invoke(IsOperationEnable);
                    }
                    else
                    {
                        OnEnableOperationChangeEventHandler?.Invoke(IsOperationEnable);
                    }
                    if (Debug) Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Gesture_recognized__Hold_for_val_seconds, DurationSwitch);
                }
                _stateHoldSwitch = true;
            }
        }

        /// <summary>
        /// Async twin with the same gestures. It awaits the async handler when one is subscribed.
        /// </summary>
        private async Task ProcessSwitchOnOffAsync(bool btnC, bool btnB, bool btnD, bool btnE)
        {
            if (btnC)
            {
                if (btnB && _stateSwitch)
                {
                    IsOperationEnable = !IsOperationEnable;
                    if (OnEnableOperationChangeEventAsyncHandler != null)
                    {
                        await OnEnableOperationChangeEventAsyncHandler.Invoke(IsOperationEnable);
                    }
                    else
                    {
                        OnEnableOperationChangeEventHandler?.Invoke(IsOperationEnable);
                    }
                    _stateSwitch = false;
                }
            }
            else if (!btnB && !_stateSwitch)
            {
                _stateSwitch = true;
            }

            if (btnE)
            {
                if (btnD && _stateHoldSwitch)
                {
                    _stateHoldSwitch = false;
                    _gestureStartTimeSwitch = DateTime.Now;
                }
            }
            else if (!btnD && !_stateHoldSwitch)
            {
                if ((DateTime.Now - _gestureStartTimeSwitch).TotalSeconds >= DurationSwitch)
                {
                    IsOperationEnable = !IsOperationEnable;
                    if (OnEnableOperationChangeEventAsyncHandler != null)
                    {
                        await OnEnableOperationChangeEventAsyncHandler.Invoke(IsOperationEnable);
                    }
                    else
                    {
                        OnEnableOperationChangeEventHandler?.Invoke(IsOperationEnable);
                    }
                    if (Debug) Console.WriteLine( Resources.GalsaroBackgroundService_OnReadDataString_Gesture_recognized__Hold_for_val_seconds, DurationSwitch);
                }
                _stateHoldSwitch = true;
            }
        }

        /// <summary>
        /// Handles three gestures, each firing once per press through its static flag. E holds the
        /// left button down until E is released. A+B raises the keyboard event with the cursor
        /// position. D+C stores the current pitch and roll as the centre and moves the cursor to
        /// the centre.
        /// </summary>
        public void OnReadDataStringMiscellaneous(bool btnA, bool btnB, bool btnC, bool btnD, bool btnE, double roll, double pitch)
        {
            if (!IsOperationEnable) return;
            if (btnE)
            {
                if (_stateHoldLeftClick)
                {
                    UserInputPointer.LeftClickDown();
                    Task.Delay(HoldDelay);
                    _stateHoldLeftClick = false;
                }
            }
            else if (!_stateHoldLeftClick)
            {
                UserInputPointer.LeftClickUp();
                _stateHoldLeftClick = true;
            }

            if (btnA)
            {
                if (btnB && _stateKeyboard)
                {
                    // Result blocks until the position is read. The async keyboard event takes
                    // precedence and is not awaited here.
                    using (Task<UserInputPointer.POINT> point = UserInputPointerAsync.GetCursorPosAsync())
                    {
                        if (OnKeyboardInvokeEventAsyncHandler != null)
                        {
                            OnKeyboardInvokeEventAsyncHandler.Invoke(point.Result);
                        }
                        else
                        {
                            OnKeyboardInvokeEventHandler?.Invoke(point.Result);
                        }
                    }
                    _stateKeyboard = false;

                    if (Debug) Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Show_Hide_Keyboard);
                }
            }
            else if (!btnB && !_stateKeyboard)
            {
                _stateKeyboard = true;
            }

            if (btnD)
            {
                if (btnC && _stateCalibrate)
                {
                    // Angles outside -180..180 are not stored, but the flag below is still
                    // cleared, so the gesture must be released and repeated. CenterX takes pitch
                    // and CenterY takes roll, and a calibration at 0,0 puts mapping back on the
                    // uncalibrated path.
                    if (pitch >= -180 && pitch <= 180 && roll >= -180 && roll <= 180)
                    {
                        CenterX = pitch;
                        CenterY = roll;
                        UserInputPointer.MoveCenter();
                        if (OnCenterCursorChangeEventAsyncHandler != null)
                        {
                            OnCenterCursorChangeEventAsyncHandler.Invoke(pitch, roll);
                        }
                        else
                        {
                            OnCenterCursorChangeEventHandler?.Invoke(pitch, roll);
                        }
                    }
                    _stateCalibrate = false;

                    if (Debug)
                        Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Calibrate + " on: [" + pitch + "," + roll +
                                          "]");
                }
            }
            else if (!btnC && !_stateCalibrate)
            {
                _stateCalibrate = true;
            }
        }

        /// <summary>
        /// Async twin. Because the hold press awaits HoldDelay, the first line with E held
        /// finishes, switch step included, only after that delay.
        /// </summary>
        public async Task OnReadDataStringMiscellaneousAsync(bool btnA, bool btnB, bool btnC, bool btnD, bool btnE, double roll, double pitch)
        {
            if (!IsOperationEnable) return;
            if (btnE)
            {
                if (_stateHoldLeftClick)
                {
                    await UserInputPointerAsync.LeftClickDown();
                    // Cleared before the wait, so lines arriving meanwhile do not press again.
                    _stateHoldLeftClick = false;
                    await Task.Delay(HoldDelay);
                }
            }
            else if (!_stateHoldLeftClick)
            {
                await UserInputPointerAsync.LeftClickUp();
                _stateHoldLeftClick = true;
            }

            if (btnA)
            {
                if (btnB && _stateKeyboard)
                {
                    using (Task<UserInputPointer.POINT> point = UserInputPointerAsync.GetCursorPosAsync())
                    {
                        if (OnKeyboardInvokeEventAsyncHandler != null)
                        {
                            await OnKeyboardInvokeEventAsyncHandler.Invoke(point.Result);
                        }
                        else
                        {
                            OnKeyboardInvokeEventHandler?.Invoke(point.Result);
                        }
                    }
                    _stateKeyboard = false;

                    if (Debug) Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Show_Hide_Keyboard);
                }
            }
            else if (!btnB && !_stateKeyboard)
            {
                _stateKeyboard = true;
            }

            if (btnD)
            {
                if (btnC && _stateCalibrate)
                {
                    if (pitch >= -180 && pitch <= 180 && roll >= -180 && roll <= 180)
                    {
                        CenterX = pitch;
                        CenterY = roll;
                        await UserInputPointerAsync.MoveCenter();
                        if (OnCenterCursorChangeEventAsyncHandler != null)
                        {
                            await OnCenterCursorChangeEventAsyncHandler.Invoke(pitch, roll);
                        }
                        else
                        {
                            OnCenterCursorChangeEventHandler?.Invoke(pitch, roll);
                        }
                    }
                    _stateCalibrate = false;

                    if (Debug)
                        Console.WriteLine(Resources.GalsaroBackgroundService_OnReadDataString_Calibrate + " on: [" + pitch + "," + roll +
                                          "]");
                }
            }
            else if (!btnC && !_stateCalibrate)
            {
                _stateCalibrate = true;
            }
        }
        /// <summary>
        /// Tries each candidate in list order. It opens the candidate at baudRate, reads one line
        /// and keeps the first one whose line passes OnMatch. A candidate without a port is skipped,
        /// and one that sends no line within ScanReadTimeout milliseconds, or a line that does not
        /// match, is closed before the next is tried. An UnauthorizedAccessException, as for a port
        /// already opened elsewhere, ends the whole scan instead of moving to the next candidate.
        /// Other exceptions from Open propagate to the caller.
        /// </summary>
        public static void DoScan(ref List<ManagementObject> devices, ref ManagementObject device, int baudRate, IOnGalsaroDeviceScanMatch onGalsaroDeviceScanMatch)
        {
            foreach (ManagementObject arduinoDevice in devices)
            {
                // Null entries, and captions without '(COM', give no port name and are skipped.
                string portName = arduinoDevice != null ? GetPortName(arduinoDevice) : null;
                if (portName != null)
                {
                    // Only ReadTimeout is set, so the probe keeps SerialPort's defaults for DTR
                    // and the other settings.
                    SerialPort port = new SerialPort(portName, baudRate) { ReadTimeout = ScanReadTimeout };
                    try
                    {
                        port.Open();
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        if (Debug) Console.WriteLine("Failed (UnauthorizedAccessException): " + e.Message);
                        if (port.IsOpen)
                            port.Close();
                        if (!UsingDisposable) return;
                        port.Dispose(); device?.Dispose();

                        return;
                    }
                    if (onGalsaroDeviceScanMatch == null)
                    {
                        throw new ArgumentNullException(nameof(onGalsaroDeviceScanMatch));
                    }
                    string dataLine = null;
                    try
                    {
                        // Only the first line is tested, so a partial first line with fewer than
                        // seven fields rejects the candidate.
                        if (port.IsOpen) dataLine = port.ReadLine();
                    }
                    catch (TimeoutException e)
                    {
                        if (Debug) Console.WriteLine("Failed (TimeoutException): " + e.Message);
                    }
                    if (dataLine != null && onGalsaroDeviceScanMatch.OnMatch(dataLine, port))
                    {
                        device = arduinoDevice;
                        // The probe port is closed before returning so OnFound can open the same
                        // COM port, which the platform allows only one open handle at a time.
                        port.Close();

                        if (UsingDisposable)
                        {
                            port.Dispose(); device?.Dispose();
                        }
                        return;
                    }
                    // A candidate that stayed silent or did not match is closed, and disposed if
                    // enabled, before the next one is tried.
                    port.Close();
                    if (UsingDisposable) port.Dispose();
                }
            }
        }

        /// <summary>
        /// The int overloads reinterpret the numbers as uint, so -1 becomes FFFFFFFF in the query.
        /// </summary>
        public static ManagementObject GetManagementObject(int vid, int pid) => GetManagementObject((uint)vid, (uint)pid);

        public static List<ManagementObject> GetManagementObjectAll(int vid, int pid) => GetManagementObjectAll((uint)vid, (uint)pid);


        /// <summary>
        /// Builds a WQL LIKE query on DeviceID with both IDs as uppercase hex padded to four
        /// digits: vid 0x1A and pid 0x2B give '%VID_001A&amp;PID_002B%'. Several PnP entities can
        /// contain that text for one device. Returns the first result, or null when none match.
        /// </summary>
        public static ManagementObject GetManagementObject(uint vid, uint pid)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_" + vid.ToString("X4") + @"&PID_" + pid.ToString("X4") + "%'");
            ManagementObjectCollection collection = searcher.Get();
            if (UsingDisposable)
            {
                searcher.Dispose();
            }
            return collection.OfType<ManagementObject>().FirstOrDefault();
        }

        /// <summary>
        /// Same query, returning every match in the order WMI returns them.
        /// </summary>
        public static List<ManagementObject> GetManagementObjectAll(uint vid, uint pid)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_" + vid.ToString("X4") + @"&PID_" + pid.ToString("X4") + "%'");
            ManagementObjectCollection collection = searcher.Get();
            if (UsingDisposable)
            {
                searcher.Dispose();
            }
            return collection.OfType<ManagementObject>().ToList();
        }

        /// <summary>
        /// Same query built from one info's Vid and Pid.
        /// </summary>
        public static List<ManagementObject> GetManagementObjectAll(GalsaroUsbDeviceInfo galsaroUsbDeviceInfo)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_"
                                                                             + galsaroUsbDeviceInfo.Vid.ToString("X4") + @"&PID_" + galsaroUsbDeviceInfo.Pid.ToString("X4") + "%'");
            ManagementObjectCollection collection = searcher.Get();
            if (UsingDisposable)
            {
                searcher.Dispose();
            }
            return collection.OfType<ManagementObject>().ToList();
        }

        /// <summary>
        /// Queries each info in order and concatenates the results, so DoScan tries the first
        /// info's devices first. Null gives null, and an empty list or array gives an empty list.
        /// Any type other than List or array throws NotImplementedException, even when it holds
        /// items.
        /// </summary>
        public static List<ManagementObject> GetManagementObjectAll(IEnumerable<GalsaroUsbDeviceInfo> galsaroUsbDeviceInfos)
        {
            switch (galsaroUsbDeviceInfos)
            {
                case null:
                    return null;
                case List<GalsaroUsbDeviceInfo> galsaroUsbDeviceInfoList:
                    {
                        if (!galsaroUsbDeviceInfoList.Any()) return new List<ManagementObject>();
                        if (galsaroUsbDeviceInfoList.Count == 1)
                            return GetManagementObjectAll(galsaroUsbDeviceInfoList.First());

                        List<ManagementObject> managementObjectDevices = GetManagementObjectAll(galsaroUsbDeviceInfoList.First());

                        // Each Concat is materialised with ToList, so the list is rebuilt once per
                        // extra info.
                        for (int i = 1; i < galsaroUsbDeviceInfoList.Count; i++)
                        {
                            managementObjectDevices = managementObjectDevices.Concat(GetManagementObjectAll(galsaroUsbDeviceInfoList[i])).ToList();
                        }

                        return managementObjectDevices;
                    }
                case GalsaroUsbDeviceInfo[] galsaroUsbDeviceInfoArray:
                    {
                        if (!galsaroUsbDeviceInfoArray.Any()) return new List<ManagementObject>();

                        if (galsaroUsbDeviceInfoArray.Length == 1)
                            return GetManagementObjectAll(galsaroUsbDeviceInfoArray.First());

                        List<ManagementObject> managementObjectDevices = GetManagementObjectAll(galsaroUsbDeviceInfoArray.First());

                        for (int i = 1; i < galsaroUsbDeviceInfoArray.Length; i++)
                        {
                            managementObjectDevices = managementObjectDevices.Concat(GetManagementObjectAll(galsaroUsbDeviceInfoArray[i])).ToList();
                        }

                        return managementObjectDevices;
                    }
                default:
                    throw new NotImplementedException("Unimplemented GetManagementObjectAll for type " + galsaroUsbDeviceInfos.GetType().Name);
            }
        }

        /// <summary>
        /// Each call builds a new instance whose constructor already starts the device watcher. The
        /// edge flags and screen halves stay shared with any earlier instance.
        /// </summary>
        public static GalsaroBackgroundService GetInstance()
        {
            return new GalsaroBackgroundService();
        }

        /// <summary>
        /// Returns an instance whose watcher and worker are both running.
        /// </summary>
        public static GalsaroBackgroundService GetInstanceAndRun()
        {
            GalsaroBackgroundService galsaroBackgroundService = GetInstance();
            galsaroBackgroundService.Run();
            return galsaroBackgroundService;
        }

        /// <summary>
        /// Clears _closed so a closed service can run again. RunWorkerAsync throws
        /// InvalidOperationException while a previous run is still busy, for example right after
        /// Close, before DoWork has returned.
        /// </summary>
        public void Run()
        {
            _closed = false;
            RunWorkerAsync();
        }
    }
}
