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

  /// <summary>
  /// Marks a method that raises PropertyChanged for the property named by its argument.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute { }
}
namespace PldConfigurator.Shared.Enums
{
    using System;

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
		CMD_BOOTLOADER,                         // empty

		// Names the view models use for the commands above: a memory bank is a motor profile slot,
		// and the impulse is a plain variable write (set, then restore the old value).
		CMD_SAVE_MOTOR_PROFILE_TO_MEMORY_BANK = CMD_SAVE_MOTOR_PROFILE,
		CMD_LOAD_MOTOR_PROFILE_FROM_MEMORY_BANK = CMD_LOAD_MOTOR_PROFILE,
		CMD_IMPULSE = CMD_SET_VAR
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

		// Stream-data names the parser decodes: one per PI bit of the same 16-bit mask
		// (T = reference, plain = feedback, *_VQ = output).
		DATA_CURRENT_T = PI_I_Ref, DATA_CURRENT = PI_I_Fbk, DATA_POSITION_X_VQ = PI_I_Out,
		DATA_POSITION_C = PI_POS_Ref, DATA_DISTANCE = PI_POS_Fbk, DATA_POSITION_T_VQ = PI_POS_Out,
		DATA_TORQUE_T = PI_M_Ref, DATA_TORQUE = PI_M_Fbk, DATA_POSITION_T_X_VQ = PI_M_Out,
		DATA_VELOCITY_T = PI_SPEED_Ref, DATA_VELOCITY = PI_SPEED_Fbk, DATA_POSITION_X_V_VQ = PI_SPEED_Out,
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
		UnknownError,

		FatalError = 100, UIClbrError, IClbrError, VelClbrError, AdcError, UcLenError, LimitsError,
		WrongMotorCommutation, ConfigMismatchError, OverloadError, IntegralChanged, BootUpdateReq,
		PowerError, VoltageLowError, TemperatureHigh, ErrorSetupChanged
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
		ReprogramDevice,

		Connect = ConnectToDevice,
		Disconnect = DisconnectFromDevice,
		FlashDevice = ReprogramDevice
	}
	/// <summary>
	///     Possible data transfer formats.
	/// </summary>
	public enum DeviceDataFormat : byte
	{
		Unknown = 0x00,
		Text, Binary,
		Hex0X = Binary,     // raw binary frames handed on by the port interface
	}
	public enum PLDPIControllerProfiles : byte
	{
		None = 0x00,
		Low, Medium, Hard,
		Manual = None,          // the profile without a preset
		NONE_CUSTOM_SET = 0xFF
	}

	[Flags]
	public enum UpdatedData : byte
	{
		None			= 0x00,
		VariableNames	= 0x01,
		MotorProfileNames = 0x02,
		VariableValues	= 0x04,
		GraphData		= 0x08,
		// Names the protocol parser sets for the same updates
		DriverVariables	= VariableValues,
		DriverVariableNames = VariableNames
	}
	public enum DriverVariableType : byte
	{
		Unknown	=	0x00,
		x	= 0x01,
		v	= 0x02,
		r	= 0x03,
		// Names the protocol parser uses; x/v/r stay as the text protocol prints them
		CurrentInteger	= x,
		CurrentVariable	= v,
		MotorProfile	= r,
		Lambda			= 0x04,
		PiController	= 0x05,
	}
}
