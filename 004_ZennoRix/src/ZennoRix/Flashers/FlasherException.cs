/*
 * Exception type that carries only a caller-supplied message, passed unchanged to
 * System.Exception.
 */
using System;

namespace ZennoRix.Flashers
{
	public class FlasherException
	: System.Exception
	{
		public FlasherException( string message )
		: base( message )
		{
		}
	}
}
