using CommonServiceLocator;

namespace PldConfigurator.Core.Config
{
    /// <summary>The driver configuration the view models read.</summary>
    public sealed class DriverConfig
    {
        /// <summary>The PldControls registered with the service locator, which PldDriver writes.</summary>
        public PldControls GetPldControls() => ServiceLocator.Current.GetInstance<PldControls>();
    }

    /// <summary>Whether the parameter list starts with the user-friendly names (false: the device's names).</summary>
    public static class ControlNamesProvider
    {
        public static bool ShowUserFriendlyNames { get; set; }
    }

    public sealed class AppSettings
    {
        public PersistedSettings PersistedModel { get; } = new PersistedSettings();
    }

    public sealed class PersistedSettings
    {
        /// <summary>Graph refresh period in milliseconds.</summary>
        public double GraphUpdateTimerInterval { get; set; } = 100;
    }
}

namespace PldConfigurator
{
    /// <summary>Names of the PI controller texts; PldConstants takes them through nameof only.</summary>
    public static class UiStr
    {
        public static readonly string pldConfig_control_targetLambda, pldConfig_control_proportional,
            pldConfig_control_integral, pldConfig_control_dutyCyclePressure, pldConfig_control_dutyCycleBase,
            pldConfig_control_dutyCycleCoefficient, pldConfig_control_outputValue, pldConfig_control_targetPressure,
            pldConfig_control_currentPressure, pldConfig_control_differentialPressure,
            pldConfig_control_currentSensorValue, pldConfig_control_pMin, pldConfig_control_pMax,
            pldConfig_control_pumpDependency, pldConfig_control_inletDependency, pldConfig_control_tpsDependency,
            pldConfig_control_pressure, pldConfig_control_lambda, pldConfig_control_stop,
            pldConfig_control_lambdaBusy, pldConfig_control_emergencyStop;
    }
}
