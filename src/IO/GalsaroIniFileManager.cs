/*
 * Keeps an INI settings file and the settings of a GalsaroBackgroundService in step, using static
 * state that every instance shares. A constructor sets the shared service, directory and file
 * name, then CreateIniFile writes every default from ListStandard if the file is missing and runs
 * Sync. CreateIniFile then points one shared FileSystemWatcher at the file, so later edits run
 * Sync again. Sync reads each known key, writes its default where the key is absent, and parses
 * the text into the matching service property. It drops values that fail to parse or fall outside
 * the angle range. GetFilePath builds every path from DirectoryPath and FilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaTec.Service;
using QuasaTec.Properties;

namespace QuasaTec.IO
{
    /// <summary>
    /// Only the constructors, CreateIniFile, GetSectionName and the three-argument WriteIniValue
    /// are instance members, so all instances use one shared file path, service, flag and watcher.
    /// </summary>
    public class GalsaroIniFileManager : IniFileManager
    {
        /// <summary>
        /// These are the key names as written in the INI file; SetGalsaroBackgroundService matches
        /// them after trimming, and letter case must match exactly.
        /// </summary>
        public const string KEY_SETTING_PITCH_MIN = "PitchMin";
        public const string KEY_SETTING_PITCH_MAX = "PitchMax";
        public const string KEY_SETTING_ROLL_MIN = "RollMin";
        public const string KEY_SETTING_ROLL_MAX = "RollMax";
        public const string KEY_SETTING_CENTER_X = "CenterX";
        public const string KEY_SETTING_CENTER_Y = "CenterY";
        public const string KEY_SETTING_INVERT_X = "InvertX";
        public const string KEY_SETTING_INVERT_Y = "InvertY";

        public const string KEY_SETTING_BUTTON_CLICK_A = "ButtonClickValueA";
        public const string KEY_SETTING_BUTTON_CLICK_B = "ButtonClickValueB";
        public const string KEY_SETTING_BUTTON_CLICK_C = "ButtonClickValueC";
        public const string KEY_SETTING_BUTTON_CLICK_D = "ButtonClickValueD";
        public const string KEY_SETTING_BUTTON_CLICK_E = "ButtonClickValueE";
        public const string KEY_SETTING_BUTTON_DURATION_LOCK = "ButtonDurationToLock";

        /// <summary>
        /// The keyboard key has a default in ListStandard but no case in
        /// SetGalsaroBackgroundService, so Sync writes it when it is absent but never passes it to
        /// the service.
        /// </summary>
        public const string KEY_SETTING_KEYBOARD = "Keyboard";

        /// <summary>
        /// FilePath may be a bare name, a path with a leading backslash, or a full path inside
        /// DirectoryPath; GetFilePath handles each case.
        /// </summary>
        public static string FilePath { get; set; } = "config.ini";
        public static string DirectoryPath { get; set; } = Environment.CurrentDirectory;
        /// <summary>
        /// ListStandard's initializer reads these names when the class is initialized, so assigning
        /// a new section name later does not move the keys already stored under the old one.
        /// </summary>
        public static string MainSection { get; set; } = "IMU Settings";
        public static string ButtonSection { get; set; } = "Button Settings";
        public static string KeyboardSection { get; set; } = "Keyboard Settings";
        /// <summary>
        /// Maps each section name to its keys, default values and comments. Each list is built in
        /// the written order and then reversed, so Sync and WriteIniFile visit a section's keys
        /// last to first, InvertY before PitchMin. GetSectionName also uses this map to find a
        /// key's section.
        /// </summary>
        public static readonly Dictionary<string, IList<GalsaroIni>> ListStandard = new Dictionary<string, IList<GalsaroIni>>()
        {
            {
                MainSection,
                Enumerable.Reverse(new List<GalsaroIni>
                {
                    new GalsaroIni(KEY_SETTING_PITCH_MIN, -30d, "Min value of pitch. Depends on minimum angle of extension (right handed) movement."),
                    new GalsaroIni(KEY_SETTING_PITCH_MAX, 30d, "Max value of pitch. Depends on maximum angle of flexion (right handed) movement."),
                    new GalsaroIni(KEY_SETTING_ROLL_MIN, -30d, "Min value of roll. Depends on minimum angle of adduction (right handed) movement."),
                    new GalsaroIni(KEY_SETTING_ROLL_MAX, 30d, "Max value of roll. Depends on maximum angle of abduction (right handed) movement."),
                    new GalsaroIni(KEY_SETTING_CENTER_X, 0, "Pitch indication for the center of the screen. Default is zero (0)."),
                    new GalsaroIni(KEY_SETTING_CENTER_Y, 0, "Roll indication for the center of the screen. Default is zero (0)."),
                    new GalsaroIni(KEY_SETTING_INVERT_X, false, "Invert pitch direction mapping. May associated with left or right person handedness."),
                    new GalsaroIni(KEY_SETTING_INVERT_Y, true, "Invert roll direction mapping. May associated with left or right person handedness.")
                }).ToList()
            },
            {
                ButtonSection,
                Enumerable.Reverse(new List<GalsaroIni>
                {
                    new GalsaroIni(KEY_SETTING_BUTTON_CLICK_A, 1, "Button A value indicated as a click. Value is either 1 or 0."),
                    new GalsaroIni(KEY_SETTING_BUTTON_CLICK_B, 1, "Button B value indicated as a click. Value is either 1 or 0."),
                    new GalsaroIni(KEY_SETTING_BUTTON_CLICK_C, 1, "Button C value indicated as a click. Value is either 1 or 0."),
                    new GalsaroIni(KEY_SETTING_BUTTON_CLICK_D, 1, "Button D value indicated as a click. Value is either 1 or 0."),
                    new GalsaroIni(KEY_SETTING_BUTTON_CLICK_E, 1, "Button E value indicated as a click. Value is either 1 or 0."),
                    new GalsaroIni(KEY_SETTING_BUTTON_DURATION_LOCK, 5, "Duration to switch lock/unlock the control. Value in second(s).")
                }).ToList()
            },
             {
                KeyboardSection,
                Enumerable.Reverse(new List<GalsaroIni>
                {
                    new GalsaroIni(KEY_SETTING_KEYBOARD, "osk", "Standard virtual (on-screen) keyboard that had being called, when being invoked by user.")
                }).ToList()
            }
        };
        /// <summary>
        /// Turns on Console tracing throughout the class; it is off by default.
        /// </summary>
        public static bool Debug { get; set; }
        /// <summary>
        /// This is the object that Sync updates; while it is null, Sync still reads the file and
        /// fills in missing keys but updates no settings.
        /// </summary>
        public static GalsaroBackgroundService Service { get; set; }
        /// <summary>
        /// One watcher serves the whole process; CreateIniFile creates it on first use and
        /// retargets it on each later call.
        /// </summary>
        public static FileSystemWatcher Watcher { get; set; }
        /// <summary>
        /// These inclusive bounds apply to the six angle settings; a parsed value outside them is
        /// ignored, not clamped.
        /// </summary>
        public static int MinAngle { get; set; } = -90;
        public static int MaxAngle { get; set; } = 90;
        /// <summary>
        /// When true, Sync and WriteIniFile write defaults through WriteIniValueNative instead of
        /// WriteIniValue.
        /// </summary>
        public static bool NativeKernelWriting { get; set; } = false;
        /// <summary>
        /// Only the instance WriteIniValue clears this flag, for the length of its write;
        /// OnIniFileChanged skips Sync while the flag is false.
        /// </summary>
        public static bool FlagToSync { get; set; } = true;

        /// <summary>
        /// Service is shared, so it keeps whatever an earlier manager assigned.
        /// </summary>
        public GalsaroIniFileManager()
        {
            CreateIniFile();
        }

        public GalsaroIniFileManager(GalsaroBackgroundService service)
        {
            Service = service;
            CreateIniFile();
        }

        /// <summary>
        /// A call with a service and one string binds here, not to the next constructor, because C#
        /// prefers the overload that needs no omitted optional argument; the string is taken as the
        /// file name.
        /// </summary>
        public GalsaroIniFileManager(GalsaroBackgroundService service, string filePath = "config.ini")
        {
            Service = service;
            FilePath = filePath;
            CreateIniFile();
        }

        /// <summary>
        /// If the directory passed here is empty, CreateIniFile works out DirectoryPath from the
        /// file path after the first Sync.
        /// </summary>
        public GalsaroIniFileManager(GalsaroBackgroundService service, string directoryPath, string filePath = "config.ini")
        {
            Service = service;
            DirectoryPath = directoryPath;
            FilePath = filePath;
            CreateIniFile();
        }

        public void CreateIniFile()
        {
            // Defaults are written only when the file does not exist yet; an existing file keeps
            // its values, and Sync fills in just the keys it lacks.
            if (!IsFileExists(GetFilePath()))
            {
                using (var stream = File.Create(GetFilePath()))
                {
                    // File.Create opens the file without sharing, so the stream is closed before
                    // WriteIniFile opens the file again to write every default.
                    stream.Close();
                    WriteIniFile();
                    if (Debug)
                    {
                        Console.WriteLine(Resources.GalsaroIniFileManager_CreateIniFile_Saving_initiation_file, GetFilePath());
                    }
                }
            }

            // sync
            Sync();

            // directory of the ini file
            if (string.IsNullOrEmpty(DirectoryPath))
            {
                // With an empty DirectoryPath, GetFilePath returns FilePath alone, so the
                // directory comes from FilePath itself; a plain file name lies in the current one.
                var directoryPath = Path.GetDirectoryName(GetFilePath());
                // For example, FilePath C:\Data\config.ini gives DirectoryPath C:\Data.
                DirectoryPath = string.IsNullOrEmpty(directoryPath) ? Environment.CurrentDirectory : directoryPath;
            }

            if (Debug)
            {
                Console.WriteLine(Resources.GalsaroIniFileManager_CreateIniFile_Saving_file, GetFilePath(), DirectoryPath);
            }

            // watcher
            if (DirectoryPath != null && Watcher == null)
            {
                // The filter is the bare file name, so changes to other files in the directory
                // raise no events.
                Watcher = new FileSystemWatcher(DirectoryPath)
                {
                    Filter = Path.GetFileName(GetFilePath())
                };
                Watcher.Changed += OnIniFileChanged;
                Watcher.EnableRaisingEvents = true;
            }
            else if (DirectoryPath != null && Watcher != null)
            {
                // A later manager moves the shared watcher to its own directory and file, so only
                // the file configured most recently is watched.
                Watcher.Path = DirectoryPath;
                Watcher.Filter = Path.GetFileName(GetFilePath());
                // Removed before being added, so a second manager does not Sync twice per change.
                Watcher.Changed -= OnIniFileChanged;
                Watcher.Changed += OnIniFileChanged;
                Watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// The watcher raises this event without a SynchronizingObject, so the handler runs on a
        /// thread-pool thread, and Sync can run at the same time as the caller's own code.
        /// </summary>
        protected static void OnIniFileChanged(object sender, FileSystemEventArgs e)
        {
            if (Debug)
            {
                Console.WriteLine(Resources.GalsaroIniFileManager_OnIniFileChanged_INI_file_has_been_changed, e.Name);
            }
            // An event that arrives while the instance WriteIniValue has the flag cleared returns
            // here without calling Sync.
            if (!FlagToSync)
            {
                return;
            }
            if (Debug)
            {
                Console.WriteLine(Resources.GalsaroIniFileManager_OnIniFileChanged_INI_file_has_been_changed + " Sync called!", e.Name);
            }
            Sync();
        }

        /// <summary>
        /// Returns the first section in ListStandard whose list holds a key equal to key, or
        /// defaultValue when no section does; for example, RollMax gives IMU Settings, and an
        /// unknown key gives defaultValue.
        /// </summary>
        public string GetSectionName(string key, string defaultValue = null)
        {
            var output = defaultValue;

            foreach (var standard in ListStandard.Where(standard => standard.Value.Any(iniValue => iniValue.GetKey() == key)))
            {
                output = standard.Key;
                break;
            }

            return output;
        }

        /// <summary>
        /// Writes one key into the section that owns it; for keys not in ListStandard, defaultValue
        /// is used as the section name. For example, ("Custom", "1", "Extra") writes to section
        /// Extra, while ("Custom", "1") writes nothing.
        /// </summary>
        public void WriteIniValue(string key, string value, string defaultValue = null)
        {
            var sectionValue = GetSectionName(key, defaultValue);
            // sectionValue is null only when defaultValue is null too, so this check stops unknown
            // keys that have no fallback section. This method never updates Service itself.
            if (defaultValue == null && sectionValue == null)
            {
                return;
            }

            if (Debug)
            {
                Console.WriteLine("Writing key: " + key + " with value: " + value + " on " + DirectoryPath + "/ " + FilePath);
            }

            // The shared flag is cleared around the base write, so OnIniFileChanged skips Sync for
            // any event that arrives while the write is in progress.
            FlagToSync = false;
            IniFileManager.WriteIniValue(GetFilePath(), sectionValue, key, value);
            FlagToSync = true;
        }

        /// <summary>
        /// Pushes every ListStandard key from the file into Service and writes defaults for keys
        /// the file lacks. Errors are caught per key, so one failing key does not stop the rest.
        /// CreateIniFile and the watcher handler both call it.
        /// </summary>
        public static void Sync()
        {
            foreach (var standard in ListStandard)
            {
                foreach (var value in standard.Value)
                {
                    try
                    {
                        // The key is looked up with a null default, so null means the key is
                        // absent; the lookup takes no section name.
                        var result = GetIniValue(value.GetKey(), null);

                        if (result == null)
                        {
                            // write default value
                            if (NativeKernelWriting)
                            {
                                // Concatenation turns the default into text: -30d becomes "-30",
                                // and false becomes "False", which bool.TryParse reads back.
                                // Entries without a comment use the four-argument overload.
                                if (string.IsNullOrEmpty(value.Comment))
                                    WriteIniValueNative(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "");
                                else
                                    WriteIniValueNative(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "", value.Comment);
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(value.Comment))
                                    WriteIniValue(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "");
                                else
                                    WriteIniValue(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "", value.Comment);
                            }
                            // The in-memory default becomes the result, so the service receives it
                            // in this same pass without the file being read again.
                            result = value.GetValue() + "";
                        }

                        // update it
                        if (Service != null)
                            SetGalsaroBackgroundService(Service, value.GetKey(), result);
                        else
                        {
                            if (Debug)
                            {
                                Console.WriteLine("Service is empty in GalsaroIniFileManager: It had not been set yet!");
                            }
                        }
                        if (Debug)
                        {
                            Console.WriteLine("Synchronizing ini file key: {0} with value: {1}", value.GetKey(), result);
                        }
                    }
                    catch (Exception e)
                    {
                        // Outside Debug mode the error is dropped silently, and the service keeps
                        // its previous value for that key.
                        if (Debug)
                        {
                            Console.WriteLine("Synchronizing ini value" + (string.IsNullOrEmpty(value.Comment) ? "" : " with comment") + ": " + e.Message + e.StackTrace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a key from the file at GetFilePath and returns defaultValue when the base lookup
        /// finds nothing.
        /// </summary>
        public static string GetIniValue(string key, string defaultValue)
        {
            return IniFileManager.GetIniValue(GetFilePath(), key, defaultValue);
        }

        /// <summary>
        /// Parses the text for one key and assigns it to the matching service property. A value
        /// that fails to parse, or an angle outside MinAngle to MaxAngle, leaves the property
        /// unchanged.
        /// </summary>
        static void SetGalsaroBackgroundService(GalsaroBackgroundService service, string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Trimming lets keys with surrounding spaces match, but letter case must still match
            // exactly.
            switch (key.Trim())
            {
                case KEY_SETTING_PITCH_MIN:
                    if (double.TryParse(value, out double degreePitchMin))
                    {
                        // The check is inclusive: with the default bounds, "90" is accepted, and
                        // "90.5" or "-95" is ignored. The min and max settings are checked
                        // separately, never against each other.
                        if (degreePitchMin >= MinAngle && degreePitchMin <= MaxAngle)
                        {
                            service.PitchMin = degreePitchMin;
                        }
                    }
                    break;
                case KEY_SETTING_PITCH_MAX:
                    if (double.TryParse(value, out double degreePitchMax))
                    {
                        if (degreePitchMax >= MinAngle && degreePitchMax <= MaxAngle)
                        {
                            service.PitchMax = degreePitchMax;
                        }
                    }
                    break;
                case KEY_SETTING_ROLL_MIN:
                    if (double.TryParse(value, out double degreeRollMin))
                    {
                        if (degreeRollMin >= MinAngle && degreeRollMin <= MaxAngle)
                        {
                            service.RollMin = degreeRollMin;
                        }
                    }
                    break;
                case KEY_SETTING_ROLL_MAX:
                    if (double.TryParse(value, out double degreeRollMax))
                    {
                        if (degreeRollMax >= MinAngle && degreeRollMax <= MaxAngle)
                        {
                            service.RollMax = degreeRollMax;
                        }
                    }
                    break;
                case KEY_SETTING_CENTER_X:
                    if (double.TryParse(value, out double degreeXCenter))
                    {
                        if (degreeXCenter >= MinAngle && degreeXCenter <= MaxAngle)
                        {
                            service.CenterX = degreeXCenter;
                        }
                    }
                    break;
                case KEY_SETTING_CENTER_Y:
                    if (double.TryParse(value, out double degreeYCenter))
                    {
                        if (degreeYCenter >= MinAngle && degreeYCenter <= MaxAngle)
                        {
                            service.CenterY = degreeYCenter;
                        }
                    }
                    break;
                case KEY_SETTING_INVERT_X:
                    // bool.TryParse accepts "true" or "False" in any letter case, but not "1" or
                    // "yes".
                    if (bool.TryParse(value, out bool xInverted))
                    {
                        service.InvertX = xInverted;
                    }
                    break;
                case KEY_SETTING_INVERT_Y:
                    if (bool.TryParse(value, out bool yInverted))
                    {
                        service.InvertY = yInverted;
                    }
                    break;

                case KEY_SETTING_BUTTON_CLICK_A:
                    // byte.TryParse limits the value to 0 to 255; "256", "-1" or "1.0" leave the
                    // previous value in place. Nothing here limits the value to the 1 or 0 that
                    // the default comment describes.
                    if (byte.TryParse(value, out byte clickA))
                    {
                        service.ButtonClickValueA = clickA;
                    }
                    break;
                case KEY_SETTING_BUTTON_CLICK_B:
                    if (byte.TryParse(value, out byte clickB))
                    {
                        service.ButtonClickValueB = clickB;
                    }
                    break;
                case KEY_SETTING_BUTTON_CLICK_C:
                    if (byte.TryParse(value, out byte clickC))
                    {
                        service.ButtonClickValueC = clickC;
                    }
                    break;
                case KEY_SETTING_BUTTON_CLICK_D:
                    if (byte.TryParse(value, out byte clickD))
                    {
                        service.ButtonClickValueD = clickD;
                    }
                    break;
                case KEY_SETTING_BUTTON_CLICK_E:
                    if (byte.TryParse(value, out byte clickE))
                    {
                        service.ButtonClickValueE = clickE;
                    }
                    break;
                case KEY_SETTING_BUTTON_DURATION_LOCK:
                    // The duration is also parsed as a byte, so only whole seconds from 0 to 255
                    // are accepted.
                    if (byte.TryParse(value, out byte durationLock))
                    {
                        service.DurationSwitch = durationLock;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes every ListStandard default into the file, whatever it holds now, and catches
        /// errors per key as Sync does. CreateIniFile calls it only for a newly created file.
        /// </summary>
        public static void WriteIniFile()
        {
            foreach (var standard in ListStandard)
            {
                foreach (var value in standard.Value)
                {
                    try
                    {
                        if (NativeKernelWriting)
                        {
                            if (string.IsNullOrEmpty(value.Comment))
                                WriteIniValueNative(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "");
                            else
                                WriteIniValueNative(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "", value.Comment);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(value.Comment))
                                WriteIniValue(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "");
                            else
                                WriteIniValue(GetFilePath(), standard.Key, value.GetKey(), value.GetValue() + "", value.Comment);
                        }
                    }
                    catch (Exception e)
                    {
                        if (Debug)
                        {
                            Console.WriteLine("Write ini value" + (string.IsNullOrEmpty(value.Comment) ? "" : " with comment") + ": " + e.Message + e.StackTrace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Joins DirectoryPath and FilePath with one backslash; for example, C:\App\ and
        /// \config.ini give C:\App\config.ini.
        /// </summary>
        static string GetFilePath()
        {
            // With no directory set, a relative FilePath resolves against the process's current
            // directory.
            if (string.IsNullOrEmpty(DirectoryPath))
            {
                return FilePath;
            }

            var directoryPathString = DirectoryPath;

            // Only one trailing backslash is removed, so the join below does not double it.
            if (DirectoryPath != null && DirectoryPath[DirectoryPath.Length - 1] == '\\')
            {
                directoryPathString = DirectoryPath.Remove(DirectoryPath.Length - 1);
            }

            var filePathString = FilePath;

            if (FilePath != null && FilePath[0] == '\\')
            {
                filePathString = FilePath.Remove(0, 1);
            }

            // A FilePath that already names a file in DirectoryPath is returned unchanged:
            // FilePath C:\App\config.ini with DirectoryPath C:\App gives C:\App\config.ini, not a
            // doubled path.
            if (Path.GetDirectoryName(filePathString) == directoryPathString)
            {
                return filePathString;
            }

            // Any other FilePath, including a relative path with subfolders such as
            // sub\config.ini, is appended to the directory, giving C:\App\sub\config.ini.
            return directoryPathString + "\\" + filePathString;
        }
    }
}
