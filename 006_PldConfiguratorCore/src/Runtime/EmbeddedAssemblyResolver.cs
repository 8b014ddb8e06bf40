/*
 * Resolves assemblies that the runtime cannot find by loading them from manifest resources
 * embedded in this assembly. Register hooks OnAssemblyResolve onto the current AppDomain's
 * AssemblyResolve event. Each request is served under a lock on loadedAssemblies: first from that
 * cache, then from assemblies already loaded in the domain with the same simple name, then from a
 * resource whose name is built from that simple name. The resource bytes are loaded directly, and
 * if that load fails they are written to a file under the temp folder and loaded from there. The
 * small helpers further down each wrap one framework call on untyped arguments.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PldConfigurator.Core.Strings;

namespace PldConfigurator.Core.Runtime
{
	internal partial class EmbeddedAssemblyResolver
	{
		/// <summary>
		/// Attaches the handler on the first call only, because the registered flag turns every
		/// later call into a no-op.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Register()
		{
			if (!EmbeddedAssemblyResolver.registered)
			{
				EmbeddedAssemblyResolver.registered = true;
				EmbeddedAssemblyResolver.AddAssemblyResolve(EmbeddedAssemblyResolver.GetCurrentDomain(), new ResolveEventHandler(EmbeddedAssemblyResolver.OnAssemblyResolve));
			}
		}

		/// <summary>
		/// Here o is cast to ResolveEventArgs. The method returns the matching assembly, or null so
		/// that the runtime treats the load as failed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Assembly OnAssemblyResolve(object d, object o)
		{
			Hashtable lockTarget = null;
			bool lockTaken = false;
			try
			{
				object sync = EmbeddedAssemblyResolver.loadedAssemblies;
				lockTarget = (Hashtable)sync;
				// The whole lookup runs while this lock is held, so concurrent resolve requests
				// are handled one at a time and the cache cannot change between the check and the
				// Add.
				Monitor.Enter(sync, ref lockTaken);
				string requestedName = (string)EmbeddedAssemblyResolver.Trim(EmbeddedAssemblyResolver.GetRequestedName(o));
				object cached = EmbeddedAssemblyResolver.GetEntry(EmbeddedAssemblyResolver.loadedAssemblies, requestedName);
				if (cached == null)
				{
					try
					{
						// Both names are compared after upper-casing, so the match ignores case as
						// well as version and culture. A hit is returned without being added to
						// the cache.
						string shortName = (string)EmbeddedAssemblyResolver.ShortName(requestedName);
						Assembly[] array = (Assembly[])EmbeddedAssemblyResolver.GetAssemblies(EmbeddedAssemblyResolver.GetCurrentDomain());
						foreach (Assembly assembly in array)
						{
							if (EmbeddedAssemblyResolver.StringEquals(EmbeddedAssemblyResolver.ToUpper(EmbeddedAssemblyResolver.GetNameOfAssembly(EmbeddedAssemblyResolver.GetAssemblyName(assembly))), EmbeddedAssemblyResolver.ToUpper(shortName)))
							{
								return assembly;
							}
						}
					}
					catch
					{
					}
				}
				// Reached when the name is not cached and no loaded assembly matched. Any error
				// thrown by the domain scan above is swallowed, so control falls through to here
				// as well.
				if (cached == null)
				{
					try
					{
						// This changes a process-wide static setting of RSACryptoServiceProvider,
						// and it stays set after this method returns.
						EmbeddedAssemblyResolver.SetUseMachineKeyStore(true);
						string baseName = (string)EmbeddedAssemblyResolver.ShortName(requestedName);
						// The simple name is encoded as UTF-16 bytes, and those bytes feed the
						// resource name.
						byte[] nameBytes = (byte[])EmbeddedAssemblyResolver.GetBytes(EmbeddedAssemblyResolver.GetUnicode(), baseName);
						// The resource name is a fixed string from GetString(7090) followed by the
						// Base64 text of the transformed name bytes. The same string is later used
						// as a temp folder name.
						string resourceName = (string)EmbeddedAssemblyResolver.Concat(EmbeddedAssemblyResolver.GetString(7090), EmbeddedAssemblyResolver.ToBase64(EmbeddedAssemblyResolver.Transform(nameBytes)));
						// The resource is looked up in the assembly that defines the type resolved
						// from a metadata token by MetadataTokenResolver. A missing resource gives
						// a null stream, and the method then returns null.
						Stream stream = (Stream)EmbeddedAssemblyResolver.GetResourceStream(EmbeddedAssemblyResolver.GetTypeFromHandle(EmbeddedAssemblyResolver.GetTypeHandle(33554481)).Assembly, resourceName);
						if (stream != null)
						{
							try
							{
								BinaryReader binaryReader = new BinaryReader(stream);
								EmbeddedAssemblyResolver.SetPosition(EmbeddedAssemblyResolver.GetBaseStream(binaryReader), 0L);
								// The buffer is sized to the whole stream after rewinding, so the
								// entire resource is read into memory before loading.
								byte[] array = new byte[EmbeddedAssemblyResolver.GetLength(stream)];
								EmbeddedAssemblyResolver.Read(binaryReader, array, 0, array.Length);
								EmbeddedAssemblyResolver.CloseReader(binaryReader);
								bool loadFailed = false;
								Assembly loaded = null;
								try
								{
									// Only FileLoadException and BadImageFormatException switch to
									// the file fallback. Any other exception is caught by the
									// catch below, and null is returned.
									loaded = (Assembly)EmbeddedAssemblyResolver.LoadAssembly(array);
								}
								catch (FileLoadException)
								{
									loadFailed = true;
								}
								catch (BadImageFormatException)
								{
									loadFailed = true;
								}
								if (loadFailed)
								{
									string directory = (string)EmbeddedAssemblyResolver.CombinePath(EmbeddedAssemblyResolver.GetTempPath(), resourceName);
									string filePath = (string)EmbeddedAssemblyResolver.CombinePath(directory, EmbeddedAssemblyResolver.Concat(baseName, EmbeddedAssemblyResolver.GetString(7122)));
									// The file is written when it is missing, or when it has not
									// been written yet in this process. A file left from an
									// earlier run is therefore overwritten once before it is
									// loaded.
									if (!EmbeddedAssemblyResolver.FileExists(filePath) || !EmbeddedAssemblyResolver.ContainsKey(EmbeddedAssemblyResolver.extractedFiles, filePath))
									{
										try
										{
											if (!EmbeddedAssemblyResolver.DirectoryExists(EmbeddedAssemblyResolver.GetDirectoryName(filePath)))
											{
												EmbeddedAssemblyResolver.CreateDirectory(EmbeddedAssemblyResolver.GetDirectoryName(filePath));
											}
											using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
											{
												EmbeddedAssemblyResolver.Write(fileStream, array, 0, array.Length);
												EmbeddedAssemblyResolver.CloseStream(fileStream);
											}
											// The path is marked only once written, so a failed write
											// is tried again and never loads the file found there.
											EmbeddedAssemblyResolver.SetEntry(EmbeddedAssemblyResolver.extractedFiles, filePath, null);
										}
										catch
										{
											// A failed directory creation or write gives up on
											// this request and returns null.
											return null;
										}
									}
									// Loads from the written path. If LoadFile throws, the outer
									// catch takes over and the method returns null.
									loaded = (Assembly)EmbeddedAssemblyResolver.LoadAssemblyFile(filePath);
									// Hashtable.Add throws on an existing key. This key was found
									// absent while the same lock was held, so it is new here.
									EmbeddedAssemblyResolver.AddEntry(EmbeddedAssemblyResolver.loadedAssemblies, requestedName, loaded);
								}
								else
								{
									EmbeddedAssemblyResolver.AddEntry(EmbeddedAssemblyResolver.loadedAssemblies, requestedName, loaded);
								}
								return loaded;
							}
							catch (Exception)
							{
							}
						}
						return null;
					}
					catch (Exception)
					{
						return null;
					}
				}
				return (Assembly)cached;
			}
			finally
			{
				// The lock is released only if Monitor.Enter actually took it.
				if (lockTaken)
				{
					EmbeddedAssemblyResolver.ExitLock(lockTarget);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string GetShortName(object d)
		{
			string text = (string)EmbeddedAssemblyResolver.Trim(d);
			int num = EmbeddedAssemblyResolver.IndexOf(text, ',');
			if (num >= 0)
			{
				text = (string)EmbeddedAssemblyResolver.Substring(text, 0, num);
			}
			return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public EmbeddedAssemblyResolver()
		{
			EmbeddedAssemblyResolver.InitializeInstance(this);
		}

		/// <summary>
		/// Maps each requested display name to the assembly loaded for it. The same object also
		/// serves as the lock for OnAssemblyResolve.
		/// </summary>
		private static object loadedAssemblies = new Hashtable();

		/// <summary>
		/// Only the keys matter here: the temp paths written in this process. Each value is null.
		/// </summary>
		private static object extractedFiles = new Hashtable();

		private static bool registered = false;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetCurrentDomain()
		{
			return AppDomain.CurrentDomain;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddAssemblyResolve(object d, object o)
		{
			((AppDomain)d).AssemblyResolve += (ResolveEventHandler)o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetRequestedName(object d)
		{
			return ((ResolveEventArgs)d).Name;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Trim(object d)
		{
			return ((string)d).Trim();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetEntry(object d, object o)
		{
			return ((Hashtable)d)[o];
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ShortName(object d)
		{
			return EmbeddedAssemblyResolver.GetShortName(d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAssemblies(object d)
		{
			return ((AppDomain)d).GetAssemblies();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAssemblyName(object d)
		{
			return ((Assembly)d).GetName();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetNameOfAssembly(object d)
		{
			return ((AssemblyName)d).Name;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ToUpper(object d)
		{
			return ((string)d).ToUpper();
		}

		/// <summary>
		/// This is an ordinal string comparison. Because callers upper-case both sides first, the
		/// result ignores case.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool StringEquals(object d, object o)
		{
			return (string)d == (string)o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetUseMachineKeyStore(bool d)
		{
			RSACryptoServiceProvider.UseMachineKeyStore = d;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetUnicode()
		{
			return Encoding.Unicode;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetBytes(object d, object o)
		{
			return ((Encoding)d).GetBytes((string)o);
		}

		/// <summary>
		/// Returns the string stored under an integer id, as held by StringDecryptor.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetString(int d)
		{
			return StringDecryptor.GetString(d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Transform(object d)
		{
			return StringDecryptor.Transform(d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ToBase64(object d)
		{
			return Convert.ToBase64String((byte[])d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Concat(object d, object o)
		{
			return string.Concat((string)d, (string)o);
		}

		/// <summary>
		/// Resolves a type token against the module captured by MetadataTokenResolver.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static RuntimeTypeHandle GetTypeHandle(int token)
		{
			return MetadataTokenResolver.GetTypeHandle(token);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Type GetTypeFromHandle(RuntimeTypeHandle d)
		{
			return Type.GetTypeFromHandle(d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetResourceStream(object d, object o)
		{
			return ((Assembly)d).GetManifestResourceStream((string)o);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetBaseStream(object d)
		{
			return ((BinaryReader)d).BaseStream;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetPosition(object d, long o)
		{
			((Stream)d).Position = o;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long GetLength(object d)
		{
			return ((Stream)d).Length;
		}

		/// <summary>
		/// Returns the number of bytes actually read, which can be fewer than requested.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int Read(object d, object o, int a, int b)
		{
			return ((BinaryReader)d).Read((byte[])o, a, b);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CloseReader(object d)
		{
			((BinaryReader)d).Close();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadAssembly(object d)
		{
			// Loads the image from memory, so the loaded assembly has no file location.
			return Assembly.Load((byte[])d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetTempPath()
		{
			return Path.GetTempPath();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CombinePath(object d, object o)
		{
			return Path.Combine((string)d, (string)o);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool FileExists(object d)
		{
			return File.Exists((string)d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ContainsKey(object d, object o)
		{
			return ((Hashtable)d).ContainsKey(o);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetEntry(object d, object o, object a)
		{
			((Hashtable)d)[o] = a;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetDirectoryName(object d)
		{
			return Path.GetDirectoryName((string)d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool DirectoryExists(object d)
		{
			return Directory.Exists((string)d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object CreateDirectory(object d)
		{
			return Directory.CreateDirectory((string)d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Write(object d, object o, int a, int b)
		{
			((Stream)d).Write((byte[])o, a, b);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CloseStream(object d)
		{
			((Stream)d).Close();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LoadAssemblyFile(object d)
		{
			// Loads from the given absolute path, which is why the fallback writes the bytes to
			// disk first.
			return Assembly.LoadFile((string)d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddEntry(object d, object o, object a)
		{
			((Hashtable)d).Add(o, a);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ExitLock(object d)
		{
			Monitor.Exit(d);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int IndexOf(object d, char o)
		{
			return ((string)d).IndexOf(o);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object Substring(object d, int o, int a)
		{
			return ((string)d).Substring(o, a);
		}
	}
}
