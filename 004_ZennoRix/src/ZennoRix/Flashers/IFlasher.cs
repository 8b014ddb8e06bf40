using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
    /// <summary>
    /// Progress of a flash: the image size and the bytes still to send.
    /// </summary>
    public delegate void FlasherProgress(int TotalBytes, int Left);

    /// <summary>
    /// End of a flash, raised once: the device, whether it succeeded, and the error text or null.
    /// </summary>
    public delegate void FlasherCompleted(DevDescr Descriptor, bool Success, string ErrorString);

    /// <summary>
    /// Writes a firmware image to one device; Program returns at once and the events report the work.
    /// </summary>
    public interface IFlasher
    {
        event FlasherProgress OnProgress;
        event FlasherCompleted OnCompeleted;
        void Program(byte[] image);
    }

    public interface IFlasherFactory
    {
        DevDescr WaitForBootloader(DevDescr a_device, DevMediaType a_flash_media);
        IFlasher CreateFlasher(DevDescr a_device);
    }

    /// <summary>
    /// Byte link to a device in bootloader mode: Send writes one frame as built, Receive returns one
    /// reply or throws NoDataException when none comes within the timeout (FlasherException on a
    /// link error).
    /// </summary>
    internal interface ChannelBase
    {
        bool Open();
        void Close();
        void Send(byte[] frame);
        byte[] Receive(int timeoutMs);
    }

    /// <summary>
    /// No valid answer within the timeout.
    /// </summary>
    public class NoDataException : FlasherException
    {
        public NoDataException() : base("No answer from device")
        {
        }
    }

    /// <summary>
    /// Phase byte of a v3 bootloader reply (byte 6).
    /// </summary>
    public enum FlashPhase : byte
    {
        Ok = 0,
        Fault = 1
    }
}
