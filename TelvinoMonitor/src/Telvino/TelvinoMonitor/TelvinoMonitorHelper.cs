using System;
using System.Management;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Quasavia.Telvino.TelvinoMonitor.Properties;

namespace Quasavia.Telvino.TelvinoMonitor
{
    /// <summary>
    /// Shared file, process and timing helpers used by the service and the worker host.
    /// </summary>
    public static class TelvinoMonitorHelper
    {
        public static string AssemblyTitle
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The title comes from the assembly's AssemblyTitleAttribute.
                AssemblyTitleAttribute attr = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(
                    assembly, typeof(AssemblyTitleAttribute));
                return attr.Title;
            }
        }

        /// <summary>
        /// Gets the TelvinoMonitor version number from the Settings object.
        /// </summary>
        public static string ProductVersion
        {
            get
            {
                return Settings.Default.Version;
            }
        }

        /// <summary>
        /// Returns true when the file is already absent and false when clearing its attributes or
        /// File.Delete throws.
        /// </summary>
        public static bool DeleteFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    // Remove read only attribute, add error handling
                    File.SetAttributes(fileName, FileAttributes.Normal);
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    return false;
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Merges the source tree into the destination, overwriting files of the same name. A
        /// failing file is logged and the copy carries on, so a partial copy is possible. Errors
        /// are never thrown to the caller.
        /// </summary>
        public static void CopyDirectory(string source, string destination)
        {
            try
            {
                //
                // Ensure the destination exists first
                //

                if (!Directory.Exists(destination))
                {
                    Directory.CreateDirectory(destination);
                }

                // Files are copied before recursing, so each level's files exist before its
                // subfolders are filled.
                foreach (var file in Directory.GetFiles(source))
                {
                    var target = Path.Combine(destination, Path.GetFileName(file));

                    // Try and delete the file, maybe it exists
                    DeleteFile(target);

                    try
                    {
                        File.Copy(file, target);
                    }
                    catch (Exception ex)
                    {
                        LogError("CopyDirectory(" + source + "," + destination + " failed at " + file, ex);
                    }
                }

                foreach (var directory in Directory.GetDirectories(source))
                {
                    var target = Path.Combine(destination, Path.GetFileName(directory));
                    CopyDirectory(directory, target);
                }
            }
            catch (Exception ex)
            {
                LogError("CopyDirectory(" + source + "," + destination + " failed", ex);
            }
        }	// CopyDirectory()

        public static void LogError(string context, Exception ex)
        {
            Trace.TraceError("{0}: {1}", context, ex);
        }

        /// <summary>
        /// Starts the command detached through WMI and returns at once. It does not wait for the
        /// process or check the result of Create.
        /// </summary>
        public static void RunViaWmi(string command, string arguments = null, string workingDir = null)
        {
            using (var processClass = new ManagementClass("Win32_Process"))
            {
                var startupClass = new ManagementClass("Win32_ProcessStartup");

                // DETACHED_PROCESS == 8
                startupClass.Properties["CreateFlags"].Value = 8;

                var parameters = processClass.GetMethodParameters("Create");
                // A null argument string leaves only the command, with no trailing space.
                parameters["CommandLine"] = command + (arguments != null ? " " + arguments : string.Empty);

                if (!String.IsNullOrEmpty(workingDir))
                {
                    parameters["CurrentDirectory"] = workingDir;
                }

                parameters["ProcessStartupInformation"] = startupClass;
                processClass.InvokeMethod("Create", parameters, null);
            }
        }

        /// <summary>
        /// Runs a process hidden and waits for it. ExitCode stays at Int32.MinValue when the start
        /// fails, with the exception kept in Exception.
        /// </summary>
        public static SimpleResult Run(string command, string arguments = null, string workingDir = null)
        {
            var result = new SimpleResult();

            try
            {
                using (var p = new Process())
                {
                    p.EnableRaisingEvents = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.CreateNoWindow = true;
                    // Environment variables are expanded in the file name, arguments and working
                    // directory, so callers may pass %WINDIR% style paths.
                    p.StartInfo.FileName = Environment.ExpandEnvironmentVariables(command);

                    if (arguments != null) p.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(arguments);
                    if (workingDir != null) p.StartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(workingDir);

                    p.Start();

                    var output = new System.Text.StringBuilder();
                    p.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data != null) output.AppendLine(e.Data);
                    };

                    // Stdout is read asynchronously while stderr is read to the end on this
                    // thread. If both pipes were read synchronously, a full pipe could block both
                    // processes.
                    p.BeginOutputReadLine();
                    result.Error = p.StandardError.ReadToEnd();
                    // WaitForExit comes after ReadToEnd, so the process cannot stall on a full
                    // stderr pipe while being waited on.
                    p.WaitForExit();

                    result.ExitCode = p.ExitCode;
                    p.Close();

                    // Output stays null when nothing was written, and becomes empty when only a
                    // single blank line was written.
                    if (output.Length > 0)
                    {
                        result.Output = output.ToString();

                        if (result.Output == Environment.NewLine)
                        {
                            result.Output = string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Exception = ex;
            }

            // An empty stderr is reported as null, so callers can test Error against null alone.
            if (result.Error != null && result.Error.Length == 0)
            {
                result.Error = null;
            }

            return result;
        }

        /// <summary>
        /// Deletes files first, then subfolders. Subfolders are removed once empty. The target
        /// itself is removed only when deleteIfEmpty is true, so Stop can clear the worker folder
        /// while keeping it. All errors are swallowed.
        /// </summary>
        public static void DeepDelete(string target, bool deleteIfEmpty = false)
        {
            // SECURITY && SAFETY: DO NOT remove this code. The code prevents an error in configuration or the backup script
            //                     that could result in wreaking our Windows installation
            if (String.IsNullOrEmpty(target)) return;
            // A case-insensitive prefix match, so any path inside the Windows folder is refused,
            // as well as the folder itself.
            if (target.ToLower().StartsWith(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower()))
            {
                // HALT:
                return;
            }

            try
            {
                // Delete all the files first and then start deleting the subdirectories

                if (Directory.Exists(target))
                {
                    foreach (var file in Directory.GetFiles(target))
                    {
                        DeleteFile(file);
                    }

                    foreach (var directory in Directory.GetDirectories(target))
                    {
                        DeepDelete(directory, true);
                    }

                    if (deleteIfEmpty)
                    {
                        var files = Directory.GetFiles(target);
                        if (files.Length == 0)
                        {
                            var directories = Directory.GetDirectories(target);
                            if (directories.Length == 0)
                            {
                                try
                                {
                                    Directory.Delete(target);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch 
            { 
            }
        }

        /// <summary>
        /// Kills every process with that name twice over, then runs taskkill /F as a last pass. The
        /// name is given without ".exe". Every failure is ignored.
        /// </summary>
        public static void TerminateProcess(string processName)
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }

                    TakeABreath();
                }

                // Once more with feeling
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        p.Kill();
                    }
                    catch { }

                    TakeABreath();
                }

                // taskkill needs the image name with ".exe", so it is added back here.
                Run(@"%WINDIR%\System32\taskkill.exe", @"/F /IM """ + processName + ".exe\"");
                TakeABreath();
            }
            catch { }
        }

        private static readonly Random Randomizer = new Random();

        /// <summary>
        /// Random.Next has an exclusive upper bound, so Random(2, 5) returns 2 to 6.
        /// </summary>
        public static int Random(int minimum, int variance)
        {
            return Randomizer.Next(minimum, minimum + variance);
        }

        /// <summary>
        /// With multiplier 1 this sleeps 2 to 6 ms; with 3 it sleeps 6 to 20 ms.
        /// </summary>
        public static void TakeABreath(int multiplier = 1)
        {
            System.Threading.Thread.Sleep(Random(2 * multiplier, 5 * multiplier));
        }
    }
}
