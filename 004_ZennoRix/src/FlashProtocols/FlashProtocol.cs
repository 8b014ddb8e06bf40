/*
 * Builds the command and data frames for flashing firmware and interprets the device's replies.
 * Commands are four bytes carrying only a block type, payload frames carry a header, a CRC and a
 * slice of the image, and replies are either a 16-byte status record or version text.
 */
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
			// The CRC variant is fixed here for all payload frames.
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
		/// Layout: word 2 at 0, offset at 4, CRC at 8, then length bytes of data from offset; e.g.
		/// length=256 gives 268 bytes.
		/// </summary>
		public byte[] BuildPayloadFrame(DevDescr o, byte[] data, uint offset, int length, bool last)
		{
			byte[] array = new byte[12 + length];
			Convertor.UInt32ToArray((uint)BlockType.Data, array, 0);
			Convertor.UInt32ToArray(offset, array, 4);
			// Data is taken from the same offset in the image, so data must hold at least offset +
			// length bytes.
			Array.Copy(data, (long)offset, array, 12L, (long)length);
			// The checksum covers only the copied data, not the 12-byte header.
			uint checksum = (uint)this.crc.crctablefast(array, 12, length);
			if (last)
			{
				// The top bit of the CRC word flags the packet when last is set, so the CRC itself
				// keeps 31 bits.
				checksum |= 2147483648U;
			}
			Convertor.UInt32ToArray(checksum, array, 8);
			return array;
		}

		public object ParseResponse(DevDescr o, BlockType requested, byte[] reply)
		{
			// Any length other than 16 is read as version text, and a VerInt of zero means it was
			// not recognised, so it throws.
			if (reply.Length != 16)
			{
				string text = Encoding.ASCII.GetString(reply, 0, reply.Length);
				ResultVersion resultVersion = new ResultVersion();
				resultVersion.version = FlashVer.Find(text);
				if (resultVersion.version.VerInt != 0u)
				{
					return resultVersion;
				}
				throw new FlasherException("Не удалось распознать версию специализированного ПО \"" + text + "\"");
			}
			BlockType blockType = (BlockType)Convertor.ToUInt32(reply, 0);
			FlashStatus.FlashStatus flashStatus = (FlashStatus.FlashStatus)Convertor.ToUInt32(reply, 4);
			uint offset = Convertor.ToUInt32(reply, 8);
			// A reply for another block type is reported as Mismatch rather than thrown.
			if (blockType != requested)
			{
				return FlashStatus.FlashStatus.Mismatch;
			}
			if (flashStatus != FlashStatus.FlashStatus.Ok)
			{
				throw new FlasherException("dtype = " + blockType.ToString() + ", answer.dtype = " + flashStatus.ToString() + ", offset = " + offset.ToString() + ", data size = ");
			}
			switch (blockType)
			{
			case BlockType.Erase:
			case BlockType.Init:
				return null;
			case BlockType.Data:
				return new ResultWrite
				{
					next_offset = Convertor.ToUInt32(reply, 12)
				};
			// Status replies also land here and throw.
			default:
				throw new FlasherException("Неизвестный тип пакета");
			}
		}

		private CRCTool crc;
	}
}
