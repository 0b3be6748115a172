// Stand-in for the WMI classes behind System.Management, which Mono does not implement: answered from this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// The WMI classes the client queries, read at query time from /proc, /sys, /etc and the
    /// environment. Values have WMI's types: uint32 for ids, bit depth and adapter memory, strings otherwise.
    /// </summary>
    internal static class MachineClasses
    {
        private static readonly Dictionary<string, KeyValuePair<string[], Func<IEnumerable<Dictionary<string, object>>>>> Classes =
            new Dictionary<string, KeyValuePair<string[], Func<IEnumerable<Dictionary<string, object>>>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_VideoController", Class(VideoControllers, "CurrentBitsPerPixel", "AdapterRAM") },
                { "Win32_Process", Class(Processes, "ProcessId", "ParentProcessId", "Name") },
                { "Win32_BIOS", Class(Bios, "SerialNumber") },
                { "Win32_ComputerSystemProduct", Class(ComputerSystemProduct, "UUID") },
                { "Win32_OperatingSystem", Class(OperatingSystem, "Locale") },
            };

        internal static bool TryGet(string className, out string[] schema, out Func<IEnumerable<Dictionary<string, object>>> rows)
        {
            KeyValuePair<string[], Func<IEnumerable<Dictionary<string, object>>>> found;
            bool known = Classes.TryGetValue(className, out found);
            schema = found.Key;
            rows = found.Value;
            return known;
        }

        private static KeyValuePair<string[], Func<IEnumerable<Dictionary<string, object>>>> Class(Func<IEnumerable<Dictionary<string, object>>> rows, params string[] schema)
        {
            return new KeyValuePair<string[], Func<IEnumerable<Dictionary<string, object>>>>(schema, rows);
        }

        private static Dictionary<string, object> Row(params object[] namesAndValues)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                row[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
            return row;
        }

        /// <summary>
        /// One row per display device: each DRM card (/sys/class/drm/cardN) and each framebuffer
        /// (/sys/class/graphics/fbN) that belongs to no card. CurrentBitsPerPixel is the
        /// framebuffer's depth (null for a card without one), AdapterRAM the card's VRAM where the
        /// driver tells it (mem_info_vram_total), capped to uint32 as WMI does, else null.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> VideoControllers()
        {
            var devices = new SortedDictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (string card in Entries("/sys/class/drm").Where(d => Regex.IsMatch(Path.GetFileName(d), @"^card\d+$")))
            {
                string vram = ReadLine(Path.Combine(card, "device/mem_info_vram_total"));
                ulong bytes;
                object ram = ulong.TryParse(vram, out bytes) ? (object)(uint)Math.Min(bytes, uint.MaxValue) : null;
                devices[Path.GetFileName(card)] = Row("CurrentBitsPerPixel", null, "AdapterRAM", ram);
            }
            foreach (string fb in Entries("/sys/class/graphics").Where(d => Path.GetFileName(d).StartsWith("fb")))
            {
                uint bits;
                if (!uint.TryParse(ReadLine(Path.Combine(fb, "bits_per_pixel")), out bits))
                {
                    continue;
                }
                // A framebuffer emulated by a DRM driver lists its card under device/drm.
                string key = Entries(Path.Combine(fb, "device/drm")).Select(Path.GetFileName).FirstOrDefault(devices.ContainsKey)
                    ?? Path.GetFileName(fb);
                if (!devices.ContainsKey(key))
                {
                    devices[key] = Row("CurrentBitsPerPixel", null, "AdapterRAM", null);
                }
                if (devices[key]["CurrentBitsPerPixel"] == null)
                {
                    devices[key]["CurrentBitsPerPixel"] = bits;
                }
            }
            return devices.Values;
        }

        /// <summary>
        /// One row per /proc entry. Name is the program's file name: argv[0]'s when it extends
        /// the kernel's 15-character name, and for a program run by mono the .exe it runs, as
        /// Windows names it.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Processes()
        {
            foreach (string dir in Entries("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string stat = ReadLine(Path.Combine(dir, "stat"));
                string cmdline = ReadLine(Path.Combine(dir, "cmdline"));
                if (stat == null)
                {
                    continue;   // ended while listed
                }
                int open = stat.IndexOf('(');
                int close = stat.LastIndexOf(')');
                string comm = stat.Substring(open + 1, close - open - 1);
                uint ppid = uint.Parse(stat.Substring(close + 2).Split(' ')[1], CultureInfo.InvariantCulture);

                string name = comm;
                string[] args = (cmdline ?? "").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length > 0)
                {
                    string program = Path.GetFileName(args[0]);
                    string exe = args.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (program.StartsWith("mono") && exe != null)
                    {
                        name = Path.GetFileName(exe);
                    }
                    else if (program.StartsWith(comm, StringComparison.Ordinal))
                    {
                        name = program;
                    }
                }
                yield return Row("ProcessId", uint.Parse(Path.GetFileName(dir), CultureInfo.InvariantCulture), "ParentProcessId", ppid, "Name", name);
            }
        }

        /// <summary>
        /// The firmware's serial number (readable by root only on most machines), else null.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Bios()
        {
            yield return Row("SerialNumber", ReadLine("/sys/class/dmi/id/product_serial"));
        }

        /// <summary>
        /// The firmware's UUID in upper case as WMI gives it, else the machine id as a GUID.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> ComputerSystemProduct()
        {
            string uuid = ReadLine("/sys/class/dmi/id/product_uuid");
            Guid machineId;
            if (string.IsNullOrEmpty(uuid) && Guid.TryParseExact(ReadLine("/etc/machine-id") ?? "", "N", out machineId))
            {
                uuid = machineId.ToString("D");
            }
            yield return Row("UUID", string.IsNullOrEmpty(uuid) ? null : uuid.ToUpperInvariant());
        }

        /// <summary>
        /// Locale is the LCID in hex ("0409") of the locale LC_ALL or LANG names (en_US.UTF-8 is
        /// en-US); C, POSIX, unset or unknown is the invariant culture, "007F".
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> OperatingSystem()
        {
            string locale = Environment.GetEnvironmentVariable("LC_ALL");
            if (string.IsNullOrEmpty(locale))
            {
                locale = Environment.GetEnvironmentVariable("LANG");
            }
            string name = (locale ?? "").Split('.', '@')[0].Replace('_', '-');
            CultureInfo culture = CultureInfo.InvariantCulture;
            if (name.Length > 0 && name != "C" && name != "POSIX")
            {
                try
                {
                    culture = CultureInfo.GetCultureInfo(name);
                }
                catch (CultureNotFoundException)
                {
                }
            }
            yield return Row("Locale", culture.LCID.ToString("X4", CultureInfo.InvariantCulture));
        }

        private static IEnumerable<string> Entries(string dir)
        {
            try
            {
                return Directory.GetFileSystemEntries(dir);
            }
            catch (IOException)
            {
                return new string[0];
            }
            catch (UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// The file's content without the final newline, or null when it cannot be read.
        /// </summary>
        private static string ReadLine(string path)
        {
            try
            {
                return File.ReadAllText(path).TrimEnd('\n', ' ');
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
