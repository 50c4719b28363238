/*
 * Code-behind for a WPF control that edits a set of input settings: horizontal and vertical
 * sensitivity, axis inversion, an on/off switch, an auxiliary mode with a duration, and an
 * on-screen keyboard choice. The constructor builds the XAML tree, fills the range labels, picks a
 * keyboard option table by operating system, binds both combo boxes, seeds the sensitivities with
 * the fail-safe values and attaches hover and right-click behaviours. Event handlers turn control
 * changes into calls on host-assigned callback properties, passing plain values or dictionary keys
 * rather than controls. Each sensitivity has a slider and a spinner that mirror each other, so a
 * change on either side updates the other and the shared value label.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using QuasaTec.Mouse;
using QuasaTec.Misc;
using QuasaTec.Xaml.Control;
using QuasaTec.Service.Device;
using QuasaTec.Xaml.Control.ToggleSwitch;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;
using static QuasaTec.Xaml.Control.ControlHelper;

namespace QuasaTec.Xaml
{
    /// <summary>
    /// Interaction logic for Galsaro.xaml
    /// </summary>
    public partial class Galsaro
    {
        /// <summary>
        /// Callback shape used by the right-click reset helpers: it receives the value before the
        /// reset and the value after it, so callers can pass only the new one on to the host.
        /// </summary>
        public delegate void GalsaroRoutedPropertyChangedEventArgs<T>(T oldValue, T newValue);

        /// <summary>
        /// Default sensitivity used to seed the slider and spinner, as the right-click reset target
        /// and as the fallback when a spinner is cleared. Property initializers run before the
        /// constructor body, so the constructor always sees 60.0; a value set later in an object
        /// initializer changes only the null fallbacks read at event time, not the initial values
        /// or the reset targets captured during construction.
        /// </summary>
        public double FailSafeX { get; set; } = 60.0;
        public double FailSafeY { get; set; } = 60.0;
        /// <summary>
        /// Host callbacks, one per setting. Each is invoked with the null-conditional operator, so
        /// an unassigned callback silently drops the notification, and assigning a property
        /// replaces any callback set before.
        /// </summary>
        public SensitivityXChangedEventHandler SensitivityXChangedEventHandler { get; set; }
        public SensitivityYChangedEventHandler SensitivityYChangedEventHandler { get; set; }
        public DirectionXChangedEventHandler DirectionXChangedEventHandler { get; set; }
        public DirectionYChangedEventHandler DirectionYChangedEventHandler { get; set; }
        public SwitchOnOffChangedEventHandler SwitchOnOffChangedEventHandler { get; set; }
        public AuxiliaryModeSelectionChangedEventHandler AuxiliaryModeSelectionChangedEventHandler { get; set; }
        public AuxiliaryModeDurationValueChangedEventHandler AuxiliaryModeDurationValueChangedEventHandler { get; set; }
        public KeyboardModeSelectionChangedEventHandler KeyboardModeSelectionChangedEventHandler { get; set; }
        /// <summary>
        /// Static, so it switches console tracing on or off for every instance at once.
        /// </summary>
        public static bool Debug { get; set; } = false;

        /// <summary>
        /// These option tables are static and edited in place, so removals and additions are shared
        /// by every instance for the life of the process. ExtendUniversalDefaultGalsaro checks keys
        /// first, so a second construction does not throw on Add.
        /// </summary>
        private static Dictionary<string, string> _keyboardOptionWindows = new Dictionary<string, string>()
        {
            {"osk", "On-Screen Keyboard (OSK)" },
            {"tabtip", "Tab Tip" }
        };

        /// <summary>
        /// Linux helper names offered as keyboard choices; the constructor appends the two built-in
        /// entries to this table.
        /// </summary>
        private static Dictionary<string, string> _keyboardOptionLinux = new Dictionary<string, string>()
        {
            {"matchbox-keyboard", "Matchbox" },
            {"florence", "Florence" },
            {"onboard", "On Board" }
        };

        /// <summary>
        /// macOS keyboard choices, extended the same way as the other two tables.
        /// </summary>
        private static Dictionary<string, string> _keyboardOptionMacOs = new Dictionary<string, string>()
        {
            {"osk", "On-Screen Keyboard (OSK)" },
            {"KeyboardViewer", "Keyboard Viewer" },
            {"VirtualKeyboard", "Virtual Keyboard" }
        };

        /// <summary>
        /// Public and static, so any change to it affects every instance. The integer key, not the
        /// text, is what the host receives when an entry is picked.
        /// </summary>
        public static Dictionary<int, string> AuxiliaryModeOption = new Dictionary<int, string>()
        {
            {0, "Hold Left Click" },
            {1, "Change Left-Right Click to Scroll Left-Right" },
            {2, "Reset Reference and Centered Cursor" },
            {3, "Switch Lock On-Off (Active-Inactive)" }
        };

        public Galsaro()
        {
            // Must come first, since every later step reads or writes named elements that this
            // call creates.
            InitializeComponent();
            // Fills the min, max and current labels from the slider values declared in XAML,
            // before the fail-safe values are applied below.
            Sync();

            // Only the first matching platform is used. If none matches, KeyboardMode gets no
            // items but still receives the item template.
            if (Helpers.IsWindows(true))
            {
                ExtendUniversalDefaultGalsaro(_keyboardOptionWindows);
                // The tabtip entry is dropped when the executable at this path is absent. Because
                // the table is static and only the built-in entries are ever re-added, the entry
                // stays gone for later instances in the same process.
                if (!Helpers.IsFileExists(@"C:\PROGRA~1\COMMON~1\MICROS~1\ink\tabtip.exe"))
                {
                    _keyboardOptionWindows.Remove("tabtip");
                }

                KeyboardMode.ItemsSource = _keyboardOptionWindows;
            } else if (Helpers.IsLinuxDistro(true))
            {
                ExtendUniversalDefaultGalsaro(_keyboardOptionLinux);
                KeyboardMode.ItemsSource =  _keyboardOptionLinux;
            }else if (Helpers.IsMacOs(true))
            {
                ExtendUniversalDefaultGalsaro(_keyboardOptionMacOs);
                KeyboardMode.ItemsSource =  _keyboardOptionMacOs;
            }

            // Bound to the shared static table, so all instances list the same modes.
            AuxiliaryMode.ItemsSource = AuxiliaryModeOption;

            // Both combo boxes hold KeyValuePair items, and this template shows only the text part
            // while SelectedItem stays the whole pair.
            ApplyComboBoxTemplate(KeyboardMode);
            ApplyComboBoxTemplate(AuxiliaryMode);

            // Any change here raises sensitivity_ValueChanged, which also updates the label and
            // the spinner. No caller outside can have assigned the handler properties yet, so
            // nothing reaches the host at this point.
            SensitivityX.Value = FailSafeX;
            SensitivityY.Value = FailSafeY;

            // DefaultValue is also what the generic right-click helper would fall back to if it
            // were given no default.
            SensitivityHorizontalNumericUpDown.DefaultValue = FailSafeX;
            SensitivityVerticalNumericUpDown.DefaultValue = FailSafeY;
            ApplyDoubleUpDownMouseHoverBehaviourTemplate(SensitivityHorizontalNumericUpDown);
            ApplyDoubleUpDownMouseHoverBehaviourTemplate(SensitivityVerticalNumericUpDown);

            // Right-click on a control resets it to the fail-safe value and reports the new value
            // to the host; the old value is ignored. The default is captured now, so changing
            // FailSafeX later does not move the reset target.
            ApplyControlMouseRightButtonUpBehaviourTemplate
                (SensitivityX, FailSafeX, delegate (double value, double newValue) { SensitivityXChangedEventHandler?.Invoke(newValue); });

            ApplyControlMouseRightButtonUpBehaviourTemplate
                (SensitivityY, FailSafeY, delegate (double value, double newValue) { SensitivityYChangedEventHandler?.Invoke(newValue); });

            // For the spinners the reset value is nullable, so a null still reports the current
            // fail-safe value.
            ApplyControlMouseRightButtonUpBehaviourTemplate
                (SensitivityHorizontalNumericUpDown, FailSafeX, delegate (double? value, double? newValue) { SensitivityXChangedEventHandler?.Invoke(newValue ?? FailSafeX); });

            ApplyControlMouseRightButtonUpBehaviourTemplate
                (SensitivityVerticalNumericUpDown, FailSafeY, delegate (double? value, double? newValue) { SensitivityYChangedEventHandler?.Invoke(newValue ?? FailSafeY); });
        }

        #region event
        /// <summary>
        /// Shared ValueChanged handler for both sliders, told apart by their XAML names. Setting
        /// the spinner raises the spinner's own ValueChanged, which writes the same value back to
        /// the slider; since that value is unchanged, the round trip stops there.
        /// </summary>
        private void sensitivity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!(sender is Slider slider)) return;
            switch (slider.Name)
            {
                case "SensitivityX":
                    SensitivityXChangedEventHandler?.Invoke(slider.Value);
                    LabelHorizontalSensitivityValue.Content = slider.Value.ToString("0.0");
                    SensitivityHorizontalNumericUpDown.Value = slider.Value;
                    break;
                case "SensitivityY":
                    SensitivityYChangedEventHandler?.Invoke(slider.Value);
                    LabelVerticalSensitivityValue.Content = slider.Value.ToString("0.0");
                    SensitivityVerticalNumericUpDown.Value = slider.Value;
                    break;
            }
        }

        /// <summary>
        /// Shared handler for both spinners. A cleared spinner (null Value) reports the fail-safe
        /// value to the host and pushes it into the slider, but sets the label content to null
        /// instead of formatting it.
        /// </summary>
        private void sensitivitySpinner_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!(sender is DoubleUpDown spinner)) return;
            switch (spinner.Name)
            {
                case "SensitivityHorizontalNumericUpDown":
                    SensitivityXChangedEventHandler?.Invoke(spinner.Value ?? FailSafeX);
                    LabelHorizontalSensitivityValue.Content = spinner.Value?.ToString("0.0");
                    // Guards the case where this runs before the slider field has been assigned.
                    if (SensitivityX != null)
                    {
                        SensitivityX.Value = spinner.Value ?? FailSafeX;
                    }

                    break;
                case "SensitivityVerticalNumericUpDown":
                    SensitivityYChangedEventHandler?.Invoke(spinner.Value ?? FailSafeY);
                    LabelVerticalSensitivityValue.Content = spinner.Value?.ToString("0.0");
                    if (SensitivityY != null)
                    {
                        SensitivityY.Value = spinner.Value ?? FailSafeY;
                    }

                    break;
            }
        }

        /// <summary>
        /// An indeterminate checkbox (IsChecked null) is reported as not inverted.
        /// </summary>
        private void invertDirection_StateChanged(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkBox)) return;
            switch (checkBox.Name)
            {
                case "InvertX":
                    DirectionXChangedEventHandler?.Invoke(checkBox.IsChecked ?? false);
                    break;
                case "InvertY":
                    DirectionYChangedEventHandler?.Invoke(checkBox.IsChecked ?? false);
                    break;
            }
        }

        private void enable_SwitchCheckChange(object sender, RoutedEventArgs e)
        {
            // Trace only; it runs before the type check, so it also logs when the sender is not a
            // ToggleSwitch.
            if (Debug) Console.WriteLine((sender as ToggleSwitch) != null ? "GalsaroUserControl toggle enable button setted" + ((sender as ToggleSwitch).IsChecked.GetValueOrDefault() ? " and checked" : " ") : "GalsaroUserControl toggle enable button not found");
            if (!(sender is ToggleSwitch toggleSwitch)) return;
            // A null IsChecked is reported as off.
            SwitchOnOffChangedEventHandler?.Invoke(toggleSwitch.IsChecked.GetValueOrDefault());
        }

        private void auxiliaryMode_SelectionChange(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox comboBox)) return;
            // When the selection is cleared, SelectedItem is null, the pattern does not match, and
            // the host is not called.
            if (!(comboBox.SelectedItem is KeyValuePair<int, string> selectedItem)) return;
            AuxiliaryModeSelectionChangedEventHandler?.Invoke(selectedItem.Key);
        }

        private void auxiliaryDuration_ValueChange(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!(sender is IntegerUpDown spinner)) return;
            // The integer spinner value is converted to a nullable byte. When it is null, the new
            // value from the event is parsed instead, with 0 as the argument passed to the parser.
            AuxiliaryModeDurationValueChangedEventHandler?.Invoke((byte?)spinner.Value ?? Helpers.ParseToByte(e.NewValue, 0));
        }

        private void keyboardMode_SelectionChange(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ComboBox comboBox)) return;
            // SelectedItem is a KeyValuePair<string, string>; the host receives its key, e.g. "osk",
            // the name the keyboard calls know.
            KeyboardModeSelectionChangedEventHandler?.Invoke(((KeyValuePair<string, string>)comboBox.SelectedItem).Key);
        }

        /// <summary>
        /// The repeat buttons carry the control they step as their DataContext; the first type that
        /// matches is used. A step that would pass Maximum is dropped rather than clamped: a double
        /// at 9.95 with Increment 0.1 and Maximum 10 would reach 10.05 and so stays at 9.95.
        /// </summary>
        private void IncreaseButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RepeatButton repeatButton)
            {
                IntegerUpDown integerUpDown;
                DoubleUpDown doubleUpDown;
                Slider slider;
                if ((integerUpDown = repeatButton.DataContext as IntegerUpDown) != null)
                {
                    // A null Value counts as 0 and a null Increment as 1. If Maximum is null, the
                    // lifted comparison below is false and the value is not changed.
                    int numericValue = (integerUpDown.Value ?? 0) + (integerUpDown.Increment ?? 1);
                    if (numericValue <= integerUpDown.Maximum)
                    {
                        integerUpDown.Value = numericValue;
                    }

                    if (Debug) Console.WriteLine($"Integer up down {integerUpDown.Name} increased value to {integerUpDown.Value}");
                } else if ((doubleUpDown = repeatButton.DataContext as DoubleUpDown) != null)
                {
                    double numericValue = (doubleUpDown.Value ?? 0.0) + (doubleUpDown.Increment ?? 0.1);
                    if (numericValue <= doubleUpDown.Maximum)
                    {
                        doubleUpDown.Value = numericValue;
                    }

                    if (Debug) Console.WriteLine($"Integer up down {doubleUpDown.Name} increased value to {doubleUpDown.Value}");
                } else if ((slider = repeatButton.DataContext as Slider) != null)
                {
                    // Sliders step by TickFrequency, so with a tick frequency of 0 the button has
                    // no effect.
                    double numericValue = slider.Value + slider.TickFrequency;
                    if (numericValue <= slider.Maximum)
                    {
                        slider.Value = numericValue;
                    }

                    if (Debug) Console.WriteLine($"Integer up down {slider.Name} increased value to {slider.Value}");
                }
            }
        }

        /// <summary>
        /// Mirror of IncreaseButton_Click: it subtracts the increment and drops any step that would
        /// go below Minimum, with the same null rules for Value and Minimum.
        /// </summary>
        private void DecreaseButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RepeatButton repeatButton)
            {
                IntegerUpDown integerUpDown;
                DoubleUpDown doubleUpDown;
                Slider slider;
                if ((integerUpDown = repeatButton.DataContext as IntegerUpDown) != null)
                {
                    int numericValue = (integerUpDown.Value ?? 0) - (integerUpDown.Increment ?? 1);
                    if (numericValue >= integerUpDown.Minimum)
                    {
                        integerUpDown.Value = numericValue;
                    }
                    if (Debug) Console.WriteLine($"Integer up down {integerUpDown.Name} decreased value to {integerUpDown.Value}");
                } else if ((doubleUpDown = repeatButton.DataContext as DoubleUpDown) != null)
                {
                    // Unlike the increase path, a null Increment here falls back to 1.0.
                    double numericValue = (doubleUpDown.Value ?? 0.0) - (doubleUpDown.Increment ?? 1.0);
                    if (numericValue >= doubleUpDown.Minimum)
                    {
                        doubleUpDown.Value = numericValue;
                    }

                    if (Debug) Console.WriteLine($"Integer up down {doubleUpDown.Name} decreased value to {doubleUpDown.Value}");
                } else if ((slider = repeatButton.DataContext as Slider) != null)
                {
                    double numericValue = slider.Value - slider.TickFrequency;
                    if (numericValue >= slider.Minimum)
                    {
                        slider.Value = numericValue;
                    }

                    if (Debug) Console.WriteLine($"Integer up down {slider.Name} increased value to {slider.Value}");
                }
            }
        }
        #endregion

        #region private method
        /// <summary>
        /// Limits are shown with no decimals and the current value with one, so a value of 60 reads
        /// "60.0".
        /// </summary>
        void Sync()
        {
            LabelHorizontalSensitivityMinValue.Content = SensitivityX.Minimum.ToString("0");
            LabelHorizontalSensitivityMaxValue.Content = SensitivityX.Maximum.ToString("0");
            LabelHorizontalSensitivityValue.Content = SensitivityX.Value.ToString("0.0");
            LabelVerticalSensitivityMinValue.Content = SensitivityY.Minimum.ToString("0");
            LabelVerticalSensitivityMaxValue.Content = SensitivityY.Maximum.ToString("0");
            LabelVerticalSensitivityValue.Content = SensitivityY.Value.ToString("0.0");
        }

        /// <summary>
        /// Adds the two built-in keyboards to a platform table. It checks each key before adding,
        /// so calling it again on the same static table is a no-op.
        /// </summary>
        static void ExtendUniversalDefaultGalsaro(Dictionary<string, string> dict)
        {
            if (!dict.ContainsKey("Galsaro"))
            {
                dict.Add("Galsaro", "Galsaro Keyboard");
            }

            if (!dict.ContainsKey("GalsaroRadian"))
            {
                dict.Add("GalsaroRadian", "Galsaro Radian Keyboard");
            }
        }

        /// <summary>
        /// Builds the item template in code: a horizontal StackPanel with one TextBlock bound to
        /// the item's Value property, which is the display text of each KeyValuePair.
        /// </summary>
        static void ApplyComboBoxTemplate(ComboBox comboBox)
        {
            DataTemplate dataTemplate = new DataTemplate();
            FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            stackPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
            textBlockFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Value"));
            stackPanelFactory.AppendChild(textBlockFactory);
            dataTemplate.VisualTree = stackPanelFactory;
            comboBox.ItemTemplate = dataTemplate;
        }

        /// <summary>
        /// Looks up the spinner's template parts at call time, so the template must already be
        /// applied. It throws if either button is missing, hides both, and shows them only while
        /// the mouse is over the control.
        /// </summary>
        static void ApplyCommonNumericUpDownMouseHoverBehaviourTemplate<T>(CommonNumericUpDown<T> numericUpDown) where T : struct, IFormattable, IComparable<T>
        {
            RepeatButton increaseButton = GetRepeatButtonByName(numericUpDown, "PART_IncreaseButton");
            RepeatButton decreaseButton = GetRepeatButtonByName(numericUpDown, "PART_DecreaseButton");
            if ((increaseButton == null) || (decreaseButton == null)) throw new Exception("increaseButton nor both decreaseButton are empty");

            decreaseButton.Visibility = increaseButton.Visibility = Visibility.Hidden;

            numericUpDown.MouseEnter += new MouseEventHandler(delegate(object sender, MouseEventArgs args)
            {
                decreaseButton.Visibility = increaseButton.Visibility = Visibility.Visible;
            });

            numericUpDown.MouseLeave += new MouseEventHandler(delegate (object sender, MouseEventArgs args)
            {
                increaseButton.Visibility = decreaseButton.Visibility = Visibility.Hidden;
            });
        }

        /// <summary>
        /// Same hover behaviour as the generic helper, but the lookup waits for Loaded, when the
        /// spinner's template parts exist. A missing part throws from inside the Loaded handler.
        /// </summary>
        static void ApplyDoubleUpDownMouseHoverBehaviourTemplate(DoubleUpDown numericUpDown)
        {
            numericUpDown.Loaded += new RoutedEventHandler(delegate (object senderParent, RoutedEventArgs e)
            {
                RepeatButton increaseButton = GetRepeatButtonByName(numericUpDown, "PART_IncreaseButton");
                RepeatButton decreaseButton = GetRepeatButtonByName(numericUpDown, "PART_DecreaseButton");
                if ((increaseButton == null) || (decreaseButton == null)) throw new Exception("increaseButton nor both decreaseButton are empty");

                decreaseButton.Visibility = increaseButton.Visibility = Visibility.Hidden;

                numericUpDown.MouseEnter += new MouseEventHandler(delegate(object sender, MouseEventArgs args)
                {
                    decreaseButton.Visibility = increaseButton.Visibility = Visibility.Visible;
                });

                numericUpDown.MouseLeave += new MouseEventHandler(delegate (object sender, MouseEventArgs args)
                {
                    increaseButton.Visibility = decreaseButton.Visibility = Visibility.Hidden;
                });
            });
        }

        /// <summary>
        /// Attaches a right-click reset once the control first loads. The control is set to
        /// defaultValue, or to its own DefaultValue when none is given, and then the callback
        /// receives the old and new values. Setting Value here also raises the control's
        /// ValueChanged when the value differs, so the matching change handler runs as well.
        /// </summary>
        static void ApplyControlMouseRightButtonUpBehaviourTemplate<T>(CommonNumericUpDown<T> control, T? defaultValue = null, GalsaroRoutedPropertyChangedEventArgs<T?> delegation = null) where T : struct, IFormattable, IComparable<T>
        {
            RoutedEventHandler onLoaded = null;
            control.Loaded += onLoaded = new RoutedEventHandler(delegate (object senderParent, RoutedEventArgs argsParent)
            {
                // Runs once, so a control loaded again (a tab switch) still resets and notifies once.
                control.Loaded -= onLoaded;
                control.MouseRightButtonUp += new MouseButtonEventHandler(delegate (object sender, MouseButtonEventArgs args)
                {
                    var oldValue = control.Value;
                    control.Value = defaultValue ?? control.DefaultValue;
                    delegation?.Invoke(oldValue, control.Value);
                });
            });
        }

        /// <summary>
        /// Slider version of the reset helper: the default is a plain double, so the control is
        /// always reset to exactly that value before the callback is invoked.
        /// </summary>
        static void ApplyControlMouseRightButtonUpBehaviourTemplate(RangeBase control, double defaultValue, GalsaroRoutedPropertyChangedEventArgs<double> delegation)
        {
            RoutedEventHandler onLoaded = null;
            control.Loaded += onLoaded = new RoutedEventHandler(delegate (object senderParent, RoutedEventArgs argsParent)
            {
                // Runs once, so a control loaded again (a tab switch) still resets and notifies once.
                control.Loaded -= onLoaded;
                control.MouseRightButtonUp += new MouseButtonEventHandler(delegate (object sender, MouseButtonEventArgs args)
                {
                    var oldValue = control.Value;
                    control.Value = defaultValue;
                    delegation?.Invoke(oldValue, control.Value);
                });
            });
        }
        #endregion
    }
}
