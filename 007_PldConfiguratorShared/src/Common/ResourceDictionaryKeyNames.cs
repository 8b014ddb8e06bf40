namespace PldConfigurator.Shared.Common
{
    /// <summary>
    /// Keys of the chart resources (colours and texts) in the application's resource dictionaries.
    /// </summary>
    public static class ResourceDictionaryKeyNames
    {
        public const string BACKGROUND_COLOR = nameof(BACKGROUND_COLOR);
        public const string GRID_COLOR = nameof(GRID_COLOR);
        public const string PMT_X18_0 = nameof(PMT_X18_0);
        public const string PD_X0_700 = nameof(PD_X0_700);
        public const string PI_X250_4096 = nameof(PI_X250_4096);
        public const string MODEL_TITLE = nameof(MODEL_TITLE);
        public const string MAIN_X_AXIS_TITLE = nameof(MAIN_X_AXIS_TITLE);
        public const string MAIN_Y_AXIS_TITLE = nameof(MAIN_Y_AXIS_TITLE);
        public const string TOOL_TIP = nameof(TOOL_TIP);
    }
}
