namespace PldConfigurator.Enums
{
    /// <summary>
    /// What the UI is busy with. The default (None) is the start state; Ready is the same idle
    /// state under the name VisualStateViewModel.DeviceIsBusy reads.
    /// </summary>
    public enum UiDeviceState
    {
        None = 0,
        Ready = None,
        Connecting,
        Disconnecting,
        Reflashing
    }
}
