using System;
using System.IO;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.AgentLib
{
    [Serializable]
    public class AgentInfo
    {
        public Identity Identity;
        public Message Message;
        public State State;
        public string ToXml()
        {
            return Helper.ToXml(this, true);

        }

        internal static AgentInfo FromStream(Stream input)
        {
            return Helper.FromStream<AgentInfo>(input);
        }

        internal static AgentInfo FromXml(string xmlDoc)
        {
            return Helper.FromXml<AgentInfo>(xmlDoc);
        }

        /// <summary>
        /// Message is never compared, so two infos that differ only in Message count as the same. A
        /// null argument short-circuits before Identity or State are touched.
        /// </summary>
        public bool IsDifferent(AgentInfo lastAgentInfo)
        {
            // No previous state => different by definition
            // Different identity => Different by definition
            // If identity is the same we check the State property as that is the only part that really can change
            return lastAgentInfo == null || Identity.IsDifferent(lastAgentInfo.Identity) || State.IsDifferent(lastAgentInfo.State);
        }
    }
}
