/*
 * Initialize and the static constructor have empty bodies, so calling Initialize only runs type
 * initialization for this class.
 */
using System.Runtime.CompilerServices;

namespace PldConfigurator.Core.Runtime
{
	internal partial class ModuleInitializer
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ModuleInitializer()
		{
			InitializeInstance(this);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static ModuleInitializer()
		{
		}

		private static bool enabled;
	}
}
