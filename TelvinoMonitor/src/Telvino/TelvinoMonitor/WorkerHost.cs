using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Quasavia.Telvino.TelvinoMonitor
{
    /// <summary>
    /// Copies the worker from the "Service" folder into a fresh "Worker\&lt;life&gt;" folder and
    /// runs it there. It restarts the worker on exit, up to MaxCrashCount crashes.
    /// </summary>
    public class WorkerHost
    {
        // The maximum number of crashes allowed
        private const int MaxCrashCount = 200;

        public string WorkerBasePath;
        public string ShadowBasePath;

        public string ExeHostName;
        public string LifeName;
        public string LifeBasePath;

        private int _crashCount;
        
        // Used when stopping
        private static readonly object _syncRoot = new object();

        private TelvinoMonitorService Parent;

        public WorkerHost(TelvinoMonitorService parent)
        {
            Parent = parent;
            
            ExeHostName = Settings.Default.WorkerExeName;
            if (string.IsNullOrEmpty(ExeHostName))
            {
                ExeHostName = "TelvinoMonitorWorker.exe";
            }

            ShadowBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service");
            WorkerBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Worker");

            // A life path must exist before the first Start, which copies into LifeBasePath.
            SetupNewLife();
        }

        // Stupid thread function because I don't want to cast it from an object everywhere
        public void Start(object resetCrashCountAsObject) { Start((bool)resetCrashCountAsObject); }

        /// <summary>
        /// Calls Stop first, which kills the worker and clears WorkerBasePath, so each life starts
        /// from an empty folder.
        /// </summary>
        public void Start(bool resetCrashCount = false)
        {
            if (resetCrashCount)
            {
                _crashCount = 0;
            }

            try
            {
                Stop();

                Trace.TraceInformation("ShadowBasePath :" + ShadowBasePath + "  ExeHostName :" + ExeHostName);
                // Wait for the worker executable to show up in the ShadowBasePath before copying it
                // into a fresh life folder.
                var exeHost = Path.Combine(ShadowBasePath, ExeHostName);
                var attempts = 0;

                // Waits up to 5 times, 3506 ms × attempt (1753 × 2 × n), about 52.6 s in all, for
                // the staged executable.
                while (!File.Exists(exeHost) && attempts < 5)
                {
                    attempts++;
                    Thread.Sleep(1753 * (attempts * 2));
                }

                if (File.Exists(exeHost))
                {
                    TelvinoMonitorHelper.CopyDirectory(ShadowBasePath, LifeBasePath);

                    var exeLife = Path.Combine(LifeBasePath, ExeHostName);
                    attempts = 0;

                    // A copy can miss files that are still locked, so it is retried with the same
                    // backoff until the exe is in the life folder.
                    while (!File.Exists(exeLife) && attempts < 5)
                    {
                        attempts++;
                        Thread.Sleep(1753 * (attempts * 2));
                        TelvinoMonitorHelper.CopyDirectory(ShadowBasePath, LifeBasePath);
                    }

                    if (File.Exists(exeLife))
                    {
                        // The run goes on a pool thread so Start returns. OnStart then blocks for
                        // the whole life of the worker.
                        ThreadPool.QueueUserWorkItem(OnStart);
                    }
                }
                else
                {
                    TelvinoMonitorHelper.LogError("WorkerHost.Start", new System.Exception("ExeHost missing: " + Path.Combine(ShadowBasePath, ExeHostName)));
                }
            }
            catch (System.Exception ex)
            {
                TelvinoMonitorHelper.LogError("WorkerHost.Start", ex);
            }
        }

        /// <summary>
        /// Runs the worker and acts on its exit code: 10 restarts it, 1313 uninstalls and reboots,
        /// any other code counts as a crash.
        /// </summary>
        void OnStart(object notUsed)
        {
            try
            {
                // Allow 7ms for a prior instance to die out
                Thread.Sleep(7);

                var exeLife = Path.Combine(LifeBasePath, ExeHostName);
                if (File.Exists(exeLife))
                {
                    Trace.TraceInformation("OnStart(" + exeLife + ")");
                    // Blocks until the worker exits.
                    var result = TelvinoMonitorHelper.Run(exeLife, null, LifeBasePath);

                    // Normal shutdown, the worker wants a new instance started
                    if (result.ExitCode == 10)
                    {
                        _crashCount = 0;
                        BeginNewLife();
                    }
                    else if (result.ExitCode == 1313)
                    {
                        // The count is reset and the worker stopped before its files are removed,
                        // so nothing is locked during the delete.
                        _crashCount = 0;
                        Stop();

                        // Cleanup program files
                        TelvinoMonitorHelper.DeepDelete(Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Telvino\VDI"), true);

                        string selfDeleteCmd = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\viabCleanup.bat");

                        string[] noLines =
                        {
                        };
                        // A forced restart after 7 seconds. The cleanup below must be set up
                        // within that window.
                        TelvinoMonitorHelper.Run("shutdown", "-t 7 -r -f -d p:4:2");
                        try
                        {
                            System.IO.File.WriteAllLines(selfDeleteCmd, noLines);
                            
                            var selfDetonatingCommand = selfDeleteCmd.Replace(".bat", "2.bat");
                            System.IO.File.WriteAllLines(selfDetonatingCommand, noLines);
                            var runOnceRegVal = "\"" + selfDetonatingCommand + "\"";
                            using (Microsoft.Win32.RegistryKey runOnceKey = Microsoft.Win32.Registry.LocalMachine.
                                   OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
                            {
                                if (runOnceKey != null)
                                {
                                    // RunOnce runs the second script once at the next logon after
                                    // the reboot.
                                    runOnceKey.SetValue("viabFinalCleanup", runOnceRegVal);
                                }
                            }

                            Process.Start(new ProcessStartInfo()
                            {
                                Arguments = "/C \"" + selfDeleteCmd + "\"",
                                WindowStyle = ProcessWindowStyle.Hidden,
                                CreateNoWindow = true,
                                FileName = "cmd.exe",
                                WorkingDirectory = Environment.GetEnvironmentVariable("ProgramFiles")
                            });
                        }
                        catch { }

                        TelvinoMonitorHelper.Run("net", "stop vdiAgentMonitor");
                        Parent.Stop();
                    }
                    // Crashed / kill -9 / desire to stop service and start new version
                    else if (Parent.ServiceRunning)
                    {
                        // Some other reason
                        _crashCount++;
                        // After 200 crashes the service stops with exit code -2 rather than
                        // restarting again.
                        if (_crashCount > MaxCrashCount)
                        {
                            Environment.ExitCode = -2;

                            if (Parent.IsSimulated)
                            {
                                Parent.SimulateStop();
                            }
                            else
                            {
                                Parent.Stop();
                            }
                        }
                        else
                        {
                            BeginNewLife();
                        }
                    }
                }
                else
                {
                    // Worker host has gone missing
                    if (_crashCount > MaxCrashCount)
                    {
                        Environment.ExitCode = -1;

                        if (Parent.IsSimulated)
                        {
                            Parent.SimulateStop();
                        }
                        else
                        {
                            Parent.Stop();
                        }
                    }
                    else
                    {
                        _crashCount++;

                        // Linear backoff: the 3rd miss sleeps 6006 ms (1001 × 2 × 3).
                        Thread.Sleep(1001 * (_crashCount * 2));
                        BeginNewLife();
                    }
                }
            }
            catch (System.Exception ex)
            {
                TelvinoMonitorHelper.LogError("WorkerHost.OnStart", ex);
            }
        }

        /// <summary>
        /// Each restart uses a new life folder. Start clears the old ones through Stop.
        /// </summary>
        public void BeginNewLife()
        {
            // Give the previous instance a little time before the new instance is set up
            Thread.Sleep(1000);
            SetupNewLife();
            Start();
        }

        /// <summary>
        /// Makes a 12-hex-character folder name under WorkerBasePath.
        /// </summary>
        public void SetupNewLife()
        {
            // Not really a GUID, but it only has to be sufficiently unique for the present purpose
            LifeName = System.Guid.NewGuid().ToString().Replace("-", string.Empty).Substring(0, 12);
            LifeBasePath = Path.Combine(WorkerBasePath, LifeName);
        }

        public void Stop()
        {
            // The lock is static, so overlapping stops from the service thread and pool threads
            // run one at a time.
            lock (_syncRoot)
            {
                try
                {
                    Trace.TraceInformation("Stop(" + ExeHostName + ")");
                    TelvinoMonitorHelper.TerminateProcess(ExeHostName.Replace(".exe", string.Empty));
                    TelvinoMonitorHelper.DeepDelete(WorkerBasePath, false);
                    Thread.Sleep(201);
                }
                catch (System.Exception ex)
                {
                    TelvinoMonitorHelper.LogError("WorkerHost.Stop", ex);
                    // The error is logged, then rethrown so callers see the failure.
                    throw;
                }
            }
        }
    
    }	// WorkerHost
}
