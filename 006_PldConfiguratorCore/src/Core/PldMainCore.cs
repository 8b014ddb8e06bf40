/*
 * Acts as the single hub between the UI layer, a serial device discovery service and the one
 * active device connection. Start wires the UI-facing handler properties and creates the discovery
 * object, and StartDeviceDiscovering then begins scanning. Each discovery round buffers the
 * plugged devices and compares them with the previous round to raise DeviceDetected and
 * DeviceLost. UI requests arrive as DeviceState objects and are dispatched to connect, disconnect
 * or reprogram routines, which pause discovery while they replace or release the shared
 * _pldDevice. Once a device is connected, its driver updates become ControlsUpdated and
 * GraphsUpdated notifications carrying the sets of keys involved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Core.Discovery;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using DeviceState = PldConfigurator.Shared.Models.DeviceState;

namespace PldConfigurator.Core.Core
{
    /// <summary>
    /// Holds all connection state in instance fields of one shared instance. The two discovery
    /// buffers are guarded by Padlock and Start is guarded by MainPadlock, so the two locks cover
    /// different members.
    /// </summary>
    public sealed class PldMainCore
    {
        #region Singleton Part

        /// <summary>
        /// Lazy&lt;T&gt; with the default constructor mode builds the instance once, even if
        /// several threads read Instance at the same time. The private constructor does nothing, so
        /// all real setup waits for Start.
        /// </summary>
        private static readonly Lazy<PldMainCore> Lazy = new Lazy<PldMainCore>(() => new PldMainCore());

        /// <summary>
        /// -><br />
        /// Returns singleton instance of "PldMainCore" which is initialized on the first access.
        /// </summary>
        public static PldMainCore Instance
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return Lazy.Value; }
        }

        #endregion

        #region Delegates

        /// <summary>
        /// -><br />
        /// This event is fired when a new Pld-device is detected.
        /// </summary>
        public event EventHandler<TEventArgs<Device>> DeviceDetected;

        /// <summary>
        /// -><br />
        /// This event is fired when a Pld-device is lost. Subscribers are recommended
        /// to disconnect all graphic data updated handlers when such event occurs.
        /// </summary>
        public event EventHandler<TEventArgs<Device>> DeviceLost;

        /// <summary>
        /// -><br />
        /// This handler is fired by UI-level when some motor control element was modified by
        /// used manually. Core subscriber handler receives such request and tries to setup
        /// it to Driver.
        /// </summary>
        public EventHandler<TEventArgs<ControlAction>> ControlActionEventHandler { get; private set; }

        /// <summary>
        /// -><br />
        /// This event is fired when driver report controls values has been updated. All
        /// publisher handlers updates values in UI-level.
        /// </summary>
        public event EventHandler<TEventArgs<HashSet<DriverVariableKey>>> ControlsUpdated;

        /// <summary>
        /// -><br />
        /// This event is fired when driver report graph values has been updated. All
        /// publisher handlers updates values in UI-level.
        /// </summary>
        public event EventHandler<TEventArgs<HashSet<PLDGraphDataType>>> GraphsUpdated;

        /// <summary>
        /// Forwards a UI control change to the active device. Null arguments are ignored, and when
        /// no device has been created yet the null-conditional call drops the request silently.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ControlActionHandler(object sender, TEventArgs<ControlAction> e)
        {
            if (e == null)
                return;

            _pldDevice?.SetControlAction(e.Data);
        }

        #endregion
        
        /// <summary>
        /// -><br />
        /// This handler receives device state or connection status requests from UI-level.
        /// </summary>
        public EventHandler<TEventArgs<DeviceState>> UiRequestEventHandler { get; private set; }

        /// <summary>
        /// Dispatches a UI request by its Action. A null DeviceState is ignored and DoNothing does
        /// nothing. Any value outside the four handled cases throws ArgumentOutOfRangeException
        /// back to whoever raised the handler.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UiRequestHandler(object sender, TEventArgs<DeviceState> e)
        {
            DeviceState requestedState = e.Data;

            if (requestedState == null)
                return;

            UiActionRequestType requestType = requestedState.Action;
            Device requestDevice = requestedState.Device;

            switch (requestType)
            {
                case UiActionRequestType.ConnectToDevice:
                    RequestConnectToDevice(requestedState);
                    break;

                case UiActionRequestType.DisconnectFromDevice:
                    RequestDisconnectFromDevice(requestedState);
                    break;

                case UiActionRequestType.ReprogramDevice:
                    // Reprogramming takes the Device and the two flasher callbacks from the
                    // request rather than the whole DeviceState, so the request's
                    // DeviceStateChanged handler is not passed on.
                    RequestReprogramDevice(requestDevice, e.Data.FlasherCompleted, e.Data.FlasherProgress);
                    break;

                case UiActionRequestType.DoNothing:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// -><br />
        /// Call this method after MainWindow created and app settings loaded.
        /// Sets up device discovering services and references to UI-controls.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start()
        {
            // The _started check under MainPadlock makes repeated calls harmless: only the first
            // completed call builds the buffers and the discovery object.
            lock (MainPadlock)
            {
                if (_started) return;

                // In the designer the method returns before setting _started, so nothing is
                // created and a later call at run time still performs the full setup.
                if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

                _connectedDevices = new List<Device>();
                _lostDevices = new List<Device>();

                // Resolves the controls from the service locator, so the container must be
                // configured before Start or this call fails.
                _controls = CommonServiceLocator.ServiceLocator.Current.GetInstance<PldControls>();

                // Both handler properties stay null until these lines run. A publisher registered
                // before Start gets a null handler added, which has no effect, so registration
                // must follow Start.
                ControlActionEventHandler = ControlActionHandler;

                UiRequestEventHandler = UiRequestHandler;

                // Only creates the discovery object and hooks its events; scanning begins when
                // StartDeviceDiscovering is called.
                SetupDiscovering();

                _started = true;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetupDiscovering()
        {
            // Each call builds a new discovery object. Attaching the handlers to this instance is
            // what makes DevicePlugged and LostDevice reach this class.
            _devDiscovering = new BinaryPLDDiscovering();
            _devDiscovering.DevicePlugged += Discovering_DevicePlugged;
            _devDiscovering.LostDevice += Discovering_LostDevice;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartDeviceDiscovering()
        {
            // Does nothing until Start has created the discovery object. Scanning is limited to
            // the PLD family.
            if (_devDiscovering != null)
            {
                PldExceptionHandler.LogMessage("PldMainCore::StartDeviceDiscovering:\nDiscovering manager is not initialized.",
                    PldExceptionHandler.Level.Info, GetType().Name);

                _devDiscovering.StartAsync(DevFamily.PLD);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StopDeviceDiscovering(bool stopImmediately = false)
        {
            // Like StartDeviceDiscovering, this is a no-op before Start. The flag is passed
            // straight to the discovery object's Stop.
            if (_devDiscovering != null)
            {
                PldExceptionHandler.LogMessage("PldMainCore::StopDeviceDiscovering:\nDiscovering manager is not initialized.",
                    PldExceptionHandler.Level.Info, GetType().Name);

                _devDiscovering.Stop(stopImmediately);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private IPldDevice CreatePldDevice(DevDescr d)
        {
            // Chooses the transport from the descriptor: IsBinaryProto selects the binary
            // connection, otherwise the ASCII one is used. A flasher is created only for
            // PLD-family descriptors, and other families get a null flasher. The descriptor is
            // read through the UARTDevDescr cast, so callers are expected to pass a UART
            // descriptor.
            IDriverConnection connection;
            IFlasher flasher = null;

            var uart = d as UARTDevDescr;
            if (uart.IsBinaryProto)
                connection = new BinaryDriverConnection();
            else
                connection = new AsciiDriverConnection();

            if (uart.Family == DevFamily.PLD)
            {
                flasher = new MLFlasher();
            }

            return new PldDevice(d, connection, flasher);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Discovering_DevicePlugged(object sender, TEventArgs<DevDescr> e)
        {
            // Runs under Padlock, which also guards Discovering_LostDevice, so the buffers are
            // never swapped while a plugged device is being recorded.
            lock (Padlock)
            {
                DevDescr d = e.Data;

                var device = DeviceMapper.ToDevice(d);

                // Contains uses Equals, so a device already recorded in this round is skipped.
                // Repeated reports of the same device within one round therefore raise
                // DeviceDetected only once.
                if (_connectedDevices.Contains(device))
                    return;

                // Compatibility is evaluated from the raw descriptor before the device is
                // published, so DeviceDetected subscribers see the flag already set.
                device.FirmwareIncompatible = !FlasherLoader.IsFirmwareCompatible(d);

                _connectedDevices.Add(device);

                // Looks for a device from the previous round that equals this one but used the
                // other protocol. For example, if one round saw it as ASCII and the next reports
                // it as binary, the old entry is removed. DeviceLost is then raised for this
                // device before DeviceDetected, so the UI drops the stale entry before adding the
                // new one.
                var connDevice = _lostDevices.FirstOrDefault(x => x.Equals(device) &&
                                                                  x.IsBinaryProto != device.IsBinaryProto);

                if (connDevice != null)
                {
                    _lostDevices.Remove(device);
                    DeviceLost?.Raise(this, new TEventArgs<Device>(device));
                }

                DeviceDetected?.Raise(this, new TEventArgs<Device>(device));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RequestConnectToDevice(DeviceState d)
        {
            // A null request throws here, before discovery is touched.
            if (d == null)
                throw new ArgumentNullException(nameof(d));

            Device dev = d.Device;

            DevDescr descr = DeviceMapper.ToDevDescr(dev);

            // Discovery is paused while the connection is replaced and resumed after Connect
            // returns.
            _devDiscovering.Stop(false);

            // Any previously active device is disconnected first. Passing d also detaches d's
            // DeviceStateChanged handler from the old device object before the handler is attached
            // to the new one below.
            RequestDisconnectFromDevice(d);

            _pldDevice = CreatePldDevice(descr);

            if (_pldDevice == null)
            {
                PldExceptionHandler.LogMessage(
                    "PldMainCore::RequestConnectToDevice:\nUnable to create device for: " + descr,
                    PldExceptionHandler.Level.Warn, GetType().Name);
                return;
            }

            // The UI state handler is attached before Connect so that state changes raised during
            // the connection attempt reach it.
            _pldDevice.DeviceStateChanged += d.DeviceStateChanged;

            ConnectionState state = _pldDevice.Connect();

            // Connect returns flags, and only a result containing Connected records the current
            // device and starts polling. DriversUpdated is subscribed before polling starts, so
            // the first polled data is delivered.
            if (state.HasFlag(ConnectionState.Connected))
            {
                _currentDevice = dev;

                _pldDevice.DriversUpdated += PldDevice_DriversUpdated;

                _pldDevice.StartPolling();
            }
            else
            {
                // On failure the device object stays in _pldDevice, but the UI handler is detached
                // and no current device is recorded.
                _currentDevice = null;

                _pldDevice.DeviceStateChanged -= d.DeviceStateChanged;
            }

            PldExceptionHandler.LogMessage(
                "PldMainCore::RequestConnectToDevice:\nDevice is using " + state.ToString("G"),
                PldExceptionHandler.Level.Info, GetType().Name);

            _devDiscovering.StartAsync(DevFamily.PLD);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RequestDisconnectFromDevice(DeviceState d = null)
        {
            // With no device object there is nothing to disconnect. _currentDevice is still
            // cleared, so no current device is kept without a device object.
            if (_pldDevice == null)
            {
                _currentDevice = null;
                return;
            }

            // Unsubscribing first means no driver update from this device is forwarded to
            // ControlsUpdated or GraphsUpdated once disconnection starts.
            _pldDevice.DriversUpdated -= PldDevice_DriversUpdated;

            _pldDevice.Disconnect();

            _currentDevice = null;

            // When called without a request, as from reprogramming, any UI DeviceStateChanged
            // handler stays attached to the device object and no log entry is written.
            if (d == null)
                return;

            _pldDevice.DeviceStateChanged -= d.DeviceStateChanged;

            Device dev = d.Device;
            PldExceptionHandler.LogMessage($"PldMainCore::_RequestDisconnectFromDevice:\ndev:\n{dev}",
                PldExceptionHandler.Level.Info, GetType().Name);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RequestReprogramDevice(Device d, DeviceState.FlasherCompletedHandler onCompleted = null,
            DeviceState.FlasherProgressHandler onProgress = null)
        {
            try
            {
                // The null check is inside the try, so a null device is logged and reported
                // through onCompleted instead of propagating to the UI caller.
                if (d == null)
                    throw new ArgumentNullException(nameof(d));

                // we should disconnect from device for reprogramming
                RequestDisconnectFromDevice();

                DevDescr desc = DeviceMapper.ToDevDescr(d);
                // Reports progress (0, 1) before any work, so the UI sees the operation start even
                // if the flasher later fails.
                if (onProgress != null)
                    onProgress(0, 1);

                // Discovery stays stopped for the whole flashing run and is restarted only by
                // CompleteHandler or by the catch block.
                _devDiscovering.Stop(false);

                PldExceptionHandler.LogMessage("PldMainCore::RequestReprogramDevice:\nDevice discovering stopped.",
                    PldExceptionHandler.Level.Info, GetType().Name);

                // A fresh device object is created for flashing and handed to FlasherLoader. It is
                // not connected here.
                _pldDevice = CreatePldDevice(desc);

                PldExceptionHandler.LogMessage("PldMainCore::RequestReprogramDevice:\nDevice created.",
                    PldExceptionHandler.Level.Info, GetType().Name);

                PldExceptionHandler.LogMessage($"PldMainCore::RequestReprogramDevice:\nDevice:\n {desc}",
                    PldExceptionHandler.Level.Info, GetType().Name);

                // Wraps onCompleted so that discovery resumes before the caller is told the
                // result, on success and failure alike.
                void CompleteHandler(bool success, string error)
                {
                    _devDiscovering.StartAsync(DevFamily.PLD);

                    onCompleted?.Invoke(success, error);
                }

                FlasherLoader.Reprogram(desc, _pldDevice, CompleteHandler, onProgress);
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including the null check, restarts discovery
                // and reports failure with a fixed message. The exception detail goes only to the
                // log.
                PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, nameof(PldMainCore));
                _devDiscovering.StartAsync(DevFamily.PLD);
                onCompleted?.Invoke(false, "Device reprogramming failed.");
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Discovering_LostDevice(object sender, EventArgs e)
        {
            // Marks the end of a discovery round. _lostDevices holds the previous round and
            // _connectedDevices the current one. Devices found only in the previous round are
            // reported lost, then the current round becomes the previous one and an empty buffer
            // starts.
            lock (Padlock)
            {
                // The connected device is added to the current round so it carries into the next
                // comparison even when discovery did not report it.
                if (_currentDevice != null && !_connectedDevices.Contains(_currentDevice))
                {
                    _connectedDevices.Add(_currentDevice);
                }

                // Except compares with Equals and yields distinct items, and ToList takes a
                // snapshot before any event handler runs. Example: previous {A, B, C}, current
                // {A}, current device C. C is added first, making current {A, C}, so only B is
                // reported lost and the previous buffer becomes {A, C}.
                foreach (var dev in _lostDevices.Except(_connectedDevices).ToList())
                {
                    if (dev.Equals(_currentDevice))
                        continue;

                    PldExceptionHandler.LogMessage("PldMainCore::Discovering_LostDevice:\nDevice -> " + dev,
                        PldExceptionHandler.Level.Info, GetType().Name);
                    DeviceLost?.Raise(this, new TEventArgs<Device>(dev));
                }

                // The current list object itself becomes the previous buffer, and a new list is
                // allocated for the next round.
                _lostDevices = _connectedDevices;
                _connectedDevices = new List<Device>();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PldDevice_DriversUpdated(object sender, TEventArgs<DriverData> e)
        {
            // Null arguments are ignored. Each flag group is checked on its own, so one update can
            // raise both ControlsUpdated and GraphsUpdated.
            if (e == null)
                return;

            DriverData data = e.Data;

            if (data.UpdatedFlags.HasFlag(UpdatedData.VariableValues) ||
                data.UpdatedFlags.HasFlag(UpdatedData.VariableNames) ||
                data.UpdatedFlags.HasFlag((UpdatedData.MotorProfileNames)))
            {
                // Any of the three variable or profile flags raises ControlsUpdated with every key
                // of DriverVariables copied into a new HashSet.
                ControlsUpdated?.Raise(this,
                    new TEventArgs<HashSet<DriverVariableKey>>(
                        new HashSet<DriverVariableKey>(data.DriverVariables.Keys)));
            }

            if (data.UpdatedFlags.HasFlag(UpdatedData.GraphData))
            {
                // Graph updates likewise pass a new HashSet built from the DriverGraphData keys.
                GraphsUpdated?.Raise(this,
                    new TEventArgs<HashSet<PLDGraphDataType>>(new HashSet<PLDGraphDataType>(data.DriverGraphData.Keys)));
            }
        }

        #region Event Publishing Setups

        /// <summary>
        /// Call it when some class with graphic controls setups ->
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RegisterControlActionEventPublisher(IControlActionEventPublisher publisher)
        {
            // Attaches the handler set by Start. Null publishers are ignored.
            if (publisher != null)
                publisher.ControlActionDone += ControlActionEventHandler;
        }

        /// <summary>
        /// Call it when some class with graphic controls removed ->
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UnregisterControlActionEventPublisher(IControlActionEventPublisher publisher)
        {
            // Removal works because ControlActionEventHandler keeps the same delegate instance
            // after Start, so it matches the one added at registration.
            if (publisher != null)
                publisher.ControlActionDone -= ControlActionEventHandler;
        }

        /// <summary>
        /// Call it when some class needs to update controls -
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RegisterControlActionEventSubscriber(IControlUpdatedEventSubscriber subscriber)
        {
            // Null subscribers are ignored. Registering the same subscriber twice adds its handler
            // twice, and each Unregister call removes one copy.
            if (subscriber != null)
                ControlsUpdated += subscriber.ControlsUpdatedEventHandler;
        }

        /// <summary>
        /// Call it when some class does not need to update controls ->
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UnregisterControlActionEventSubscriber(IControlUpdatedEventSubscriber subscriber)
        {
            if (subscriber != null)
                ControlsUpdated -= subscriber.ControlsUpdatedEventHandler;
        }

        /// <summary>
        /// Call it when class with graphic plot setups ->
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RegisterGraphsUpdatedEventSubscriber(IGraphsUpdatedEventSubscriber subscriber)
        {
            // Follows the same rules as the controls subscriber, applied to GraphsUpdated.
            if (subscriber != null)
                GraphsUpdated += subscriber.GraphsUpdatedEventHandler;
        }

        /// <summary>
        /// Call it when class with graphic plot removed ->
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UnregisterGraphsUpdatedEventSubscriber(IGraphsUpdatedEventSubscriber subscriber)
        {
            if (subscriber != null)
                GraphsUpdated -= subscriber.GraphsUpdatedEventHandler;
        }

        #endregion


        #region Constructors / Fields

        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private PldMainCore()
        {
        }

        /// <summary>
        /// The driver configuration the view models read; never null.
        /// </summary>
        public Config.DriverConfig DriverConfig { get; } = new Config.DriverConfig();
        
        private bool _started;

        /// <summary>
        /// Guards Start only. It is static, as is Padlock, even though the class has a single
        /// instance.
        /// </summary>
        private static readonly object MainPadlock = new object();
        private PldControls _controls;
        /// <summary>
        /// Created by Start. The start and stop methods check it for null, but the request methods
        /// use it directly and so need Start to have run first.
        /// </summary>
        private BinaryPLDDiscovering _devDiscovering;
        /// <summary>
        /// The device object most recently created for connecting or reprogramming. Disconnecting
        /// does not clear it.
        /// </summary>
        private IPldDevice _pldDevice;
        /// <summary>
        /// Set only when Connect reports Connected. Discovering_LostDevice adds it to each round so
        /// the active device is not reported lost.
        /// </summary>
        private Device _currentDevice;

        private List<Device> _connectedDevices; // buffer with detected on current iteration devices
        private List<Device> _lostDevices; // buffer with detected on previous iteration devices

        private static readonly object Padlock = new object();

        #endregion
    }
}
