using System.Windows.Controls.Primitives;

namespace QuasaTec.Xaml.Control
{
    public static class ControlHelper
    {
        /// <summary>
        /// The part of the control's applied template with that name, when it is a RepeatButton;
        /// else null.
        /// </summary>
        public static RepeatButton GetRepeatButtonByName(System.Windows.Controls.Control control, string name)
        {
            return control.Template?.FindName(name, control) as RepeatButton;
        }
    }
}
