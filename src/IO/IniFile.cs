using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using QuasaTec.Misc;

namespace QuasaTec.IO
{
    /// <summary>
    /// Reads and writes INI files either through the Win32 profile API (the Native methods) or by
    /// rewriting the whole file as text. The text methods find sections by substring and keys by
    /// their exact name, within the matched section only.
    /// </summary>
    public class IniFileManager
    {
        public static bool Debug { get; set; }

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")] // is a wrapper for WritePrivateProfileString Win32 API
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]  // is a wrapper for GetPrivateProfileString Win32 API
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// wrapper native function
        /// </summary>
        public static string GetIniValueNative(string filepath, string section, string key, int size = 255)
        {
            // size is both the buffer capacity and the length passed to the API, so a longer value
            // comes back cut to size - 1 characters, e.g. 254 with the default.
            var returnString = new StringBuilder(size);
            // A missing key or file yields the empty default, which cannot be told apart from a
            // key set to an empty value.
            GetPrivateProfileString(section, key, "", returnString, size, filepath); // call native function
            return returnString.ToString();
        }

        public static string GetIniValueNative(string filepath, string section, string key, string defaultValue, int size = 255)
        {
            var returnString = new StringBuilder(size);
            GetPrivateProfileString(section, key, defaultValue, returnString, size, filepath); // call native function
            return returnString.ToString();
        }

        /// <summary>
        /// read the value of a key in a specific section from the ini file
        /// </summary>
        public static string GetIniValue(string filePath, string section, string key, string defaultValue)
        {
            var value = defaultValue;   // if the key is not found we give back the default value
            if (!IsFileExists(filePath)) return value;
            var lines = new List<string>();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // filestream to take in account multiple threads and avoid lost of information
            using (var sr = new StreamReader(fs))
            {
                string line;
                while ((line = sr.ReadLine()) != null) lines.Add(line);
            }
            var found = false;
            foreach (var line in lines)
            {
                // The section test is a substring match, so section "Key" also matches "[Keys]".
                // Each header sets found anew, so only the keys of a matching section are searched.
                if (line.Trim().StartsWith("[") && line.Trim().EndsWith("]"))
                    found = line.Contains(section);
                else if (found && line.Contains(key))
                {
                    var tabKeyValue = line.Split(new[] { '=' }, 2); // split at the first "=" only, so a value may hold "="
                    if (tabKeyValue.Length == 2) // Normal case: we have a sign "="
                    {
                        if (tabKeyValue[0].Trim() != key) continue; // we don't have really found, this comparison is for example from websocket and websocketserver
                        value = tabKeyValue[1].Trim(); // trim eliminates the spaces before and after the value
                        break; // We take the first occurrence in the section
                    }
                }
            }
            return value;
        }

        public static string GetIniValue(string filePath, string key, string defaultValue)
        {
            var value = defaultValue;   // if the key is not found we give back the default value
            if (!IsFileExists(filePath)) return value;
            var lines = new List<string>();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // filestream to take in account multiple threads and avoid lost of information
            using (var sr = new StreamReader(fs))
            {
                string line;
                while ((line = sr.ReadLine()) != null) lines.Add(line);
            }
            foreach (var line in lines)
            {
                // Only a line with a bracket at both edges is a header, so a key=value line ending
                // with ']' is still read.
                if (line.Trim().StartsWith("[") && line.Trim().EndsWith("]")) continue;
                // bypass section line because we are looking in all sections instead of one
                if (!line.Contains('=') || !line.Contains(key)) continue;
                var tabKeyValue = line.Split(new[] { '=' }, 2); // split at the first "=" only, so a value may hold "="
                if (tabKeyValue.Length != 2) continue;  // we don't have a "="
                if (tabKeyValue[0].Trim() != key) continue; // we don't have really found, this comparison is for example from websocket and websocketserver
                value = tabKeyValue[1].Trim(); // trim eliminates the spaces before and after the value
                break; // We take the first occurrence
            }
            return value;
        }

        /// <summary>
        /// get the associated section name of a key from the ini file
        /// </summary>
        public static string GetSectionName(string filePath, string key, string defaultValue = null)
        {
            string sectionName = defaultValue;
            if (!IsFileExists(filePath)) return sectionName;
            List<string> lines = new List<string>();
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // filestream to take in account multiple threads and avoid lost of information
            using (var sr = new StreamReader(fs))
            {
                string line;
                while ((line = sr.ReadLine()) != null) lines.Add(line);
            }
            foreach (string line in lines)
            {
                if (line.Trim().StartsWith("[") && line.Trim().EndsWith("]"))
                {
                    // Drops only the first and last characters of the trimmed header, e.g. "[ Main
                    // ]" gives " Main " with the inner spaces kept.
                    sectionName = line.Trim().Remove(line.Trim().Length - 1).Remove(0, 1);
                }
                else if (line.Split('=')[0].Trim() == key)
                {
                    // The first line whose key is exactly this one ends the search. A key before
                    // any header returns defaultValue.
                    return sectionName;
                }
            }
            // A key never found returns defaultValue, not the last header in the file.
            return defaultValue;
        }

