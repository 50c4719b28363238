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
        public ToolStripItem SettingsItem { get; }
        public ToolStripItem QuitItem { get; }

        public GalsaroContextMenuStrip(EventHandler onSettings, EventHandler onQuit)
        {
            SettingsItem = Items.Add(Resources.GalsaroContextMenuStrip_Settings, null, onSettings);
            QuitItem = Items.Add(Resources.GalsaroContextMenuStrip_Quit, null, onQuit);
        }
    }
}
