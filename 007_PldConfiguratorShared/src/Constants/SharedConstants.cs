namespace PldConfigurator.Shared.Constants
{
    public static class SharedConstants
    {
        /// <summary>
        /// Doubles closer than this count as equal; well below the 1e-3 step of v-type variables.
        /// </summary>
        public const double DoubleValueDifference = 1e-6;

        /// <summary>
        /// Decimals shown for v-type values (their step is 1e-3).
        /// </summary>
        public const int RoundToNumber = 3;
    }

    /// <summary>
    /// Window and layout sizes in WPF device-independent units, before DPI scaling.
    /// </summary>
    public static class Constants
    {
        public const double MinMainWindowHeight = 600;
        public const double MinMainWindowWidth = 1024;
        public const double FontSize = 14;
        public const double MarginSize = 10;

        /// <summary>
        /// Name of the device variable holding the board identifier.
        /// </summary>
        public const string BOARD_ID_VARIABLE_NAME = "VAR_DRV_INT_BOARD_ID";
    }
}
