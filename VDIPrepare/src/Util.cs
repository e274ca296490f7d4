/*
 * Gives the preparation tool static access to the operating system: an append-only log file,
 * HKEY_LOCAL_MACHINE registry keys, Windows services, child processes, WMI on the local
 * Win32_ComputerSystem and licensing service, NetAPI join state, and answer-file templates. The
 * helpers share no state except the log file, and many of them write their own failures there
 * through logMessageToFile. Callers check the value that comes back, such as false, null, an empty
 * string, -1, 1 or 10, rather than catching exceptions. IsInDomain instead throws, and PrepareMain
 * relies on that to fail the run. The folder path helpers return paths that end in a backslash,
 * and callers such as the template readers append file names to them directly.
 */
using System;
using System.IO;
using System.DirectoryServices.ActiveDirectory;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Reflection;
using Quasavia.Telvino.TelvinoAgent;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Selvidex.Telvino.VDIPrepare
{
    /// <summary>
    /// Static helpers for logging, registry, services, processes, WMI and file access. Most of them
    /// log exceptions and return a default value instead of throwing.
    /// </summary>
    class Util
    {
        #region var
        public static string programFiles;
        /// <summary>
        /// The values follow the order of the NetJoinStatus enumeration returned by
        /// NetGetJoinInformation, starting from 0.
        /// </summary>
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            /// <summary>
            /// IsInDomain counts only this value as domain membership, so a workgroup, unjoined or
            /// unknown status all mean not in a domain.
            /// </summary>
            NetSetupDomainName
        } 
        /// <summary>
        /// A null server name asks about the local machine. The call allocates the buffer it
        /// returns in domain, and that buffer must be released with NetApiBufferFree. Unicode
        /// marshalling matches the wide-character form of the native function.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int NetGetJoinInformation(string server,
            out IntPtr domain, out NetJoinStatus status);

        /// <summary>
        /// Releases a buffer that a NetAPI call allocated. IsInDomain calls it only for a non-zero
        /// pointer.
        /// </summary>
        [DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);


        /// <summary>
        /// Builds the same Scripts\Standard folder as getStandardFolderPath, but from the Program
        /// Files special folder instead of the ProgramFiles environment variable, so it never comes
        /// back as an empty string.
        /// </summary>
        public static string TemplateFolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Quasavia\Telvino\Scripts\Standard\");
            }
        }
        public static string ProductVersion
        {
            get
            {
                // Reads the product version from the file version resource of the running
                // executable, not from the assembly's own version.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
        }

        /// <summary>
        /// Turns Win32 and NetAPI codes into readable text. Codes that are not listed come back as
        /// their own number, and 0 gives an empty string.
        /// </summary>
        public static string getErrorMessage(int result)
        {
            // PrepareMain appends this text after the numeric code in its console messages. A
            // result of 0 therefore adds nothing, and an unlisted code such as 2 is printed twice,
            // as "2 2".
            switch (result)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return "Unknown exception";
                case 5:
                    return "Access denied";
                case 87:
                    return "The parameter is incorrect";
                case 1323:
                    return "Unable to update the password or username is not in upm format";
                case 110:
                    return "The system cannot open the specified object";
                case 1326:
                    return "Unknown username or bad password";
                case 1355:
                    return "The specified domain either does not exist or could not be contacted";
                case 2691:
                    return "The machine is already joined to the domain";
                case 2692:
                    return "The machine is not currently joined to a domain";
                case 2224:
                    return "Error on OU";
                default:
                    return result.ToString();
            }
        }

        /// <summary>
        /// Calls a method on this machine's Win32_ComputerSystem instance with packet privacy and
        /// privileges enabled. Returns -1 if the call throws, otherwise the method's numeric return
        /// value.
        /// </summary>
        public static int callWMIMethod(string methodName, object[] methodArgs)
        {
            // -1 marks a call that threw. Any value the WMI method returns, including its own
            // error codes, is passed through unchanged.
            int outValue = -1;
            try
            {
                // The object path selects the Win32_ComputerSystem instance whose Name key is this
                // machine's NetBIOS name, so the method always runs against the local computer.
                var wmi = new ManagementObject("Win32_ComputerSystem.Name='" + Environment.MachineName + "'");
                // Packet privacy encrypts the call, impersonation lets WMI act with this process's
                // identity, and enabling privileges switches on the privileges the caller holds
                // for this connection.
                wmi.Scope.Options.Authentication = AuthenticationLevel.PacketPrivacy;
                wmi.Scope.Options.Impersonation = ImpersonationLevel.Impersonate;
                wmi.Scope.Options.EnablePrivileges = true;
                Util.logMessageToFile(" Invoking method " + methodName);
                // InvokeMethod with an argument array fills the method's in-parameters by position
                // and returns its return value.
                object result = wmi.InvokeMethod(methodName, methodArgs);
                // If the returned value cannot be converted to an integer, the exception is caught
                // below and -1 is returned.
                outValue = Convert.ToInt32(result);
                Util.logMessageToFile("Result: " + outValue);
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return outValue;
        }

        /// <summary>
        /// A GUID without its hyphens gives 32 hex characters. For a longer length the string is
        /// doubled until it is long enough, so a length of 40 repeats the first 8 characters of the
        /// GUID.
        /// </summary>
        public static string generateRandomStr(int length)
        {

            // Formatted this way, a GUID has 36 characters including four hyphens, so removing
            // them leaves 32 lowercase hex characters.
            var str = Guid.NewGuid().ToString().ToLower();
            str = str.Replace("-", "");
            // Each doubling repeats the same characters. For a length of 70 the string grows from
            // 32 to 64 to 128 characters, and the result is the GUID twice followed by its first 6
            // characters.
            while (str.Length < length)
            {
                str = str + str;
            }
            // A length of 0 returns an empty string. A negative length makes Substring throw, and
            // nothing in this method catches it.
            return str.Substring(0, length);
        }

        public static string getEnvironmentVariable(string variableName)
        {
            // Returns null when the variable is not set, and the folder path helpers treat that
            // the same as an empty value.
            return Environment.GetEnvironmentVariable(variableName);
        }

        public static bool isFileFound(string fileName)
        {
            // A null or empty name returns false without touching the file system. File.Exists
            // also returns false, rather than throwing, for paths that are invalid or cannot be
            // read.
            var isFound = false;
            try
            {
                if (!String.IsNullOrEmpty(fileName))
                {
                    isFound = File.Exists(fileName);
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }

            return isFound;

        }
        #endregion

        #region Process

        /// <summary>
        /// The command line is run through the shell and waited for. Returns 1 if the process
        /// cannot be started.
        /// </summary>
        public static int createProcess(string programName, string args)
        {
            // The result stays 1 if starting or waiting fails, so a caller cannot tell a launch
            // failure from a program that exited with 1.
            var exitCode = 1;
            // The log shows the program name and the arguments joined with no separator between
            // them.
            Util.logMessageToFile("Command: " + programName + args);
            var pInfo = new ProcessStartInfo();
            pInfo.FileName = programName;
            pInfo.Arguments = args;
            try
            {
                // WaitForExit has no timeout, so this call blocks for as long as the child process
                // runs.
                using (var process = Process.Start(pInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return exitCode;
        }



        #endregion

        #region registry
        static public bool registryDwordExist(string rootPath, string property)
        {
            var isExist = false;
            try
            {
                // Any value kind counts, so a string value with the given name also makes this
                // return true.
                if (rootPath != null && rootPath.Length > 0 && property != null && property.Length > 0)
                {
                    using (var rk = Registry.LocalMachine.OpenSubKey(rootPath))
                    {
                        // If the key does not exist, OpenSubKey returns null. The exception that
                        // follows is caught, and the method returns false.
                        var value = rk.GetValue(property);
                        isExist = value != null;
                    }
                }

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return isExist;
        }
        static public string readRegistry(string rootPath, string property)
        {
            // Returns an empty string when the key or value is missing, or when the read fails.
            // Errors are not logged.
            object rValue = "";
            try
            {
                if (rootPath != null && rootPath.Length > 0 && property != null && property.Length > 0)
                {
                    using (var rk = Registry.LocalMachine.OpenSubKey(rootPath))
                    {
                        rValue = rk.GetValue(property);
                    }
                }

            }
            catch (Exception)
            {
            }
            // Values that are not strings are turned into text with ToString, so a DWORD of 1
            // reads back as "1".
            return rValue == null ? "" : rValue.ToString();
        }

        public static string[] readRegistrySubkeys(string rootPath)
        {
            // Returns null on bad input or a missing key, never an empty array.
            string[] subkeys = null;
            try
            {
                if (rootPath != null && rootPath.Length > 0)
                {
                    using (var rk = Registry.LocalMachine.OpenSubKey(rootPath))
                    {
                        // GetSubKeyNames lists only the immediate children of the key, not deeper
                        // levels.
                        subkeys = rk.GetSubKeyNames();
                    }
                }

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return subkeys;
        }
        static public bool createRegistry(string rootPath, string property, string value)
        {
            var isValueSet = false;
            try
            {
                if (rootPath != null && rootPath.Length > 0 && property != null && property.Length > 0)
                {
                    var rk = Registry.LocalMachine;
                    // CreateSubKey creates the key if it is missing. The key is left open only if
                    // SetValue throws.
                    rk = rk.CreateSubKey(rootPath);
                    try
                    {
                        if (rk != null)
                        {
                            // With no kind given, a string value is stored as REG_SZ. A null value
                            // makes SetValue throw, the inner catch logs it, and the method
                            // returns false.
                            rk.SetValue(property, value);
                            isValueSet = true;
                            rk.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.logMessageToFile(ex.Message);
                        Util.logMessageToFile(ex.StackTrace);
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged here, so the message of a failure to create or
                // open the key does not reach the log.
                Util.logMessageToFile(ex.StackTrace);
            }
            return isValueSet;
        }

        static public bool updateRegistryString(string rootPath, string property, string value)
        {
            var isValueSet = false;
            try
            {
                if (rootPath != null && rootPath.Length > 0 && property != null && property.Length > 0)
                {
                    var rk = Registry.LocalMachine;
                    // CreateSubKey opens the key for writing and creates any missing parts of the
                    // path, so rootPath may name a key that does not exist yet.
                    rk = rk.CreateSubKey(rootPath);
                    try
                    {
                        if (rk != null)
                        {                           
                            // The explicit String kind always stores REG_SZ. A null value throws,
                            // the inner catch logs it, and the result stays false.
                            rk.SetValue(property, value, RegistryValueKind.String);
                            isValueSet = true;
                            rk.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.logMessageToFile(ex.Message);
                        Util.logMessageToFile(ex.StackTrace);
                    }

                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.StackTrace);
            }
            return isValueSet;
        }
        /// <summary>
        /// The value is stored as a DWORD under HKEY_LOCAL_MACHINE.
        /// </summary>
        static public bool updateRegistryDWord(string rootPath, string property, int value)
        {
            var isValueSet = false;
            try
            {
                if (rootPath != null && rootPath.Length > 0 && property != null && property.Length > 0)
                {
                    var rk = Registry.LocalMachine;
                    rk = rk.CreateSubKey(rootPath);
                    try
                    {
                        if (rk != null)
                        {                           
                            // The int is written as a 32-bit DWORD, so a negative value is stored
                            // as its two's-complement bit pattern: -1 is stored as 0xFFFFFFFF.
                            rk.SetValue(property, value, RegistryValueKind.DWord);
                            isValueSet = true;
                            rk.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.logMessageToFile(ex.Message);
                        Util.logMessageToFile(ex.StackTrace);
                    }

                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return isValueSet;
        }

        static public bool deleteRegistry(string rootPath, string property)
        {
            var isValueDeleted = false;
            try
            {
                if (rootPath != null && rootPath.Length > 0 && property != null && property.Length > 0)
                {
                    var rk = Registry.LocalMachine;
                    // Opens the key with CreateSubKey, so a missing key is created before its
                    // value is deleted.
                    rk = rk.CreateSubKey(rootPath);
                    try
                    {
                        if (rk != null)
                        {
                            // DeleteValue throws when the value does not exist. Deleting a missing
                            // value therefore returns false and logs the key path, the value name
                            // and the message joined together.
                            rk.DeleteValue(property);
                            isValueDeleted = true;
                            rk.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.logMessageToFile("Delete registry value " + rootPath + property + ex.Message);
                    }

                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return isValueDeleted;
        }

        /// <summary>
        /// Removes the whole subtree under HKEY_LOCAL_MACHINE. Failures are only logged.
        /// </summary>
        static public bool deleteRegistrySubTree(string rootPath)
        {
            var isValueDeleted = false;
            try
            {
                if (rootPath != null && rootPath.Length > 0)
                {
                    var rk = Registry.LocalMachine;
                    try
                    {
                        if (rk != null)
                        {                            
                            // DeleteSubKeyTree throws for a key that does not exist, so a subtree
                            // that is already gone is reported as false.
                            rk.DeleteSubKeyTree(rootPath);
                            isValueDeleted = true;
                            rk.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.logMessageToFile(ex.Message);
                        Util.logMessageToFile(ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return isValueDeleted;
        }

        #endregion

        # region service

        /// <summary>
        /// A start failure and a timeout both end up in the catch, so callers cannot tell them
        /// apart from success.
        /// </summary>
        public static void startService(string serviceName, int timeoutMilliSeconds)
        {
            // A null or empty name returns at once and logs nothing.
            if (serviceName != null && serviceName.Length > 0)
            {
                var service = new ServiceController();
                service.ServiceName = serviceName;
                try
                {
                    // The timeout limits only WaitForStatus, because Start returns once the
                    // request is sent. Starting a service that is already running throws, and that
                    // is logged here.
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliSeconds);

                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch (Exception ex)
                {
                    Util.logMessageToFile(ex.Message);
                    Util.logMessageToFile(ex.StackTrace);
                }
            }

        }
        public static void stopService(string serviceName, int timeoutMilliSeconds)
        {
            if (serviceName != null && serviceName.Length > 0)
            {
                var service = new ServiceController();
                service.ServiceName = serviceName;
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(timeoutMilliSeconds);

                    // Stopping a service that is already stopped throws and is logged, and the
                    // wait below is then skipped.
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    Util.logMessageToFile(ex.Message);
                    Util.logMessageToFile(ex.StackTrace);
                }
            }

        }
        public static void restartService(string serviceName, int timeoutMilliSeconds)
        {
            if (serviceName != null && serviceName.Length > 0)
            {
                // The stop comes before the start because starting a service that is still running
                // throws. Each step gets the full timeout, so a whole restart can take up to twice
                // timeoutMilliSeconds.
                Util.stopService(serviceName, timeoutMilliSeconds);
                // These status checks only write to the log. The method returns nothing, so the
                // log is the only record of whether the restart worked.
                Util.logMessageToFile("Is Service stopped? " + (checkServiceStatus(serviceName, "stopped") ? "yes" : "no"));
                Util.startService(serviceName, timeoutMilliSeconds);
                Util.logMessageToFile("Is Service started? " + (checkServiceStatus(serviceName, "started") ? "yes" : "no"));
            }
        }
        /// <summary>
        /// Only the strings "started" and "stopped" are recognised. Any other expected status
        /// returns false.
        /// </summary>
        public static bool checkServiceStatus(string serviceName, string expectedStatus)
        {
            var isSuccess = false;
            try
            {
                var controller = new ServiceController(serviceName);
                // The comparison is exact and case sensitive, so "Started" returns false. A
                // pending state such as StartPending also gives false, and a null expectedStatus
                // throws inside the try and gives false.
                if (expectedStatus.Equals("started") && controller.Status.Equals(ServiceControllerStatus.Running))
                {
                    isSuccess = true;
                }
                if (expectedStatus.Equals("stopped") && controller.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    isSuccess = true;
                }

            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return isSuccess;
        }



        #endregion

        /// <summary>
        /// Appends to vdiprepare.log next to the executable. Logging errors are ignored so they can
        /// never stop the run.
        /// </summary>
        public static void logMessageToFile(string message)
        {
            try
            {
                // BaseDirectory is the folder of the running executable, so each copy of the tool
                // keeps its own log. Any environment variables in that path are expanded first.
                var file = System.Environment.ExpandEnvironmentVariables(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vdiprepare.log"));
                // Each entry is the local time in the current culture's general date format, the
                // message, a full stop and a line break. A message "Command: x" becomes "<time>:
                // Command: x." on its own line.
                var log = String.Format("{0:G}: {1}.{2}", DateTime.Now, message, Environment.NewLine);
                // The file is opened, appended to and closed on every call, so entries written
                // before an abrupt end such as Environment.Exit stay in the file.
                File.AppendAllText(file, log);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Standard output is collected asynchronously while standard error is read in full. This
        /// keeps both pipes drained so the child process cannot block on a full buffer.
        /// </summary>
        public static CRunResult Run(string command, string arguments = null, string workingDir = null)
        {
            var result = new CRunResult();

            try
            {

                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.EnableRaisingEvents = false;
                    // Redirecting the streams needs UseShellExecute set to false. CreateNoWindow
                    // stops a console window from appearing for the child.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.FileName = command;
                    if (arguments != null)
                        proc.StartInfo.Arguments = arguments;
                    if (workingDir != null)
                        proc.StartInfo.WorkingDirectory = workingDir;
                    // If Start throws, for example because the command cannot be found, the catch
                    // below stores the exception, and ExitCode and StdOut are never assigned.
                    proc.Start();

                    var output = new System.Text.StringBuilder();
                    // The handler may run on another thread. The WaitForExit below has no timeout,
                    // so it also waits until all asynchronous output has been delivered, and
                    // reading output afterwards sees every line.
                    proc.OutputDataReceived += (sender, e) =>
                    {
                        // The last event carries null Data, which AppendLine turns into a bare
                        // line break. Output "ok" therefore becomes "ok" plus two line breaks, and
                        // no output at all becomes a single line break.
                        output.AppendLine(e.Data);
                    };
                    proc.BeginOutputReadLine();

                    // ReadToEnd blocks until the child closes its error stream, which normally
                    // happens when it exits.
                    result.Error = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    // ExitCode has to be read before Close, because Close releases the process
                    // information that ExitCode comes from.
                    result.ExitCode = proc.ExitCode;
                    proc.Close();

                    // A blank line is normalised to an empty string, and an empty error string to
                    // null. If launching the process fails, the exception is stored in the result
                    // instead of being thrown.
                    if (output.Length > 0)
                    {
                        result.StdOut = output.ToString();
                        // That single line break is the no-output case traced above, so it becomes
                        // an empty string. Any other output keeps its extra trailing line break,
                        // and when nothing was appended, StdOut is never assigned.
                        if (result.StdOut == Environment.NewLine)
                            result.StdOut = string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                result.exception = ex;
            }

            // Error is also null when an exception stopped the run before standard error was read.
            if (result.Error != null && result.Error.Length == 0)
                result.Error = null;

            return result;
        }

        public static bool writeToFile(string location, string fileName, string contents)
        {
            Util.logMessageToFile("Location:" + location + fileName);
            var isSuccess = false;
            // Empty contents are rejected as well, so this method never creates an empty file. An
            // existing file is overwritten.
            if (location != null && location.Length > 0 && fileName != null && fileName.Length > 0 && contents != null && contents.Length > 0)
            {
                try
                {
                    // Location and file name are joined as they are, so location must end with a
                    // path separator.
                    System.IO.File.WriteAllText(location + fileName, contents);
                    isSuccess = true;
                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged, and the method returns false.
                    Util.logMessageToFile(ex.StackTrace);
                }
            }
            return isSuccess;

        }

        public static String readFile(string fileLocation)
        {
            String line = null;
            // Returns null for an empty path, a missing file or a read error, and otherwise
            // returns the whole file as one string.
            if (fileLocation != null && fileLocation.Length > 0)
            {
                if (System.IO.File.Exists(fileLocation))
                {
                    Util.logMessageToFile("File found: " + fileLocation);
                    // The reader is created outside the try, so an error while opening an existing
                    // file, such as denied access, is not caught here and reaches the caller.
                    using (StreamReader streamReader = new StreamReader(fileLocation))
                    {
                        try
                        {
                            line = streamReader.ReadToEnd();
                        }
                        catch (Exception ex)
                        {
                            Util.logMessageToFile("File read error on file " + fileLocation + ex.StackTrace);
                        }
                    }
                }
                else
                {
                    Util.logMessageToFile("File not found on the specified location");
                }
            }
            return line;
        }

        /// <summary>
        /// Copies only the top level files and overwrites existing ones. Subdirectories are not
        /// copied.
        /// </summary>
        public static bool copyFolder(String sourceDir, String targetDir)
        {
            bool isSuccess = false;

            if (Directory.Exists(sourceDir))
            {
                // The files are listed before the try, so an error while listing them is not
                // caught and reaches the caller.
                string[] files = Directory.GetFiles(sourceDir);
                try
                {
                    if (!Directory.Exists(targetDir))
                    {
                        // CreateDirectory also creates any missing parent folders of targetDir.
                        Directory.CreateDirectory(targetDir);
                    }
                    foreach (String file in files)
                    {
                        string fileName = Path.GetFileName(file);
                        string destFile = Path.Combine(targetDir, fileName);
                        // Overwriting is on, so a file of the same name in targetDir is replaced.
                        // If a copy fails partway, the files copied so far stay in place and the
                        // method returns false.
                        File.Copy(file, destFile,true);
                    }
                    isSuccess = true;
                    return isSuccess;
                }
                catch (Exception ex)
                {
                    Util.logMessageToFile(ex.Message);
                    Util.logMessageToFile(ex.StackTrace);
                    Util.logMessageToFile("Error on copy folder " + ex.StackTrace);
                    return isSuccess;
                }
            }
            else
            {
                Util.logMessageToFile("Source path does not exist!");
                return isSuccess;
            }
        }

        /// <summary>
        /// Each of these path helpers returns an empty string when ProgramFiles is not set. The
        /// paths end with a backslash so file names can be appended directly.
        /// </summary>
        public static string getCustomFolderPath()
        {
            string programFiles = Util.getEnvironmentVariable("ProgramFiles");
            string customFolderPath = "";
            if (!String.IsNullOrEmpty(programFiles))
            {
                customFolderPath = programFiles + @"\Quasavia\Telvino\Scripts\Custom\";
            }
            return customFolderPath;
        }

        public static string getStandardFolderPath()
        {
            string programFiles = Util.getEnvironmentVariable("ProgramFiles");
            string standardFolderPath = "";
            if (!String.IsNullOrEmpty(programFiles))
            {
                standardFolderPath = programFiles + @"\Quasavia\Telvino\Scripts\Standard\";
            }
            return standardFolderPath;
        }
        public static string getPrepareFolderPath()
        {
            string programFiles = Util.getEnvironmentVariable("ProgramFiles");
            string prepareFolderPath = "";
            if (!String.IsNullOrEmpty(programFiles))
            {
                // This sysprep folder sits inside the Prepare folder that getDirectRDPFolderPath
                // returns.
                prepareFolderPath = programFiles + @"\Quasavia\Telvino\Prepare\sysprep\";
            }
            return prepareFolderPath;
        }

        public static string getDirectRDPFolderPath()
        {
            string programFiles = Util.getEnvironmentVariable("ProgramFiles");
            string directRDPFolderPath = "";
            if (!String.IsNullOrEmpty(programFiles))
            {
                directRDPFolderPath = programFiles + @"\Quasavia\Telvino\Prepare\";
            }
            return directRDPFolderPath;
        }

        /// <summary>
        /// Returns null when the machine is not in a domain, because the lookup throws in that
        /// case.
        /// </summary>
        public static string GetDomainName()
        {
            // Any exception leaves domain null, not only the one for a machine outside a domain,
            // so a domain that cannot be reached also returns null.
            Domain domain = null;
            try
            {
                domain = Domain.GetComputerDomain();
            }
            catch{
                //this is to avoid execption when its not in fomain
            }
            if (domain != null)
            {
                // Name is the DNS name of the domain.
                return domain.Name;
            }
            return null;

        }

        /// <summary>
        /// Frees the buffer from NetGetJoinInformation whatever the result. Throws if the call
        /// fails instead of guessing the join state.
        /// </summary>
        public static bool IsInDomain()
        {
            IntPtr pNetName;
            NetJoinStatus status;
            // Passing null queries the local computer. pNetName receives a buffer for the domain
            // or workgroup name even when the status is not a domain.
            int retVal = NetGetJoinInformation(null, out pNetName, out status);
            // The buffer is freed before retVal is checked, so it is also released on the path
            // that throws.
            if (pNetName != IntPtr.Zero)
            {
                NetApiBufferFree(pNetName);
            }
            if (retVal == Constant.NERR_Success)
            {
                return (status == NetJoinStatus.NetSetupDomainName);
            }
            else
            {
                // PrepareMain's VDIPrepare action calls this with no catch of its own, so this
                // exception ends that run with exit code 1.
                throw new System.Exception("Domain Info Get Failed");
            }


        }

        /// <summary>
        /// Reads the value of the first orgname line in the custom XP template. defaultPrefix is
        /// returned when the custom folder path, the file or the line is missing.
        /// </summary>
        public static string getXPDesktopPrefix(string defaultPrefix)
        {
            string customFolderPath = Util.getCustomFolderPath();
            string optionValue = defaultPrefix;
            // An empty custom folder path, which comes from an unset ProgramFiles, skips the file
            // and returns defaultPrefix.
            if (!String.IsNullOrEmpty(customFolderPath))
            {
                string xpTemplatePath = customFolderPath + Sysprep.SYSPREP_XP_TEMPLATE;
                if (System.IO.File.Exists(xpTemplatePath))
                {
                    Util.logMessageToFile("Fount custom answer file template");
                    // The reader is opened outside the try, so a failure to open the file reaches
                    // the caller. Read errors inside the loop fall back to defaultPrefix.
                    using (StreamReader streamReader = new StreamReader(xpTemplatePath))
                    {
                        try
                        {
                            string line = streamReader.ReadLine();
                            while (line != null)
                            {
                                // The match is a case-insensitive search anywhere in the line, so
                                // the first line that contains the text is used, even if it is a
                                // comment. A matching line with no "=" is skipped and the search
                                // goes on.
                                if (Regex.IsMatch(line, "orgname", RegexOptions.IgnoreCase))
                                {
                                    // Only the text between the first and second "=" is used, so a
                                    // value that itself contains "=" is cut short.
                                    String[] lineArray = Regex.Split(line, "=");
                                    if (lineArray.Length > 1)
                                    {
                                        optionValue = lineArray[1];
                                        // For example, the line OrgName = "Pool A" splits into
                                        // OrgName and  "Pool A", and trimming spaces and quotes
                                        // gives Pool A.
                                        optionValue = optionValue.Trim(new Char[] { ' ', '\t', '\n', '\v', '\f', '\r', '"' });
                                        break;
                                    }
                                }
                                line = streamReader.ReadLine();
                            }
                        }
                        catch (Exception ex)
                        {

                            Util.logMessageToFile("File read error on file " + xpTemplatePath + ex.StackTrace);
                            optionValue = defaultPrefix;

                        }
                    }
                }
                else
                {
                    optionValue = defaultPrefix;
                }

            }

            return optionValue;
        }
        /// <summary>
        /// Takes the inner text of the first RegisteredOrganization element in the custom Windows 7
        /// template. defaultPrefix is returned when the file or the element is missing.
        /// </summary>
        public static string getWin7DesktopPrefix(string defaultPrefix)
        {
            string customFolderPath = Util.getCustomFolderPath();
            string optionValue = defaultPrefix;
            if (!String.IsNullOrEmpty(customFolderPath))
            {
                string win7TemplatePath = customFolderPath + Sysprep.SYSPREP_7_TEMPLATE;
                if (System.IO.File.Exists(win7TemplatePath))
                {
                    logMessageToFile(win7TemplatePath + " exist");
                    using (StreamReader streamReader = new StreamReader(win7TemplatePath))
                    {
                        try
                        {
                            string line = streamReader.ReadLine();
                            while (line != null)
                            {
                                // The search works as in the XP reader: the first line that
                                // contains the element name, in any case, is used.
                                if (Regex.IsMatch(line, "RegisteredOrganization", RegexOptions.IgnoreCase))
                                {
                                    // For example, <RegisteredOrganization>Pool
                                    // A</RegisteredOrganization> splits on ">" into
                                    // "<RegisteredOrganization", "Pool A</RegisteredOrganization"
                                    // and "". Splitting the second part on "<" then gives "Pool A"
                                    // first.
                                    String[] lineArray = Regex.Split(line, ">");
                                    // An opening or closing tag alone on its line leaves an empty
                                    // second part, so that line is skipped. A value written on its
                                    // own line is therefore never found, and defaultPrefix is
                                    // returned.
                                    if (lineArray != null && lineArray.Length > 1 && !String.IsNullOrEmpty(lineArray[1]))
                                    {
                                        lineArray = Regex.Split(lineArray[1], "<");
                                        if (lineArray != null && lineArray.Length > 0)
                                        {
                                            // An empty element,
                                            // <RegisteredOrganization></RegisteredOrganization>,
                                            // gives an empty first part, so the method returns an
                                            // empty string rather than defaultPrefix.
                                            optionValue = lineArray[0];
                                            optionValue = optionValue.Trim(new Char[] { ' ', '\t', '\n', '\v', '\f', '\r', '"' });
                                            break;
                                        }
                                    }
                                }
                                line = streamReader.ReadLine();
                            }
                        }
                        catch (Exception ex)
                        {

                            Util.logMessageToFile("File read error on file " + win7TemplatePath + ex.StackTrace);
                            optionValue = defaultPrefix;

                        }
                    }
                }
                else
                {
                    optionValue = defaultPrefix;
                }

            }
            return optionValue;
        }


        /// <summary>
        /// Returns 10 if the licensing service cannot be queried. If there are several instances,
        /// the value from the last one wins.
        /// </summary>
        public static int rearmCount()
        {
            // PrepareMain treats a count of 0 or less as exhausted, so this default of 10 makes a
            // failed query count as rearms still available.
            int intRemainingCount = 10;
            var query = "SELECT * FROM SoftwareLicensingService";
            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
                // Each instance overwrites the count. An instance whose property cannot be
                // converted is logged and leaves the previous value in place.
                foreach (ManagementObject service in searcher.Get())
                {
                    try
                    {
                        intRemainingCount = Convert.ToInt32(service["RemainingWindowsReArmCount"]);
                    }
                    catch (Exception ex)
                    {
                        Util.logMessageToFile(ex.Message);
                        Util.logMessageToFile(ex.StackTrace);
                    }
                }

            }
            catch (ManagementException e)
            {
                // This failure is written to the console, not to the log file. Exceptions of other
                // types are not caught here and reach the caller.
                Console.WriteLine(e.StackTrace);
            }
            return intRemainingCount;
        }

    }
}
