/*
 * Reads the tool's settings from Config.ini in the executing assembly's folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace StaticClass
{
    public static class IniConfig
    {
        const string FileName = "Config.ini";

        /// <summary>
        /// Returns ModelName from the given section, or "" when the file, the section or the key is
        /// missing.
        /// </summary>
        public static string GetDeviceModelName(string Section)
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, FileName);
            if (!File.Exists(path))
            {
                return "";
            }

            string current = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int index = line.IndexOf('=');
                if (index > 0 && string.Equals(current, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), "ModelName", StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return "";
        }
    }
}
