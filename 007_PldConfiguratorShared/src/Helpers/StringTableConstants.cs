/*
 * Holds fixed English texts as const strings, which the compiler copies into every assembly that
 * uses them, so changing one needs those assemblies rebuilt.
 */
namespace PldConfigurator.Shared.Helpers
{
    /// <summary>
    /// Log texts of the main window.
    /// </summary>
    public static class StringTableConstants
    {
        public const string ErrorMessageMainWindowNotFound = "Main window not found";
        public const string InfoMessageMainWindowActivated = "Main window activated";
        public const string InfoMessageMainWindowDeactivated = "Main window deactivated";
        public const string InfoMessageUnknownCommand = "Unknown command";
        public const string InfoMessageMainWindowClosed = "Main window closed";
        public const string InfoMessageSettingsWindowOpenCommand = "Settings window open command";
    }
}
