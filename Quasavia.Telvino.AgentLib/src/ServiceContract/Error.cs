using System;
using System.Xml.Serialization;

namespace Quasavia.Telvino.ServiceContract
{
    /// <summary>
    /// Why a run came to no exit code.
    /// </summary>
    [Serializable]
    public class Error
    {
        [XmlAttribute]
        public string message;
    }
}
