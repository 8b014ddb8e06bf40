using System;
using System.Runtime.CompilerServices;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Flashers.Faults;
using ZennoRix.Tools;
namespace FlashProtocols
{
	internal partial class FlashProtocol3 : DeviceLink
	{
		/// <summary>
		/// CRC engine shared by every frame; the constructor sets it to CRC11 before any frame is
		/// built.
		/// </summary>
		private object crc;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FlashProtocol3()
		{
			crc = new CRCTool();
			InitCrc(crc, CRCTool.CRCCode.CRC11);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] BuildCommandFrame(BlockType type, DevDescr devd)
		{
			// Ten bytes: eight of header followed by a two-byte CRC. Byte 7 is left at zero.
			byte[] array = new byte[10];
			WriteUInt32(GetSerial(devd), array, 0);
			// Written after the serial, so this replaces the fourth byte of the serial. Replies
			// are matched on the serial's low 24 bits only.
			array[3] = (byte)GetDeviceType(devd);
			// The length field counts the bytes the CRC covers, not the CRC itself.
			WriteUInt16(8, array, 4);
			array[6] = (byte)type;
			ulong checksum = ComputeCrc(crc, array, 8);
			// The CRC is stored low byte first, right after the covered bytes.
			array[8] = (byte)checksum;
			array[9] = (byte)(checksum >> 8);
			return array;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] BuildStatusFrame(DevDescr devd)
		{
			return BuildCommandFrame(BlockType.Status, devd);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] BuildWriteFrame(DevDescr devd)
		{
			return BuildCommandFrame(BlockType.Write, devd);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] BuildReadFrame(DevDescr devd)
		{
			return BuildCommandFrame(BlockType.Read, devd);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] BuildPayloadFrame(DevDescr devd, byte[] data, uint FlashAddr, int DataLen, bool EndOfBlock)
		{
			// Header of 12 plus the data. Casting to ushort wraps once DataLen goes above 65523.
			ushort length = (ushort)(DataLen + 12);
			byte[] array = new byte[length + 2];
			WriteUInt32(GetSerial(devd), array, 0);
			array[3] = (byte)GetDeviceType(devd);
			WriteUInt16(length, array, 4);
			array[6] = (byte)BlockType.Data;
			// This fills bytes 8 to 11, and byte 11 is then reused for flags, so only three
			// address bytes survive.
			WriteUInt32(FlashAddr, array, 8);
			array[11] = 0;
			if (EndOfBlock)
			{
				array[11] |= 1;
			}
			// The source index is FlashAddr, so data is the whole image indexed by flash address.
			// It must hold at least FlashAddr + DataLen bytes.
			CopyArray(data, FlashAddr, array, 12L, DataLen);
			ulong checksum = ComputeCrc(crc, array, length);
			array[length] = (byte)checksum;
			array[length + 1] = (byte)(checksum >> 8);
			return array;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public object ParseResponse(DevDescr devd, BlockType requested, byte[] data)
		{
			if (data.Length < 8)
			{
				throw new FlasherException((string)GetString(2194));
			}
			// Masked to 24 bits because byte 3 of every frame carries the device type.
			uint serial = ReadUInt32(data, 0) & 0xFFFFFF;
			DevTypes devTypes = (DevTypes)data[3];
			BlockType block = (BlockType)data[5];
			FlashPhase fromFirmwareState = (FlashPhase)data[6];
			uint code = data[7];
			if (serial != (GetSerial(devd) & 0xFFFFFF) || devTypes != GetDeviceType(devd))
			{
				return FlashStatus.FlashStatus.WrongDevice;
			}
			if (requested != block)
			{
				return FlashStatus.FlashStatus.WrongBlock;
			}
			if (fromFirmwareState != FlashPhase.Ok)
			{
				if (fromFirmwareState == FlashPhase.Fault)
				{
					throw new FlasherFaultException();
				}
				throw new FlasherException((string)ConcatStrings(new string[]
				{
					(string)GetString(1956),
					block.ToString(),
					(string)GetString(2008),
					fromFirmwareState.ToString(),
					(string)GetString(2016),
					code.ToString(),
					(string)GetString(1232)
				}));
			}
			switch (block)
			{
			case BlockType.Write:
			case BlockType.Status:
				return null;
			case BlockType.Data:
				return new ResultWrite
				{
					next_offset = ReadUInt32(data, 8)
				};
			case BlockType.Read:
				return new ResultVersion
				{
					version = new FlashVer(ReadUInt32(data, 8))
				};
			}
			throw new FlasherException((string)GetString(2022));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void InitCrc(object p1, CRCTool.CRCCode p2)
		{
			((CRCTool)p1).Init(p2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint GetSerial(object p1)
		{
			return ((DevDescr)p1).Serial;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteUInt32(uint p1, object p2, int p3)
		{
			Convertor.UInt32ToArray(p1, (byte[])p2, p3);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DevTypes GetDeviceType(object p1)
		{
			return ((DevDescr)p1).Type;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteUInt16(ushort p1, object p2, int p3)
		{
			Convertor.UInt16ToArray(p1, (byte[])p2, p3);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ulong ComputeCrc(object p1, object p2, int p3)
		{
			return ((CRCTool)p1).crctablefast((byte[])p2, p3);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CopyArray(object p1, long p2, object p3, long p4, long p5)
		{
			Array.Copy((Array)p1, p2, (Array)p3, p4, p5);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetString(int i)
		{
			return ResourceStrings.Bmv0TAw8Sy(i);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint ReadUInt32(object p1, int p2)
		{
			return Convertor.ToUInt32((byte[])p1, p2);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object p1)
		{
			return string.Concat((string[])p1);
		}
	}
}