        public static void WriteIniValueNative(string filePath, string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

        public static void WriteIniValueNative(string filePath, string section, string key, string value, string comment)
        {
            // The comment rides in front of the key, so the API writes ";comment", a line break
            // and "key=value" as one entry. An empty comment writes the key alone, and so does a
            // key already in the section (only a missing key reads back each of two defaults):
            // the API would never find "key" under the longer name and would add it again.
            if (!string.IsNullOrEmpty(comment) && GetIniValueNative(filePath, section, key, "0") != GetIniValueNative(filePath, section, key, "1"))
            {
                SanitizeComment(ref comment); // every comment line must start with ;
                key = ";" + comment + "\r\n" + key; // \r is needed because with \n alone onboard have problems parsing the ini
            }
            WriteIniValueNative(filePath, section, key, value);
        }

        public static void WriteIniValue(string filePath, string section, string key, string value)
        {
            List<string> lines = new List<string>();
            if (IsFileExists(filePath))
            {
                using (var fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) // filestream to take in account multiple threads and avoid lost of information
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null) lines.Add(line);
                }
            }
            bool foundSection = false;
            bool foundKey = false;
            // Only the first matching line is rewritten; lines before the matched header are never
            // touched.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().StartsWith("[") && lines[i].Trim().EndsWith("]"))
                {
                    // The matched section ends at the next header; a key further down is another's.
                    if (foundSection) break;
                    foundSection = lines[i].Contains(section);
                }
                // The header line itself is not tested for the key. The key must match exactly, so
                // key "port" leaves a "portMax=..." line alone.
                else if (foundSection && lines[i].Split('=')[0].Trim() == key)
                {
                    lines[i] = key + "=" + value;
                    foundKey = true;
                    break;
                }
            }
            // If not found, add the section and the key in this section
            if (!foundSection)
            {
                // A missing or empty file starts from an empty list and ends up holding just this
                // section and key.
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            // add the key in the good section
            else if (!foundKey)
            {
                // Inserts right after the matched section's header, the first one holding the
                // section name. foundSection guarantees it exists, so idx is at least 1.
                int idx = lines.FindIndex(x => x.Trim().StartsWith("[") && x.Trim().EndsWith("]") && x.Contains(section)) + 1;
                lines.Insert(idx, key + "=" + value);
            }

            if (Debug)
            {
                string allLines = string.Join("\n", lines);
                Console.WriteLine("Write ini file (no comment) \"" + filePath + "\" " + allLines);
            }
            // FileMode.Create truncates the file, and FileShare.None keeps other readers out until
            // the whole list is written back.
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs))
            {
                foreach (string line in lines)
                    sw.WriteLine(line);
            }
        }

        public static void WriteIniValue(string filePath, string section, string key, string value, string comment)
        {
            List<string> lines = new List<string>();
            if (IsFileExists(filePath))
            {
                using (var fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)) // filestream to take in account multiple threads and avoid lost of information
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null) lines.Add(line);
                }
            }
            bool foundSection = false;
            bool foundKey = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().StartsWith("[") && lines[i].Trim().EndsWith("]"))
                {
                    if (foundSection) break;
                    foundSection = lines[i].Contains(section);
                }
                else if (foundSection && lines[i].Split('=')[0].Trim() == key)
                {
                    if (!string.IsNullOrEmpty(comment))
                    {
                        SanitizeComment(ref comment); // every comment line must start with ;
                        // Comment and key share one list entry; the embedded "\r\n" splits them
                        // into two lines when written. Comment lines already above the key stay,
                        // so each write with a comment adds another one.
                        lines[i] = ";" + comment + "\r\n" + key + "=" + value;
                    }
                    else
                    {
                        lines[i] = key + "=" + value;
                    }
                    foundKey = true;
                    break;
                }
            }
            // If not found, add the section and the key in this section
            if (!foundSection)
            {
                lines.Add("[" + section + "]");
                if (!string.IsNullOrEmpty(comment))
                {
                    // Only one of the three comment branches runs per call, so the comment is
                    // prefixed only once.
                    SanitizeComment(ref comment); // every comment line must start with ;
                    lines.Add(";" + comment);
                }
                lines.Add(key + "=" + value);
            }
            // add the key in the good section
            else if (!foundKey)
            {
                int idx = lines.FindIndex(x => x.Trim().StartsWith("[") && x.Trim().EndsWith("]") && x.Contains(section)) + 1;
                if (!string.IsNullOrEmpty(comment))
                {
                    SanitizeComment(ref comment); // every comment line must start with ;
                    lines.Insert(idx, ";" + comment + "\r\n" + key + "=" + value); // \r is needed because with \n alone onboard have problems parsing the ini
                }
                else
                {
                    lines.Insert(idx, key + "=" + value);
                }
            }

            if (Debug)
            {
                string allLines = string.Join("\n", lines);
                Console.WriteLine("Write ini file with comment \"" + filePath + "\" " + allLines);
            }
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs))
            {
                foreach (string line in lines)
                    sw.WriteLine(line);
            }
        }

        public static void WriteAllLines(string filePath, IEnumerable<string> lines)
        {
            // A "[name]" line names the section of the key=value lines after it; before any, the
            // section is null and the profile API stores nothing.
            string section = null;
            foreach (var line in lines)
            {
                // Splits at the first '=', so "a=b=c" writes key "a" with value "b=c". Other lines
                // without '=' are dropped, and the key is not trimmed.
                int separatorIndex = line.IndexOf('=');
                if (line.Trim().StartsWith("[") && line.Trim().EndsWith("]"))
                    section = line.Trim().Trim('[', ']');
                else if (separatorIndex >= 0)
                {
                    string key = line.Substring(0, separatorIndex);
                    string value = line.Substring(separatorIndex + 1);
                    WritePrivateProfileString(section, key, value, filePath);
                }
            }
        }

        /// <summary>
        /// Verif that a file does exist
        /// </summary>
        /// <param name="filePath">Path to the file</param>
        /// <returns></returns>
        public static bool IsFileExists(string filePath)
        {
            return Helpers.IsFileExists(filePath);
        }

        // check if the file can be accessed now
        public static bool IsFileAvailable(string filePath)
        {
            return Helpers.IsFileAvailable(filePath);
        }

        private static void SanitizeComment(ref string comment)
        {
            // The second replace also hits the '\n' of a CRLF, so "a\r\nb" becomes "a\r\n;;b" and
            // "a\nb" becomes "a\n;b". The first line gets its ';' from the caller.
            comment = comment.Replace("\r\n", "\r\n;").Replace("\n", "\n;");
        }
    }

    /// <summary>
    /// GalsaroIni public Extension
    /// </summary>
    public static class GalsaroIniFileHelpers
    {
        /// <summary>
        /// Get the section name and the value of the corresponding key
        /// </summary>
        /// <param name="list">Dictionary</param>
        /// <param name="key">The key to search</param>
        /// <returns>return the section and the extracted KeyValuePair</returns>
        public static KeyValuePair<string, GalsaroIni> GetByKey(this IDictionary<string, IEnumerable<GalsaroIni>> list, string key)
        {
            var keyValuePair = new KeyValuePair<string, GalsaroIni>();
            foreach (var elem in list)
            {
                foreach (var t in elem.Value)
                {
                    // Exact, case-sensitive key comparison.
                    if (t.GetKey() != key) continue;
                    keyValuePair = new KeyValuePair<string, GalsaroIni>(elem.Key, t);
                    // break leaves only the inner loop, so a key present in several sections
                    // returns the last of them. No match returns a default pair with a null
                    // section and a null item.
                    break;
                }
            }

            return keyValuePair;
        }

        /// <summary>
        /// Get the section name and the value of the corresponding key
        /// </summary>
        /// <param name="list">Dictionary</param>
        /// <param name="key">The key to search</param>
        /// <returns>return the section and the extracted KeyValuePair</returns>
        public static KeyValuePair<string, GalsaroIni> GetByKey(this IDictionary<string, IList<GalsaroIni>> list, string key)
        {
            // Same rule as the IEnumerable overload: the last section holding the key wins.
            var keyValuePair = new KeyValuePair<string, GalsaroIni>();
            foreach (var elem in list)
            {
                foreach (var t in elem.Value)
                {
                    if (t.GetKey() != key) continue;
                    keyValuePair = new KeyValuePair<string, GalsaroIni>(elem.Key, t);
                    break;
                }
            }

            return keyValuePair;
        }
    }

    /// <summary>
    /// GalsaroIni helper class
    /// </summary>
    public class GalsaroIni
    {
        public string Comment { get; set; }
        /// <summary>
        /// The value is dynamic, so members used on it are bound at run time.
        /// </summary>
        public KeyValuePair<string, dynamic> KeyValuePair { get; set; }

        public GalsaroIni()
        {
            // The default pair has a null key, so GetKey returns null until a key is set.
            KeyValuePair = new KeyValuePair<string, dynamic>();
        }

        public GalsaroIni(string key, dynamic value)
        {
            KeyValuePair = new KeyValuePair<string, dynamic>(key, value);
        }
        public GalsaroIni(string key, dynamic value, string comment)
        {
            KeyValuePair = new KeyValuePair<string, dynamic>(key, value);
            Comment = comment;
        }

        public string GetKey()
        {
            return KeyValuePair.Key;
        }

        public dynamic GetValue()
        {
            return KeyValuePair.Value;
        }
    }
}
