using System;
using System.Diagnostics;
using QuasaTec.Misc;
using QuasaTec.Properties;
// ReSharper disable UnusedMember.Global

namespace QuasaTec.Keyboard.Native
{
    /// <summary>
    /// Static helpers that start, query and raise the on-screen keyboard on Linux and macOS by
    /// launching external command-line tools. Each method falls back to a default keyboard name
    /// when the given one is not recognized.
    /// </summary>
    public class VirtualKeyboardNativeX : IVirtualKeyboardNative
    {
        public static bool Debug { get; set; }

        public const string LinuxKeyboardProcessNameOnBoard = "onboard";
        public const string LinuxKeyboardProcessNameMatchbox = "matchbox-keyboard";
        public const string LinuxKeyboardProcessNameFlorence = "florence";

        public const string MacOsKeyboardProcessNameVirtualKeyboard = "VirtualKeyboard";
        public const string MacOsKeyboardProcessNameOsk = "osk";
        public const string MacOsKeyboardProcessNameKeyboardViewer = "KeyboardViewer";

        public static Process ProcessVirtualKeyboard { get; set; }

        /// <summary>
        /// Try to open the OS Virtual keyboard by looking for the proper virtual keyboard process name given by the OS
        /// </summary>
        public static void OpenVirtualKeyboard()
        {
            OpenVirtualKeyboard(string.Empty, string.Empty);
        }

        /// <summary>
        /// Only matchbox, florence, VirtualKeyboard and osk get their own command. Any other name,
        /// including onboard, KeyboardViewer and null, falls to the platform default chosen in the
        /// two-argument overload.
        /// </summary>
        public static void OpenVirtualKeyboard(string virtualKeyboardProcessName)
        {
            switch (virtualKeyboardProcessName)
            {
                case LinuxKeyboardProcessNameMatchbox:
                case LinuxKeyboardProcessNameFlorence:
                    // The name is wrapped in single quotes, so it must not itself contain a single
                    // quote.
                    OpenVirtualKeyboard("gnome-terminal", "-e '" + virtualKeyboardProcessName + "'");
                    break;
                case MacOsKeyboardProcessNameVirtualKeyboard:
                case MacOsKeyboardProcessNameOsk:
                    OpenVirtualKeyboard("open", "-a '" + virtualKeyboardProcessName + "'");
                    break;
                default:
                    OpenVirtualKeyboard();
                    break;
            }
        }

        public static void OpenVirtualKeyboard(string filename, string arguments)
        {
            try
            {
                // One Process object is kept and reused; each call overwrites its StartInfo before
                // starting it again.
                if (ProcessVirtualKeyboard == null)
                {
                    ProcessVirtualKeyboard = new Process();
                }

                // Both parts must be non-empty to be used. If either is missing, the platform
                // default replaces both.
                if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(arguments))
                {
                    ProcessVirtualKeyboard.StartInfo.FileName = filename;
                    ProcessVirtualKeyboard.StartInfo.Arguments = arguments;
                }
                else if (Helpers.IsMacOs())
                {
                    ProcessVirtualKeyboard.StartInfo.FileName = "open";
                    ProcessVirtualKeyboard.StartInfo.Arguments = "-a 'Keyboard Viewer'";
                }
                else if (Helpers.IsLinuxDistro())
                {
                    ProcessVirtualKeyboard.StartInfo.FileName = "gnome-terminal";
                    ProcessVirtualKeyboard.StartInfo.Arguments = "-e 'onboard'";
                }
                else
                {
                    throw new PlatformNotSupportedException("Virtual keyboard not supported on this platform.");
                }

                ProcessVirtualKeyboard.Start();
            }
            catch (Exception e)
            {
                // Every failure, including the unsupported-platform exception thrown above, is
                // swallowed here and only printed when Debug is set, so callers get no signal that
                // nothing started.
                if (Debug)
                {
                    Console.WriteLine(Resources.VirtualKeyboardNative_OpenVirtualKeyboard_Error_opening_virtual_keyboard__ + e.Message);
                }
            }
        }

