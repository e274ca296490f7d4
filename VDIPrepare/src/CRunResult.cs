/*
 * Holds the exit code, output, error text and exception of one external run; Output() puts the
 * error text above standard output, or returns whichever is non-empty.
 */
using System;

using System.Security.Cryptography;

namespace Selvidex.Telvino.VDIPrepare
{
	class CRunResult
	{
		public String Error;
		public int ExitCode;
		public String StdOut;
		public System.Exception exception;

		public String Output()
		{
			if (String.IsNullOrEmpty(Error))
			{
				return StdOut;
			}
			else
			{
				if (!String.IsNullOrEmpty(StdOut))
				{
					return Error + Environment.NewLine + StdOut;
				}
				else
				{
					return Error;
				}
			}
		}
	}//EOC
}//EON
