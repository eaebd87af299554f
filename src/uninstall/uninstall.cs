/*
 * Removes a per-user install of the application in two stages. When Main runs from anywhere other
 * than the user temp folder, it copies the installed uninstall.exe into temp under a fresh GUID
 * name, starts that copy hidden and exits. The copy, whose base directory is then the temp folder,
 * does the actual removal: the desktop shortcut, the company menu folders unless the SmartZone
 * registry key exists, both HKCU keys, and finally the application folder. Each missing item is
 * reported to the console, and the remaining steps still run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

// ReSharper disable once CheckNamespace
namespace uninstaller
{
    internal class Program
    {
        /// <summary>
        /// PUBLIC_NAME and COMPANY are constants, so these static initializers can use them even
        /// though they are declared further down.
        /// </summary>
        private static readonly string DESKTOP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        private static readonly string DESKTOP_SHORTCUT = Path.Combine(DESKTOP_PATH, $"{PUBLIC_NAME}.lnk");

        private static readonly string PROGRAMS_PATH = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        /// <summary>
        /// This is the whole company folder, not just this product's entry, which is why it is kept
        /// when SmartZone is installed.
        /// </summary>
        private static readonly string PROGRAMS_ENTRY = Path.Combine(PROGRAMS_PATH, COMPANY);

        private static readonly string START_MENU_PATH = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        private static readonly string START_MENU_ENTRY = Path.Combine(START_MENU_PATH, COMPANY);

        private static readonly string LOCAL_APP_DATA_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// For example LocalAppData\Welrolia\Command Center, which holds the installed
        /// uninstall.exe and is deleted last.
        /// </summary>
        private static readonly string APPLICATION_PATH = Path.Combine(LOCAL_APP_DATA_PATH, COMPANY, PUBLIC_NAME);

        private const string COMPANY = "Welrolia";
        private const string PUBLIC_NAME = "Command Center";

        // HKCU\Software\WelroliaCommandCenter
        private const string HKCU_SOFTWARE_KEY = "Software\\WelroliaCommandCenter";

        // HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\WelroliaCommandCenter
        private const string HKCU_UNINSTALLER_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WelroliaCommandCenter";


        // Used for checking if we're in the self copied uninstaller tempfile
        private static readonly string APPLICATION_RUNTIME_PATH = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Compared by exact string equality with APPLICATION_RUNTIME_PATH to decide which stage
        /// Main runs.
        /// </summary>
        private static readonly string USER_TEMP_PATH = Path.GetTempPath();

        private const bool SMARTZONE_UNINSTALLER = false;
        private const bool COMMAND_CENTER_UNINSTALLER = true;

        /// <summary>
        /// OpenSubKey returns null for a missing key, and any exception such as denied access also
        /// leaves the result false.
        /// </summary>
        private static bool CommandCenterInstalled()
        {
            bool result = false;
            try
            {
                RegistryKey subkey = Registry.CurrentUser.OpenSubKey(HKCU_SOFTWARE_KEY);
                result = subkey != null;
            }
            catch (Exception)
            {
                // ignored
            }

            return result;
        }

        /// <summary>
        /// Same check as above, for the key whose presence keeps the shared company folders in
        /// place.
        /// </summary>
        private static bool SmartZoneInstalled()
        {
            bool result = false;

            try
            {
                RegistryKey subkey = Registry.CurrentUser.OpenSubKey("Software\\WelroliaSmartZone");
                result = subkey != null;
            }
            catch (Exception)
            {
                // ignored
            }

            return result;
        }

        private static void Main(string[] args)
        {
            // First stage: hand off to a temp copy so that the removal runs from outside the
            // folder it deletes.
            if (!APPLICATION_RUNTIME_PATH.Equals(USER_TEMP_PATH))
            {
                string uninstallerPath = Path.Combine(APPLICATION_PATH, "uninstall.exe");
                if (File.Exists(uninstallerPath))
                {
                    // A new GUID per run keeps the name unique, since File.Copy without overwrite
                    // throws if the target already exists.
                    string uninstallerTempName = string.Format($"{System.Guid.NewGuid()}.exe");
                    string uninstallerTempPath = Path.Combine(USER_TEMP_PATH, uninstallerTempName);
                    File.Copy(uninstallerPath, uninstallerTempPath);
                    int attempt = 0;
                    // Waits at most 10 one-second rounds, then starts the copy whether or not it
                    // has appeared.
                    while (!File.Exists(uninstallerTempPath))
                    {
                        if (attempt >= 10)
                            break;
                        
                        Console.WriteLine($"Waiting for {uninstallerTempPath} to copy. ({attempt + 1})");
                        Thread.Sleep(1000);
                        attempt++;
                    }

                    Console.WriteLine($"Running uninstaller {uninstallerTempPath}");
                    // With shell execute off and no window requested, the second stage runs
                    // without a visible console.
                    ProcessStartInfo processInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        FileName = uninstallerTempPath,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    Process.Start(processInfo);
                }
                else
                {
                    Console.WriteLine($"Could not find {uninstallerPath}");
                }

                // The first stage ends here without removing anything, whether or not the copy was
                // started.
                Environment.Exit(0);
            }
            
            if (File.Exists(DESKTOP_SHORTCUT))
            {
                File.Delete(DESKTOP_SHORTCUT);
            }
            else
            {
                Console.WriteLine($"Could not find {DESKTOP_SHORTCUT}");
            }

            // The Programs and Start Menu folders are shared with SmartZone, so they are removed
            // only when its key is absent.
            if (SmartZoneInstalled())
            {
                Console.WriteLine($"Skipping the removal of {PROGRAMS_ENTRY} and {START_MENU_ENTRY} since SmartZone is installed");

            }
            else
            {
                if (Directory.Exists(PROGRAMS_ENTRY))
                {
                    // The recursive flag removes every shortcut inside the folder as well.
                    Directory.Delete(PROGRAMS_ENTRY, true);
                }
                else
                {
                    Console.WriteLine($"Could not find {PROGRAMS_ENTRY}");
                }

                if (Directory.Exists(START_MENU_ENTRY))
                {
                    Directory.Delete(START_MENU_ENTRY, true);
                }
                else
                {
                    Console.WriteLine($"Could not find {START_MENU_ENTRY}");
                }
            }

            // DeleteSubKeyTree throws when the key is missing, and catching it lets the remaining
            // steps still run.
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(HKCU_SOFTWARE_KEY);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not find {HKCU_SOFTWARE_KEY}: {ex}");
            }

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(HKCU_UNINSTALLER_KEY);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not find {HKCU_UNINSTALLER_KEY}: {ex}");
            }


            // This folder goes last because it contains the installed uninstall.exe that the first
            // stage copied.
            if (Directory.Exists(APPLICATION_PATH))
            {
                Directory.Delete(APPLICATION_PATH, true);
            }
            else
            {
                Console.WriteLine($"Could not find {APPLICATION_PATH}");
            }

            Environment.Exit(0);
            
        }
    }
}
