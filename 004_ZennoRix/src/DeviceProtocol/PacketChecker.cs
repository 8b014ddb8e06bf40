/*
 * Passes outgoing data through unchanged and accepts a reply only if its header names this
 * device's serial and type; otherwise parse returns null.
 */
using System;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace DeviceProtocol
{
	internal class PacketChecker : IPacketChecker
	{
		public PacketChecker(DevDescr o)
		{
			this.device = o;
		}

		public byte[] prepare(byte[] o)
		{
			return o;
		}

		public byte[] parse(byte[] o)
		{
			if (o.Length < 8)
			{
				return null;
			}
			DevTypes devTypes = (DevTypes)o[3];
			// Compares only the low 24 bits of both serials.
			if ((Convertor.ToUInt32(o, 0) & 16777215u) != (this.device.Serial & 16777215u))
			{
				return null;
			}
			if (devTypes != this.device.Type)
			{
				return null;
			}
			return o;
		}

		private DevDescr device;
	}
}
