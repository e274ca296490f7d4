// Stand-in for DpAgent.exe, the agent installer that the manager serves for download: it records
// its arguments, one run a line, in $DPAGENT_LOG (default $TMPDIR/telvino-dpagent.log), installs
// nothing and exits 0.
using System;
using System.IO;

static class DpAgent
{
    static int Main(string[] args)
    {
        var log = Environment.GetEnvironmentVariable("DPAGENT_LOG") ?? Path.Combine(Path.GetTempPath(), "telvino-dpagent.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
