/*
 * Serial-port channel to a device in bootloader mode. The constructor fixes the port and the
 * packet checker, and Open must run before Send or Receive; port errors are rethrown as
 * FlasherException. Receive calls ReadReply until its deadline and returns the first reply the
 * checker accepts, throwing NoDataException when time runs out.
 */
using System;
using System.IO.Ports;
using ZennoRix.Devices;
using ZennoRix.Communication;
using DeviceProtocol;

namespace ZennoRix.Flashers
{
    /// <summary>
    /// Bootloader link over the device's serial port, at the baud rate of DiscoveryUART's bootloader
    /// frame probe. A reply starts with the first byte within the timeout and ends at a 20 ms gap;
    /// replies for another device are skipped.
    /// </summary>
    internal class BootloaderFlasher : ChannelBase
    {
        private SerialPort _port;
        private IPacketChecker _packets;

        public BootloaderFlasher(DevDescr device)
        {
            // The descriptor must be a UARTDevDescr, since the port name comes from it.
            _port = new SerialPort((device as UARTDevDescr).PortName, 57600, Parity.None, 8, StopBits.One);
            _packets = new PacketChecker(device);
        }

        public bool Open()
        {
            try
            {
                _port.Open();
                // Drops bytes already buffered so the first reply read is not old data.
                _port.DiscardInBuffer();
                return true;
            }
            catch (Exception ex)
            {
                throw new FlasherException(ex.Message);
            }
        }

        public void Close()
        {
            _port.Close();
        }

        public void Send(byte[] data)
        {
            try
            {
                _port.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                throw new FlasherException(ex.Message);
            }
        }

        public byte[] Receive(int timeout)
        {
            DateTime finish = DateTime.Now.AddMilliseconds(timeout);
            int left;
            // The time left is recomputed on each pass, so rejected replies use up one overall
            // deadline instead of restarting it: with a 1000 ms timeout, a rejected reply received
            // 300 ms in leaves about 700 ms.
            while ((left = (int)(finish - DateTime.Now).TotalMilliseconds) > 0)
            {
                byte[] reply = ReadReply(left);
                // The checker only decides whether to accept; the raw frame is returned, not its
                // parsed payload.
                if (reply != null && _packets.parse(reply) != null)
                    return reply;
            }
            throw new NoDataException();
        }

        private byte[] ReadReply(int timeout)
        {
            var reply = new System.Collections.Generic.List<byte>();
            try
            {
                _port.ReadTimeout = timeout;
                // The first byte may take the whole remaining timeout; after that the 20 ms
                // timeout ends the reply at the first gap, and the TimeoutException is the normal
                // way out of the loop.
                reply.Add((byte)_port.ReadByte());
                _port.ReadTimeout = 20;
                while (true)
                    reply.Add((byte)_port.ReadByte());
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                throw new FlasherException(ex.Message);
            }
            // null means nothing arrived before the timeout.
            return reply.Count > 0 ? reply.ToArray() : null;
        }
    }
}
