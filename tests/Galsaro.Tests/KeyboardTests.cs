/*
 * Runs the Linux on-screen keyboards as real processes. It opens them by name, sees them running,
 * checks the fallback command, and tracks minimizing and closing through the keyboard's windows.
 */
using System;
using System.Diagnostics;
using QuasaTec.Keyboard.Native;
using Xunit;
using static QuasaTec.Tests.TestSupport;

namespace QuasaTec.Tests
{
    public class KeyboardTests : IDisposable
    {
        /// <summary>
        /// Kills every process whose command line contains either keyboard name and waits for each
        /// kill to finish. It runs before and after each test, so every test starts with no
        /// keyboard open.
        /// </summary>
        public static void CloseKeyboards()
        {
            foreach (string keyboard in new[] { "matchbox-keyboard", "onboard" })
                Process.Start("pkill", "-f " + keyboard).WaitForExit();
        }

        public KeyboardTests() => CloseKeyboards();

        public void Dispose() => CloseKeyboards();

        [Fact]
        public void OpensTheNamedKeyboardAndSeesItActive()
        {
            // Precondition: the constructor has closed every keyboard.
            Assert.False(VirtualKeyboardNativeX.IsVirtualKeyboardActive(VirtualKeyboardNativeX.LinuxKeyboardProcessNameMatchbox));

            VirtualKeyboardNativeX.OpenVirtualKeyboard(VirtualKeyboardNativeX.LinuxKeyboardProcessNameMatchbox);

            Assert.True(WaitFor(() => VirtualKeyboardNativeX.IsVirtualKeyboardActive(VirtualKeyboardNativeX.LinuxKeyboardProcessNameMatchbox), 30000));
        }

        [Fact]
        public void OtherNamesOpenTheDefaultKeyboard()
        {
            // A name the code does not know falls back to onboard, started inside gnome-terminal.
            VirtualKeyboardNativeX.OpenVirtualKeyboard("osk-unknown");

            Assert.Equal(("gnome-terminal", "-e 'onboard'"),
                (VirtualKeyboardNativeX.ProcessVirtualKeyboard.StartInfo.FileName, VirtualKeyboardNativeX.ProcessVirtualKeyboard.StartInfo.Arguments));
            Assert.True(WaitFor(() => VirtualKeyboardNativeX.IsVirtualKeyboardActive(), 30000));

            // Shown, then unmapped as a minimized window is, then closed.
            Assert.True(WaitFor(() => !VirtualKeyboardNativeX.IsKeyboardMinimized(), 30000));
            // Unmaps every window of class onboard and waits for xdotool to finish, so the check
            // below needs no polling.
            Process.Start("xdotool", "search --class onboard windowunmap %@").WaitForExit();
            Assert.True(VirtualKeyboardNativeX.IsKeyboardMinimized());
            VirtualKeyboardNativeX.CloseVirtualKeyboard();
            Assert.True(WaitFor(() => !VirtualKeyboardNativeX.IsVirtualKeyboardActive()));
        }
    }
}
