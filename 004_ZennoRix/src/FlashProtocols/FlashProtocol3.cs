/*
 * Builds framed commands and data payloads for flashing a device, and parses the device's replies.
 * Each frame starts with the device serial and type and ends with a two-byte CRC from the CRCTool
 * set up in the constructor. Callers send a frame from a Build method and pass the reply to
 * ParseResponse with the block type they asked for.
 */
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
		private CRCTool crc;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public FlashProtocol3()
		{
			// The same CRCTool instance is reused for every frame this object builds, so InitCrc
			// must run before any ComputeCrc call.
			crc = new CRCTool();
			InitCrc(crc, CRCTool.CRCCode.CRC11);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private byte[] BuildCommandFrame(BlockType type, DevDescr devd)
		{
			// Command frames are a fixed 10 bytes: an 8-byte header followed by the CRC. The
			// length field holds 8, which counts the header only.
			byte[] array = new byte[10];
			WriteUInt32(GetSerial(devd), array, 0);
			// This write replaces the fourth byte placed by the serial write, so only three serial
			// bytes go on the wire. ParseResponse also compares serials masked to 24 bits.
			array[3] = (byte)GetDeviceType(devd);
			WriteUInt16(8, array, 4);
			array[6] = (byte)type;
			// The CRC covers bytes 0 to 7 and is stored low byte first at index 8, then the high
			// byte at index 9.
			ulong checksum = ComputeCrc(crc, array, 8);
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
			// The length counts the 12-byte header plus the payload, without the CRC. For DataLen
			// 256, length is 268, the array is 270 bytes, and the CRC sits at 268 and 269.
			ushort length = (ushort)(DataLen + 12);
			byte[] array = new byte[length + 2];
			WriteUInt32(GetSerial(devd), array, 0);
			array[3] = (byte)GetDeviceType(devd);
			WriteUInt16(length, array, 4);
			array[6] = (byte)BlockType.Data;
			WriteUInt32(FlashAddr, array, 8);
			// This clears the fourth byte of the address written above, then reuses it as a flags
			// byte. Bit 0 marks the end of a block.
			array[11] = 0;
			if (EndOfBlock)
			{
				array[11] |= 1;
			}
			// FlashAddr also serves as the read offset into data, so data is indexed like the
			// flash image itself.
			CopyArray(data, FlashAddr, array, 12L, DataLen);
			ulong checksum = ComputeCrc(crc, array, length);
			array[length] = (byte)checksum;
			array[length + 1] = (byte)(checksum >> 8);
			return array;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public object ParseResponse(DevDescr devd, BlockType requested, byte[] data)
		{
			// A reply needs at least 8 bytes for the header fields read below. The Data and Read
			// cases also read 4 more bytes at offset 8.
			if (data.Length < 8)
			{
				throw new FlasherException((string)GetString(2194));
			}
			uint serial = ReadUInt32(data, 0) & 0xFFFFFF;
			DevTypes devTypes = (DevTypes)data[3];
			BlockType block = (BlockType)data[5];
			FlashPhase fromFirmwareState = (FlashPhase)data[6];
			uint code = data[7];
			// A mismatch in serial, device type or block is returned as a status value, not
			// thrown. The caller can then tell a stray reply apart from a failure.
			if (serial != (GetSerial(devd) & 0xFFFFFF) || devTypes != GetDeviceType(devd))
			{
				return FlashStatus.FlashStatus.WrongDevice;
			}
			if (requested != block)
			{
				return FlashStatus.FlashStatus.WrongBlock;
			}
			// Any phase other than Ok is an error. Fault gets its own exception type, and every
			// other phase throws a message built from the block, phase and code.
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
		internal static void InitCrc(CRCTool crc, CRCTool.CRCCode code)
		{
			crc.Init(code);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint GetSerial(DevDescr device)
		{
			return device.Serial;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteUInt32(uint value, byte[] array, int index)
		{
			Convertor.UInt32ToArray(value, array, index);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DevTypes GetDeviceType(DevDescr device)
		{
			return device.Type;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteUInt16(ushort value, byte[] array, int index)
		{
			Convertor.UInt16ToArray(value, array, index);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static ulong ComputeCrc(CRCTool crc, byte[] array, int length)
		{
			return crc.crctablefast(array, length);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CopyArray(Array source, long sourceIndex, Array destination, long destinationIndex, long length)
		{
			Array.Copy(source, sourceIndex, destination, destinationIndex, length);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetString(int i)
		{
			return ResourceStrings.Bmv0TAw8Sy(i);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint ReadUInt32(byte[] array, int index)
		{
			return Convertor.ToUInt32(array, index);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(string[] parts)
		{
			return string.Concat(parts);
		}
	}
}
