using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// The client's settings file, TouchpointAnalyticsClient.ini in the data folder: "[Section]"
    /// lines and "Key=Value" lines. Read and written on every access, so every process sees the
    /// last value written.
    /// </summary>
    internal static class IniFile
    {
        private static readonly object _lock = new object();

        internal static readonly string FilePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TouchpointAnalyticsClient.ini");

        /// <summary>
        /// The value of the key, or null when the file, the section or the key is absent.
        /// </summary>
        internal static string Read(string section, string key)
        {
            lock (_lock)
            {
                var lines = ReadLines();
                var index = Find(lines, section, key);
                return index < 0 ? null : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// Sets the key, adding the section and the key where missing; null removes the key.
        /// </summary>
        internal static void Write(string section, string key, string value)
        {
            lock (_lock)
            {
                var lines = ReadLines();
                var index = Find(lines, section, key);
                var line = key + "=" + value;
                if (index >= 0)
                {
                    if (value == null)
                    {
                        lines.RemoveAt(index);
                    }
                    else
                    {
                        lines[index] = line;
                    }
                }
                else if (value != null)
                {
                    var sectionIndex = lines.FindIndex(l => IsSection(l, section));
                    if (sectionIndex < 0)
                    {
                        lines.Add("[" + section + "]");
                        lines.Add(line);
                    }
                    else
                    {
                        lines.Insert(sectionIndex + 1, line);
                    }
                }

                FileSystemUtils.ReplaceAllText(FilePath, string.Concat(lines.Select(l => l + Environment.NewLine)));
            }
        }

        private static List<string> ReadLines()
        {
            return File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath)) : new List<string>();
        }

        private static int Find(List<string> lines, string section, string key)
        {
            var inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    inSection = IsSection(line, section);
                }
                else if (inSection && line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool IsSection(string line, string section)
        {
            return string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase);
        }
    }
}
