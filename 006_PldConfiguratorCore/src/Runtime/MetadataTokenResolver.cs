/*
 * Turns metadata tokens into runtime type and field handles for the first module of the assembly
 * that holds this class. The static constructor captures that module's handle in
 * CurrentModuleHandle once, before any lookup can run. GetTypeHandle and GetFieldHandle then
 * resolve tokens against that handle.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PldConfigurator.Core.Runtime
{
	internal partial class MetadataTokenResolver
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static RuntimeTypeHandle GetTypeHandle(int token)
		{
			// The token is interpreted only within CurrentModuleHandle, so it must come from that
			// module's metadata.
			return MetadataTokenResolver.CurrentModuleHandle.GetRuntimeTypeHandleFromMetadataToken(token);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static RuntimeFieldHandle GetFieldHandle(int token)
		{
			return MetadataTokenResolver.CurrentModuleHandle.GetRuntimeFieldHandleFromMetadataToken(token);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MetadataTokenResolver()
		{
			MetadataTokenResolver.InitializeInstance(this);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AlwaysTrue()
		{
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool AlwaysFalse()
		{
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Type GetTypeFromHandle(RuntimeTypeHandle d)
		{
			return Type.GetTypeFromHandle(d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetModules(object d)
		{
			return ((Assembly)d).GetModules();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ModuleHandle GetModuleHandle(object d)
		{
			return ((Module)d).ModuleHandle;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static MetadataTokenResolver()
		{
			// Index 0 of GetModules is the first module of this class's assembly. For a
			// single-module assembly this is the manifest module.
			MetadataTokenResolver.CurrentModuleHandle = MetadataTokenResolver.GetModuleHandle(((object[])MetadataTokenResolver.GetModules(MetadataTokenResolver.GetTypeFromHandle(typeof(MetadataTokenResolver).TypeHandle).Assembly))[0]);
		}

		/// <summary>
		/// Set once by the static constructor and read by both token lookups.
		/// </summary>
		internal static ModuleHandle CurrentModuleHandle;
	}
}
