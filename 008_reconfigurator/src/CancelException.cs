/*
 * An exception type that carries no message or data of its own.
 */
using System;

namespace reconfigurator
{
	internal class CancelException : Exception
	{
		public CancelException()
		{
		}
	}
}
