/*
 * Declares the contracts for finding, linking to, talking to and driving a PLD device. A watcher
 * scans for devices and raises attach and detach events that carry a DevDescr. A connection opens
 * a link for such a descriptor, sends bytes or text, and raises events with the received buffers.
 * A protocol, attached to a connection through SetProtocol, builds command bytes or text from
 * PLDCommands and parses incoming data. A driver offers connect, action and request calls and
 * reports parameters, status and errors through its events.
 */
using System;
using ZennoRix.Devices;
using PldConfigurator.Core.Common;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Models;

namespace PldConfigurator.Core.Interfaces
{
	internal interface IDeviceWatcher
	{
		event EventHandler<TEventArgs<DevDescr>> DeviceAttached;

		event EventHandler<TEventArgs<DevDescr>> DeviceDetached;

		/// <summary>
		/// The ScanStarted and ScanFinished events bracket a scan, and IsScanning reports whether
		/// one is under way.
		/// </summary>
		event EventHandler ScanStarted;

		event EventHandler ScanFinished;

		bool IsScanning { get; }

		void SetDevice(DevDescr device);

		void SetFamily(DevFamily family);

		void Scan(bool p0 = false);
	}
}

namespace PldConfigurator.Core.Interfaces
{
	internal interface IDeviceConnection
	{
		event EventHandler<TEventArgs<byte[]>> BufferReceived;

		event EventHandler<TEventArgs<byte[]>> OperationFinished;

		ConnectResult Connect(DevDescr descriptor);

		void Disconnect(DevDescr descriptor);

		void Send(byte[] data);

		void Send(string text);

		/// <summary>
		/// The connection takes its protocol through this call rather than through Connect.
		/// </summary>
		void SetProtocol(IDeviceProtocol protocol);

		void Stop();
	}
}

namespace PldConfigurator.Core.Interfaces
{
	internal interface IDeviceProtocol
	{
		event EventHandler<TEventArgs<object>> DataReceiveError;

		event EventHandler<TEventArgs<object>> UnknownMessageReceived;

		DeviceDataFormat DataFormat { get; set; }

		byte[] BuildCommand(PLDCommands command);

		byte[] BuildCommand(PLDCommands command, byte param1);

		byte[] BuildCommand(PLDCommands command, int param1);

		byte[] BuildCommand(PLDCommands command, int param1, int param2);

		/// <summary>
		/// This byte overload takes an extra byte after the double, which the text overload for int
		/// and double does not.
		/// </summary>
		byte[] BuildCommand(PLDCommands command, int param1, double param2, byte param3);

		byte[] BuildCommand(PLDCommands command, int param1, string param2);

		string BuildCommandText(PLDCommands command);

		string BuildCommandText(PLDCommands command, byte param1);

		string BuildCommandText(PLDCommands command, int param1);

		string BuildCommandText(PLDCommands command, int param1, int param2);

		string BuildCommandText(PLDCommands command, int param1, double param2);

		string BuildCommandText(PLDCommands command, int param1, string param2);

		/// <summary>
		/// The format is passed on each call, apart from the DataFormat property.
		/// </summary>
		void ParseData(byte[] data, DeviceDataFormat format);
	}
}

namespace PldConfigurator.Core.Interfaces
{
	internal interface IDeviceDriver
	{
		event EventHandler<TEventArgs<DriverData>> OnDeviceParamsReceived;

		event EventHandler<TEventArgs<DriverData>> OnDevicePostRequestNeeded;

		event EventHandler<TEventArgs<DeviceState>> OnDeviceStatus;

		event EventHandler<TEventArgs<DeviceState>> OnDeviceStatusInit;

		event EventHandler<TEventArgs<object>> OnDriverError;

		ConnectResult Connect();

		void Disconnect();

		void Execute(ControlAction action);

		void ApplySettings(object settings);

		void RequestParams();

		void RequestStatus();
	}
}
