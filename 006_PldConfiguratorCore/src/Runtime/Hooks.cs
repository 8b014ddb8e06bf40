// Obfuscator hooks with no behaviour, and the hidden-string accessors of this assembly.
namespace PldConfigurator.Core.Runtime
{
	internal static class Bootstrap { internal static void Initialize() { } }
	internal partial class EmbeddedAssemblyResolver { internal static void InitializeInstance(object d) { } }
	internal partial class MetadataTokenResolver { internal static void InitializeInstance(object d) { } }
	internal partial class ModuleInitializer { internal static void InitializeInstance(object d) { } }
}

namespace PldConfigurator.Core.Services
{
	internal partial class DevicesDetectionService { internal static void RegisterInstance(object d) { } }
}

namespace PldConfigurator.Core.Resources
{
	// The string table is hidden: this stand-in returns string.Empty.
	internal static class StringTable { internal static object Get(int id) => string.Empty; }
}

namespace PldConfigurator.Core.Strings
{
	// The string table and its transform are hidden: GetString returns string.Empty, Transform its argument.
	internal static class StringDecryptor
	{
		internal static object GetString(int id) => string.Empty;
		internal static object Transform(object d) => d;
	}
}
