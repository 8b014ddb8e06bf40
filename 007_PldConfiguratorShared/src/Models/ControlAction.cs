using PldConfigurator.Shared.Enums;

namespace PldConfigurator.Shared.Models
{
    /// <summary>
    /// A command the UI asks the driver to send: to a variable (with or without a new value) or
    /// to a motor profile memory bank.
    /// </summary>
    public class ControlAction
    {
        public PLDCommands DeviceCommand { get; }
        public DriverVariableKey VariableKey { get; }
        public DriverVariableData VariableData { get; }
        public byte MemoryBankKey { get; }

        public ControlAction(PLDCommands cmd, byte memoryBank)
        {
            DeviceCommand = cmd;
            MemoryBankKey = memoryBank;
        }

        public ControlAction(PLDCommands cmd, DriverVariableKey key) : this(cmd, key, null)
        {
        }

        public ControlAction(PLDCommands cmd, DriverVariableKey key, DriverVariableData data)
        {
            DeviceCommand = cmd;
            VariableKey = key;
            VariableData = data;
        }
    }
}
