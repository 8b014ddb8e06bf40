/*
 * Connects to a single remote address on UDP port 5002 through CommUDP. Receive reports an empty
 * read or a CommTimeoutException as NoDataException and wraps other CommExceptions in
 * FlasherException.
 */
using System;
using System.Net;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;

namespace UdpTransport {
	internal class UdpChannel : ChannelBase {
		private CommUDP _socket;
		private IPAddress _remote_ip;
        public UdpChannel(IPAddress remote_ip) {
            _socket = new CommUDP();
			_remote_ip = remote_ip;
        }

		public bool Open() {
			return _socket.open( _remote_ip.ToString(), 5002 );
		} // method Open

		public void Close() {
			_socket.close();
		} // method Close

        public void Send(byte[] data) {
            _socket.send( data );
        } // method Send

        public byte[] Receive(int timeout) {
            // The read timeout is set again on every call, so each Receive uses its own timeout.
            _socket.read_timeout = timeout;
            try {
                byte[] response = _socket.read();
                if ( response == null )
                    throw new NoDataException();
                return response;
            } // try ...
            catch ( CommTimeoutException ) {
                throw new NoDataException();
            } // catch TimeoutException
            catch ( CommException ex ) {
                throw new FlasherException( "" + ex );
            }
        } // method Receive
	} // class UdpChannel
} // namespace UdpTransport
