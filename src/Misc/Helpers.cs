using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace QuasaTec.Misc
{
    /// <summary>
    /// Helper Functions
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Checks if the mode we're running on is windows
        /// </summary>
        /// <param name="useRuntimeInfo">Whether to use .NET runtime information to guess or relative information</param>
        /// <returns></returns>
        public static bool IsWindows(bool useRuntimeInfo = true)
        {
            // The fallback accepts only PlatformID.Win32NT.
            return useRuntimeInfo ? RuntimeInformation.IsOSPlatform(OSPlatform.Windows) : Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        /// <summary>
        /// Checks if the mode we're running on is Unix
        /// Debugging OSX using runtime seems to break in recent visual studio
        /// </summary>
        /// <param name="useRuntimeInfo">Whether to use .NET runtime information to guess or relative information</param>
        /// <returns></returns>
        public static bool IsUnix(bool useRuntimeInfo = true)
        {
            // Either branch answers true on both macOS and Linux.
            return useRuntimeInfo ? RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux) : Environment.OSVersion.Platform == PlatformID.MacOSX || Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// Checks if the mode we're running on is OSX
        /// Debugging OSX using runtime seems to break in recent visual studio
        /// </summary>
        /// <param name="useRuntimeInfo">Whether to use .NET runtime information to guess or relative information</param>
        /// <returns></returns>
        public static bool IsMacOs(bool useRuntimeInfo = true)
        {
            return useRuntimeInfo ? RuntimeInformation.IsOSPlatform(OSPlatform.OSX) : Environment.OSVersion.Platform == PlatformID.MacOSX;
        }

        /// <summary>
        /// Checks if the mode we're running on is Linux
        /// Debugging OSX using runtime seems to break in recent visual studio
        /// </summary>
        /// <param name="useRuntimeInfo">Whether to use .NET runtime information to guess or relative information</param>
        /// <returns></returns>
        public static bool IsLinuxDistro(bool useRuntimeInfo = true)
        {
            // The fallback treats any PlatformID.Unix as Linux.
            return useRuntimeInfo ? RuntimeInformation.IsOSPlatform(OSPlatform.Linux) : Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// This method checks if a file exists
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>true or false depending on whether the file exists</returns>
        public static bool IsFileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// This method checks if a file is open in a certain mode
        /// </summary>
        /// <param name="filePath">Path to the file</param>
        /// <returns>true or false depending on whether the file is open</returns>
        public static bool IsFileAvailable(string filePath)
        {
            try
            {
                // A missing file throws FileNotFoundException, an IOException, so it returns false
                // and nothing is created. Only IOException is caught; access or path errors still
                // throw. Sharing ReadWrite means only a handle that denies sharing makes this fail.
                using var fs = new FileStream(filePath, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.ReadWrite);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Null and non-IConvertible input return defaultValue. Convertible input that cannot be
        /// converted throws, for example a non-numeric string. A null provider means strings are
        /// parsed with the current culture.
        /// </summary>
        public static double ParseToDouble(this object input, double defaultValue = 0) => input is IConvertible convertible ? convertible.ToDouble(null) : defaultValue;

        /// <summary>
        /// Values outside 0–255, such as 300, throw OverflowException instead of returning
        /// defaultValue.
        /// </summary>
        public static byte ParseToByte(this object input, byte defaultValue = 0) => input is IConvertible convertible ? convertible.ToByte(null) : defaultValue;

        /// <summary>
        /// Compares 2 dictionaries by checking their count, keys and values
        /// </summary>
        /// <remarks>
        /// Source https://codereview.stackexchange.com/questions/199195/compare-two-dictionaries-by-keys-and-values
        /// </remarks>
        /// <typeparam name="TKey"></typeparam>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="dictionary1"></param>
        /// <param name="dictionary2"></param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        public static bool Equals<TKey, TValue>(this IDictionary<TKey, TValue> dictionary1, IDictionary<TKey, TValue> dictionary2)
        {
            // Returns true when the dictionaries match in count, keys and values, and false at the
            // first difference. Values in dictionary1 must not be null, since value.Equals is called
            // on them.
            if (dictionary1.Count != dictionary2.Count)
                return false;

            foreach (var pair in dictionary1)
            {
                var key = pair.Key;
                var value = pair.Value;
                if (!dictionary2.ContainsKey(key))
                    return false;

                var otherValue = dictionary2[key];
                if (!value.Equals(otherValue))
                    return false;
            }

            return true;
        }
    }
}