        /// <summary>
        /// Check if the Virtual Keyboard process is minimized in the OS
        /// </summary>
        /// <returns>boolean if the Virtual Keyboard process is minimized</returns>
        public static bool IsKeyboardMinimized(string virtualKeyboardProcessName = null)
        {
            if (Helpers.IsLinuxDistro())
            {
                if (string.IsNullOrEmpty(virtualKeyboardProcessName))
                {
                    virtualKeyboardProcessName = LinuxKeyboardProcessNameOnBoard;
                }

                // No process at all gives false, and X is not asked.
                if (!IsVirtualKeyboardActive(virtualKeyboardProcessName)) return false;
                // Mono gives every process a zero MainWindowHandle and names a script keyboard
                // after its interpreter (onboard runs as "python3.11"), so X is asked instead: a
                // minimized window is unmapped, and xdotool --onlyvisible lists mapped ones only.
                using var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --class " + virtualKeyboardProcessName) { RedirectStandardOutput = true, UseShellExecute = false });
                var windows = xdotool?.StandardOutput.ReadToEnd();
                xdotool?.WaitForExit();
                // True only when the running keyboard shows no window.
                return string.IsNullOrWhiteSpace(windows);
            }
            if (Helpers.IsMacOs())
            {
                // To determine whether KeyboardViewer is minimized, you use its value of AXMinimized attribute.
                // Indeed there is two attributes for knowing the visibility of KeyboardViewer: AXMinimized and AXHidden.
                // But you cannot set AXHidden attribute to true, else the KeyboardViewer will be not more accessible and you will need to kill the process to restart it.
                // In fact, you can only modify its value of AXMinimized attribute.
                // AXHidden attribute is used when you close the window ("red button") and AXMinimized when you set the window in the dock ("yellow button").
                // However, you cannot set the window in the dock with a command. But you can script it.
                if (string.IsNullOrEmpty(virtualKeyboardProcessName))
                {
                    virtualKeyboardProcessName = MacOsKeyboardProcessNameKeyboardViewer;
                }
                // Quotes and backslashes are removed because the name goes inside a double-quoted
                // AppleScript string that is itself inside a single-quoted argument.
                virtualKeyboardProcessName = virtualKeyboardProcessName.Replace("'", string.Empty).Replace("\"", string.Empty).Replace("\\", string.Empty);

                using var osascript = new Process { StartInfo = { FileName = "osascript", Arguments = $"-e 'tell application \"System Events\" to tell process \"{virtualKeyboardProcessName}\"' -e 'get value of attribute \"AXMinimized\" of window 1' -e 'end tell'", RedirectStandardOutput = true, UseShellExecute = false } };
                osascript.Start();
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while this thread waits for it to exit.
                var result = osascript.StandardOutput.ReadToEnd();
                osascript.WaitForExit();
                // osascript prints the boolean followed by a newline, hence the Trim. Any error or
                // other text counts as not minimized.
                return result.Trim() == "true";
            }

            // Platforms other than Linux and macOS are never reported as minimized.
            return false;
        }

        /// <summary>
        /// Close the Virtual Keyboard process
        /// </summary>
        public static void CloseVirtualKeyboard(string virtualKeyboardProcessName = null)
        {
            // The launcher kept in ProcessVirtualKeyboard (gnome-terminal, open) returns at once, so
            // the keyboard program is ended by name, the way IsVirtualKeyboardActive finds it.
            if (string.IsNullOrEmpty(virtualKeyboardProcessName))
                virtualKeyboardProcessName = Helpers.IsMacOs() ? MacOsKeyboardProcessNameKeyboardViewer : LinuxKeyboardProcessNameOnBoard;
            if (Helpers.IsUnix())
            {
                using var pkill = Process.Start(new ProcessStartInfo("pkill", "-f " + virtualKeyboardProcessName) { UseShellExecute = false });
                pkill?.WaitForExit();
            }
            // Close only releases this Process object's resources, and the property stays
            // non-null for the next open.
            ProcessVirtualKeyboard?.Close();
        }

