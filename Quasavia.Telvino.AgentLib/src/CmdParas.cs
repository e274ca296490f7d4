/*
 * A Dictionary from string keys to object values, with no added behavior.
 */
using System;
using System.Collections.Generic;

namespace Quasavia.Telvino.AgentLib 
{
	public class CmdParas:Dictionary<string, Object>
    {
		public CmdParas()
		{
		}
	}
}
