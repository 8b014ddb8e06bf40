/*
 * Models one device found on a port, for data binding. Its identity is the descriptor and port
 * name, fixed at construction; they drive equality, hashing and the ToString text. The hardware
 * details are mutable. Each setter stores the value and raises PropertyChanged only when the value
 * actually changes, and it also raises the name of any Display property derived from that field.
 * Bindings to those formatted strings therefore refresh without the caller doing anything more.
 */
using System;
using System.ComponentModel;
using ZennoRix.Devices;

using PldConfigurator.Shared.Helpers;

namespace PldConfigurator.Shared.Models
{
    /// <summary>
    /// Represents a device of a particular type, available on a particular port.
    /// </summary>
    public class Device : INotifyPropertyChanged, IEquatable<Device>
    {
        readonly string descriptor;         // a unique string that identifies this Device
        readonly string connectionPortName; // a human-readable string that names the USB port

        /// <summary>
        /// Starts as DevTypes.Unknown until a caller assigns a detected type.
        /// </summary>
        DevTypes displayName = DevTypes.Unknown; // a drop-down-ready designation of our type ("Log 4 Quad GA", etc.)

        uint serialNumber = 0;        // the serial number of the Device HW
        uint firmwareVersion = 0;   // the firmware version of the Device HW, 0 if not enumerated from the HW yet
        uint bootloaderVersion = 0; // the bootloader version of the Device HW, 0 if not enumerated from the HW yet
        DevMediaType connectionType = DevMediaType.Unknown;
        bool isBinaryProto = false;

        bool isConnected = false;   // the Device is connected via a port
        bool isFirmwareIncompatible = false;

        bool isBootloaderMode = false;

        public string Descriptor
        {
            get { return descriptor; }
        }

        public string ConnectionPortName
        {
            get { return connectionPortName; }
        }

        public DevTypes DisplayName
        {
            get { return displayName; }

            set
            {
                // The guard means assigning the current value raises no event, so bindings do not
                // refresh needlessly.
                if (displayName != value)
                {
                    displayName = value;

                    PropertyChanged.Raise(this, nameof(DisplayName));
                }
            }
        }

        public uint SerialNumber
        {
            get { return serialNumber; }

            set
            {
                if (serialNumber == value)
                    return;
                serialNumber = value;
                PropertyChanged.Raise(this, nameof(SerialNumber));
                // DisplaySerialNumber is computed from serialNumber and has no setter, so its
                // change must be announced here.
                PropertyChanged.Raise(this, nameof(DisplaySerialNumber));
            }
        }

        public uint FirmwareVersion
        {
            get { return firmwareVersion; }
            
            set
            {
                if (firmwareVersion != value)
                {
                    firmwareVersion = value;
                    this.PropertyChanged.Raise(this, nameof(FirmwareVersion));
                    // DisplayFirmwareVersion is computed from firmwareVersion, so it is announced
                    // together with it.
                    this.PropertyChanged.Raise(this, nameof(DisplayFirmwareVersion));
                }
            }
        }

        public uint BooltoaderVersion
        {
            get { return bootloaderVersion; }

            set
            {
                if (bootloaderVersion == value)
                    return;
                bootloaderVersion = value;
                this.PropertyChanged.Raise(this, nameof(BooltoaderVersion));
                // Announced under the property's own spelling, BooltoaderVersion, so bindings must
                // use that exact name.
                this.PropertyChanged.Raise(this, nameof(DisplayBootloaderVersion));
            }
        }

        public DevMediaType ConnectionType
        {
            get { return connectionType; }

            set
            {
                if (connectionType == value)
                    return;

                connectionType = value;

                PropertyChanged.Raise(this, nameof(ConnectionType));
                PropertyChanged.Raise(this, nameof(DisplayConnectionType));
            }
        }

        public bool IsBinaryProto
        {
            get { return isBinaryProto; }

            set
            {
                if (isBinaryProto != value)
                {
                    isBinaryProto = value;
                    PropertyChanged.Raise(this, nameof(IsBinaryProto));
                    // DisplayConnectionType reads isBinaryProto, so a change in protocol also
                    // changes the displayed text.
                    PropertyChanged.Raise(this, nameof(DisplayConnectionType));
                }
            }
        }

