/*
 * Wraps a UdpClient on a system-chosen local port for exchanges with the one remote endpoint set
 * by open. send passes the packet through the optional packet checker and sends it as one
 * datagram. read sets the receive timeout, skips datagrams from other addresses, turns socket
 * timeouts into CommTimeoutException and other socket errors into CommException, then lets the
 * checker unwrap or reject the reply. open must succeed first: on a closed link send throws
 * CommClosedException, while read returns null.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ZennoRix.Communication
{
    /// <summary>
    /// UDP link to one host and port: send writes one datagram, read returns the next datagram from
    /// that host or throws CommTimeoutException after read_timeout ms.
    /// </summary>
    public class CommUDP : ICommunicator
    {
        private UdpClient m_socket;
        private IPEndPoint m_remote;
        private IPacketChecker m_checker;
        private int m_write_timeout_ms;

        public int read_timeout { get; set; }

        public bool open(string host, int port)
        {
            // Closing first lets open be called again on the same object without keeping the
            // previous socket.
            close();
            try
            {
                m_remote = new IPEndPoint(IPAddress.Parse(host), port);
                // Port 0 lets the system pick the local port, and replies come back to that port.
                m_socket = new UdpClient(0);
                return true;
            }
            catch (Exception)
            {
                // A host that IPAddress.Parse rejects, such as a name rather than a numeric
                // address, ends up here and leaves the link closed.
                close();
                return false;
            }
        }

        public void close()
        {
            m_socket?.Close();
            m_socket = null;
        }

        public void flush()
        {
            // Drops every datagram already queued so a later read does not return a stale reply;
            // Receive cannot block here because Available was checked first.
            while (m_socket != null && m_socket.Available > 0)
            {
                IPEndPoint ep = null;
                m_socket.Receive(ref ep);
            }
        }

        public void send(byte[] a_packet)
        {
            if (m_socket == null)
                throw new CommClosedException();
            byte[] data = m_checker != null ? m_checker.prepare(a_packet) : a_packet;
            try
            {
                m_socket.Client.SendTimeout = m_write_timeout_ms;
                m_socket.Send(data, data.Length, m_remote);
            }
            catch (SocketException e)
            {
                throw new CommException(e.Message);
            }
        }

        public byte[] read()
        {
            if (m_socket == null)
                return null;
            m_socket.Client.ReceiveTimeout = read_timeout;
            byte[] data;
            try
            {
                IPEndPoint ep = null;
                // Only the IP address is compared, not the port, so a datagram from any port on
                // the remote host is accepted.
                do
                    data = m_socket.Receive(ref ep);
                while (!ep.Address.Equals(m_remote.Address));
            }
            catch (SocketException e)
            {
                // Either code means read_timeout ran out without a datagram.
                if (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    throw new CommTimeoutException();
                throw new CommException(e.Message);
            }
            if (m_checker != null)
            {
                data = m_checker.parse(data);
                // A null from parse means the checker rejected the packet.
                if (data == null)
                    throw new CommInvalidAnswerException();
            }
            return data;
        }

        void ICommunicator.set_read_timeout(int a_to_ms) { read_timeout = a_to_ms; }
        public void set_write_timeout(int a_to_ms) { m_write_timeout_ms = a_to_ms; }
        public void set_pack_checker(IPacketChecker a_checker) { m_checker = a_checker; }

        public byte[] send_and_read(byte[] a_packet)
        {
            send(a_packet);
            return read();
        }
    }
}
