using System;
using System.ComponentModel;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;

namespace PldConfigurator.Shared.Models
{
    /// <summary>
    /// Device state
    /// </summary>
    public class DeviceState : INotifyPropertyChanged
    {
        #region Fields

        private Device _device;
        private DeviceConnectionState _connectionState;
        private UiActionRequestType _uiActionRequestType;
        
        
        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties


        /// <summary>
        /// The device
        /// </summary>
        public Device Device
        {
            get { return _device; }
            set
            {
                // Only the same instance is a no-op set: Device.Equals compares descriptors, so an
                // updated device with the same descriptor still replaces the old one.
                if (ReferenceEquals(_device, value))
                    return;
                _device = value;
                // Raise is given the literal name, so renaming the property without renaming this
                // string breaks bindings silently.
                PropertyChanged.Raise(this, "Device");
            }
        }

        /// <summary>
        /// Connection status info.
        /// </summary>
        public DeviceConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                if (_connectionState == value)
                    return;
                _connectionState = value;
                PropertyChanged.Raise(this, "ConnectionState");
            }
        }

        public UiActionRequestType Action
        {
            get { return _uiActionRequestType; }
            set
            {
                if (_uiActionRequestType == value)
                    return;
                _uiActionRequestType = value;
                PropertyChanged.Raise(this, "Action");
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Defines the connection state change callback. Used to tell the state to all interested parties.
        /// </summary>
        public EventHandler<TEventArgs<DeviceState>> DeviceStateChanged { get; private set; }


        /// <summary>
        /// When flashing we need info about the progress to pass to UI.
        /// </summary>
        public FlasherProgressHandler FlasherProgress { get; private set; }
        /// <summary>
        /// Flashing progress as blocks done out of total, e.g. (40, 200) means a fifth is written.
        /// </summary>
        public delegate void FlasherProgressHandler(int current, int total);

        /// <summary>
        /// For flashing the firmware we need to know when the flashing is done.
        /// </summary>
        public FlasherCompletedHandler FlasherCompleted { get; private set; }
        /// <summary>
        /// Called once flashing ends; error is left null on success.
        /// </summary>
        public delegate void FlasherCompletedHandler(bool success, string error = null);

        #endregion

        #region Constructors

        /// <summary>
        /// Normal constructor.
        /// </summary>
        public DeviceState(Device device, DeviceConnectionState state)
        {
            // The backing fields are set directly, so no PropertyChanged fires while the object is
            // being built.
            _device = device;
            _connectionState = state;
        }

        /// <summary>
        /// Only this constructor sets DeviceStateChanged, and the setter is private, so a state
        /// built any other way keeps it null and callers must check before invoking.
        /// </summary>
        public DeviceState(Device device, UiActionRequestType action, EventHandler<TEventArgs<DeviceState>> stateChangedHandler)
        {
            _device = device;
            _uiActionRequestType = action;
            DeviceStateChanged = stateChangedHandler;
        }

      
        /// <summary>
        /// Firmware patch constructor.
        /// </summary>
        public DeviceState(Device device, UiActionRequestType action, FlasherProgressHandler progress, FlasherCompletedHandler completed)
        {
            _device = device;
            _uiActionRequestType = action;
            FlasherProgress = progress;
            FlasherCompleted = completed;
        }

        /// <summary>
        /// Generic constructor.
        /// </summary>
        public DeviceState(UiActionRequestType action)
        {
            // Device stays null here, so consumers of this action-only state must not dereference
            // Device.
            _uiActionRequestType = action;
        }


        #endregion
    }
}
