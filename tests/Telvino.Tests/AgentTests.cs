using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
        public readonly string InstanceId = Guid.NewGuid().ToString();
        public readonly string Root = TestSupport.NewTempDir();
        public readonly string SessionsFile;
        private readonly StringBuilder managerOutput = new StringBuilder();
        private readonly Process manager;
        private readonly Process agent;
        private readonly string lockFile;

        public AgentFixture()
        {
            SessionsFile = Path.Combine(Root, "sessions.txt");
            var agentDir = Path.Combine(Root, "agent");
            TestSupport.CopyFolder(TestSupport.Out("TelvinoAgent"), agentDir);
            TestSupport.CompileExe("class FailingPrepare { static int Main() { System.Console.WriteLine(\"Join workgroup failed\"); return 5003; } }",
                Path.Combine(agentDir, "VDIPrepare.exe"));
            var env = TestSupport.DesktopEnv(Root, InstanceId);
            env["TERMINAL_SESSIONS_FILE"] = SessionsFile;

            manager = TestSupport.StartReading("mono", "TelvinoManager.exe listen", TestSupport.Out("TelvinoManager"), null, managerOutput);
            lockFile = Path.Combine(Root, "agent.lock");
            agent = TestSupport.StartReading("mono-service", "--no-daemon -l:" + lockFile + " TelvinoAgent.exe", agentDir, env);
            WaitForReport("GetState,Success,AgentStart");
        }

        public string ManagerOutput
        {
            get { lock (managerOutput) return managerOutput.ToString(); }
        }

        public void WaitForReport(string actionStatusValue)
        {
            TestSupport.WaitUntil(() => ManagerOutput.Contains("updateState " + actionStatusValue), 90000, actionStatusValue);
        }

        public IAgentService Client()
        {
            return new ChannelFactory<IAgentService>(new BasicHttpBinding(), "http://127.0.0.1:9876/TelvinoAgent").CreateChannel();
        }

        public string Sd(string action)
        {
            return TestSupport.NewSd(action, InstanceId);
        }

        public void Dispose()
        {
            TestSupport.Run("kill", File.ReadAllText(lockFile).Trim());
            agent.WaitForExit(30000);
            manager.Kill();
        }
    }

    public class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture agent;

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
        public void GetStateAnswersTheStateForAValidSdOnly()
        {
            var state = agent.Client().GetState(agent.Sd("GetState"), false);

            Assert.StartsWith("<AgentInfo>", state);
            Assert.Equal("2.4.0", Helper.FromXml<AgentInfo>(state).State.version);
            Assert.Equal("FailedAuthentication", agent.Client().GetState(agent.Sd("PutFile"), false));
        }

        [Fact]
        public void PutTextFileThenGetFileAndAFaultForABadSd()
        {
            var file = Path.Combine(agent.Root, "files", "note.txt");
            var client = agent.Client();

            Assert.Equal(CommandResult.OK, client.PutTextFile(agent.Sd("PutTextFile"), file, "hello", false));
            Assert.Equal(CommandResult.OK, client.PutTextFile(agent.Sd("PutTextFile"), file, " world", true));
            Assert.Equal("hello world", new StreamReader(client.GetFile(agent.Sd("GetFile"), file)).ReadToEnd());
            Assert.ThrowsAny<FaultException>(() => agent.Client().GetFile(agent.Sd("PutFile"), file));
        }

        [Fact]
        public void AJoinWorkgroupThatVdiPrepareFailsIsReportedToTheManager()
        {
            Assert.Equal(CommandResult.Running, agent.Client().JoinWorkgroup(agent.Sd("JoinWorkgroup"), "WG", false));

            agent.WaitForReport("JoinWorkgroup,Failed,Join workgroup failed");
        }

        [Fact]
        public void SetDataMakesTheManagerReceiveVdiPrep()
        {
            Assert.Equal(CommandResult.OK, agent.Client().SetData(null, agent.InstanceId, "127.0.0.1", "vdi"));

            agent.WaitForReport("VdiPrep,Success,AgentStart");
        }

        [Fact]
        public void LogOffAllUsersRemovesTheSessionsWithAClientAddress()
        {
            File.WriteAllLines(agent.SessionsFile, new[] { "0,,,Disconnected", "2,alice,10.1.1.5,Active", "3,bob,10.1.1.6,Disconnected" });

            Assert.Equal(CommandResult.OK, agent.Client().LogOffAllUsers(agent.Sd("LogOffAllUsers")));

            Assert.Equal(new[] { "0,,,Disconnected" }, File.ReadAllLines(agent.SessionsFile));
        }

        [Fact]
        public void ExecuteAndWaitAnswersTheCommandsOutput()
        {
            var xml = agent.Client().ExecuteAndWait(agent.Sd("ExecuteAndWait"), "sh", "-c \"cat; echo done\"", null, "input ", 30);
            var result = AgentRunResult.FromXml(xml);

            Assert.Equal(0, result.exitCode);
            Assert.Equal("input done\n", result.stdOut);
        }
    }
}
