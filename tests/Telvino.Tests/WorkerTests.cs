using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using Quasavia.Telvino.ServiceContract;
using Xunit;

namespace Telvino.Tests
{
    /// <summary>
    /// The monitor's real worker, TelvinoMonitorWorker.exe, run on its own or by TelvinoMonitor,
    /// and called over SOAP as the manager does.
    /// </summary>
    public class WorkerTests : IDisposable
    {
        /// <summary>
        /// Each test has its own root, which holds the monitor's lock file.
        /// </summary>
        private readonly string root = TestSupport.NewTempDir();
        /// <summary>
        /// The worker gets this id through DesktopEnv, and requests carry it in their descriptor.
        /// </summary>
        private readonly string instanceId = Guid.NewGuid().ToString();
        /// <summary>
        /// Pids are kept so that Dispose can end workers a failed test left running.
        /// </summary>
        private readonly List<int> workers = new List<int>();

        public void Dispose()
        {
            // Ends what a failed test left, by id: the workers it started, and the monitor through
            // OnStop, which ends the monitor's worker.
            foreach (var pid in workers)
            {
                if (TestSupport.IsRunning(pid)) TestSupport.Kill(pid);
            }
            var lockFile = Path.Combine(root, "monitor.lock");
            if (File.Exists(lockFile))
            {
                // mono-service keeps the monitor's pid in the lock file.
                var pid = int.Parse(File.ReadAllText(lockFile).Trim());
                TestSupport.Run("kill", pid.ToString());
                // Every test uses port 9877. A monitor left running would answer the next test's
                // Answers.
                TestSupport.WaitUntil(() => !TestSupport.IsRunning(pid), 30000, "the monitor");
            }
        }

        private IInstallService Client()
        {
            return new ChannelFactory<IInstallService>(new BasicHttpBinding(), "http://127.0.0.1:9877/TelvinoMonitorWorker").CreateChannel();
        }

        private bool Answers()
        {
            try
            {
                // CommunicationException covers an endpoint that is not listening yet, so polling
                // goes on. A TimeoutException is not one and propagates.
                return Client().Ping();
            }
            catch (CommunicationException)
            {
                return false;
            }
        }

        private Process StartWorker()
        {
            var life = Path.Combine(root, "Worker", "life");
            TestSupport.CopyFolder(TestSupport.Out("TelvinoMonitorWorker"), life);
            var worker = TestSupport.StartReading("mono", "TelvinoMonitorWorker.exe", life, TestSupport.DesktopEnv(root, instanceId));
            workers.Add(worker.Id);
            // Returning only once SOAP answers keeps the first call from racing the worker's
            // startup.
            TestSupport.WaitUntil(Answers, what: "the worker's service");
            return worker;
        }

        [Fact]
        public void SetupRunsTheManagersInstallerWithTheOptionsAndFailsWithoutAManager()
        {
            using (var worker = StartWorker())
            {
                var output = new StringBuilder();
                using (var manager = TestSupport.StartReading("mono", "TelvinoManager.exe listen", TestSupport.Out("TelvinoManager"), null, output))
                {
                    // Setup needs a listening manager.
                    TestSupport.WaitUntil(() => output.ToString().Contains("Listening"), what: "the manager");
                    Assert.Equal(CommandResult.Success, Client().Setup(TestSupport.NewSd("Setup", instanceId), "--silent --mode=upgrade"));
                    // After this kill no manager is listening, so the later Setup calls fail.
                    manager.Kill();
                }

                Assert.Equal("--silent --mode=upgrade", File.ReadAllText(Path.Combine(root, "dpagent.log")).Trim());
                Assert.False(File.Exists(Path.Combine(root, "DpAgent.exe")));
                Assert.Equal(CommandResult.Failed, Client().Setup(TestSupport.NewSd("Setup", instanceId), "--silent"));
                Assert.Equal(CommandResult.Failed, Client().Setup(TestSupport.NewSd("Setup", Guid.NewGuid().ToString()), "--silent"));
            }
        }

        [Fact]
        public void RestartSelfEndsMainWithItsExitCode()
        {
            using (var worker = StartWorker())
            {
                // Running is returned before the worker exits.
                Assert.Equal(CommandResult.Running, Client().RestartSelf(TestSupport.NewSd("RestartSelf", instanceId), false));

                Assert.True(worker.WaitForExit(30000), "the worker did not end");
                // RestartSelf ends Main with exit code 6.
                Assert.Equal(6, worker.ExitCode);
            }
        }

        [Fact]
        public void TheMonitorRunsTheWorkerFromServiceAndBeginsANewLifeAfterRestartSelf()
        {
            var bin = Path.Combine(root, "Monitor", "bin");
            TestSupport.CopyFolder(TestSupport.Out("TelvinoMonitor"), bin);
            Directory.CreateDirectory(Path.Combine(root, "Monitor", "Logs"));
            var log = Path.Combine(root, "Monitor", "Logs", "monitor.log");
            var lockFile = Path.Combine(root, "monitor.lock");
            // Each OnStart line names the folder the worker ran from, one per life.
            Func<string[]> lives = () => Regex.Matches(File.ReadAllText(log), @"OnStart\((.*)/TelvinoMonitorWorker\.exe\)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            using (var monitor = TestSupport.StartReading("mono-service", "--no-daemon -l:" + lockFile + " TelvinoMonitor.exe", bin, TestSupport.DesktopEnv(root, instanceId)))
            {
                TestSupport.WaitUntil(Answers, what: "the first life's worker");
                Assert.Equal(CommandResult.Running, Client().RestartSelf(TestSupport.NewSd("RestartSelf", instanceId), false));
                // A second OnStart means the monitor started a new life after the worker exited.
                TestSupport.WaitUntil(() => lives().Length == 2, what: "a second life");
                TestSupport.WaitUntil(Answers, what: "the second life's worker");

                // Each new life runs from bin/Worker/ followed by 12 hex digits.
                Assert.Matches("^" + Regex.Escape(Path.Combine(bin, "Worker")) + "/[0-9a-f]{12}$", lives()[1]);
                Assert.NotEqual(lives()[0], lives()[1]);
                // Killing by the locked pid ends the monitor through OnStop, which also ends its
                // worker.
                TestSupport.Run("kill", File.ReadAllText(lockFile).Trim());
                Assert.True(monitor.WaitForExit(30000), "the monitor did not end");
                Assert.False(Answers());
            }
        }
    }
}
