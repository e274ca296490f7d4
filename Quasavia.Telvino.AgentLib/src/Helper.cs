using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.AgentLib
{
    /// <summary>
    /// Shared process, service, file, timing and XML helpers of the agent and the monitor's worker.
    /// </summary>
    public static class Helper
    {
        private static readonly Random Randomizer = new Random();

        /// <summary>
        /// A restart or shutdown asked for and not yet done; the last action is kept until then.
        /// </summary>
        public static WaitingState FinalActionState = WaitingState.Nothing;

        public static string ProductVersion
        {
            get { return Settings.Default.Version; }
        }

        /// <summary>
        /// VDIPrepare.exe beside the running program.
        /// </summary>
        public static string VDIPrepareFilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VDIPrepare.exe"); }
        }

        public static void LogError(string context, Exception ex)
        {
            Trace.TraceError("{0}: {1}", context, ex);
        }

        /// <summary>
        /// Runs the task's Work on the thread pool when it will run. Running means queued; a task
        /// that will not run answers Failed.
        /// </summary>
        public static CommandResult Queue(WorkTask task)
        {
            if (!task.WillRun())
            {
                return CommandResult.Failed;
            }
            return ThreadPool.QueueUserWorkItem(task.Work, task) ? CommandResult.Running : CommandResult.Error;
        }

        /// <summary>
        /// Runs the command and waits up to timeoutMs (-1: until it ends), killing it then. The
        /// output is scrubbed of the registered secrets when a CLog is given, written to outputFile
        /// when one is named and traced when logOutput is set. Null when the command did not run.
        /// </summary>
        public static AgentRunResult Run(string command, string parameters, string workingDir = null, Identity identity = null,
            string stdIn = null, CLog clog = null, int timeoutMs = -1, string commandId = null, string outputFile = null, bool logOutput = false)
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = Environment.ExpandEnvironmentVariables(command);
                    process.StartInfo.Arguments = parameters ?? string.Empty;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = stdIn != null;
                    if (workingDir.NotEmpty())
                    {
                        process.StartInfo.WorkingDirectory = Environment.ExpandEnvironmentVariables(workingDir);
                    }

                    process.Start();
                    var stdOut = process.StandardOutput.ReadToEndAsync();
                    var stdErr = process.StandardError.ReadToEndAsync();
                    if (stdIn != null)
                    {
                        process.StandardInput.Write(stdIn);
                        process.StandardInput.Close();
                    }

                    var result = new AgentRunResult { commandId = commandId, Identity = identity };
                    if (process.WaitForExit(timeoutMs))
                    {
                        result.exitCode = process.ExitCode;
                    }
                    else
                    {
                        process.Kill();
                        result.Error = new Error { message = "Timed out after " + timeoutMs + " ms" };
                    }
                    result.stdOut = stdOut.Result;
                    result.stdErr = stdErr.Result;

                    if (clog != null)
                    {
                        result.Scrub();
                    }
                    if (outputFile.NotEmpty())
                    {
                        File.WriteAllText(outputFile, result.Output().AsString());
                    }
                    if (logOutput)
                    {
                        Trace.TraceInformation("Run({0})={1} {2}", command, result.exitCode, result.Output());
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                LogError("Helper.Run(" + command + ")", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the object's XML; with omitXmlDeclaration it has no declaration, and it never has
        /// namespace attributes.
        /// </summary>
        public static string ToXml(object value, bool omitXmlDeclaration)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            var settings = new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = true };
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var writer = XmlWriter.Create(text, settings))
                {
                    new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
                }
                return text.ToString();
            }
        }

        public static T FromXml<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T FromStream<T>(Stream input)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(input);
        }

        /// <summary>
        /// The SHA-256 of the text's UTF-8 bytes, in upper-case hex.
        /// </summary>
        public static string GetHash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return string.Concat(hash.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// The path of a file under %ProgramFiles%, or null when it is not there.
        /// </summary>
        public static string ProgramFilePath(string relativePath)
        {
            var path = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), relativePath);
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// A script from the Custom scripts folder, else from the Standard one; null when neither
        /// has it.
        /// </summary>
        public static string getTelvinoScriptFile(string fileName)
        {
            return ProgramFilePath(@"Quasavia\Telvino\Scripts\Custom\" + fileName)
                ?? ProgramFilePath(@"Quasavia\Telvino\Scripts\Standard\" + fileName);
        }

        public static bool FileMatches(string path, string pattern)
        {
            path = Environment.ExpandEnvironmentVariables(path);
            return File.Exists(path) && Regex.IsMatch(File.ReadAllText(path), pattern);
        }

        public static string InstallerInfo(string name)
        {
            return RegistrySettings.TelvinoAgent_Get(name);
        }

        public static string BuildInfo(string defaultValue)
        {
            var value = RegistrySettings.LastUpdateBuildInfo;
            return value.NotEmpty() ? value : defaultValue;
        }

        public static string ManualBuild(string defaultValue)
        {
            var value = RegistrySettings.LastUpdateManualBuild;
            return value.NotEmpty() ? value : defaultValue;
        }

        public static string GetAdminName()
        {
            return RegistrySettings.LocalAdminName;
        }

        /// <summary>
        /// This machine's first IPv4 address.
        /// </summary>
        public static string GetIP()
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).FirstOrDefault();
        }

        public static bool DownloadFile(string url, string fileName)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, fileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError("Helper.DownloadFile(" + url + ")", ex);
                return false;
            }
        }

        /// <summary>
        /// True when the file is gone, false when it could not be deleted.
        /// </summary>
        public static bool DeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.SetAttributes(fileName, FileAttributes.Normal);
                    File.Delete(fileName);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogError("Helper.DeleteFile(" + fileName + ")", ex);
                return false;
            }
        }

        public static bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        public static void TerminateProcess(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    LogError("Helper.TerminateProcess(" + processName + ")", ex);
                }
            }
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            try
            {
                return ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                LogError("Helper.IsServiceInstalled(" + serviceName + ")", ex);
                return false;
            }
        }

        public static bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                LogError("Helper.IsServiceRunning(" + serviceName + ")", ex);
                return false;
            }
        }

        public static void StartService(string serviceName)
        {
            ControlService(serviceName, true);
        }

        public static void StopService(string serviceName)
        {
            ControlService(serviceName, false);
        }

        /// <summary>
        /// Starts or stops the service and waits up to 30 seconds for it; failures are logged.
        /// </summary>
        private static void ControlService(string serviceName, bool start)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    if (start) service.Start(); else service.Stop();
                    service.WaitForStatus(start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                LogError("Helper." + (start ? "StartService(" : "StopService(") + serviceName + ")", ex);
            }
        }

        public static void RestartComputer(bool force)
        {
            FinalActionState = WaitingState.Restart;
            Run("shutdown", "-r -t 0 -d p:2:4" + (force ? " -f" : string.Empty));
        }

        public static void ShutdownComputer(bool force)
        {
            FinalActionState = WaitingState.Shutdown;
            Run("shutdown", "-s -t 0 -d p:2:4" + (force ? " -f" : string.Empty));
        }

        /// <summary>
        /// Sleeps the milliseconds given plus a random spread below the variance.
        /// </summary>
        public static void TakeABreak(int milliseconds, int variance)
        {
            Thread.Sleep(milliseconds + Randomizer.Next(variance));
        }

        /// <summary>
        /// A short pause: 100 to 199 ms times the multiplier, long enough for a SOAP answer that
        /// is still being sent to leave before a task that follows it ends the process.
        /// </summary>
        public static void TakeABreath(int multiplier)
        {
            TakeABreak(100 * multiplier, 100 * multiplier);
        }
    }
}
