using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The parts share processes by name, the registry and static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvino.Tests
{
    internal class ProcessResult
    {
        public int ExitCode;
        public string Output;
        public string Error;
    }

    /// <summary>
    /// Paths of the built programs and stand-ins, scratch folders, and child processes that run
    /// under Mono with the stand-ins in place.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string StubBin = Path.Combine(RepoRoot, "stubs", "bin");
        public static readonly string StubWindows = Path.Combine(RepoRoot, "stubs", "windows");
        public static readonly string ShutdownLog = Path.Combine(NewTempDir(), "shutdown.log");

        static TestSupport()
        {
            // This process and the programs it starts find the stand-ins first.
            Environment.SetEnvironmentVariable("PATH", StubBin + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("WINDIR", StubWindows);
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", ShutdownLog);
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        public const string AgentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Telvino\Agent";

        public static void SetAgentValue(string name, string value)
        {
            Microsoft.Win32.Registry.SetValue(AgentKey, name, value);
        }

        /// <summary>
        /// A %ProgramFiles% with the Qemu guest agent, so that HypervisorTools finds its tools and
        /// reads the agent's values from the registry, and an instance id of its own.
        /// </summary>
        public static string UseHypervisorTools()
        {
            Environment.SetEnvironmentVariable("ProgramFiles", NewProgramFiles());
            var instanceId = Guid.NewGuid().ToString();
            SetAgentValue("jieyuninstanceid", instanceId);
            Quasavia.Telvino.AgentLib.HypervisorTools.ClearKnownValues();
            return instanceId;
        }

        private static string NewProgramFiles()
        {
            var programFiles = NewTempDir();
            Directory.CreateDirectory(Path.Combine(programFiles, "Qemu-ga"));
            File.WriteAllText(Path.Combine(programFiles, "Qemu-ga", "qemu-ga.exe"), string.Empty);
            return programFiles;
        }

        /// <summary>
        /// The environment of an agent or worker process: the hypervisor tools, the manager at
        /// 127.0.0.1 and the instance id in a registry of its own, and root as %TEMP%.
        /// </summary>
        public static Dictionary<string, string> DesktopEnv(string root, string instanceId)
        {
            return new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", NewAgentRegistry("serverip", "127.0.0.1", "jieyuninstanceid", instanceId) },
                { "ProgramFiles", NewProgramFiles() },
                { "TEMP", root },
                { "DPAGENT_LOG", Path.Combine(root, "dpagent.log") }
            };
        }

        /// <summary>An sd as the manager builds it: 5 characters, then the instance id.</summary>
        public static string NewSd(string action, string instanceId)
        {
            return CoreCom.HyperVUtil.Crypto.Encrypt(Guid.NewGuid().ToString("N").Substring(0, 5) + instanceId,
                Quasavia.Telvino.AgentLib.Auth.GetPassPhrase(action, instanceId));
        }

        /// <summary>
        /// A registry for another process (Mono keeps it in files under MONO_REGISTRY_PATH) that
        /// holds these values of the agent's key.
        /// </summary>
        public static string NewAgentRegistry(params string[] namesAndValues)
        {
            var registry = NewTempDir();
            var key = Path.Combine(registry, "LocalMachine", "software", "telvino", "agent");
            Directory.CreateDirectory(key);
            var values = new System.Xml.Linq.XElement("values");
            for (var i = 0; i < namesAndValues.Length; i += 2)
            {
                values.Add(new System.Xml.Linq.XElement("value", new System.Xml.Linq.XAttribute("name", namesAndValues[i]),
                    new System.Xml.Linq.XAttribute("type", "string"), namesAndValues[i + 1]));
            }
            values.Save(Path.Combine(key, "values.xml"));
            return registry;
        }

        public static string Out(string project, string file = null)
        {
            var folder = Path.Combine(RepoRoot, "out", project);
            return file == null ? folder : Path.Combine(folder, file);
        }

        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "telvino-tests", Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void CopyFolder(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyFolder(dir, Path.Combine(destination, Path.GetFileName(dir)));
            }
        }

        /// <summary>Compiles a small program of the test's own with Mono's C# compiler.</summary>
        public static string CompileExe(string source, string exePath, params string[] references)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(exePath));
            var sourceFile = exePath + ".cs";
            File.WriteAllText(sourceFile, source);
            var refs = string.Join(" ", references.Select(r => "-r:" + r));
            var result = Run("mcs", "-out:\"" + exePath + "\" " + refs + " \"" + sourceFile + "\"");
            Assert.True(result.ExitCode == 0, result.Output + result.Error);
            return exePath;
        }

        public static Process Start(string file, string arguments, string workingDir = null, IDictionary<string, string> env = null)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = workingDir ?? Environment.CurrentDirectory
            };
            if (env != null)
            {
                foreach (var pair in env)
                {
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            return Process.Start(info);
        }

        /// <summary>
        /// Starts a program that runs on, reading its output as it comes into output, if given.
        /// </summary>
        public static Process StartReading(string file, string arguments, string workingDir, IDictionary<string, string> env = null, StringBuilder output = null)
        {
            var process = Start(file, arguments, workingDir, env);
            DataReceivedEventHandler collect = (sender, e) =>
            {
                if (output != null) lock (output) output.AppendLine(e.Data);
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static ProcessResult Run(string file, string arguments, string workingDir = null, IDictionary<string, string> env = null, int timeoutMs = 120000)
        {
            using (var process = Start(file, arguments, workingDir, env))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(file + " " + arguments);
                }
                return new ProcessResult { ExitCode = process.ExitCode, Output = output.Result, Error = error.Result };
            }
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 60000, string what = "condition")
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(100);
            }
        }

        public static bool IsRunning(int pid)
        {
            return Directory.Exists("/proc/" + pid);
        }

        public static void Kill(int pid)
        {
            Run("kill", "-9 " + pid);
        }

        private static string FindRepoRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Telvino.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