        /// <summary>
        /// Bring the keyboard to the foreground.
        /// </summary>
        public static void BringKeyboardToFront(string virtualKeyboardProcessName = null)
        {
            if (Helpers.IsLinuxDistro())
            {
                // Any name other than florence or matchbox, null included, falls back to onboard.
                if (virtualKeyboardProcessName != LinuxKeyboardProcessNameFlorence && virtualKeyboardProcessName != LinuxKeyboardProcessNameMatchbox)
                {
                    virtualKeyboardProcessName = LinuxKeyboardProcessNameOnBoard;
                }
                // --name matches window titles, while RestoreVirtualKeyboard matches window
                // classes, so the two can find different windows.
                Process.Start("xdotool", "search --name \"" + virtualKeyboardProcessName + "\" windowactivate");
            }

            if (Helpers.IsMacOs())
            {
                if (virtualKeyboardProcessName != MacOsKeyboardProcessNameVirtualKeyboard && virtualKeyboardProcessName != MacOsKeyboardProcessNameOsk)
                {
                    // The macOS default here is the application name with a space, unlike the
                    // process name KeyboardViewer used by the checks.
                    virtualKeyboardProcessName = "Keyboard Viewer";
                }
                Process.Start("osascript", "-e 'tell application \"" + virtualKeyboardProcessName + "\" to activate'");
            }
        }

        /// <summary>
        /// Is the Virtual Keyboard process visible
        /// Work also if the Keyboard is just minimized
        /// </summary>
        public static bool IsVirtualKeyboardActive(string virtualKeyboardProcessName = null)
        {
            // Only a null or empty name is replaced. Any other name, known or not, is passed to
            // pgrep unchanged.
            if (Helpers.IsLinuxDistro() && string.IsNullOrEmpty(virtualKeyboardProcessName))
            {
                virtualKeyboardProcessName = LinuxKeyboardProcessNameOnBoard;
            }

            if (Helpers.IsMacOs() && string.IsNullOrEmpty(virtualKeyboardProcessName))
            {
                // macOS default keyboard is used
                virtualKeyboardProcessName = MacOsKeyboardProcessNameKeyboardViewer;
            }

            var results = string.Empty;
            if (!string.IsNullOrEmpty(virtualKeyboardProcessName))
            {
                // pgrep -f treats the name as a pattern over whole command lines, since process
                // names are cut to 15 characters and "matchbox-keyboard" would never match them. It
                // prints one PID per match, so a partial name also counts as active.
                var startInfo = new ProcessStartInfo("pgrep", "-f " + virtualKeyboardProcessName) { RedirectStandardOutput = true, UseShellExecute = false };
                using var process = Process.Start(startInfo);
                results = process?.StandardOutput.ReadToEnd();
                process?.WaitForExit();
            }

            // Any non-blank output means at least one matching process. An empty name on another
            // platform skips pgrep and returns false.
            return !string.IsNullOrWhiteSpace(results);
        }

        /// <summary>
        /// Show the Virtual Keyboard process by activating it on the OS
        /// </summary>
        public static void RestoreVirtualKeyboard(string virtualKeyboardProcessName = null)
        {
            if (Helpers.IsLinuxDistro())
            {
                if (virtualKeyboardProcessName != LinuxKeyboardProcessNameFlorence && virtualKeyboardProcessName != LinuxKeyboardProcessNameMatchbox)
                {
                    virtualKeyboardProcessName = LinuxKeyboardProcessNameOnBoard;
                }
                Process.Start("xdotool", "search --class '" + virtualKeyboardProcessName + "' windowactivate");
            }

            if (Helpers.IsMacOs())
            {
                if (virtualKeyboardProcessName != MacOsKeyboardProcessNameVirtualKeyboard && virtualKeyboardProcessName != MacOsKeyboardProcessNameOsk)
                {
                    virtualKeyboardProcessName = "Keyboard Viewer";
                }
                Process.Start("osascript", "-e 'tell application \"" + virtualKeyboardProcessName + "\" to activate'");
            }
        }
    }
}
