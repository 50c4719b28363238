using System;
using System.Windows.Forms;
using QuasaTec.Properties;

namespace QuasaTec.Mouse
{
    /// <summary>
    /// The tray icon's menu: Settings and Quit.
    /// </summary>
    public class GalsaroContextMenuStrip : ContextMenuStrip
    {
        public GalsaroContextMenuStrip(EventHandler onSettings, EventHandler onQuit)
        {
            Items.Add(Resources.GalsaroContextMenuStrip_Settings, null, onSettings);
            Items.Add(Resources.GalsaroContextMenuStrip_Quit, null, onQuit);
        }
    }
}
