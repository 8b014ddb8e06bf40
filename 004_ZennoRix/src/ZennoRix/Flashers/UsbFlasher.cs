/*
 * Adapts CommUSB to ChannelBase for the flashers: Open opens the device by VID, PID and serial and
 * reports failure as false, while Send and Receive rethrow CommException as FlasherException.
 */
using ZennoRix.Communication;

namespace ZennoRix.Flashers
{
    /// <summary>
    /// Bootloader link over USB bulk endpoint 2 (CommUSB), for protocol 2 devices.
    /// </summary>
    internal class UsbFlasher : ChannelBase
    {
        private CommUSB _usb;
        private ushort _vid, _pid;
        private string _serial;

        public UsbFlasher(ushort vid, ushort pid, string serial)
        {
            _usb = new CommUSB();
            _vid = vid;
            _pid = pid;
            _serial = serial;
        }

        public bool Open()
        {
            return _usb.open(_vid, _pid, _serial);
        }

        public void Close()
        {
            _usb.close();
        }

        public void Send(byte[] data)
        {
            try
            {
                _usb.send(data);
            }
            catch (CommException ex)
            {
                throw new FlasherException("" + ex);
            }
        }

        public byte[] Receive(int timeout)
        {
            // The timeout is set again on every call, so each Receive waits for its own timeout.
            _usb.set_read_timeout(timeout);
            try
            {
                byte[] response = _usb.read();
                // A null reply counts as no data, the same as a timeout.
                if (response == null)
                    throw new NoDataException();
                return response;
            }
            catch (CommTimeoutException)
            {
                // CommTimeoutException derives from CommException, so it must be caught first to
                // become NoDataException rather than FlasherException.
                throw new NoDataException();
            }
            catch (CommException ex)
            {
                throw new FlasherException("" + ex);
            }
        }
    }
}
