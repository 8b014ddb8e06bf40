/*
 * Broadcasts packets to UDP port 5002 from a socket bound to the device's interface address and
 * waits for a reply that the packet checker accepts. Receive polls ReceiveOnce in short slices. A
 * rejected packet or a socket error becomes CommTimeoutException, which makes Receive keep waiting
 * until the overall timeout ends in NoDataException. After Close, Open must run before Send or
 * Receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using DeviceProtocol;

namespace BroadcastTransport {
	internal class BroadcastChannel : ChannelBase {
		private UdpClient _socket;
		private IPacketChecker _packets;
		private readonly IPEndPoint _local;
		
		public BroadcastChannel( DevDescr dev ) {
			// The descriptor must be an IPDevDescr, or the cast yields null.
			IPAddress iface = ( dev as IPDevDescr ).Interface;
			// Port 0 lets the system choose the local port.
			_local = new IPEndPoint( iface, 0 );
			_socket = new UdpClient( _local );
			_packets = new PacketChecker( dev );
		} // method Ctor

		public bool Open() {
			// A channel closed after use binds a new socket when it is opened again.
			if ( _socket == null )
				_socket = new UdpClient( _local );
			return true;
		} // method Open

		public void Close() {
			_socket?.Close();
			_socket = null;
		} // method Close

		public void Send( byte[] data ) {
			IPEndPoint ep = new IPEndPoint( IPAddress.Broadcast, 5002 );
			_socket.Send( data, data.Length, ep );
		} // method Send

		public byte[] Receive( int timeout ) {
			// For example, a 500 ms timeout polls in 150 ms slices, and a 100 ms timeout uses one
			// 100 ms slice.
			int part_timeout = timeout < 150 ? timeout : 150;
			DateTime finish = DateTime.Now.AddMilliseconds( timeout );
			while (DateTime.Now.Ticks < finish.Ticks) {
                byte[] result = null;
                try {
					result = ReceiveOnce( part_timeout );
					if (result != null) {
						return result;
					} // if
				} catch(CommTimeoutException) {
				} catch(CommException e) {
					throw new FlasherException(e.ToString());
				}
			} // while
			throw new NoDataException();
		} // method Receive

		private byte[] ReceiveOnce(int timeout) {
			try {
				_socket.Client.ReceiveTimeout = timeout;
				// UdpClient.Receive overwrites ep with the sender's address, so this port does not
				// filter replies.
				IPEndPoint ep = new IPEndPoint( IPAddress.Any, 5002 );
				
				var result = _packets.parse( _socket.Receive( ref ep ) );
				if ( result == null )
					throw new ZennoRix.Communication.CommTimeoutException();
					
				return result;
				
			} // try ReceiveOnce
			catch(SocketException) {
				throw new ZennoRix.Communication.CommTimeoutException();
			}
		} // method ReceiveOnce
	} // class BroadcastChannel
} // namespace BroadcastTransport
