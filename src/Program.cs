using System;
using System.Linq;
using System.Windows.Forms;
using QuasaTec.Mouse;

namespace QuasaTec
{
    static class Program
    {
        /// <summary>
        /// Runs the tray program, or the diagnostics with --debug.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Contains("--debug"))
            {
                ProgramDebug.MainDebug(args);
                return;
            }
            Application.Run(new GalsaroApplicationContext());
        }
    }
}