        public bool IsConnected
        {
            get { return isConnected; }

            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    PropertyChanged.Raise(this, nameof(IsConnected));
                }
            }
        }

        public bool FirmwareIncompatible
        {
            get { return isFirmwareIncompatible; }

            set
            {
                if (isFirmwareIncompatible == value)
                    return;
                isFirmwareIncompatible = value;
                PropertyChanged.Raise(this, nameof(FirmwareIncompatible));
            }
        }

        public string DisplaySerialNumber
        {
            // Always eight uppercase hex digits, zero-padded; for example, 0x1A2B gives
            // "#00001A2B".
            get { return "#" + serialNumber.ToString("X8"); }
        }

        public string DisplayFirmwareVersion
        {
            get
            {
                // Zero is the "not read from hardware yet" marker set by both constructors.
                if (firmwareVersion == 0)
                    return "Unknown";

                // The top byte is the first part, the next byte is the second, and the low 16 bits
                // are the third; for example, 0x01020003 gives "v1.2.3" and 0x0A00012C gives
                // "v10.0.300".
                return String.Format("v{0}.{1}.{2}",
                    (firmwareVersion >> 24) & 0xff,
                    (firmwareVersion >> 16) & 0xff,
                    (firmwareVersion >> 0) & 0xffff);
            }
        }

        public string DisplayBootloaderVersion
        {
            get
            {
                if (bootloaderVersion == 0)
                    return "Unknown";

                // Uses the same bit layout as DisplayFirmwareVersion.
                return String.Format("v{0}.{1}.{2}",
                    (bootloaderVersion >> 24) & 0xff,
                    (bootloaderVersion >> 16) & 0xff,
                    (bootloaderVersion >> 0) & 0xffff);
            }
        }

        public string DisplayConnectionType
        {
            // The result depends on both connectionType and isBinaryProto; both setters raise
            // DisplayConnectionType.
            get { return String.Concat(connectionType, " ", (isBinaryProto ? "Binary" : "Ascii"), " ", ConnectionPortName); }
        }

        public bool IsBootloaderMode
        {
            get { return isBootloaderMode; }

            set
            {
                if (isBootloaderMode == value)
                    return;
                isBootloaderMode = value;

                PropertyChanged.Raise(this, nameof(IsBootloaderMode));
            }
        }

        /// <summary>
        /// Builds a Device that is known only by its descriptor and port; every hardware field
        /// starts in its "unknown" state. No events are raised because the fields are set directly.
        /// </summary>
        public Device(string descriptor, string port)
        {
            this.descriptor = descriptor;
            connectionPortName = port;
            isConnected = false;
            serialNumber = 0;
            firmwareVersion = 0;
            bootloaderVersion = 0;
            connectionType = DevMediaType.Unknown;
            isBinaryProto = false;
            isFirmwareIncompatible = false;

            this.displayName = DevTypes.Unknown;
        }

        /// <summary>
        /// Builds a fully described Device in one step, for example from data already read out. It
        /// starts disconnected, marked compatible and not in bootloader mode. The port may be
        /// omitted and stays null.
        /// </summary>
        public Device(string descriptor, DevTypes name, uint serial, uint fmVer, uint blVer, DevMediaType connType, string port = null, bool isBinaryProto = false)
        {
            this.descriptor = descriptor;
            this.connectionPortName = port;
            this.displayName = name;
            this.serialNumber = serial;
            this.firmwareVersion = fmVer;
            this.bootloaderVersion = blVer;
            this.connectionType = connType;
            this.isBinaryProto = isBinaryProto;
            isFirmwareIncompatible = false;
            isConnected = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region IEquatable
        public bool Equals(Device other)
        {
            // Two Devices are equal only when both have a non-empty descriptor, the descriptors
            // match exactly (case-sensitive), and the port names match. Two null port names count
            // as matching. A Device whose descriptor is null or empty is never equal to any
            // Device, itself included.
            if ((null != other) &&
                !String.IsNullOrEmpty(other.Descriptor) &&
                !String.IsNullOrEmpty(this.descriptor))
            {
                if (!other.descriptor.Equals(descriptor))
                    return false;
                return String.Equals(other.connectionPortName, connectionPortName);
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Device);
        }

        public override int GetHashCode()
        {
            // Hashes only the fields that Equals compares, so equal Devices always get the same
            // hash. An empty descriptor gives 0, and a null or empty port adds nothing.
            int hash = 0;

            if (!String.IsNullOrEmpty(descriptor))
            {
                hash = this.descriptor.GetHashCode();
                if (!String.IsNullOrEmpty(this.connectionPortName))
                    hash ^= this.connectionPortName.GetHashCode();
            }

            return hash;
        }
        #endregion IEquatable

        public override string ToString()
        {
            // The "[bl] " prefix lets a list show which entries are in bootloader mode. Otherwise
            // the text is the plain descriptor.
            if (isBootloaderMode)
                return "[bl] " + this.descriptor;
            else
                return this.descriptor;
        }
    }
}
