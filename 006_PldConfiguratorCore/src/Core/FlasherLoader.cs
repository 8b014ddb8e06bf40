using System;
using System.Threading.Tasks;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using ZennoRix.Devices;
using ZennoRix.Flashers;

namespace PldConfigurator.Core.Core
{
    /// <summary>
    /// The core's firmware update: switches the device to its bootloader and writes the firmware
    /// image shipped with the core through its flasher.
    /// </summary>
    internal static class FlasherLoader
    {
        /// <summary>The firmware image shipped with the core.</summary>
        internal static byte[] FirmwareImage => Properties.Resources.UpdaterProg;

        /// <summary>A device that runs its firmware; one found in its bootloader needs the update.</summary>
        internal static bool IsFirmwareCompatible(DevDescr d) => d != null && !d.BLMode;

        /// <summary>Completion is always reported, as discovery restarts only then.</summary>
        internal static void Reprogram(DevDescr desc, IPldDevice device, DeviceState.FlasherCompletedHandler done,
            DeviceState.FlasherProgressHandler progress)
        {
            try
            {
                var flasher = device?.Flasher as MLFlasher;
                if (flasher == null)
                {
                    done?.Invoke(false, "No flasher for this device.");
                    return;
                }

                if (!desc.BLMode && device.Connect().HasFlag(ConnectionState.Connected))
                {
                    device.SetControlAction(new ControlAction(PLDCommands.CMD_BOOTLOADER, (byte)0));
                    device.Disconnect();
                }

                flasher.Device = desc;
                flasher.OnProgress += (total, left) => progress?.Invoke(total - left, total);
                flasher.OnCompeleted += (d, success, error) => done?.Invoke(success, error);
                flasher.Program(FirmwareImage);
            }
            catch (Exception ex)
            {
                PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Error, nameof(FlasherLoader));
                done?.Invoke(false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Flasher of PLD drives: waits for the drive's bootloader and writes the image through ZennoRix
    /// bootloader flashing. Program returns at once; the events report the work.
    /// </summary>
    internal sealed class MLFlasher : IFlasher
    {
        public event FlasherProgress OnProgress;
        public event FlasherCompleted OnCompeleted;

        internal DevDescr Device { get; set; }

        public void Program(byte[] image)
        {
            Task.Run(() =>
            {
                try
                {
                    IFlasher flasher = new FlasherFactory().CreateFlasher(Device);
                    if (flasher == null)
                    {
                        OnCompeleted?.Invoke(Device, false, "Unknown bootloader protocol.");
                        return;
                    }
                    flasher.OnProgress += (total, left) => OnProgress?.Invoke(total, left);
                    flasher.OnCompeleted += (d, success, error) => OnCompeleted?.Invoke(d, success, error);
                    flasher.Program(image);
                }
                catch (Exception ex)
                {
                    OnCompeleted?.Invoke(Device, false, ex.Message);
                }
            });
        }
    }
}
