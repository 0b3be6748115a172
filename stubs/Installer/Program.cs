// Stand-in for the client's installer program (TouchpointAnalyticsClientInstaller.exe), which is another
// program and not built here. It only applies the auto-update switch the API passes it:
// --enable-auto-update or --disable-auto-update is recorded as the single word "enabled" or "disabled"
// in the text file AutoUpdate.txt in the client's data folder
// (<common application data>/IXVEVO/IXVEVO Touchpoint Analytics Client, /usr/share/... under Mono).
// Any other argument is refused with exit code 1 and the record is left as it was.
using System;
using System.IO;

namespace TouchpointAnalyticsClientInstaller
{
    /// <summary>
    /// Entry point of the installer stand-in.
    /// </summary>
    public static class Program
    {
        private static readonly string RecordPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IXVEVO", "IXVEVO Touchpoint Analytics Client", "AutoUpdate.txt");

        /// <summary>
        /// Records the auto-update flag given on the command line.
        /// </summary>
        public static int Main(string[] args)
        {
            string state;
            if (args.Length == 1 && args[0] == "--enable-auto-update")
            {
                state = "enabled";
            }
            else if (args.Length == 1 && args[0] == "--disable-auto-update")
            {
                state = "disabled";
            }
            else
            {
                Console.Error.WriteLine("usage: TouchpointAnalyticsClientInstaller --enable-auto-update | --disable-auto-update");
                return 1;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath));
            File.WriteAllText(RecordPath, state + Environment.NewLine);
            return 0;
        }
    }
}
