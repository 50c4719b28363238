using System.Windows.Controls.Primitives;

namespace QuasaTec.Xaml.Control.ToggleSwitch
{
    /// <summary>
    /// The on/off switch of the settings control: checked is on.
    /// </summary>
    public class ToggleSwitch : ToggleButton
    {
    }
}
