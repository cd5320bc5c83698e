/*
 * Prepares a machine for a desktop application. It finds the application's folder in the Windows
 * Installer assembly list and marks its executable to run as administrator. It then grants the
 * local Users group full control of that folder, copies bundled DLLs into the system directories
 * and registers one with Regsvr32, and on 64-bit systems starts a bundled database engine
 * installer. Main runs these steps in a fixed order because the folder found first (Etimepath)
 * feeds the permission, copy and install steps. Each step catches its own errors and appends them
 * to Logs.txt beside the program, so a failure in one step does not stop the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;


namespace UtilitiF
{
    class Program
    {
        static string Currentpath { get; set; }
        static string Windir { get; set; }
        /// <summary>
        /// Holds the folder that contains the application's executable, or Currentpath when none is
        /// registered. SetShortcutProperty sets it and the later steps read it.
        /// </summary>
        static string Etimepath { get; set; }
        static void Main(string[] args)
        {
            Windir = System.Environment.GetEnvironmentVariable("windir");
            Currentpath = AppDomain.CurrentDomain.BaseDirectory;
            // LdrSet's result chooses the branch. A result of 0 means Ldr64 was started, and then
            // the 32-bit copy and registration into SysWOW64 also run; otherwise only the 64-bit
            // steps run.
            if (System.Environment.Is64BitOperatingSystem)
            {
                if (LdrSet() == 0)
                {
                    SetShortcutProperty();
                    Directorycontrol();
                    CopyDll(64);
                    RegisterSDK(64);
                    CopyDll(32);
                    RegisterSDK(32);
                    InstallMsAccessEngine();
                }
                else
                {
                    SetShortcutProperty();
                    Directorycontrol();
                    CopyDll(64);
                    RegisterSDK(64);
                    InstallMsAccessEngine();
                }
               
            }
            else
            {
                // On a 32-bit OS, CopyDll(64) takes its DLLs from the 32bit folder and copies them
                // to System32.
                SetShortcutProperty();
                Directorycontrol();
                CopyDll(64);
                RegisterSDK(64);
            }
           
        }
       
        /// <summary>
        /// Returns the subkey names under the machine's Installer assemblies key, or null if
        /// reading fails. A missing key makes OpenSubKey return null, so GetSubKeyNames throws, and
        /// the exception is caught and logged.
        /// </summary>
        private static string[] GetInstallerAssemblies()
        {
            string[] Names = null;
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Assemblies");
                Names = regkey.GetSubKeyNames();
                regkey.Close();  
            }
            catch (Exception ex)
            {
                ErrorWriter("Set Shortcut Property = "+ex.Message);
            }
            return Names;
           
        }
        private static void SetShortcutProperty()
        {
            string exeAssembly = null;
            try
            {
                // A null result is treated as an empty list. If several names match, the last one
                // wins.
                foreach (var item in GetInstallerAssemblies() ?? new string[0])
                {
                    if (item.Contains("eTimeTrackLite.exe"))
                    {
                        exeAssembly = item;
                    }

                }
                if (exeAssembly == null)
                {
                    Etimepath = Currentpath;
                }
                else
                {
                    RegistryKey userLayers = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                    // Names in this key use '|' where a path has '\', so they are converted back
                    // to form the executable path used as the value name. The RUNASADMIN layer is
                    // written for both the current user and the machine.
                    userLayers.SetValue(exeAssembly.Replace('|', '\\'), "~ RUNASADMIN");
                    userLayers.Close();
                    RegistryKey machineLayers = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                    machineLayers.SetValue(exeAssembly.Replace('|', '\\'), "~ RUNASADMIN");
                    machineLayers.Close();
                    // Strips the executable's file name, leaving the folder with its trailing
                    // backslash. InstallMsAccessEngine relies on that trailing separator when it
                    // appends "64bit".
                    Etimepath = exeAssembly.Replace('|', '\\').Replace("eTimeTrackLite.exe", "");
                }
            }
            catch (Exception ex)
            {
                ErrorWriter("Set Shortcut Property = " + ex.Message);
            }
           
        }
        /// <summary>
        /// Starts Ldr64 with "setwow" and returns 0 if the process starts, or 1 if starting it
        /// throws. It does not wait for the process or read its exit code.
        /// </summary>
        private static int LdrSet()
        {
            int i = 0;
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Windir + @"\Microsoft.NET\Framework64\v2.0.50727\Ldr64.exe";
                process.StartInfo.Arguments = @"setwow";
                process.StartInfo.CreateNoWindow = false;
                try
                {
                    process.Start();
                    i = 0;
                   
                }
                catch(Exception  ex)
                {
                    ErrorWriter("LdrSet"+ex.Message);
                    i = 1;
                   
                }
               
               
            }
            return i;
        }
        /// <summary>
        /// When v is 32 this targets the copy in SysWOW64; any other value targets the copy in
        /// System32. Both cases start the same Regsvr32 from system32 and do not wait for it.
        /// </summary>
        private static void RegisterSDK(int v)
        {
            string WindDirpath = null;
            if (v == 32)
            {
                WindDirpath = @"\SysWOW64\zkemkeeper.dll";

            }
            else
            {
                WindDirpath = @"\System32\zkemkeeper.dll";
            }

            using (Process process = new Process())
            {  
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Windir + @"\system32\Regsvr32.exe";
                process.StartInfo.Arguments = Windir + WindDirpath;
                process.StartInfo.CreateNoWindow = false;
                try
                {
                    process.Start();
                 
                }
                catch (Exception ex)
                {
                    ErrorWriter("Register SDK = " + ex.Message);
                   
                }

            }
        }
        private static void CopyDll(int v)
        {
            string path = null;
            string winddir = null;
            if (v == 32)
            {
                path = Currentpath + @"\32bit\";
                 winddir = @"\SysWOW64\";
            }
            else
            {
                // In the 64-bit case the source folder depends on the OS: Etimepath\64bit on a
                // 64-bit system, Currentpath\32bit on a 32-bit one.
                path = System.Environment.Is64BitOperatingSystem ? Etimepath + @"\64bit\" : Currentpath + @"\32bit\";
                winddir = @"\System32\";
            }


            try
            {

                // Each .dll in the source folder overwrites any file of the same name in the
                // target. The first failed copy ends the loop, so the remaining files are skipped.
                foreach (var item in Directory.GetFiles(path, "*.dll"))
                {
                    string name = Path.GetFileName(item);
                    File.Copy(item, Windir + winddir + name, true);
                }
               
            }
            catch (Exception ex)
            {
                ErrorWriter("Copy Dll = " + ex.Message);
            }
          
       }
        private static void InstallMsAccessEngine()
        {
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                // Relies on Etimepath ending with a separator, which gives a path such as
                // "<folder>\64bit\AccessDatabaseEngine_x64.exe". The installer is started and not
                // waited on.
                process.StartInfo.FileName = Etimepath + "64bit"+ @"\AccessDatabaseEngine_x64.exe";
                process.StartInfo.Arguments = @"/passive /norestart";
                process.StartInfo.CreateNoWindow = false;
                try
                {
                    process.Start();

                }
                catch (Exception ex)
                {
                    ErrorWriter("Install MsAccess Engine 64 Bit = " + ex.Message);
                }

            }
        }
        /// <summary>
        /// Gives the local "Users" group full control of Etimepath, inherited by its subfolders and
        /// files.
        /// </summary>
        private static void Directorycontrol()
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(Etimepath);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();

                FileSystemAccessRule fsa = new FileSystemAccessRule("Users",FileSystemRights.FullControl,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,AccessControlType.Allow);
                bool result;
                // Set replaces any existing allow rule for Users with this one. If that reports no
                // change, the rule is added instead, and the result is then written back to the
                // folder.
                directorySecurity.ModifyAccessRule(AccessControlModification.Set, fsa, out result);
                if (!result)
                {
                    directorySecurity.AddAccessRule(fsa);
                }
                directoryInfo.SetAccessControl(directorySecurity);
            }
            catch (Exception ex)
            {
                ErrorWriter("Directory Control = "+ex.Message);
            }
           
        }
        /// <summary>
        /// Appends a timestamped line to Logs.txt in the program's folder. Unlike the steps it
        /// serves, it has no handler, so a failure to write the log passes up to the caller.
        /// </summary>
        private static void ErrorWriter(string error)
        {
            using (StreamWriter streamWriter = new StreamWriter(Currentpath + "Logs.txt", true))
            {
                streamWriter.WriteLine(DateTime.Now.ToString() + " = " + error);

            }
        }
    }
}
