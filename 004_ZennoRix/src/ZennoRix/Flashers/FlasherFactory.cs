/*
 * Waits for a device to show up in bootloader mode, then builds a flasher for it from a channel
 * and a protocol. CreateFlasher first tries an FTDI service. Otherwise it calls WaitForBootloader,
 * reads the protocol version from the descriptor and pairs a link with a channel for the media.
 * WaitForBootloader polls the Search overload for that media every 500 ms for up to 20 s. It
 * ignores FlasherException between attempts and throws one when time runs out.
 */
using System;
using System.Linq;
using System.Threading;

using ZennoRix.Devices;
using ZennoRix.Communication;

using BroadcastTransport;
using DeviceFlasher;
using FlashProtocols;
using FtdiDriver;
using ProtocolStubs;
using UdpTransport;


namespace ZennoRix.Flashers
{
	public class FlasherFactory: IFlasherFactory
	{
		public DevDescr WaitForBootloader(DevDescr a_device, DevMediaType a_flash_media)
		{
			DevDescr found = null;

			DateTime start = DateTime.Now;
			DateTime end   = start.AddMilliseconds(20000);

			while (DateTime.Now < end)
			{
				try
				{
					// Unhandled media returns null at once. An FTDI device counts as ready only
					// when a raw connection check passes, and then the caller's own descriptor is
					// flagged BLMode and returned instead of the found one.
					switch (a_flash_media)
					{
						default:
							return null;
						//----------------------------------
						case DevMediaType.IP:
							found = Search(a_device);
						break;
						//----------------------------------
						case DevMediaType.UART:
							found = Search(a_device as UARTDevDescr);
						break;
						//----------------------------------
						case DevMediaType.FTDI:
							found = Search(a_device as FTDIDevDescr);
						break;
						//----------------------------------
						case DevMediaType.USB:
							found = Search(a_device as USBDevDescr);
						break;
					} //-- switch
					
					if (found != null)
					{
						if (found.MediaType == DevMediaType.FTDI)
						{
							var ftdi = new FtdiDevice();
							ftdi.SetRawData(found.SerialStr);
							if (ftdi.CheckConnection())
							{
								var ftdi_device = (FTDIDevDescr)a_device;
								ftdi_device.BLMode = true;
								return ftdi_device;
							}
						}
						else if (found.BLMode)
							return found;
					}
				}
				catch (FlasherException)
				{ //-- DiscoveryXxx can throw FlasherExceptions; forward all the rest to the caller
				} //-- try
				
				
				// The pause between polls allows at most 40 attempts in the 20 s window.
				Thread.Sleep(500);
			} //-- while
			
			
			//-- timeout occured
			string msg = Resources.MSG_NO_DEVICE + found;
			// found holds the last poll's result, which may be null or a device not in bootloader
			// mode.
			throw new FlasherException(msg);
		}


		public IFlasher CreateFlasher(DevDescr a_device)
		{
			// FTDI //
			if (a_device.MediaType == DevMediaType.FTDI)
			{
				// Only HOUR_METER and PLR2 get a service; other devices fall through, so
				// WaitForBootloader runs again below.
				FlasherService service = CreateFtdiService(a_device);
				if (service != null)
					return service;
			}
			
			
			DevMediaType media = a_device.MediaType;
			DevDescr device = WaitForBootloader(a_device, media);

			// The top byte of VerInt selects the protocol, e.g. 0x03010000 >> 24 = 3.
			uint protocol = device.VerInt >> 24;

			ChannelBase channel = null;
			DeviceLink link = null;

			switch (protocol)
			{
				case 2:
				{
					link = new FlashProtocol();
					
					// For protocol 2, any media other than IP is treated as USB.
					if (media == DevMediaType.IP)
						channel = new UdpChannel((device as IPDevDescr).Address);
					else
						channel = new UsbFlasher((device as USBDevDescr).VID, (device as USBDevDescr).PID, device.SerialStr);
				} break;
				//--------
				case 3:
				{
					link = new FlashProtocol3();
					
					// For protocol 3, IP uses broadcast, UART uses the bootloader channel, and
					// anything else uses FTDI.
					if (media == DevMediaType.IP)
						channel = new BroadcastChannel(device);
					else if (media == DevMediaType.UART)
						channel = new BootloaderFlasher(device);
					else
						channel = new FtdiFlasher(device);
				} break;
				//--------
				default:
					// An unknown protocol yields no flasher.
					return null;
			} //-- switch
			
			return new DeviceFlasher2(device, channel, link);
		}

		
		#region == internal

		FlasherService CreateFtdiService(DevDescr a_device)
		{
			DevDescr device = WaitForBootloader(a_device, a_device.MediaType);

			if ((a_device.Type != DevTypes.HOUR_METER) && (a_device.Type != DevTypes.PLR2))
				return null;

			return new FlasherService(device, new FtdiDevice(), new NullProtocol());
		}
		
		
		DevDescr Search(USBDevDescr o)
		{
			if (o == null)
				return null;

			return
			(
				from device in DiscoveryUSB.Search(o.VID, o.PID, o.Family)
				where device.Equals(o)
				select device
			).FirstOrDefault();
		}
		
		
		DevDescr Search(UARTDevDescr o)
		{
			if (o.Family == DevFamily.PLR3)
			{
				// PLR3 UART devices are found through USB discovery with a fixed VID/PID.
				// SingleOrDefault throws if more than one device matches.
				return
				(
					from device in DiscoveryUSB.Search(0x0403, 0x8961, o.Family)
					where device.Equals(o, true)
					select device
				).SingleOrDefault();
			}
			else
				return DiscoveryUART.Search(o.Family, o.PortName);
		}
		
		
		DevDescr Search(FTDIDevDescr o)
		{
			if (o == null)
				return null;

			// Ports are listed fresh on each poll and filtered by the expected version.
			var comm = new CommFTDI();

			return
			(
				from port in DiscoveryFTDI.Search(comm.GetPorts(), o.VerInt)
				where port.Equals(o)
				select port
			).FirstOrDefault();
		}
		
		
		/// <summary>
		/// look for IP devices by UDP discovery
		/// </summary>
		DevDescr Search(DevDescr o)
		{
			return
			(
				from device in DiscoveryUDP.Search()
				where device.Equals(o)
				select device
			).FirstOrDefault();
		}
		

		#endregion


	} //-- FlasherFactory

} //-- ZennoRix.Flashers
