// Stand-in for the virtual serial port driver's installer (vspax_oem_8.exe). With /silent it
// leaves what the installer leaves in the registry: the Uninstall key with Publisher and
// InstallLocation. It installs no driver.
using System;
using System.Linq;
using Microsoft.Win32;

namespace vspax_oem_8
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (!args.Contains("/silent"))
            {
                Console.WriteLine("usage: vspax_oem_8.exe /silent");
                return 1;
            }
            using (var key = Registry.LocalMachine.CreateSubKey(
                       "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Virtual Serial Port ActiveX"))
            {
                key.SetValue("Publisher", "ELTIMA Software");
                key.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
            }
            return 0;
        }
    }
}
