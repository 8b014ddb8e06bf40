/*
 * Contracts along the receive and send path. A link (ICommunicationClient) opens the port, sends
 * text or bytes, and, once given a sink, pushes received bytes to IDeviceDataSink.ProcessData.
 * IMessageParser is such a sink that also builds outgoing binary or text commands and raises
 * DriverDataParsed. IPldDriver sits on top with connect, send and reading calls and its update
 * events. The result enums share bit values, so code converts between them by casting.
 */
using System;
using ZennoRix.Devices;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Models;

// The contracts the layers name. The result enums share one [Flags] layout, so a cast joins them:
// 1 = connected/open, 2 = not available/unsupported, 4 = error, 8 = in use/access denied, 16 = invalid.
namespace PldConfigurator.Core
{
    [Flags]
    internal enum ConnectionResult { None = 0, Success = 1, NotAvailable = 2, Error = 4, InUse = 8, Invalid = 16 }

    /// <summary>One serial link to a device: CPortInterface (binary) or UartDeviceLink (text).</summary>
    internal interface ICommunicationClient
    {
        /// <summary>
        /// Several bits may be set at once, so test with HasFlag rather than equality, as
        /// FlasherLoader does with Connected.
        /// </summary>
        ConnectionResult Connect(DevDescr descriptor);
        void Disconnect(DevDescr descriptor);
        void Send(string text);
        void Send(byte[] data);
        /// <summary>
        /// The text link wraps the sink in a DeviceSession; the binary link hands it to
        /// AttachDataSink unwrapped.
        /// </summary>
        void StartReceiving(Interfaces.IDeviceDataSink sink);
        void StopReceiving();
    }

    /// <summary>Command builder and reply parser: PldCommunicationProcessor.</summary>
    internal interface IMessageParser : Interfaces.IDeviceDataSink
    {
        DeviceDataFormat MessageFormat { get; set; }
        event EventHandler<TEventArgs<object>> DriverDataParsed;
        /// <summary>
        /// The binary overloads return bytes to send and the text overloads below return a command
        /// string; only the binary double form takes a trailing byte.
        /// </summary>
        byte[] CreateBinaryCommand(PLDCommands command);
        byte[] CreateBinaryCommand(PLDCommands command, byte param1);
        byte[] CreateBinaryCommand(PLDCommands command, int param1);
        byte[] CreateBinaryCommand(PLDCommands command, int param1, int param2);
        byte[] CreateBinaryCommand(PLDCommands command, int param1, double param2, byte param3);
        byte[] CreateBinaryCommand(PLDCommands command, int param1, string param2);
        string CreateTextCommand(PLDCommands command);
        string CreateTextCommand(PLDCommands command, byte param1);
        string CreateTextCommand(PLDCommands command, int param1);
        string CreateTextCommand(PLDCommands command, int param1, int param2);
        string CreateTextCommand(PLDCommands command, int param1, double param2);
        string CreateTextCommand(PLDCommands command, int param1, string param2);
    }

    internal interface IPldDriver
    {
        event EventHandler<TEventArgs<DriverData>> DriverUpdated;
        event EventHandler<TEventArgs<DeviceState>> DeviceStateChanged;
        ConnectionResult Connect();
        void Disconnect();
        void ExecuteAction(ControlAction controlAction);
        void SendData(object data);
        void StartReading();
        void StopReading();
        Device GetDeviceDescription();
    }
}

namespace PldConfigurator.Core.Interfaces
{
    internal interface IDeviceDataSink
    {
        /// <summary>
        /// Called with the received bytes and the format they were read in;
        /// DeviceSession.HandleData forwards to it unchanged.
        /// </summary>
        void ProcessData(byte[] data, DeviceDataFormat format);
    }

    internal interface IPortInterface : ICommunicationClient { }

    /// <summary>
    /// RunStart with no argument covers DevFamily.Any; by default RunStop is a normal stop, not a
    /// fast one.
    /// </summary>
    internal interface IPldService
    {
        bool IsRunning { get; }
        void RunStart(DevFamily family = DevFamily.Any);
        void RunStop(bool fast = false);
    }
}

namespace PldConfigurator.Core.Enums
{
    [Flags]
    internal enum PortStatus { None = 0, Open = 1, Unsupported = 2, Error = 4, InUse = 8, Invalid = 16 }
}

namespace PldConfigurator.Core.Common
{
    [Flags]
    internal enum ConnectResult { None = 0, Connected = 1, NotAvailable = 2, Error = 4, InUse = 8, Invalid = 16 }
}

namespace PldConfigurator.Core.Transport.Results
{
    [Flags]
    internal enum OpenResult { None = 0, Opened = 1, InvalidDescriptor = 2, Failed = 4, AccessDenied = 8, PortUnavailable = 16 }
}

namespace PldConfigurator.Core.Transport.Links
{
    internal interface IDeviceLink : ICommunicationClient { }

    /// <summary>Hands the text link's frames to the data sink (the link locks on it, so a class).</summary>
    internal sealed class DeviceSession
    {
        private readonly Interfaces.IDeviceDataSink _sink;
        public DeviceSession(Interfaces.IDeviceDataSink sink) { _sink = sink; }
        /// <summary>
        /// Passes each call straight on; the session holds nothing of its own beyond the sink.
        /// </summary>
        public void HandleData(byte[] data, DeviceDataFormat format) => _sink.ProcessData(data, format);
    }
}
