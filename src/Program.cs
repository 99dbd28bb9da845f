/*
 * Waits for a running process to exit, uninstalls the installed product whose display name
 * matches, runs a new installer passively, deletes the installer file and relaunches the
 * application. Main acts only when given exactly four arguments: a process id, a product display
 * name, an installer path and an application path. GetGuid finds the product code that msiexec
 * needs for the uninstall step by searching the machine's Uninstall registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
namespace Complex.Update
{
    class Program
    {
        static void Main(string[] args)
        {
            // With any other argument count the program exits without doing anything, and
            // int.Parse throws if the first argument is not a number.
            if (args.Length == 4)
            {
                int processId = int.Parse(args[0]);
                string unInstallName = args[1].Replace("\"", "");
                string newPath = args[2].Replace("\"", "");
                string appPath = args[3].Replace("\"", "");

                // A zero or negative id skips the wait. GetProcessById throws ArgumentException
                // when no such process runs, which leaves p null so the update goes on.
                if(processId > 0)
                {
                    Process p = null;
                    try
                    {
                        p = Process.GetProcessById(processId);
                    }
                    catch (ArgumentException)
                    {
                    }
                    if (p != null)
                    {
                        // An empty application path is taken from the waited process's executable,
                        // so that program can be restarted at the end.
                        if(string.IsNullOrEmpty(appPath))
                            appPath = p.MainModule.FileName;
                        p.WaitForExit();
                    }
                }
                // If no product matches, the uninstall is skipped and the new installer still
                // runs.
                var guid = GetGuid(unInstallName);
                if (guid != null)
                {
                    var uninstall = Process.Start("msiexec.exe", "/x " + guid + " /passive");
                    uninstall.WaitForExit();
                }

                Process install = Process.Start(newPath, "/passive");
                install.WaitForExit();
                // The installer file is deleted only after the install process has exited.
                File.Delete(newPath);
                if(!string.IsNullOrEmpty(appPath))
                Process.Start(appPath, "");
            }
        }



        public static string GetGuid(string productDisplayName)
        {
            RegistryKey localmachine = Registry.LocalMachine;
            string regpath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            RegistryKey products = localmachine.OpenSubKey(regpath);

            string[] productnames = products.GetSubKeyNames();

            using (products)
            foreach (string productname in productnames)
            {
                using (RegistryKey product = products.OpenSubKey(productname))
                if (product != null)
                {
                    string displayname = (string) product.GetValue("DisplayName");
                    if (displayname == productDisplayName)
                    {
                        string uninstall_string = (string) product.GetValue("UninstallString");
                        // Takes the text from the first '{' through the next '}'. For example,
                        // "MsiExec.exe /X{ABC}" gives "{ABC}", and with no closing brace the rest
                        // of the string is taken. An entry without '{' is skipped, so a later
                        // matching entry can still be found.
                        int start = uninstall_string == null ? -1 : uninstall_string.IndexOf('{');
                        if (start < 0)
                            continue;
                        int end = uninstall_string.IndexOf('}', start);
                        string guid = end < 0 ? uninstall_string.Substring(start) : uninstall_string.Substring(start, end - start + 1);
                        return guid;
                    }
                }
            }
            // Returns null when no entry matches or no matching entry holds a brace.
            return null;
        }
    }
}
