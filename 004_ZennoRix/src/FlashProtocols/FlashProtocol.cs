using System;
using System.Text;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

namespace FlashProtocols
{
	internal class FlashProtocol : DeviceLink
	{
		public FlashProtocol()
		{
			this.crc = new CRCTool();
			this.crc.Init((CRCTool.CRCCode)4);
		}

		private byte[] BuildCommand(BlockType o)
		{
			return new byte[]
			{
				(byte)o,
				0,
				0,
				0
			};
		}

		public byte[] GetInitCommand(DevDescr o)
		{
			return this.BuildCommand(BlockType.Init);
		}

		public byte[] BuildWriteFrame(DevDescr o)
		{
			return this.BuildCommand(BlockType.Erase);
		}

		public byte[] BuildStatusFrame(DevDescr o)
		{
			return this.BuildCommand(BlockType.Status);
		}

		/// <summary>
		/// Layout: word 2 at 0, offset v at 4, CRC at 8, then w bytes of u from offset v; e.g.
		/// w=256 gives 268 bytes.
		/// </summary>
		public byte[] BuildPayloadFrame(DevDescr o, byte[] u, uint v, int w, bool x)
		{
			byte[] array = new byte[12 + w];
			Convertor.UInt32ToArray(2u, array, 0);
			Convertor.UInt32ToArray(v, array, 4);
			Array.Copy(u, (long)v, array, (long)12, (long)w);
			// The CRC covers only the payload, not the header.
			uint num = (uint)this.crc.crctablefast(array, 12, w);
			if (x)
			{
				// The top bit of the CRC word flags the packet when x is set, so the CRC itself
				// keeps 31 bits.
				num |= 2147483648U;
			}
			Convertor.UInt32ToArray(num, array, 8);
			return array;
		}

		public object ParseResponse(DevDescr o, BlockType u, byte[] v)
		{
			// A reply of any length other than 16 is read as an ASCII version string.
			if (v.Length != 16)
			{
				string @string = Encoding.ASCII.GetString(v, 0, v.Length);
				ResultVersion resultVersion = new ResultVersion();
				resultVersion.version = FlashVer.Find(@string);
				if (resultVersion.version.VerInt != 0u)
				{
					return resultVersion;
				}
				throw new FlasherException("Не удалось распознать версию специализированного ПО \"" + @string + "\"");
			}
			BlockType blockType = (BlockType)Convertor.ToUInt32(v, 0);
			FlashStatus.FlashStatus flashStatus = (FlashStatus.FlashStatus)Convertor.ToUInt32(v, 4);
			uint num = Convertor.ToUInt32(v, 8);
			// A reply for another block type is returned as Mismatch rather than thrown.
			if (blockType != u)
			{
				return FlashStatus.FlashStatus.Mismatch;
			}
			if (flashStatus != FlashStatus.FlashStatus.Ok)
			{
				throw new FlasherException("dtype = " + blockType.ToString() + ", answer.dtype = " + flashStatus.ToString() + ", offset = " + num.ToString() + ", data size = ");
			}
			switch (blockType)
			{
			case BlockType.Erase:
			case BlockType.Init:
				return null;
			// Bytes 12..15 give the offset for the next write.
			case BlockType.Data:
				return new ResultWrite
				{
					next_offset = Convertor.ToUInt32(v, 12)
				};
			default:
				throw new FlasherException("Неизвестный тип пакета");
			}
		}

		private CRCTool crc;
	}
}
