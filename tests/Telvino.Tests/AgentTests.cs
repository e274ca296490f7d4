using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.ServiceContract;
using Xunit;

namespace Telvino.Tests
{
    /// <summary>
    /// The manager stand-in and the agent under mono-service, as the README starts them, with a
    /// VDIPrepare.exe of the tests' own that fails.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        /// <summary>
        /// One AgentFixture serves every test of AgentTests, so the agent, its sessions file and
        /// its VDIPrepare.exe carry over from test to test.
        /// </summary>
        public readonly string InstanceId = Guid.NewGuid().ToString();
        public readonly string Root = TestSupport.NewTempDir();
        public readonly string SessionsFile;
        public readonly string AgentDir;
        public readonly string FailingPrepare;
        public readonly Dictionary<string, string> Env;
        private readonly StringBuilder managerOutput = new StringBuilder();
        private readonly Process manager;
        private readonly string lockFile;
        private Process agent;

        public AgentFixture()
        {
            SessionsFile = Path.Combine(Root, "sessions.txt");
            AgentDir = Path.Combine(Root, "agent");
            TestSupport.CopyFolder(TestSupport.Out("TelvinoAgent"), AgentDir);
            // The fake VDIPrepare always prints "Join workgroup failed" and exits with 5003,
            // whatever it is asked to do.
            FailingPrepare = TestSupport.CompileExe("class FailingPrepare { static int Main() { System.Console.WriteLine(\"Join workgroup failed\"); return 5003; } }",
                Path.Combine(Root, "VDIPrepare.exe"));
            File.Copy(FailingPrepare, Path.Combine(AgentDir, "VDIPrepare.exe"), true);
            Env = TestSupport.DesktopEnv(Root, InstanceId);
            Env["TERMINAL_SESSIONS_FILE"] = SessionsFile;
            Env["SHUTDOWN_LOG"] = Path.Combine(Root, "shutdown.log");

            // The manager's output fills managerOutput while it runs, so it is read under a lock
            // on the builder.
            manager = TestSupport.StartReading("mono", "TelvinoManager.exe listen", TestSupport.Out("TelvinoManager"), null, managerOutput);
            lockFile = Path.Combine(Root, "agent.lock");
            try
            {
                StartAgent();
                WaitForReport("GetState,Success,AgentStart");
            }
            catch
            {
                // A constructor that throws leaves no fixture to dispose, so the processes already
                // started are stopped here.
                Dispose();
                throw;
            }
        }

        public string ManagerOutput
        {
            get { lock (managerOutput) return managerOutput.ToString(); }
        }

        /// <summary>Waits for the report in what the manager printed from the given length on.</summary>
        public void WaitForReport(string actionStatusValue, int from = 0)
        {
            // Passing a length taken earlier as from ignores reports printed before it.
            TestSupport.WaitUntil(() => ManagerOutput.Substring(from).Contains("updateState " + actionStatusValue), 90000, actionStatusValue);
        }

        public IAgentService Client()
        {
            return new ChannelFactory<IAgentService>(new BasicHttpBinding(), "http://127.0.0.1:9876/TelvinoAgent").CreateChannel();
        }

        public string Sd(string action)
        {
            return TestSupport.NewSd(action, InstanceId);
        }

