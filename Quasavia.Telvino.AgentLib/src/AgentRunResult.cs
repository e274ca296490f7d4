using System;
using Quasavia.Telvino.ServiceContract;
using System.Xml.Serialization;

namespace Quasavia.Telvino.AgentLib
{
    [Serializable]
    public class AgentRunResult
    {
        [XmlAttribute]
        public int exitCode = int.MinValue;

        [XmlAttribute]
        public string commandId;

        [XmlAttribute]
        public string stdOut;

        [XmlAttribute]
        public string stdErr;
        public Identity Identity;
        public Error Error;

        public string ToXml()
        {
            return Helper.ToXml(this, true);

        }

        public static AgentRunResult FromXml(string xmlDoc)
        {
            return Helper.FromXml<AgentRunResult>(xmlDoc);
        }

        public string Output() // This will use StdErr in preference to StdOut if it exists
        {
            // Without stdErr, stdOut is returned unchanged, even if it is empty. With both, "err"
            // and "out" give "err", a newline, then "out".
            if (!stdErr.NotEmpty()) return stdOut;
            return stdOut.NotEmpty() ? stdErr + Environment.NewLine + stdOut : stdErr;
        }

        public bool HasOutput() // Does this result instance contain any output at all? Used to filter out blank results in the agent log.
        {
            return stdOut.NotEmpty() || stdErr.NotEmpty();
        }

        public void Scrub() // This will Scrub StdErr and StdOut of any sensitive data
        {
            // Only non-empty streams are passed to CLog.Scrub; empty ones are left as they are.
            if (stdErr.NotEmpty())
            {
                stdErr = CLog.Scrub(stdErr);
            }
            if (stdOut.NotEmpty())
            {
                stdOut = CLog.Scrub(stdOut);
            }
        }
    }
}
