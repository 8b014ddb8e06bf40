namespace PldConfigurator.Shared.Helpers
{
    public static partial class ExtensionMethods
    {
        /// <summary>
        /// A composite format placeholder such as {0}.
        /// </summary>
        public const string RegexPlaceholder = @"\{\d+\}";
    }
}
