/*
 * Supplies default values for a PI-controller configuration screen: three preset variable tables,
 * a map from profile enum to PIControllerProfile built from those tables, two sets of UI string
 * keys, and several numeric settings. Every member is a static get-only property whose getter
 * builds its value on each call, so callers get independent collections they can change without
 * affecting anyone else's copy. DefaultPiControllerProfiles depends on the three preset getters
 * and calls each one once per access. Because these are properties rather than const fields, their
 * values are read at run time instead of being copied into calling assemblies at compile time.
 */
namespace PldConfigurator.Core.Constants
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using PldConfigurator.Shared.Enums;
    using PldConfigurator.Shared.Models;

    public static partial class PldConstants
    {
        /// <summary>
        /// Low preset: keys pair a DriverVariableType with an index, and this table sets Lambda 0
        /// to 0, PiController 11 to 10, PiController 12 to 50 and PiController 14 to 600. A
        /// duplicate key here would make the collection initializer's Add throw ArgumentException
        /// on every access.
        /// </summary>
        public static Dictionary<DriverVariableKey, DriverVariableData> DefaultPiControllerProfileLow
        {
            // NoInlining stops the JIT from inlining this getter into callers, so each access is a
            // real call that builds a new dictionary.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                new Dictionary<DriverVariableKey, DriverVariableData>
                    {
                        {
                            new DriverVariableKey(DriverVariableType.Lambda, 0),
                            new DriverVariableData(0)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 11),
                            new DriverVariableData(10)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 12),
                            new DriverVariableData(50)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 14),
                            new DriverVariableData(600)
                        }
                    };
        }


        /// <summary>
        /// Medium preset keeps Lambda 0 at 0 and PiController 14 at 600, like the other presets.
        /// Only indices 11 and 12 change, to 25 and 100, which sits between Low's 10 and 50 and
        /// Hard's 50 and 300.
        /// </summary>
        public static Dictionary<DriverVariableKey, DriverVariableData> DefaultPiControllerProfileMedium
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                new Dictionary<DriverVariableKey, DriverVariableData>
                    {
                        {
                            new DriverVariableKey(DriverVariableType.Lambda, 0),
                            new DriverVariableData(0)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 11),
                            new DriverVariableData(25)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 12),
                            new DriverVariableData(100)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 14),
                            new DriverVariableData(600)
                        }
                    };
        }

        /// <summary>
        /// Hard preset has the largest values at PiController 11 and 12 (50 and 300), so at index
        /// 12 it is six times the Low preset (300 / 50).
        /// </summary>
        public static Dictionary<DriverVariableKey, DriverVariableData> DefaultPiControllerProfileHard
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                new Dictionary<DriverVariableKey, DriverVariableData>
                    {
                        {
                            new DriverVariableKey(DriverVariableType.Lambda, 0),
                            new DriverVariableData(0)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 11),
                            new DriverVariableData(50)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 12),
                            new DriverVariableData(300)
                        },

                        {
                            new DriverVariableKey(DriverVariableType.PiController, 14),
                            new DriverVariableData(600)
                        }
                    };
        }

        /// <summary>
        /// Maps each PLDPIControllerProfiles member listed here to a profile: Manual uses the
        /// parameterless constructor, while Low, Medium and Hard wrap a freshly built preset table.
        /// One access therefore creates four dictionaries, this one plus one per preset.
        /// </summary>
        public static Dictionary<PLDPIControllerProfiles, PIControllerProfile> DefaultPiControllerProfiles
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                new Dictionary<PLDPIControllerProfiles, PIControllerProfile>
                    {
                        { PLDPIControllerProfiles.Manual, new PIControllerProfile() },
                        { PLDPIControllerProfiles.Low, new PIControllerProfile(DefaultPiControllerProfileLow) },

                        {
                            PLDPIControllerProfiles.Medium,
                            new PIControllerProfile(DefaultPiControllerProfileMedium)
                        },

                        { PLDPIControllerProfiles.Hard, new PIControllerProfile(DefaultPiControllerProfileHard) }
                    };
        }

        /// <summary>
        /// Holds sixteen resource key names for the displayed parameters. nameof turns each UiStr
        /// member into its bare identifier string, for example "pldConfig_control_targetLambda", so
        /// renaming a resource member breaks the build instead of leaving a stale string. The
        /// HashSet uses the default string comparer, so membership checks are case-sensitive and
        /// need the exact name.
        /// </summary>
        public static HashSet<string> DefaultPiControllerDisplayParameters
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                new HashSet<string>
                    {
                        nameof(PldConfigurator.UiStr.pldConfig_control_targetLambda),
                        nameof(PldConfigurator.UiStr.pldConfig_control_proportional),
                        nameof(PldConfigurator.UiStr.pldConfig_control_integral),
                        nameof(PldConfigurator.UiStr.pldConfig_control_dutyCyclePressure),
                        nameof(PldConfigurator.UiStr.pldConfig_control_dutyCycleBase),
                        nameof(PldConfigurator.UiStr.pldConfig_control_dutyCycleCoefficient),
                        nameof(PldConfigurator.UiStr.pldConfig_control_outputValue),
                        nameof(PldConfigurator.UiStr.pldConfig_control_targetPressure),
                        nameof(PldConfigurator.UiStr.pldConfig_control_currentPressure),
                        nameof(PldConfigurator.UiStr.pldConfig_control_differentialPressure),
                        nameof(PldConfigurator.UiStr.pldConfig_control_currentSensorValue),
                        nameof(PldConfigurator.UiStr.pldConfig_control_pMin),
                        nameof(PldConfigurator.UiStr.pldConfig_control_pMax),
                        nameof(PldConfigurator.UiStr.pldConfig_control_pumpDependency),
                        nameof(PldConfigurator.UiStr.pldConfig_control_inletDependency),
                        nameof(PldConfigurator.UiStr.pldConfig_control_tpsDependency)
                    };
        }

        /// <summary>
        /// Holds five status key names built the same way as the display set; no entry appears in
        /// both sets, though nothing in the code enforces that.
        /// </summary>
        public static HashSet<string> DefaultPiControllerDisplayStatusParameters
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                new HashSet<string>
                    {
                        nameof(PldConfigurator.UiStr.pldConfig_control_pressure),
                        nameof(PldConfigurator.UiStr.pldConfig_control_lambda),
                        nameof(PldConfigurator.UiStr.pldConfig_control_stop),
                        nameof(PldConfigurator.UiStr.pldConfig_control_lambdaBusy),
                        nameof(PldConfigurator.UiStr.pldConfig_control_emergencyStop)
                    };
        }


        /// <summary>
        ///     Приращение при нажатии X-type параметра на экране настроек
        /// </summary>
        public static double IncrementXtypeVariable
        {
            // This step is 1000 times the V-type step of 1e-3, so five presses change a value by
            // 5.0 here but by only 0.005 for a V-type variable.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 1.0;
        }

        /// <summary>
        ///     Приращение при нажатии V-type параметра на экране настроек
        /// </summary>
        public static double IncrementVtypeVariable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 1e-3;
        }

        public static int UartDiscoveringCycleInterval
        {
            // Returned as a plain int with no unit attached in this code, so callers decide how to
            // interpret 5000.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 5000;
        }

        /// <summary>
        ///     Размер очереди для графиков
        /// </summary>
        public static int GraphDataQSize
        {
            // Q size of the stream samples: the processor divides each raw sample by 2^24.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 24;
        }

        /// <summary>
        ///     Размер очереди для DataPosition параметров от устройства
        ///     <see cref="PldConfigurator.Shared.Models.Position.DataPositionTXV" />
        /// </summary>
        public static int DataPositionTXVqSize
        {
            // Q size of the position X, T and V stream samples, which differ from the other
            // channels' GraphDataQSize.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 14;
        }
    }
}
