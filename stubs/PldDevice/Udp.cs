// Stand-in for a drive on the network: in bootloader mode it answers on UDP port 5002, as the device
// does for DiscoveryUDP's broadcast probe, BroadcastChannel (protocol 3) and UdpChannel (protocol 2).
// Each datagram is one request; the replies go back to its sender.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PldDevice
{
    public partial class StandInDevice
    {
        private IPEndPoint udpSender;
        private UdpClient udp;

        /// <summary>Listens on 0.0.0.0:5002 until the returned socket is disposed.</summary>
        public IDisposable ListenUdp()
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 5002));
            new Thread(UdpLoop) { IsBackground = true, Name = "StandInDevice UDP" }.Start(udp);
            return udp;
        }

        private void UdpLoop(object socket)
        {
            var client = (UdpClient)socket;
            while (true)
            {
                IPEndPoint from = null;
                byte[] data;
                try
                {
                    data = client.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                lock (Input)
                {
                    Input.Clear();
                    Input.AddRange(data);
                    udpSender = from;
                    bool handled = false;
                    HandleLink(ref handled);
                    if (!handled && Mode == DeviceMode.Bootloader)
                        HandleBootloader();
                    udpSender = null;
                    Input.Clear();
                }
            }
        }

        /// <summary>Runs first in Send; sent: the bytes went as a UDP reply.</summary>
        partial void SendLink(byte[] bytes, ref bool sent);

        partial void SendLink(byte[] bytes, ref bool sent)
        {
            if (udpSender == null)
                return;
            udp.Send(bytes, bytes.Length, udpSender);
            sent = true;
        }
    }
}
