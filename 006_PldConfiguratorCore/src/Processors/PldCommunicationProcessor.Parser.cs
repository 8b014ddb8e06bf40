/*
 * Puts PldCommunicationProcessor behind IMessageParser with one-line forwards. MessageFormat reads
 * and writes CurrentDataFormat, DriverDataParsed subscriptions land on LogRelevantDataReceived,
 * and ProcessData calls ProcessPackage. Each Create overload calls the GetCommandPackage or
 * GetDescriptionOfCommand overload with the same arguments. Nothing here adds state or checks.
 */
using System;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Models;

namespace PldConfigurator.Core.Processors
{
    /// <summary>The processor under the names PldDriver and the links use.</summary>
    partial class PldCommunicationProcessor : IMessageParser
    {
        public DeviceDataFormat MessageFormat
        {
            // Both accessors use CurrentDataFormat, so a value set through the interface is the
            // one the processor's own code reads.
            get => CurrentDataFormat;
            set => CurrentDataFormat = value;
        }

        public event EventHandler<TEventArgs<object>> DriverDataParsed
        {
            // Handlers go onto LogRelevantDataReceived itself; removing one needs the same
            // delegate.
            add => LogRelevantDataReceived += value;
            remove => LogRelevantDataReceived -= value;
        }

        /// <summary>
        /// The format argument is passed on as given; this line does not set MessageFormat from it.
        /// </summary>
        public void ProcessData(byte[] data, DeviceDataFormat format) => ProcessPackage(data, format);

        public byte[] CreateBinaryCommand(PLDCommands command) => GetCommandPackage(command);
        public byte[] CreateBinaryCommand(PLDCommands command, byte param1) => GetCommandPackage(command, param1);
        public byte[] CreateBinaryCommand(PLDCommands command, int param1) => GetCommandPackage(command, param1);
        public byte[] CreateBinaryCommand(PLDCommands command, int param1, int param2) => GetCommandPackage(command, param1, param2);
        public byte[] CreateBinaryCommand(PLDCommands command, int param1, double param2, byte param3) => GetCommandPackage(command, param1, param2, param3);
        public byte[] CreateBinaryCommand(PLDCommands command, int param1, string param2) => GetCommandPackage(command, param1, param2);

        public string CreateTextCommand(PLDCommands command) => GetDescriptionOfCommand(command);
        public string CreateTextCommand(PLDCommands command, byte param1) => GetDescriptionOfCommand(command, param1);
        public string CreateTextCommand(PLDCommands command, int param1) => GetDescriptionOfCommand(command, param1);
        public string CreateTextCommand(PLDCommands command, int param1, int param2) => GetDescriptionOfCommand(command, param1, param2);
        /// <summary>
        /// Unlike the binary double overload, the text one has no byte argument.
        /// </summary>
        public string CreateTextCommand(PLDCommands command, int param1, double param2) => GetDescriptionOfCommand(command, param1, param2);
        public string CreateTextCommand(PLDCommands command, int param1, string param2) => GetDescriptionOfCommand(command, param1, param2);
    }
}
