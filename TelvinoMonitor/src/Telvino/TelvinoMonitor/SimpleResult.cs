using System;
using System.Xml.Serialization;

namespace Quasavia.Telvino.TelvinoMonitor
{
	/// <summary>
	/// Result of Run. ExitCode defaults to Int32.MinValue, which marks a process that never
	/// reported an exit.
	/// </summary>
	[Serializable]
	public class SimpleResult
	{
		[XmlAttribute]
		public string Output;

		[XmlAttribute]
		public string Error;

		public System.Exception Exception;

		[XmlAttribute]
		public int ExitCode = Int32.MinValue;
	}
}
