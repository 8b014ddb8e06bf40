using System;
using ZennoRix.Communication;

namespace ZennoRix.Flashers {
	/// <summary>
	/// Exception type whose only member is the message constructor.
	/// </summary>
	public class EFTDIException : Exception {
		public EFTDIException(string message) : base(message) { }
	}
} // namespace ZennoRix.Flashers
