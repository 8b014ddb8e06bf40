using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyVersion("0.1.171.0")]
[assembly: AssemblyTitle("Shared")]
[assembly: AssemblyDescription("PldConfigurator")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Northwind Drives, Inc.")]
[assembly: AssemblyProduct("Device Configurator Software")]
[assembly: AssemblyCopyright("Northwind Drives, Inc.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: Guid("ea6fdad5-6557-4966-9fc7-58370134aae6")]
namespace PldConfigurator.Shared.Abstract
{
	/// <summary>
	///     Provides methods for object cloning
	/// </summary>
	public interface IDeepClonable<T>
	{
		T DeepClone();
	}
}
namespace PldConfigurator.Shared.Annotations
{
  using System;

  [Flags]
  public enum ImplicitUseTargetFlags
  {
    Default = Itself, // 0x00000001
    Itself = 1,
    Members = 2,
    WithMembers = Members | Itself, // 0x00000003
  }

  [Flags]
  public enum ImplicitUseKindFlags
  {
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature, // 0x00000007
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8,
  }

  [Flags]
  public enum CollectionAccessType
  {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    UpdatedContent = ModifyExistingContent | 4, // 0x00000006
  }

  public enum AssertionConditionType
  {
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3,
  }
}
namespace PldConfigurator.Shared.Enums
{
    using System;
    using System.Resources;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

	/// <summary>
	///     Identifiers of commands supported by the Pld device.
	/// </summary>
	public enum PLDCommands : byte
	{
		CMD_STREAM_DATA = 0x00,
		CMD_SET_VAR,                            // VarIntId + Val
		CMD_SET_VAR_INT,                        // VarIntId + ExVal
		CMD_GET_VAR,                            // VarIntId
		CMD_GET_VAR_INT,                        // VarIntId
		CMD_GET_VAR_INT_NAME,                   // VarIntId
		CMD_GET_ALL_VAR_INT_NAMES,          // empty
		CMD_GET_ALL_VAR_NAMES,              // empty
		CMD_GET_ALL_MOTOR_PROFILE_NAMES,    // empty
		CMD_GET_ALL_VAR_INT_VALUES,         // empty
		CMD_GET_ALL_VAR_VALUES,             // empty
		CMD_RESTORE_MOTOR_PROFILE,          // ProfileID
		CMD_SAVE_MOTOR_PROFILE,             // ProfileID + Val[VarCount]
		CMD_LOAD_MOTOR_PROFILE,             // ProfileID + Val[VarCount]
		CMD_GET_VERSION,                        // empty
		CMD_GET_SERIAL,                         // empty
		CMD_BOOTLOADER                          // empty
	}

	/// <summary>
	///     List of the Pld device data types.
	/// </summary>
	[Flags]
	public enum PLDGraphDataType : ushort
	{
		PI_I_Ref	= 0x0001,
		PI_I_Fbk	= 0x0002,
		PI_I_Out	= 0x0004,
		PI_POS_Ref	= 0x0008,
		PI_POS_Fbk	= 0x0010,
		PI_POS_Out	= 0x0020,
		PI_M_Ref	= 0x0040,
		PI_M_Fbk	= 0x0080,
		PI_M_Out	= 0x0100,
		PI_SPEED_Ref	= 0x0200,
		PI_SPEED_Fbk	= 0x0400,
		PI_SPEED_Out	= 0x0800,
		DATA_POSITION_T = 0x1000,
		DATA_POSITION_X = 0x2000,
		DATA_POSITION_V = 0x4000,
		PI_ALL_AXES		= 0x0FFF,
    }
	/// <summary>
	///     List of errors returned by the Pld device.
	/// </summary>
	public enum PLDErrorCodes : byte
	{
		NoError		    = 0,
		UnderVoltage	= 10,
		OverVoltageSW, OverVoltageHW,	// Voltage errors

		OverCurrentSW = 20, OverCurrentHW,	// Current Limit errors

		OverTemp1 = 30, OverTemp2,			// Temperature errors

		OverRPM = 40, OverFreq, OverSpeed,	// Speed errors

		OverPosition = 50,					// Position error

		WiresBroken = 60, IdentError,		// Motor errors

		Service90 = 90,
		Service91, Service92,
		UnknownError
	}

	/// <summary>
	///     Device connection states.
	/// </summary>
	public enum DeviceConnectionState : byte
	{
		Unknown	= 0x00,
		Disconnected, Connecting, Connected, Disconnecting
	}

	public enum UiActionRequestType : byte
	{
		DoNothing		=	0x00,
		ConnectToDevice,
		DisconnectFromDevice,
		ReprogramDevice
	}
	/// <summary>
	///     Possible data transfer formats.
	/// </summary>
	public enum DeviceDataFormat : byte
	{
		Unknown = 0x00,
		Text, Binary,
	}
	public enum PLDPIControllerProfiles : byte
	{
		None = 0x00,
		Low, Medium, Hard
	}

	[Flags]
	public enum UpdatedData : byte
	{
		None			= 0x00,
		VariableNames	= 0x01,
		MotorProfileNames = 0x02,
		VariableValues	= 0x04,
		GraphData		= 0x08
	}
	public enum DriverVariableType : byte
	{
		Unknown	=	0x00,
		x	= 0x01,
		v	= 0x02,
		r	= 0x03,
	}
}
