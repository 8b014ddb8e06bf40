/*
 * Converts in both directions between a UART device descriptor and the shared Device model.
 * ToDevice builds a Device from a descriptor and fills its fields through the setters. The
 * descriptor's single version number goes to either the bootloader or the firmware slot, depending
 * on the mode. ToDevDescr reads the fields back through the getters, takes the version from the
 * slot the mode names, and wraps it in a FlashVer. No state is kept between calls.
 */
namespace PldConfigurator.Core
{
	using System;
    internal static class DeviceMapper
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static PldConfigurator.Shared.Models.Device ToDevice(object descriptor)
        {
            // A null input gives null rather than an exception.
            if (descriptor == null)
            {
                return null;
            }
            // Only UARTDevDescr is mapped. Any other descriptor type also gives null, so a caller
            // cannot tell it apart from a null input.
            ZennoRix.Devices.UARTDevDescr uart = descriptor as ZennoRix.Devices.UARTDevDescr;
            if (uart == null)
            {
                return null;
            }
            // The constructor receives the description and port name. Every other field is filled
            // in afterwards by the setters below.
            PldConfigurator.Shared.Models.Device device = new PldConfigurator.Shared.Models.Device(uart.FullDescription, uart.PortName);
            // Only one version slot gets VerInt and the other is set to zero. For example, with
            // BLMode true and VerInt 5, the bootloader slot is 5 and firmware is 0; with BLMode
            // false the slots swap.
            SetBootloaderVersion(device, uart.BLMode ? uart.VerInt : 0u);
            SetFirmwareVersion(device, uart.BLMode ? 0u : uart.VerInt);
            SetDisplayName(device, uart.Type);
            SetSerialNumber(device, uart.Serial);
            SetConnectionType(device, uart.MediaType);
            SetIsBinaryProto(device, uart.IsBinaryProto);
            SetIsBootloaderMode(device, uart.BLMode);
            return device;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ZennoRix.Devices.DevDescr ToDevDescr(object device)
        {
            if (device == null)
            {
                return null;
            }
            // The mode picks the slot that ToDevice filled, so a round trip returns the same
            // VerInt. The zeroed slot is never read here.
            uint version = GetIsBootloaderMode(device) ? GetBootloaderVersion(device) : GetFirmwareVersion(device);
            ZennoRix.Tools.FlashVer flashVer = new ZennoRix.Tools.FlashVer(version);
            // Arguments follow the UARTDevDescr constructor order: type, media type, version,
            // serial, mode, port name, protocol flag. FullDescription is not passed back, so a
            // round trip does not carry it over.
            return new ZennoRix.Devices.UARTDevDescr(GetDisplayName(device), GetConnectionType(device), flashVer, GetSerialNumber(device), GetIsBootloaderMode(device), GetConnectionPortName(device), GetIsBinaryProto(device));
        }
        /// <summary>
        /// Each setter casts its object argument to Device. Any other type throws
        /// InvalidCastException, and null throws NullReferenceException when the property is
        /// assigned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetBootloaderVersion(object d, uint o)
        {
            ((PldConfigurator.Shared.Models.Device)d).BooltoaderVersion = o;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetFirmwareVersion(object d, uint o)
        {
            ((PldConfigurator.Shared.Models.Device)d).FirmwareVersion = o;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetDisplayName(object d, ZennoRix.Devices.DevTypes o)
        {
            ((PldConfigurator.Shared.Models.Device)d).DisplayName = o;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetSerialNumber(object d, uint o)
        {
            ((PldConfigurator.Shared.Models.Device)d).SerialNumber = o;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetConnectionType(object d, ZennoRix.Devices.DevMediaType o)
        {
            ((PldConfigurator.Shared.Models.Device)d).ConnectionType = o;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetIsBinaryProto(object d, bool o)
        {
            ((PldConfigurator.Shared.Models.Device)d).IsBinaryProto = o;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void SetIsBootloaderMode(object d, bool o)
        {
            ((PldConfigurator.Shared.Models.Device)d).IsBootloaderMode = o;
        }
        /// <summary>
        /// The getters use the same cast as the setters. ToDevDescr calls this one twice: once to
        /// choose the version slot and once to pass the mode to the constructor.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool GetIsBootloaderMode(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).IsBootloaderMode;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint GetFirmwareVersion(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).FirmwareVersion;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint GetBootloaderVersion(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).BooltoaderVersion;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ZennoRix.Devices.DevTypes GetDisplayName(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).DisplayName;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ZennoRix.Devices.DevMediaType GetConnectionType(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).ConnectionType;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint GetSerialNumber(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).SerialNumber;
        }
        /// <summary>
        /// The port name read here is the one the Device constructor received in ToDevice. No
        /// setter in this class writes it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string GetConnectionPortName(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).ConnectionPortName;
        }
        /// <summary>
        /// The protocol flag passes through unchanged in both directions.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool GetIsBinaryProto(object d)
        {
            return ((PldConfigurator.Shared.Models.Device)d).IsBinaryProto;
        }
    }
}
