using System;
using ZennoRix.Communication;

namespace ZennoRix.Flashers {
	/// <summary>
	/// Exception type with no members of its own.
	/// </summary>
	public class EFTDIException : Exception {
	}
} // namespace ZennoRix.Flashers
