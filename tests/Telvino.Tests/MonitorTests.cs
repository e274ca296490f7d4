using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Quasavia.Telvino.TelvinoMonitor;
using Xunit;

namespace Telvino.Tests
{
    /// <summary>
    /// MonitorTests has no class fixture, so every test gets its own root, worker log and worker
    /// environment.
    /// </summary>
    public class MonitorTests : IDisposable
    {
        // A small worker of the tests' own: it logs "pid folder" to FAKE_WORKER_LOG, then exits
        // with the next code of FAKE_WORKER_CODES, or waits until it is killed.
        private const string FakeWorkerSource = @"
using System; using System.IO; using System.Threading;
class FakeWorker {
    static int Main() {
        var log = Environment.GetEnvironmentVariable(""FAKE_WORKER_LOG"");
        File.AppendAllText(log, System.Diagnostics.Process.GetCurrentProcess().Id + "" "" + Environment.CurrentDirectory + ""\n"");
        var codes = (Environment.GetEnvironmentVariable(""FAKE_WORKER_CODES"") ?? """").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        var run = File.ReadAllLines(log).Length - 1;
        if (run < codes.Length) return int.Parse(codes[run]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}";

        private readonly string root = TestSupport.NewTempDir();
        private readonly string workerLog;
        private readonly List<TelvinoMonitorService> services = new List<TelvinoMonitorService>();

        public MonitorTests()
        {
            workerLog = Path.Combine(root, "worker.log");
            // An empty log makes the first worker's run index 0: codes "7,10,7" give exits 7, 10,
            // 7, and the fourth run waits.
            File.WriteAllText(workerLog, string.Empty);
            // Workers inherit this process's environment, so they log to this test's file.
            Environment.SetEnvironmentVariable("FAKE_WORKER_LOG", workerLog);
            TestSupport.CompileExe(FakeWorkerSource, Path.Combine(root, "Monitor", "Service", "TelvinoMonitorWorker.exe"));
            Directory.CreateDirectory(Path.Combine(root, "Monitor", "Service", "Data"));
            // Every new life folder must get a copy of this file.
            File.WriteAllText(Path.Combine(root, "Monitor", "Service", "Data", "settings.txt"), "life data");
        }

        public void Dispose()
        {
            foreach (var service in services)
            {
                service.SimulateStop();
            }
            foreach (var pid in WorkerRuns().Select(r => r.Item1))
            {
                if (TestSupport.IsRunning(pid)) TestSupport.Kill(pid);
            }
            Environment.SetEnvironmentVariable("FAKE_WORKER_CODES", null);
        }

        private List<Tuple<int, string>> WorkerRuns()
        {
            // Only the first space separates the pid, so a folder containing spaces stays whole.
            return File.ReadAllLines(workerLog).Where(l => l.Length > 0)
                .Select(l => Tuple.Create(int.Parse(l.Split(' ')[0]), l.Substring(l.IndexOf(' ') + 1))).ToList();
        }

        private TelvinoMonitorService StartMonitor(string exitCodes)
        {
            // Set before the start so that the workers inherit it.
            Environment.SetEnvironmentVariable("FAKE_WORKER_CODES", exitCodes);
            var service = new TelvinoMonitorService();
            service.Host.ShadowBasePath = Path.Combine(root, "Monitor", "Service");
            service.Host.WorkerBasePath = Path.Combine(root, "Monitor", "Worker");
            service.Host.SetupNewLife();
            services.Add(service);
            service.SimulateStart();
            return service;
        }

        private Dictionary<string, string> MonitorEnv()
        {
            return new Dictionary<string, string>
            {
                { "XDG_CONFIG_HOME", Path.Combine(root, "config") },
                { "FAKE_WORKER_LOG", workerLog }
            };
        }

        private string InstallMonitor()
        {
            var bin = Path.Combine(root, "Monitor", "bin");
            TestSupport.CopyFolder(TestSupport.Out("TelvinoMonitor"), bin);
            TestSupport.CopyFolder(Path.Combine(root, "Monitor", "Service"), Path.Combine(bin, "Service"));
            Directory.CreateDirectory(Path.Combine(root, "Monitor", "Logs"));
            return bin;
        }

        [Fact]
        public void VersionPrintsTheTitleAndTheSettingsVersion()
        {
            var result = TestSupport.Run("mono", "TelvinoMonitor.exe -version", InstallMonitor(), MonitorEnv());

            Assert.Equal(0, result.ExitCode);
            Assert.Equal("Telvino Monitor:2.3.0", result.Output.Trim());
        }

        [Fact]
        public void TheConfigRegistersTheTracerForTheMonitorsTrace()
        {
            TestSupport.Run("mono", "TelvinoMonitor.exe -version", InstallMonitor(), MonitorEnv());

            var log = File.ReadAllText(Path.Combine(root, "config", "Quasavia", "Telvino", "2.3.0", "TelvinoMonitor.log"));
            // Each trace line is two tabs, a timestamp to the second, two tabs and the method
            // name; \r? accepts CRLF endings.
            Assert.Matches(new Regex(@"^\t\t\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\t\tMain\r?$", RegexOptions.Multiline), log);
        }

        [Fact]
        public void InstallIsANoOpAndAnUnknownSwitchThrows()
        {
            var bin = InstallMonitor();

            var install = TestSupport.Run("mono", "TelvinoMonitor.exe -install", bin, MonitorEnv());
            var unknown = TestSupport.Run("mono", "TelvinoMonitor.exe -bogus", bin, MonitorEnv());

            Assert.Equal(0, install.ExitCode);
            Assert.Equal(string.Empty, install.Output);
            Assert.NotEqual(0, unknown.ExitCode);
            Assert.Contains("Unrecognized argument", unknown.Error);
        }

        [Fact]
        public void DebugRunsTheWorkerFromANewLifeFolderAndBeginsANewLifeOnExitCodeTen()
        {
            var service = StartMonitor("10");
            // Code 10 ends the first life and the second worker waits, so the count stops at 2.
            TestSupport.WaitUntil(() => WorkerRuns().Count == 2, what: "a second life");
            var runs = WorkerRuns();

            // Each life runs in a folder of 12 lowercase hex characters under the worker path, new
            // for each life.
            var lifePattern = "^" + Regex.Escape(Path.Combine(root, "Monitor", "Worker")) + "/[0-9a-f]{12}$";
            Assert.Matches(lifePattern, runs[0].Item2);
            Assert.Matches(lifePattern, runs[1].Item2);
            Assert.NotEqual(runs[0].Item2, runs[1].Item2);
            Assert.Equal("life data", File.ReadAllText(Path.Combine(runs[1].Item2, "Data", "settings.txt")));

            service.SimulateStop();
            // SimulateStop must end the running worker.
            TestSupport.WaitUntil(() => !TestSupport.IsRunning(runs[1].Item1), 10000, "the worker to end");
        }

        [Fact]
        public void ExitCodeTenResetsTheCrashCountAndAnyOtherCodeAddsToIt()
        {
            var service = StartMonitor("7,10,7");
            TestSupport.WaitUntil(() => WorkerRuns().Count == 4, what: "a fourth life");

            // The private field is read by name, so renaming _crashCount breaks this test. 7 adds
            // 1, 10 resets to 0, 7 adds 1: 1.
            var crashCount = typeof(WorkerHost).GetField("_crashCount", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(1, (int)crashCount.GetValue(service.Host));
        }

        [Fact]
        public void RunCollectsOutputErrorAndExitCode()
        {
            var result = TelvinoMonitorHelper.Run("sh", "-c \"echo out; echo err >&2; exit 3\"", root);

            Assert.Equal("out", result.Output.Trim());
            // Output is trimmed; Error keeps the newline of echo.
            Assert.Equal("err\n", result.Error);
            Assert.Equal(3, result.ExitCode);
            Assert.Null(result.Exception);
        }

        [Fact]
        public void RunReportsAnEmptyErrorAsNullAndKeepsAFailedStart()
        {
            var silent = TelvinoMonitorHelper.Run("true");
            var failed = TelvinoMonitorHelper.Run(Path.Combine(root, "missing.exe"));

            // Empty standard error is reported as null.
            Assert.Null(silent.Error);
            Assert.Equal(0, silent.ExitCode);
            // A failed start gives int.MinValue and keeps its exception.
            Assert.Equal(int.MinValue, failed.ExitCode);
            Assert.NotNull(failed.Exception);
        }

        [Fact]
        public void CopyDirectoryMergesIntoTheDestinationAndLogsAFailureWithItsException()
        {
            var source = Path.Combine(root, "source");
            var destination = Path.Combine(root, "destination");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(destination, "a.txt"), "old");
            File.WriteAllText(Path.Combine(destination, "keep.txt"), "keep");

            TelvinoMonitorHelper.CopyDirectory(source, destination);

            // A file already in the destination is overwritten, other files there are kept, and
            // subfolders are copied.
            Assert.Equal("new", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(destination, "keep.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));

            var trace = new StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(trace);
            System.Diagnostics.Trace.Listeners.Add(listener);
            // A missing source does not throw; the failure is traced with its exception type.
            TelvinoMonitorHelper.CopyDirectory(Path.Combine(root, "missing"), destination);
            System.Diagnostics.Trace.Listeners.Remove(listener);
            Assert.Contains("failed: System.IO.DirectoryNotFoundException", trace.ToString());
        }
    }
}
