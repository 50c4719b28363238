/*
 * Runs the tray application context and the built Galsaro.exe under mono from scratch, each test
 * in a new directory. The checks cover reading and writing config.ini, opening the keyboard, the
 * tray menu's stop item, and the output of the program's debug run. Shared state set elsewhere is
 * cleared first: the WMI instance file variable, any keyboards left open, and the config watcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using QuasaTec.IO;
using QuasaTec.Keyboard.Native;
using QuasaTec.Mouse;
using Xunit;
using static QuasaTec.Tests.TestSupport;

namespace QuasaTec.Tests
{
    public class StartTests : IDisposable
    {
        private readonly string _directory = NewDirectory();

        public StartTests()
        {
            Environment.SetEnvironmentVariable("WMI_INSTANCES_FILE", null);
            KeyboardTests.CloseKeyboards();
            StopConfigWatcher();
        }

        public void Dispose() => KeyboardTests.CloseKeyboards();

        [Fact]
        public void TrayRunsTheServiceWithTheConfigAndAnswersItsEvents()
        {
            // Writes a config with a non-default PitchMax and the matchbox keyboard, then points
            // the ini manager at it before the context is built.
            File.WriteAllLines(Path.Combine(_directory, "config.ini"), new[] { "[IMU Settings]", "PitchMax=45", "[Keyboard Settings]", "Keyboard=matchbox-keyboard" });
            GalsaroIniFileManager.DirectoryPath = _directory;
            GalsaroIniFileManager.FilePath = "config.ini";
            var tray = new GalsaroApplicationContext();
            Assert.Equal(45, tray.Service.PitchMax);
            Assert.True(tray.NotifyIcon.Visible);

            // The chord of the first two buttons opens the keyboard named in the config.
            tray.Service.OnReadDataString("0;0;1;1;0;0;0");
            Assert.True(WaitFor(() => VirtualKeyboardNativeX.IsVirtualKeyboardActive(VirtualKeyboardNativeX.LinuxKeyboardProcessNameMatchbox), 30000));

            // Calibrating saves the centre, pitch as CenterX and roll as CenterY, back into
            // config.ini.
            tray.Service.OnReadDataString("10;20;0;0;1;1;0");
            string[] config = File.ReadAllLines(Path.Combine(_directory, "config.ini"));
            Assert.Contains("CenterX=20", config);
            Assert.Contains("CenterY=10", config);

            // The second menu item cancels the service's worker and hides the tray icon.
            tray.NotifyIcon.ContextMenuStrip.Items[1].PerformClick();
            Assert.True(tray.Service.CancellationPending);
            Assert.False(tray.NotifyIcon.Visible);
            Assert.True(WaitFor(() => !tray.Service.IsBusy));
        }

        /// <summary>
        /// Starts Galsaro.exe from the test's output folder under mono, with the test directory as
        /// its working directory, so the program's config.ini lands there.
        /// </summary>
        private Process StartProgram(string arguments, StringBuilder output)
        {
            var program = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galsaro.exe") + "\" " + arguments)
                {
                    WorkingDirectory = _directory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }
            };
            // Output lines arrive on another thread, so appending and reading share a lock on the
            // builder.
            program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            program.Start();
            program.BeginOutputReadLine();
            return program;
        }

        [Fact]
        public void ProgramStartsWritesItsConfigAndKeepsRunning()
        {
            using (Process program = StartProgram("", new StringBuilder()))
            {
                Assert.True(WaitFor(() => File.Exists(Path.Combine(_directory, "config.ini")), 30000));
                // The program is still running after two seconds, so it is killed by hand.
                Assert.False(program.WaitForExit(2000));
                program.Kill();
            }
            // With no config present, the program writes one whose keyboard defaults to osk.
            Assert.Contains("Keyboard=osk", File.ReadAllLines(Path.Combine(_directory, "config.ini")));
        }

        [Fact]
        public void DebugRunPrintsTheDiagnostics()
        {
            // Builds a fake sysfs USB tree with one device, and USB_SYSFS_DIR points the program
            // at it.
            string device = Path.Combine(_directory, "usb", "1-1");
            Directory.CreateDirectory(device);
            File.WriteAllText(Path.Combine(device, "idVendor"), "10c4\n");
            File.WriteAllText(Path.Combine(device, "idProduct"), "ea60\n");
            File.WriteAllText(Path.Combine(device, "product"), "USB to UART\n");
            Environment.SetEnvironmentVariable("USB_SYSFS_DIR", Path.Combine(_directory, "usb"));
            UseWmiInstances("[Win32_USBHub]", @"DeviceID=USB\VID_10C4&PID_EA60\0001");
            var output = new StringBuilder();
            using (Process program = StartProgram("--debug", output))
            {
                for (int i = 0; i < 5; i++) program.StandardInput.WriteLine();
                Assert.True(WaitFor(() => { lock (output) return output.ToString().Contains("Cursor position: X:"); }, 30000), output.ToString());
                program.Kill();
            }
            Assert.Contains("Resolution: 1280x1024", output.ToString());
            Assert.Contains("File path: " + Path.Combine(_directory, "config.ini"), output.ToString());
            Assert.Contains("Display Size is 1280 x 1024", output.ToString());
            Assert.Contains("VID: 10C4", output.ToString());
            // The hex ids 10c4 and ea60 are printed in decimal as 4292 and 60000, and trailing
            // newlines are dropped from the product name.
            Assert.Contains("Device Name: USB to UART, Product ID: 60000, Vendor ID: 4292", output.ToString());
        }
    }
}
