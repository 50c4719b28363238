/*
 * Tests the INI configuration layer against config.ini in a fresh temporary folder for each test.
 * Building a GalsaroIniFileManager over a service either creates the file with defaults or reads
 * an existing one, and in both cases the values reach the service. IniFileManager's static text
 * and profile calls are checked line by line against the resulting file. Each test gets its own
 * service and folder, and the constructor stops the shared static watcher so that a change seen in
 * an earlier folder cannot reach this one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaTec.IO;
using QuasaTec.Service;
using Xunit;
using static QuasaTec.Tests.TestSupport;

namespace QuasaTec.Tests
{
    public class ConfigTests : System.IDisposable
    {
        private readonly GalsaroBackgroundService _service = new GalsaroBackgroundService();
        private readonly string _directory = NewDirectory();
        private string ConfigFile => Path.Combine(_directory, "config.ini");

        public ConfigTests() => StopConfigWatcher();

        /// <summary>
        /// xUnit calls Dispose after every test because the class is IDisposable, so each service
        /// built by a field initializer is closed.
        /// </summary>
        public void Dispose() => _service.Close();

        [Fact]
        public void CreatesTheConfigWithDefaultsAndAppliesIt()
        {
            new GalsaroIniFileManager(_service, _directory, "config.ini");

            string[] lines = File.ReadAllLines(ConfigFile);
            // Only header lines are compared, which pins the three sections and their order but
            // not the keys between them.
            Assert.Equal(new[] { "[IMU Settings]", "[Button Settings]", "[Keyboard Settings]" }, lines.Where(l => l.StartsWith("[")));
            Assert.Contains("PitchMin=-30", lines);
            // The tuple checks that the defaults were applied to the service and not only written
            // to the file.
            Assert.Equal((-30d, 30d, true, (byte)5), (_service.PitchMin, _service.RollMax, _service.InvertY, _service.DurationSwitch));
        }

        [Fact]
        public void ConfigInADirectoryKeepsItsValuesAndDropsOutOfRangeOnes()
        {
            File.WriteAllLines(ConfigFile, new[] { "[IMU Settings]", "PitchMax=50", "PitchMin=-95", "[Button Settings]", "ButtonDurationToLock=300" });

            new GalsaroIniFileManager(_service, _directory, "config.ini");

            // The test expects -60 for PitchMin, not the file's -95 and not the -30 seen with a
            // new file, and DurationSwitch is still 5 after the file set ButtonDurationToLock=300.
            Assert.Equal((50d, -60d, (byte)5), (_service.PitchMax, _service.PitchMin, _service.DurationSwitch));
            // The in-range value already in the file must not be overwritten with a default.
            Assert.Contains("PitchMax=50", File.ReadAllLines(ConfigFile));
        }

        [Fact]
        public void WritingAKeyTwiceKeepsOneSectionAndTheLastValue()
        {
            var manager = new GalsaroIniFileManager(_service, _directory, "config.ini");

            manager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_KEYBOARD, "onboard");
            manager.WriteIniValue(GalsaroIniFileManager.KEY_SETTING_KEYBOARD, "matchbox-keyboard");

            // A second write to the same key must not add another header, and the static read then
            // returns the later value, with null passed as the default.
            Assert.Single(File.ReadAllLines(ConfigFile), "[Keyboard Settings]");
            Assert.Equal("matchbox-keyboard", GalsaroIniFileManager.GetIniValue(GalsaroIniFileManager.KEY_SETTING_KEYBOARD, null));
        }

        [Fact]
        public void ReloadsTheConfigWhenTheFileChanges()
        {
            new GalsaroIniFileManager(_service, _directory, "config.ini");
            // Mono's watcher takes its first look at the folder on a thread of its own.
            System.Threading.Thread.Sleep(1000);

            // This write bypasses the manager, so only the watcher can carry PitchMax=40 into the
            // service; WaitFor polls for up to ten seconds.
            IniFileManager.WriteIniValue(ConfigFile, "IMU Settings", "PitchMax", "40");

            Assert.True(WaitFor(() => _service.PitchMax == 40));
        }

        [Fact]
        public void APlainFileNameIsWatchedInTheCurrentDirectory()
        {
            string current = System.Environment.CurrentDirectory;
            // The current directory is process-wide, so it is restored in finally, whether or not
            // the assertion fails.
            System.Environment.CurrentDirectory = _directory;
            try
            {
                new GalsaroIniFileManager(_service, "", "config.ini");
                Assert.Equal(_directory, GalsaroIniFileManager.Watcher.Path);
            }
            finally
            {
                System.Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void TextCallsReadWriteAndFindSections()
        {
            // port/portMax and websocket/websocketserver are prefix pairs, and key=a=b holds '='.
            // Lookups must therefore match whole keys and split only at the first '='.
            File.WriteAllLines(ConfigFile, new[] { "[Main]", "port=1", "portMax=2", "[Keys]", "key=a=b", "websocketserver=x", "websocket=y" });

            Assert.Equal("2", IniFileManager.GetIniValue(ConfigFile, "Main", "portMax", "d"));
            Assert.Equal("a=b", IniFileManager.GetIniValue(ConfigFile, "Keys", "key", "d"));
            // Given a section, only that section is searched; websocket is in Keys, so Main yields
            // the default.
            Assert.Equal("d", IniFileManager.GetIniValue(ConfigFile, "Main", "websocket", "d"));
            Assert.Equal("y", IniFileManager.GetIniValue(ConfigFile, "websocket", "d"));
            Assert.Equal("a=b", IniFileManager.GetIniValue(ConfigFile, "key", "d"));
            Assert.Equal("Keys", IniFileManager.GetSectionName(ConfigFile, "websocket"));
            Assert.Null(IniFileManager.GetSectionName(ConfigFile, "missing"));
            Assert.Equal("d", IniFileManager.GetIniValue(Path.Combine(_directory, "missing.ini"), "port", "d"));

            IniFileManager.WriteIniValue(ConfigFile, "Keys", "websocket", "z");
            IniFileManager.WriteIniValue(ConfigFile, "Main", "key", "k");
            IniFileManager.WriteIniValue(ConfigFile, "Main", "port", "5");
            IniFileManager.WriteIniValue(ConfigFile, "Main", "websocket", "w", "note");
            IniFileManager.WriteIniValue(ConfigFile, "New", "k", "v", "first\nsecond");

            // New keys go directly under their header, each above the ones added before it, with
            // every comment line prefixed by ';'. Existing keys change in place, and an unknown
            // section is appended at the end.
            Assert.Equal(new[] { "[Main]", ";note", "websocket=w", "key=k", "port=5", "portMax=2", "[Keys]", "key=a=b", "websocketserver=x", "websocket=z", "[New]", ";first", ";second", "k=v" },
                File.ReadAllLines(ConfigFile));
        }

        [Fact]
        public void NativeCallsWriteAndReadThroughTheProfileApi()
        {
            IniFileManager.WriteIniValueNative(ConfigFile, "Section", "Key", "Value");
            IniFileManager.WriteIniValueNative(ConfigFile, "Section", "Other", "1", "note");
            IniFileManager.WriteIniValueNative(ConfigFile, "Section", "Other", "2", "note");
            IniFileManager.WriteAllLines(ConfigFile, new[] { "[Lines]", "a=b=c" });

            Assert.Equal("Value", IniFileManager.GetIniValueNative(ConfigFile, "section", "key"));
            // Matching ignores case, and a size of 4 yields only three characters.
            Assert.Equal("Val", IniFileManager.GetIniValueNative(ConfigFile, "Section", "Key", 4));
            Assert.Equal("2", IniFileManager.GetIniValueNative(ConfigFile, "Section", "Other"));
            Assert.Equal("d", IniFileManager.GetIniValueNative(ConfigFile, "Section", "Missing", "d"));
            // Rewriting Other with the same note leaves one comment line.
            Assert.Single(File.ReadAllLines(ConfigFile), ";note");
            Assert.Equal("b=c", IniFileManager.GetIniValueNative(ConfigFile, "Lines", "a"));
        }

        [Fact]
        public void GetByKeyReturnsTheLastSectionHoldingTheKey()
        {
            var sections = new Dictionary<string, IList<GalsaroIni>>
            {
                { "A", new List<GalsaroIni> { new GalsaroIni("k", 1) } },
                { "B", new List<GalsaroIni> { new GalsaroIni("j", 0), new GalsaroIni("k", 2) } }
            };

            // k appears in both A and B, and the pair for B, the later section, is expected.
            KeyValuePair<string, GalsaroIni> found = sections.GetByKey("k");

            Assert.Equal(("B", 2), (found.Key, (int)found.Value.GetValue()));
            Assert.Null(sections.GetByKey("missing").Value);
        }
    }
}
