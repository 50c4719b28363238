using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program keeps its settings, edge flags and config watcher in static members.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaTec.Tests
{
    static class TestSupport
    {
        public static string CaptureConsole(Action action)
        {
            TextWriter standardOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(standardOut); }
            return output.ToString();
        }

        public static int CountLines(string output, string line) =>
            Array.FindAll(output.Split(new[] { Environment.NewLine }, StringSplitOptions.None), l => l == line).Length;

        /// <summary>Waits for the condition, pumping the Windows Forms messages meanwhile.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// The config watcher and path are static: a change seen in an earlier test's folder would
        /// Sync the next test's file while it is being written. Stops the watcher and lets a Sync
        /// already under way end.
        /// </summary>
        public static void StopConfigWatcher()
        {
            QuasaTec.IO.GalsaroIniFileManager.Watcher?.Dispose();
            QuasaTec.IO.GalsaroIniFileManager.Watcher = null;
            Thread.Sleep(500);
        }

        public static string NewDirectory()
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>Lists WMI instances for the System.Management stand-in: "[Class]" then "Property=Value" lines.</summary>
        public static void UseWmiInstances(params string[] lines)
        {
            string file = Path.Combine(NewDirectory(), "wmi.txt");
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable("WMI_INSTANCES_FILE", file);
        }
    }
}
