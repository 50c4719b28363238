using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using QuasaTec.Cursor;
using QuasaTec.IO;
using QuasaTec.Keyboard.Native;
using QuasaTec.Misc;
using QuasaTec.Properties;
using QuasaTec.Service;
using QuasaTec.Xaml;

namespace QuasaTec.Mouse
{
    /// <summary>
    /// The tray program: runs the service with config.ini applied and watched, and answers the
    /// service's keyboard, calibration and on/off events.
    /// </summary>
    public class GalsaroApplicationContext : ApplicationContext
    {
        public GalsaroBackgroundService Service { get; }
        public GalsaroIniFileManager IniFileManager { get; }
        public NotifyIcon NotifyIcon { get; }

        public GalsaroApplicationContext()
        {
            Service = GalsaroBackgroundService.GetInstance();
            IniFileManager = new GalsaroIniFileManager(Service);
            Service.OnKeyboardInvokeEventHandler += OnKeyboardInvoke;
            Service.OnCenterCursorChangeEventHandler += OnCenterCursorChange;
            Service.OnEnableOperationChangeEventHandler += OnEnableOperationChange;
            NotifyIcon = new NotifyIcon
            {
                Text = Resources.AppName,
                ContextMenuStrip = new GalsaroContextMenuStrip((sender, e) => ShowSettings(), (sender, e) => Quit())
            };
            OnEnableOperationChange(Service.IsOperationEnable);
            NotifyIcon.Visible = true;
            Service.Run();
        }

        /// <summary>
        /// Opens the keyboard that config.ini names.
        /// </summary>
        public void OnKeyboardInvoke(UserInputPointer.POINT point)
        {
            string keyboard = GalsaroIniFileManager.GetIniValue(GalsaroIniFileManager.KEY_SETTING_KEYBOARD, "osk");
            if (Helpers.IsWindows())
                VirtualKeyboardNative.OpenVirtualKeyboard(keyboard == "tabtip" ? VirtualKeyboardNative.KeyboardTabTip : VirtualKeyboardNative.KeyboardOsk);
            else
                VirtualKeyboardNativeX.OpenVirtualKeyboard(keyboard);
        }

        public void OnCenterCursorChange(double pitch, double roll)
        {
            IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_CENTER_X, pitch + "");
            IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_CENTER_Y, roll + "");
        }

        public void OnEnableOperationChange(bool isOperationEnable)
        {
            NotifyIcon.Icon = Icon.FromHandle((isOperationEnable ? Resources.draderix : Resources.draderix_light).GetHicon());
        }

        /// <summary>
        /// Shows the settings control in a window; its fields start from the service, and its
        /// handlers set the service and write config.ini. WPF is touched only here.
        /// </summary>
        public void ShowSettings()
        {
            var galsaro = new Galsaro();
            galsaro.SensitivityX.Value = Service.PitchMax;
            galsaro.SensitivityY.Value = Service.RollMax;
            galsaro.InvertX.IsChecked = Service.InvertX;
            galsaro.InvertY.IsChecked = Service.InvertY;
            galsaro.GalsaroToggleSwitch.IsChecked = Service.IsOperationEnable;
            galsaro.AuxiliaryDurationNumericUpDown.Value = Service.DurationSwitch;
            galsaro.KeyboardMode.SelectedValuePath = "Key";
            galsaro.KeyboardMode.SelectedValue = GalsaroIniFileManager.GetIniValue(GalsaroIniFileManager.KEY_SETTING_KEYBOARD, "osk");

            galsaro.SensitivityXChangedEventHandler = sensitivity =>
            {
                Service.PitchMin = -sensitivity;
                Service.PitchMax = sensitivity;
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_PITCH_MIN, -sensitivity + "");
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_PITCH_MAX, sensitivity + "");
            };
            galsaro.SensitivityYChangedEventHandler = sensitivity =>
            {
                Service.RollMin = -sensitivity;
                Service.RollMax = sensitivity;
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_ROLL_MIN, -sensitivity + "");
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_ROLL_MAX, sensitivity + "");
            };
            galsaro.DirectionXChangedEventHandler = isInverted =>
            {
                Service.InvertX = isInverted;
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_INVERT_X, isInverted + "");
            };
            galsaro.DirectionYChangedEventHandler = isInverted =>
            {
                Service.InvertY = isInverted;
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_INVERT_Y, isInverted + "");
            };
            galsaro.SwitchOnOffChangedEventHandler = isOn =>
            {
                Service.IsOperationEnable = isOn;
                OnEnableOperationChange(isOn);
            };
            galsaro.AuxiliaryModeDurationValueChangedEventHandler = duration =>
            {
                Service.DurationSwitch = duration;
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_BUTTON_DURATION_LOCK, duration + "");
            };
            galsaro.KeyboardModeSelectionChangedEventHandler = keyboard =>
                IniFileManager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_KEYBOARD, keyboard);

            new Window { Title = Resources.AppName, Content = galsaro, SizeToContent = SizeToContent.WidthAndHeight }.ShowDialog();
        }

        public void Quit()
        {
            Service.Close();
            NotifyIcon.Visible = false;
            ExitThread();
        }
    }
}
