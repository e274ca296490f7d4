// Stand-in for the Cassia library over Windows' terminal sessions (no registry serves it). The
// sessions live in the text file that TERMINAL_SESSIONS_FILE names, one a line:
// "id,user,client address,state", user and address left empty where there are none. Without the
// file there are no sessions. Logoff removes a session; Disconnect marks it Disconnected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using Cassia.Impl;

namespace Cassia
{
    public enum ConnectionState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadowing,
        Disconnected,
        Idle,
        Listening,
        Reset,
        Down,
        Init
    }

    public interface ITerminalServicesSession
    {
        IPAddress ClientIPAddress { get; }
        string UserName { get; }
        NTAccount UserAccount { get; }
        ConnectionState ConnectionState { get; }
        void Logoff();
        void Disconnect();
    }

    public interface ITerminalServer
    {
        IList<ITerminalServicesSession> GetSessions();
    }

    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new TerminalServer(Environment.GetEnvironmentVariable("TERMINAL_SESSIONS_FILE"));
        }
    }
}

namespace Cassia.Impl
{
    internal class TerminalServer : ITerminalServer
    {
        private readonly string sessionsFile;

        public TerminalServer(string sessionsFile)
        {
            this.sessionsFile = sessionsFile;
        }

        public IList<ITerminalServicesSession> GetSessions()
        {
            if (string.IsNullOrEmpty(sessionsFile) || !File.Exists(sessionsFile))
            {
                return new List<ITerminalServicesSession>();
            }
            return File.ReadAllLines(sessionsFile).Where(line => line.Trim().Length > 0)
                .Select(line => (ITerminalServicesSession)new TerminalServicesSession(this, line.Split(','))).ToList();
        }

        /// <summary>
        /// Rewrites the session's line, or removes it when the line is null.
        /// </summary>
        internal void Update(string id, string line)
        {
            var lines = File.ReadAllLines(sessionsFile)
                .Select(l => l.Split(',')[0].Trim() == id ? line : l)
                .Where(l => l != null);
            File.WriteAllLines(sessionsFile, lines.ToArray());
        }
    }

    internal class TerminalServicesSession : ITerminalServicesSession
    {
        private readonly TerminalServer server;
        private readonly string id;

        public TerminalServicesSession(TerminalServer server, string[] fields)
        {
            this.server = server;
            id = fields[0].Trim();
            UserName = Field(fields, 1);
            var address = Field(fields, 2);
            ClientIPAddress = address == null ? null : IPAddress.Parse(address);
            var state = Field(fields, 3);
            ConnectionState = state == null ? ConnectionState.Active : (ConnectionState)Enum.Parse(typeof(ConnectionState), state, true);
        }

        public IPAddress ClientIPAddress { get; private set; }

        public string UserName { get; private set; }

        public NTAccount UserAccount
        {
            // The account has no domain part here, unlike Cassia, which builds it from the
            // session's domain and user name.
            get { return UserName == null ? null : new NTAccount(UserName); }
        }

        public ConnectionState ConnectionState { get; private set; }

        public void Logoff()
        {
            server.Update(id, null);
        }

        public void Disconnect()
        {
            ConnectionState = ConnectionState.Disconnected;
            server.Update(id, string.Join(",", id, UserName, ClientIPAddress, ConnectionState));
        }

        private static string Field(string[] fields, int index)
        {
            return fields.Length > index && fields[index].Trim().Length > 0 ? fields[index].Trim() : null;
        }
    }
}