        /// <summary>The agent's log, which it keeps open.</summary>
        public string Log()
        {
            // The agent holds its log open for writing, so it is opened with ReadWrite sharing.
            using (var log = new FileStream(Path.Combine(AgentDir, "TelvinoAgent.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(log).ReadToEnd();
            }
        }

        private void StartAgent()
        {
            // --no-daemon keeps mono-service in the foreground as this child process; -l writes
            // its pid to the lock file.
            agent = TestSupport.StartReading("mono-service", "--no-daemon -l:" + lockFile + " TelvinoAgent.exe", AgentDir, Env);
        }

        /// <summary>Stops the agent through OnStop, as at a reboot, and starts it again.</summary>
        public void Restart()
        {
            StopAgent();
            StartAgent();
        }

        private void StopAgent()
        {
            // kill sends SIGTERM, which mono-service turns into the service's OnStop; after 30 s
            // the process is killed outright.
            if (File.Exists(lockFile)) TestSupport.Run("kill", File.ReadAllText(lockFile).Trim());
            if (!agent.WaitForExit(30000)) agent.Kill();
            // The lock file is removed so the next start writes a new pid.
            File.Delete(lockFile);
        }

        public void Dispose()
        {
            // agent is null when StartAgent itself threw.
            if (agent != null) StopAgent();
            manager.Kill();
        }
    }

    public class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture agent;
        private string ShutdownLog { get { return agent.Env["SHUTDOWN_LOG"]; } }

        public AgentTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void TheAgentComesUpAndTheManagerReceivesItsStart()
        {
            Assert.Contains("updateState GetState,Success,AgentStart", agent.ManagerOutput);
        }

        [Fact]
        public void GetStateAnswersTheStateForAValidSdOnlyAndLogsNoSd()
        {
            var sd = agent.Sd("GetState");
            var state = agent.Client().GetState(sd, false);

            Assert.StartsWith("<AgentInfo>", state);
            Assert.DoesNotContain(sd, agent.Log());
            Assert.Equal("2.4.0", Helper.FromXml<AgentInfo>(state).State.version);
            // A wrong sd for GetState answers the text FailedAuthentication, while GetFile below
            // answers a fault.
            Assert.Equal("FailedAuthentication", agent.Client().GetState(agent.Sd("PutFile"), false));
        }

        [Fact]
        public void PutTextFileThenGetFileAndAFaultForABadSd()
        {
            var file = Path.Combine(agent.Root, "files", "note.txt");
            var client = agent.Client();

            Assert.Equal(CommandResult.OK, client.PutTextFile(agent.Sd("PutTextFile"), file, "hello", false));
            // Each call needs a fresh sd, since an sd passes only once; true appends to the file.
            Assert.Equal(CommandResult.OK, client.PutTextFile(agent.Sd("PutTextFile"), file, " world", true));
            Assert.Equal("hello world", new StreamReader(client.GetFile(agent.Sd("GetFile"), file)).ReadToEnd());
            Assert.ThrowsAny<FaultException>(() => agent.Client().GetFile(agent.Sd("PutFile"), file));
        }

        [Fact]
        public void AJoinWorkgroupOrDomainThatVdiPrepareFailsIsReportedToTheManagerAndEndsAsAFailure()
        {
            Func<int> tasksEnded = () => agent.Log().Split('\n').Count(l => l.Contains("DomainerTask.Work()="));
            // Tasks that ended in earlier tests are counted first so that only these two are
            // waited for.
            var ended = tasksEnded();
            Assert.Equal(CommandResult.Running, agent.Client().JoinWorkgroup(agent.Sd("JoinWorkgroup"), "WG", false));
            Assert.Equal(CommandResult.Running, agent.Client().JoinDomain(agent.Sd("JoinDomain"), "corp", "", "admin", "pw", false));

            agent.WaitForReport("JoinWorkgroup,Failed,Join workgroup failed");
            // Both operations run the same failing VDIPrepare.exe, so both report its output.
            agent.WaitForReport("JoinDomain,Failed,Join workgroup failed");
            TestSupport.WaitUntil(() => tasksEnded() == ended + 2, 30000, "both tasks");
            Assert.DoesNotContain("DomainerTask.Work()=Success", agent.Log());
        }

        [Fact]
        public void SetDataMakesTheManagerReceiveVdiPrepForAValidSdOnly()
        {
            Assert.Equal(CommandResult.Failed, agent.Client().SetData(null, "another-desk", "127.0.0.2", "vdi"));
            Assert.Equal(CommandResult.OK, agent.Client().SetData(agent.Sd("SetData"), agent.InstanceId, "127.0.0.1", "vdi"));

            agent.WaitForReport("VdiPrep,Success,AgentStart");
        }

        [Fact]
        public void LogOffAllUsersRemovesTheSessionsWithAClientAddress()
        {
            File.WriteAllLines(agent.SessionsFile, new[] { "0,,,Disconnected", "2,alice,10.1.1.5,Active", "3,bob,10.1.1.6,Disconnected" });

            Assert.Equal(CommandResult.OK, agent.Client().LogOffAllUsers(agent.Sd("LogOffAllUsers")));

            // Only sessions with a client address are logged off; session 0 remains.
            Assert.Equal(new[] { "0,,,Disconnected" }, File.ReadAllLines(agent.SessionsFile));
        }

        [Fact]
        public void ExecuteAndWaitAnswersTheCommandsOutput()
        {
            var xml = agent.Client().ExecuteAndWait(agent.Sd("ExecuteAndWait"), "sh", "-c \"cat; echo done\"", null, "input ", 30);
            var result = AgentRunResult.FromXml(xml);

            Assert.Equal(0, result.exitCode);
            // cat echoes the input "input " and echo adds "done\n".
            Assert.Equal("input done\n", result.stdOut);
        }

        [Fact]
        public void ExecuteRunsTheCommandInTheBackground()
        {
            var file = Path.Combine(agent.Root, "executed.txt");

            // Execute answers OK at once; the file shows that the command ran.
            Assert.Equal(CommandResult.OK, agent.Client().Execute(agent.Sd("Execute"), "sh", "-c \"cat > " + file + "\"", null, "ran", 30, "cmd-7"));

            TestSupport.WaitUntil(() => File.Exists(file) && File.ReadAllText(file) == "ran", 30000, "the command");
        }

        [Fact]
        public void ASucceededVdiPrepRestartsAndIsReportedAtTheNextStartWhileASysPrepAsksForNoRestart()
        {
            var prepare = Path.Combine(agent.AgentDir, "VDIPrepare.exe");
            // Mono writes the registry to its files a few seconds after a change.
            var values = Path.Combine(agent.Env["MONO_REGISTRY_PATH"], "LocalMachine", "software", "telvino", "agent", "values.xml");
            Func<string, bool> stored = action => File.ReadAllText(values).Contains(">" + action + "<");
            // The built VDIPrepare.exe replaces the failing one for this test and is put back in
            // finally, for the tests that share the fixture.
            File.Copy(TestSupport.Out("TelvinoAgent", "VDIPrepare.exe"), prepare, true);
            try
            {
                Assert.Equal(CommandResult.Running, agent.Client().SysPrep(agent.Sd("SysPrep"), false, ""));
                TestSupport.WaitUntil(() => stored("SysPrep"), 60000, "the SysPrep");
                // A SysPrep asked for no restart must not call shutdown.
                Assert.False(File.Exists(ShutdownLog));

                // Reports printed before this length, such as the VdiPrep of SetData, are not
                // matched below.
                var mark = agent.ManagerOutput.Length;
                Assert.Equal(CommandResult.Running, agent.Client().VdiPrep(agent.Sd("VdiPrep"), "", "", "desk02", false));
                TestSupport.WaitUntil(() => File.Exists(ShutdownLog) && stored("VdiPrep"), 60000, "the restart");
                Assert.Equal("-r -t 0 -d p:2:4 -f", File.ReadAllText(ShutdownLog).Trim());

                agent.Restart();
                agent.WaitForReport("VdiPrep,Success,AgentStart", mark);
            }
            finally
            {
                File.Copy(agent.FailingPrepare, prepare, true);
            }
        }

        [Fact]
        public void DestroyRunsTheDestroyScript()
        {
            var scripts = Path.Combine(agent.Env["ProgramFiles"], "Quasavia", "Telvino", "Scripts", "Standard");
            var destroyed = Path.Combine(agent.Root, "destroyed.txt");
            Directory.CreateDirectory(scripts);
            // The shebang and chmod let the script run on Linux despite its .cmd name.
            File.WriteAllText(Path.Combine(scripts, "Destroy.cmd"), "#!/bin/sh\necho destroyed > " + destroyed + "\n");
            TestSupport.Run("chmod", "+x " + Path.Combine(scripts, "Destroy.cmd"));

            Assert.Equal(CommandResult.Running, agent.Client().Destroy(agent.Sd("Destroy")));

            TestSupport.WaitUntil(() => File.Exists(destroyed), 30000, "Destroy.cmd");
        }

        [Fact]
        public void DisconnectAllUsersDisconnectsTheSessionsWithAClientAddress()
        {
            File.WriteAllLines(agent.SessionsFile, new[] { "0,,,Active", "2,alice,10.1.1.5,Active" });

            Assert.Equal(CommandResult.OK, agent.Client().DisconnectAllUsers(agent.Sd("DisconnectAllUsers")));

            // Only the session with a client address becomes Disconnected.
            Assert.Equal(new[] { "0,,,Active", "2,alice,10.1.1.5,Disconnected" }, File.ReadAllLines(agent.SessionsFile));
        }
    }
}
