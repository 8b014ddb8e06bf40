/*
 * Wraps a PldDriver behind IPldDevice. The constructor builds the driver from the descriptor, the
 * given connection and a new PldCommunicationProcessor. After that every member forwards to the
 * driver, events included, so this object holds no state beyond the driver and the flasher.
 */
using System;
using PldConfigurator.Core.ComPort;
using PldConfigurator.Core.Processors;
using PldConfigurator.Core.Transport;
using PldConfigurator.Shared.Models;
using ZennoRix.Devices;
using ZennoRix.Flashers;

namespace PldConfigurator.Core.Core
{
    /// <summary>Same bit layout as ConnectionResult.</summary>
    [Flags]
    internal enum ConnectionState : byte { None = 0, Connected = 1, NotAvailable = 2, Error = 4, InUse = 8, Invalid = 16 }

    /// <summary>
    /// Tag interface: the binary port and the text UART link both qualify, so PldDevice takes
    /// either as its connection.
    /// </summary>
    internal interface IDriverConnection : ICommunicationClient { }

    internal sealed class BinaryDriverConnection : CPortInterface, IDriverConnection { }

    internal sealed class AsciiDriverConnection : UartDeviceLink, IDriverConnection { }

    internal interface IPldDevice
    {
        event EventHandler<TEventArgs<DeviceState>> DeviceStateChanged;
        event EventHandler<TEventArgs<DriverData>> DriversUpdated;
        IFlasher Flasher { get; }
        ConnectionState Connect();
        void Disconnect();
        void StartPolling();
        void SetControlAction(ControlAction action);
    }

    /// <summary>The device as PldMainCore sees it: a PldDriver over the connection, plus the flasher.</summary>
    internal sealed class PldDevice : IPldDevice
    {
        private readonly PldDriver _driver;

        public PldDevice(DevDescr description, IDriverConnection connection, IFlasher flasher)
        {
            Flasher = flasher;
            _driver = new PldDriver(description, connection, new PldCommunicationProcessor());
        }

        public IFlasher Flasher { get; }

        /// <summary>
        /// Handlers are added on the driver itself, so this object keeps no list of them; removing
        /// one needs the same delegate.
        /// </summary>
        public event EventHandler<TEventArgs<DeviceState>> DeviceStateChanged
        {
            add => _driver.DeviceStateChanged += value;
            remove => _driver.DeviceStateChanged -= value;
        }

        public event EventHandler<TEventArgs<DriverData>> DriversUpdated
        {
            add => _driver.DriverUpdated += value;
            remove => _driver.DriverUpdated -= value;
        }

        /// <summary>
        /// The cast keeps each bit, since ConnectionState has the same layout as ConnectionResult;
        /// 9 reads as Connected|InUse.
        /// </summary>
        public ConnectionState Connect() => (ConnectionState)_driver.Connect();
        public void Disconnect() => _driver.Disconnect();
        public void StartPolling() => _driver.StartReading();
        public void SetControlAction(ControlAction action) => _driver.ExecuteAction(action);
    }
}
