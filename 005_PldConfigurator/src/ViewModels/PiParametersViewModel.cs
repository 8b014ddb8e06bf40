/*
 * Keeps a view model of the PI driver's low-level variables in step with the device and turns
 * button presses into driver commands. Changed keys arrive through OnControlsUpdatedEvent, which
 * copies fresh values from PldControls into pidriverVariables. It also learns the seven static
 * control keys by variable name and derives the error, enable and graph states from them. Commands
 * run off the UI thread and are sent as ControlAction objects through ControlActionDone, and the
 * UI enable states depend on which keys are known and on DriverInError. ClearStates and
 * PldControlsOnUpdatedEvent return everything to the empty, pre-connection state.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Input;
using System.Windows;
using System.Windows.Data;

using PldConfigurator.Core;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Core.Constants;
using PldConfigurator.Localization;
using PldConfigurator.Shared.Constants;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Extensions;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Models;
using PldConfigurator.Shared.Logging;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;

namespace PldConfigurator.ViewModels
{
    /// <summary>
    /// Publishes ControlAction requests and receives the set of changed variable keys from the
    /// controls layer.
    /// </summary>
    public class PiParametersViewModel : ViewModelBase, IControlActionEventPublisher, IControlUpdatedEventSubscriber
    {
        #region Private fields

        PldControls pldControls;
        PiGraphDataViewModel piGraphData;

        ResourceDictionary localizationDict;

		Dictionary<PLDErrorCodes, string> driverErrorCodes;
        /// <summary>
        /// One dictionary feeds two filtered views (parameters and status flags).
        /// PldControlsOnUpdatedEvent replaces it, so code must not hold the old instance.
        /// </summary>
        ObservableDictionary<DriverVariableKey, DriverVariableData> pidriverVariables;
        ObservableDictionary<PLDPIControllerProfiles, PIControllerProfile> piControllerProfiles;

        /// <summary>
        /// Names (OriginalName values) that decide which variables appear in the parameters view
        /// and the status view.
        /// </summary>
        HashSet<string> pidriverAgrDisplayParams;
        HashSet<string> pidriverStatDisplayParams;
        ICollectionView PIParametersViewSource;
        ICollectionView PIDriverStatusFlagsViewSource;
        ICollectionView PIControllerProfilesViewSource;

        PLDGraphDataType graphData;
        bool driverInError;
        string errDescrString;
        bool btnEnableDriverIsChecked;
        bool btnGraphDataEnableIsChecked;
        bool btnSetImpulseIsChecked;
        /// <summary>
        /// Value of the impulse input captured before an impulse is sent, so impulseTimer_Elapsed
        /// can write it back.
        /// </summary>
        double pidriverImpulseOldValue;
        double pidriverImpulseNewValue;
        /// <summary>
        /// Impulse length used as the timer interval in milliseconds. The impulse button stays
        /// disabled unless it is above zero.
        /// </summary>
        double pidriverImpulseDuration;
        Timer impulseTimer;

        /// <summary>
        /// These keys are static, so every instance shares them. They stay null until a matching
        /// variable name is seen in OnControlsUpdatedEvent, and Reset clears them again.
        /// </summary>
        static DriverVariableKey pidriverVar_Enable = null;
        static DriverVariableKey pidriverVar_Error = null;
        static DriverVariableKey pidriverVar_GraphEnable = null;
        static DriverVariableKey pidriverVar_MoveStart = null;
        static DriverVariableKey pidriverVar_GraphData = null;
        static DriverVariableKey pidriverVar_ResetError = null;
        static DriverVariableKey pidriverVar_ImpulseIn = null;

        ICommand enableDriverCommand;
        ICommand moveStartCommand;
        ICommand resetErrorCommand;
        ICommand graphDataEnableCommand;
        ICommand graphDataTypeChangedCommand;
        ICommand enableGraphsForEntireContourCommand;
        ICommand setImpulseCommand;

        #endregion //Private fields

        #region Events and thier handlers

        public event EventHandler<TEventArgs<ControlAction>> ControlActionDone;
        protected void RaiseControlActionDone(ControlAction action)
        {
            // Listeners may be called on whatever thread raised the action; most callers here are
            // background tasks.
            if (ControlActionDone != null)
            {
                ControlActionDone(this, new TEventArgs<ControlAction>(action));
            }
        }

        /// <summary>
        /// Handed to the controls layer as the subscriber callback; it is set to
        /// OnControlsUpdatedEvent during initialization.
        /// </summary>
        public EventHandler<TEventArgs<HashSet<DriverVariableKey>>> ControlsUpdatedEventHandler { get; private set; }

        /// <summary>
        /// Merges a batch of changed keys into pidriverVariables, learns the static control keys by
        /// name, and then refreshes the states derived from those keys. A null event or key set
        /// does nothing.
        /// </summary>
        private void OnControlsUpdatedEvent(object d, TEventArgs<HashSet<DriverVariableKey>> e)
        {
            if (e == null || e.Data == null)
            {
                return;
            }
            foreach (var key in e.Data)
            {
                var actualData = pldControls.GetVariableData(key);
                if (pidriverVariables.ContainsKey(key))
                {
                    // A known entry is updated field by field, so the same object stays bound in
                    // the views. Replacing it would rebuild the row.
                    if (!pidriverVariables[key].Equals(actualData))
                    {
                        pidriverVariables[key].Value = actualData.Value;
                        pidriverVariables[key].StrValue = actualData.StrValue;
                        pidriverVariables[key].QSize = actualData.QSize;
                        pidriverVariables[key].IsReadonly = actualData.IsReadonly;
                        // Limits count as changed only past the shared tolerance, so float noise
                        // does not rebuild the description each update.
                        if (Math.Abs(pidriverVariables[key].MaxValue - actualData.MaxValue) > SharedConstants.DoubleValueDifference
                            || Math.Abs(pidriverVariables[key].MinValue - actualData.MinValue) > SharedConstants.DoubleValueDifference)
                        {
                            pidriverVariables[key].MaxValue = actualData.MaxValue;
                            pidriverVariables[key].MinValue = actualData.MinValue;
                            var tmplStr = localizationDict[string.Format("{0}_VALUE", pidriverVariables[key].OriginalName)] as string;
                            if (!string.IsNullOrEmpty(tmplStr))
                            {
                                // Fills the "{name}_VALUE" template with the new min and max. Type
                                // v uses SharedConstants.RoundToNumber decimals; other types use
                                // "F0", which turns 12.7 into "13".
                                pidriverVariables[key].UserFriendlyDescr = string.Format(tmplStr,
                                                            actualData.MinValue.ToString("F" + (key.Type == DriverVariableType.v ? SharedConstants.RoundToNumber : 0)),
                                                            actualData.MaxValue.ToString("F" + (key.Type == DriverVariableType.v ? SharedConstants.RoundToNumber : 0)));
                            }
                        }
                    }
                }
                else
                {
                    // A new key gets its display name from the "{name}_VALUE_NAME" entry. A null
                    // or empty template leaves the name as it came.
                    var tmplStr = localizationDict[string.Format("{0}_VALUE_NAME", actualData.OriginalName)] as string;
                    if (!string.IsNullOrEmpty(tmplStr))
                    {
                        actualData.UserFriendlyName = tmplStr;
                    }
                    // The dictionary is bound to views, so the insert runs on the dispatcher
                    // thread. The code below reads actualData directly and does not wait for it.
                    UtilityMethods.RunInDispatcherThread(()=>{ pidriverVariables[key] = actualData; }, null);
                }
                // Each static key is taken only the first time its name appears. Raising the
                // matching enabled property lets bound buttons re-check whether they can act now.
                if (pidriverVar_Enable == null && actualData.OriginalName.Equals("VAR_DRV_INT_ENABLE"))
                {
                    pidriverVar_Enable = key;
                }
                else if (pidriverVar_Error == null && actualData.OriginalName.Equals("VAR_DRV_INT_ERROR_CODE"))
                {
                    pidriverVar_Error = key;
                }
                else if (pidriverVar_GraphEnable == null && actualData.OriginalName.Equals("VAR_DRV_INT_GRAPH_ENABLE"))
                {
                    pidriverVar_GraphEnable = key;
                    RaisePropertyChanged("BtnGraphDataEnableIsEnabled");
                }
                else if (pidriverVar_MoveStart == null && actualData.OriginalName.Equals("VAR_DRV_INT_MOVE_START"))
                {
                    pidriverVar_MoveStart = key;
                    RaisePropertyChanged("BtnMoveStartIsEnabled");
                }
                else if (pidriverVar_GraphData == null && actualData.OriginalName.Equals("VAR_DRV_INT_GRAPH_DATA"))
                {
                    pidriverVar_GraphData = key;
                    RaisePropertyChanged("BtnGraphDataEnableIsEnabled");
                }
                else if (pidriverVar_ResetError == null && actualData.OriginalName.Equals("VAR_DRV_INT_RESET_ERROR"))
                {
                    pidriverVar_ResetError = key;
                    RaisePropertyChanged("BtnResetErrorIsEnabled");
                }
                else if (pidriverVar_ImpulseIn == null && actualData.OriginalName.Equals("VAR_DRV_INT_IMPULSE_IN"))
                {
                    pidriverVar_ImpulseIn = key;
                    RaisePropertyChanged("BtnSetImpulseIsEnabled");
                }
                {
                    if (key.Equals(pidriverVar_Enable))
                    {
                        BtnEnableDriverIsChecked = actualData.Value > 0;
                    }
                    else if (key.Equals(pidriverVar_Error))
                    {
                        // The double value is truncated to a byte before it becomes an error code.
                        // A code with no entry in driverErrorCodes is shown as UnknownError.
                        var pldError = (PLDErrorCodes)(byte)actualData.Value;
                        if (!driverErrorCodes.ContainsKey(pldError))
                        {
                            pldError = PLDErrorCodes.UnknownError;
                        }
                        ErrDescrString = driverErrorCodes[pldError];
                        // Uses the code after that substitution, so any non-zero mapped code marks
                        // the driver as in error.
                        DriverInError = (byte)pldError != 0;
                    }
                    else if (key.Equals(pidriverVar_GraphEnable))
                    {
                        BtnGraphDataEnableIsChecked = actualData.Value > 0;
                    }
                    else if (key.Equals(pidriverVar_GraphData))
                    {
                        // Stores the device's graph-data bit mask, so the graph-type toggles
                        // reflect what the device actually holds.
                        GraphData = (PLDGraphDataType)(ushort)actualData.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Error code to localized text, built once by InitErrorCodes.
        /// </summary>
        public Dictionary<PLDErrorCodes, string> DriverErrorCodes { get { return driverErrorCodes; } }

        #region Data sources

        public ICollectionView PIParametersView
        {
            get
            {
                return PIParametersViewSource;
            }
            // Setting null first and then a new view (see PldControlsOnUpdatedEvent) raises two
            // notifications, so bindings let go of the old view.
            private set
            {
                if (PIParametersViewSource != value)
                {
                    PIParametersViewSource = value;
                    RaisePropertyChanged(() => PIParametersView);
                }
            }
        }

        public ICollectionView PIDriverStatusFlagsView
        {
            get
            {
                return PIDriverStatusFlagsViewSource;
            }
            private set
            {
                if (PIDriverStatusFlagsViewSource != value)
                {
                    PIDriverStatusFlagsViewSource = value;
                    RaisePropertyChanged(() => PIDriverStatusFlagsView);
                }
            }
        }

        public ICollectionView PIControllerProfilesView
        {
            get
            {
                return PIControllerProfilesViewSource;
            }
        }

        public PLDGraphDataType GraphData
        {
            get { return graphData; }
            set
            {
                if (graphData == value) return;

                graphData = value;
                RaisePropertyChanged(() => GraphData);
            }
        }

        /// <summary>
        /// Switching the error state also re-evaluates every button enable state, since each
        /// depends on it.
        /// </summary>
        public bool DriverInError
        {
            get { return driverInError; }
            set
            {
                if (driverInError == value) return;

                driverInError = value;
                RaisePropertyChanged(() => DriverInError);
                RaisePropertyChanged(() => BtnMoveStartIsEnabled);
                RaisePropertyChanged(() => BtnResetErrorIsEnabled);
                RaisePropertyChanged(() => BtnGraphDataEnableIsEnabled);
                RaisePropertyChanged(() => BtnSetImpulseIsEnabled);
                // On entering error, graph output is switched off after one second on a background
                // task. The state is not checked again before the command is sent.
                if (value)
                {
                    UtilityMethods.StartNewTask(() =>
                    {
                        System.Threading.Thread.Sleep(1000);
                        RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR,
                            pidriverVar_GraphEnable, new DriverVariableData(0)));
                    }, null);
                }
            }
        }

        public string ErrDescrString
        {
            get { return errDescrString; }
            set
            {
                // errDescrString starts as string.Empty, so Equals here never runs on null. Null
                // values are ignored.
                if (value == null || errDescrString.Equals(value)) return;

                errDescrString = value;
                RaisePropertyChanged(() => ErrDescrString);
            }
        }

        #endregion Data sources

        #region Button states & commands

        public bool BtnEnableDriverIsChecked
        {
            get { return btnEnableDriverIsChecked; }
            set
            {
                if (btnEnableDriverIsChecked == value) return;

                btnEnableDriverIsChecked = value;
                RaisePropertyChanged(() => BtnEnableDriverIsChecked);
            }
        }

        /// <summary>
        /// Each enable state needs its static key to be known. Move, graph and impulse also need no
        /// error, while reset needs an error.
        /// </summary>
        public bool BtnMoveStartIsEnabled
        {
            get { return pidriverVar_MoveStart != null && !DriverInError; }
        }

        public bool BtnResetErrorIsEnabled
        {
            get { return pidriverVar_ResetError != null && DriverInError; }
        }

        public bool BtnGraphDataEnableIsEnabled
        {
            get { return pidriverVar_GraphEnable != null && !DriverInError; }
        }

        public bool BtnGraphDataEnableIsChecked
        {
            get { return btnGraphDataEnableIsChecked; }
            set
            {
                if (btnGraphDataEnableIsChecked == value) return;

                btnGraphDataEnableIsChecked = value;
                RaisePropertyChanged(() => BtnGraphDataEnableIsChecked);
                // Showing or hiding the PI graphs follows this flag, whether it came from the
                // device or from ClearStates.
                piGraphData.SetPIGraphsVisibility(value);
            }
        }

        public bool BtnSetImpulseIsEnabled
        {
            get { return pidriverVar_ImpulseIn != null && !DriverInError && pidriverImpulseDuration > 0; }
        }

        public bool BtnSetImpulseIsChecked
        {
            get { return btnSetImpulseIsChecked; }
            set
            {
                if (btnSetImpulseIsChecked == value) return;

                btnSetImpulseIsChecked = value;
                RaisePropertyChanged("BtnSetImpulseIsChecked");
            }
        }

        /// <summary>
        /// Changes within SharedConstants.DoubleValueDifference are ignored and raise no
        /// notification.
        /// </summary>
        public double ImpulseNewValue
        {
            get { return pidriverImpulseNewValue; }
            set
            {
                if (Math.Abs(pidriverImpulseNewValue - value) < SharedConstants.DoubleValueDifference) return;

                pidriverImpulseNewValue = value;
                RaisePropertyChanged("ImpulseNewValue");
            }
        }

        public double ImpulseDuration
        {
            get { return pidriverImpulseDuration; }
            set
            {
                if (Math.Abs(pidriverImpulseDuration - value) < SharedConstants.DoubleValueDifference) return;

                pidriverImpulseDuration = value;
                RaisePropertyChanged("ImpulseDuration");
                // The impulse button depends on a positive duration, so its enabled state is
                // re-raised here.
                RaisePropertyChanged("BtnSetImpulseIsEnabled");
            }
        }

        public ICommand EnableDriverCommand
        {
            // The toggle is sent in the background. Re-raising the checked state makes a bound
            // toggle read back the stored value, which changes only when the device reports it.
            get { return enableDriverCommand ?? (enableDriverCommand = new RelayCommand(() =>
                {
                    UtilityMethods.StartNewTask(evokeEnableDriver, null);
                    RaisePropertyChanged(() => BtnEnableDriverIsChecked);
                })); }
        }

        public ICommand MoveStartCommand
        {
            get { return moveStartCommand ?? (moveStartCommand = new RelayCommand(
                () => { UtilityMethods.StartNewTask(evokeMoveStart, null); }
                )); }
        }

        public ICommand ResetErrorCommand
        {
            get { return resetErrorCommand ?? (resetErrorCommand = new RelayCommand(
                () => { UtilityMethods.StartNewTask(evokeResetError, null); }
                )); }
        }

        public ICommand GraphDataEnableCommand
        {
            get { return graphDataEnableCommand ?? (graphDataEnableCommand = new RelayCommand(() =>
                {
                    UtilityMethods.StartNewTask(evokeGraphDataEnable, null);
                    RaisePropertyChanged(() => BtnGraphDataEnableIsChecked);
                })); }
        }

        public ICommand GraphDataTypeChangedCommand
        {
            get
            {
                // XOR flips the bits of d, and DATA_POSITION_X is then forced back on. With
                // GraphData = DATA_POSITION_X and d = DATA_POSITION_X, XOR clears it and the OR
                // restores it, so that series can never be turned off.
                return graphDataTypeChangedCommand ?? (graphDataTypeChangedCommand = new RelayCommand<PLDGraphDataType>(
                    (d)=>
                    {
                        GraphData ^= d;
                        GraphData |= PLDGraphDataType.DATA_POSITION_X;
                        PldExceptionHandler.LogMessage(string.Format("GraphData = {0}", graphData), PldExceptionHandler.Level.Debug, "");
                        // The new mask goes to the device as a short. Graphs are then cycled off
                        // and on so the device starts streaming the new set.
                        UtilityMethods.StartNewTask(() =>
                        {
                            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_GraphData,
                                new DriverVariableData((short)graphData)));
                            RestartGraphData();
                        }, null);
                    }
                ));
            }
        }

        public ICommand EnableGraphsForEntireContourCommand
        {
            get
            {
                return enableGraphsForEntireContourCommand ?? (enableGraphsForEntireContourCommand = new RelayCommand<PLDGraphDataType>(
                    (d) =>
                    {
                        // HasFlag is true only when every bit of d is set. A partly set group is
                        // therefore completed, not flipped, and only a fully set group is cleared,
                        // unlike the XOR in GraphDataTypeChangedCommand.
                        if (!graphData.HasFlag(d))
                        {
                            GraphData |= d;
                        }
                        else
                        {
                            GraphData &= ~d;
                        }
                        GraphData |= PLDGraphDataType.DATA_POSITION_X;
                        PldExceptionHandler.LogMessage(string.Format("GraphData = {0}", graphData), PldExceptionHandler.Level.Debug, "");
                        UtilityMethods.StartNewTask(() =>
                        {
                            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_GraphData,
                                new DriverVariableData((short)graphData)));
                            RestartGraphData();
                        }, null);
                    }
                ));
            }
        }

        public ICommand SetImpulseCommand
        {
            // The impulse runs directly on the calling (UI) thread; the restore happens later in
            // impulseTimer_Elapsed.
            get { return setImpulseCommand ?? (setImpulseCommand = new RelayCommand(evokeImpulse)); }
        }

        #endregion Button commands

        #endregion /Events and thier handlers

        #region Constructor

        public PiParametersViewModel()
        {
            InitializeViewModel();
        }

        /// <summary>
        /// Resolves shared services from SimpleIoc, so PldControls, PiGraphDataViewModel and
        /// LocalizationManager must be registered before this view model is built.
        /// </summary>
        void InitializeViewModel()
        {
            pldControls = SimpleIoc.Default.GetInstance<PldControls>();
			piGraphData = SimpleIoc.Default.GetInstance<PiGraphDataViewModel>();
            localizationDict = SimpleIoc.Default.GetInstance<LocalizationManager>().CurrentDictionary;

            // Wired before any data exists. Updates that arrive earlier than
            // PldControlsOnUpdatedEvent's dispatcher work would find pidriverVariables still null.
            ControlsUpdatedEventHandler = OnControlsUpdatedEvent;
            errDescrString = string.Empty;

            //List of available PI-driver variables for displaying
            pidriverStatDisplayParams = PldConstants.DefaultPiControllerDisplayStatusParameters;
            pidriverAgrDisplayParams = PldConstants.DefaultPiControllerDisplayParameters;
			//Init available LowLevel PIDriver Variables as empty
            PldControlsOnUpdatedEvent();
			//Init PI-Controller Profiles and properties
            InitControllerProfiles();
            InitErrorCodes();

            // AutoReset is left at its default, so repeat firing is prevented only by the Stop
            // call in the Elapsed handler. Elapsed runs on a thread-pool thread.
            impulseTimer = new Timer();
            impulseTimer.Elapsed += impulseTimer_Elapsed;
        }

        /// <summary>
        /// The first call builds the code-to-text table from the current localization dictionary;
        /// when the table already exists the other branch runs instead.
        /// </summary>
        void InitErrorCodes()
        {
            if (driverErrorCodes != null)
            {
                driverErrorCodes[PLDErrorCodes.NoError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.FatalError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.UIClbrError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.IClbrError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.VelClbrError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.UnknownError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.AdcError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.UcLenError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.LimitsError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.WrongMotorCommutation] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.ConfigMismatchError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.OverloadError] = localizationDict["ERROR_NONE"] as string;
                driverErrorCodes[PLDErrorCodes.IntegralChanged] = localizationDict["ERROR_NONE"] as string;
                return;
            }
            // Every PLDErrorCodes value looked up later must be here. OnControlsUpdatedEvent sends
            // any other code to UnknownError, so that entry must exist.
            driverErrorCodes = new Dictionary<PLDErrorCodes, string>()
                {
                    { PLDErrorCodes.NoError, localizationDict["ERROR_NONE"] as string },
                    { PLDErrorCodes.FatalError, localizationDict["ERROR_HARDWARE_FAULT"] as string },
                    { PLDErrorCodes.UIClbrError, localizationDict["ERROR_CL_UI"] as string },
                    { PLDErrorCodes.IClbrError, localizationDict["ERROR_CL_CPI"] as string },
                    { PLDErrorCodes.VelClbrError, localizationDict["ERROR_CL_VI"] as string },
                    { PLDErrorCodes.UnknownError, localizationDict["ERROR_UNKNOWN"] as string },
                    { PLDErrorCodes.AdcError, localizationDict["ERROR_INTERNAL_STATE"] as string },
                    { PLDErrorCodes.UcLenError, localizationDict["ERROR_INVALID_LENGTH"] as string },
                    { PLDErrorCodes.LimitsError, localizationDict["ERROR_BOUNDS"] as string },
                    { PLDErrorCodes.WrongMotorCommutation, localizationDict["ERROR_COMMUTATION"] as string },
                    { PLDErrorCodes.ConfigMismatchError, localizationDict["ERROR_CONFIG_MISMATCH"] as string },
                    { PLDErrorCodes.OverloadError, localizationDict["ERROR_OVERLOAD"] as string },
                    { PLDErrorCodes.BootUpdateReq, localizationDict["ERROR_BOOT_UPDATE"] as string },
                    { PLDErrorCodes.PowerError, localizationDict["ERROR_POWER"] as string },
                    { PLDErrorCodes.VoltageLowError, localizationDict["ERROR_VOLTAGE_LOW"] as string },
                    { PLDErrorCodes.TemperatureHigh, localizationDict["ERROR_TEMPERATURE"] as string },
                    { PLDErrorCodes.ErrorSetupChanged, localizationDict["ERROR_SETUP_CHANGED"] as string },
                    { PLDErrorCodes.IntegralChanged, localizationDict["ERROR_FORCE_DRIFT"] as string }
                };
        }

        /// <summary>
        /// The first call creates the profile view and subscribes after selecting the first item,
        /// so the initial selection sends no presets. Later calls unsubscribe while clearing and
        /// refreshing, so those current-item changes do not push presets to the device.
        /// </summary>
        void InitControllerProfiles()
        {
            if (piControllerProfiles == null)
            {
                piControllerProfiles = new ObservableDictionary<PLDPIControllerProfiles, PIControllerProfile>(PldConstants.DefaultPiControllerProfiles);
                PIControllerProfilesViewSource = new CollectionViewSource { Source = piControllerProfiles }.View;
                PIControllerProfilesViewSource.MoveCurrentToFirst();
                PIControllerProfilesViewSource.CurrentChanged += OnControllerProfileChanged;
                return;
            }
            PIControllerProfilesViewSource.CurrentChanged -= OnControllerProfileChanged;
            piControllerProfiles.Clear();
            UtilityMethods.RunInDispatcherThread(PIControllerProfilesViewSource.Refresh, null);
            PIControllerProfilesViewSource.CurrentChanged += OnControllerProfileChanged;
        }

        /// <summary>
        /// Sends every preset variable of the newly selected profile on a background task. Type v
        /// variables use CMD_SET_VAR and all others use CMD_SET_VAR_INT.
        /// </summary>
        void OnControllerProfileChanged(object d, EventArgs e)
        {
            var cv = d as ICollectionView;
            if (cv == null || cv.CurrentItem == null)
            {
                return;
            }
            // The view is built over the profile dictionary, so its current item is expected to be
            // a key/value pair.
            var profile = (KeyValuePair<PLDPIControllerProfiles, PIControllerProfile>)cv.CurrentItem;
            UtilityMethods.StartNewTask(() =>
                {
                    foreach (var itm in profile.Value.Preset)
                    {
                        RaiseControlActionDone(new ControlAction(itm.Key.Type == DriverVariableType.v ? PLDCommands.CMD_SET_VAR : PLDCommands.CMD_SET_VAR_INT,
                            itm.Key, itm.Value));
                    }
                }, null);
            PldExceptionHandler.LogMessage("PID_Profile_Changed to: " + profile.Key.ToString(), PldExceptionHandler.Level.Info, "PiParametersViewModel");
        }

        #endregion //Constructor

        #region Command actions
        /// <summary>
        /// Command actions run on background tasks and do nothing until their static key is known
        /// and present in pidriverVariables.
        /// </summary>
        void evokeEnableDriver()
        {
            DriverVariableData driverVar;
            if (!pidriverVariables.TryGetValue(pidriverVar_Enable, out driverVar))
            {
                return;
            }
            // A deep clone is sent, so the displayed entry keeps its value until the device
            // reports back. The enable value toggles: any value above 0 becomes 0, else 1.
            var enableVar = (DriverVariableData)driverVar.DeepClone();
            enableVar.Value = enableVar.Value > 0 ? 0 : 1;
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_Enable, enableVar));
        }

        void evokeMoveStart()
        {
            DriverVariableData driverVar;
            if (!pidriverVariables.TryGetValue(pidriverVar_MoveStart, out driverVar))
            {
                return;
            }
            // Move start is a one-shot request: it always writes 1 and never writes 0 afterwards.
            var moveVar = (DriverVariableData)driverVar.DeepClone();
            moveVar.Value = 1;
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_MoveStart, moveVar));
        }

        void evokeResetError()
        {
            DriverVariableData driverVar;
            if (!pidriverVariables.TryGetValue(pidriverVar_ResetError, out driverVar))
            {
                return;
            }
            var resetVar = (DriverVariableData)driverVar.DeepClone();
            resetVar.Value = 1;
            // The driver is disabled first, then after a 100 ms pause the reset request (value 1)
            // is sent. The order is fixed, and the sleep blocks the background thread, not the UI.
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_Enable, new DriverVariableData(0)));
            System.Threading.Thread.Sleep(100);
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_ResetError, resetVar));
        }

        void evokeGraphDataEnable()
        {
            DriverVariableData driverVar;
            if (!pidriverVariables.TryGetValue(pidriverVar_GraphEnable, out driverVar))
            {
                return;
            }
            var enableVar = (DriverVariableData)driverVar.DeepClone();
            enableVar.Value = enableVar.Value > 0 ? 0 : 1;
            // The current graph mask is sent before the enable toggle, so the device has the
            // selected series when output starts or stops.
            var dataType = graphData;
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR,
                pidriverVar_GraphData, new DriverVariableData((short)dataType)));
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_GraphEnable, enableVar));
        }

        void evokeImpulse()
        {
            // The button shows as pressed for the whole impulse and is released either here on
            // failure or when the timer fires.
            BtnSetImpulseIsChecked = true;
            DriverVariableData driverVar;
            if (!pidriverVariables.TryGetValue(pidriverVar_ImpulseIn, out driverVar))
            {
                BtnSetImpulseIsChecked = false;
                return;
            }
            var impulseVar = (DriverVariableData)driverVar.DeepClone();
            // The value before the impulse is saved for the restore. A second press before the
            // timer fires overwrites it with the impulse value.
            pidriverImpulseOldValue = impulseVar.Value;
            impulseVar.Value = pidriverImpulseNewValue;
            RaiseControlActionDone(new ControlAction(PLDCommands.CMD_IMPULSE, pidriverVar_ImpulseIn, impulseVar));
            // Stopping first restarts the countdown from zero if an impulse is already running. A
            // zero duration is never used here, since the button is disabled unless it is
            // positive.
            impulseTimer.Stop();
            impulseTimer.Interval = pidriverImpulseDuration;
            impulseTimer.Start();
        }

        /// <summary>
        /// Ends an impulse by writing back the saved value and then switching graph output off if
        /// it is on, so the capture covers the impulse window.
        /// </summary>
        void impulseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            impulseTimer.Stop();
            UtilityMethods.StartNewTask(() =>
                {
                    DriverVariableData driverVar;
                    if (!pidriverVariables.TryGetValue(pidriverVar_ImpulseIn, out driverVar))
                    {
                        return;
                    }
                    var impulseVar = (DriverVariableData)driverVar.DeepClone();
                    impulseVar.Value = pidriverImpulseOldValue;
                    RaiseControlActionDone(new ControlAction(PLDCommands.CMD_IMPULSE, pidriverVar_ImpulseIn, impulseVar));
                    if (!pidriverVariables.TryGetValue(pidriverVar_GraphEnable, out driverVar))
                    {
                        return;
                    }
                    var graphEnableVar = (DriverVariableData)driverVar.DeepClone();
                    if (graphEnableVar.Value > 0)
                    {
                        graphEnableVar.Value = 0;
                        RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR, pidriverVar_GraphEnable, graphEnableVar));
                    }
                }, null);
            // Runs without waiting for the background restore, so the button is released before
            // the device confirms.
            BtnSetImpulseIsChecked = false;
        }

        /// <summary>
        /// Cycles graph output off (100 ms pause, write 0, 200 ms pause, write 1), and only if it
        /// is currently on. It sleeps on the calling thread, so callers run it on background tasks.
        /// </summary>
        internal void RestartGraphData()
        {
            DriverVariableData driverVar;
            if (pidriverVar_GraphEnable == null || !pidriverVariables.TryGetValue(pidriverVar_GraphEnable, out driverVar))
            {
                return;
            }
            if (driverVar.Value > 0)
            {
                System.Threading.Thread.Sleep(100);
                RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR,
                            pidriverVar_GraphEnable, new DriverVariableData(0)));
                System.Threading.Thread.Sleep(200);
                RaiseControlActionDone(new ControlAction(PLDCommands.CMD_SET_VAR,
                            pidriverVar_GraphEnable, new DriverVariableData(1)));
            }
        }

        #region from PId
        /// <summary>
        /// Rebuilds the variable dictionary and both filtered views on the dispatcher, which
        /// empties every list shown on the tab. The static keys are left as they are; Reset clears
        /// those.
        /// </summary>
        internal void PldControlsOnUpdatedEvent()
        {
            UtilityMethods.RunInDispatcherThread(() =>
                {
                    if (pidriverVariables != null)
                    {
                        pidriverVariables.Clear();
                    }
                    PIParametersView = null;
                    PIDriverStatusFlagsView = null;
                    pidriverVariables = new ObservableDictionary<DriverVariableKey, DriverVariableData>();
                    // Both views share the same dictionary, so one insert can appear in either
                    // list, depending on the two name filters.
                    PIParametersView = new CollectionViewSource { Source = pidriverVariables }.View;
                    PIDriverStatusFlagsView = new CollectionViewSource { Source = pidriverVariables }.View;
                    PIParametersView.Filter = new Predicate<object>(PiDriverAgrParamFilter);
                    PIDriverStatusFlagsView.Filter = new Predicate<object>(PiDriverStatusParamFilter);
                },null);
        }

        /// <summary>
        /// With the keys null, every command action returns early and all button enable states read
        /// false until the names are seen again.
        /// </summary>
        internal void Reset()
        {
            pidriverVar_Enable = null;
            pidriverVar_Error = null;
            pidriverVar_GraphEnable = null;
            pidriverVar_MoveStart = null;
            pidriverVar_GraphData = null;
            pidriverVar_ResetError = null;
            pidriverVar_ImpulseIn = null;
        }

        /// <summary>
        /// Puts the PI tab back to its state before any connection (called on a disconnect).
        /// </summary>
        internal void ClearStates()
        {
            // Keys are cleared first, so the enabled states raised at the end evaluate to false.
            Reset();
            impulseTimer.Stop();
            BtnEnableDriverIsChecked = false;
            DriverInError = false;
            // Uses the NoError text; the table must already exist, which InitializeViewModel
            // guarantees.
            ErrDescrString = driverErrorCodes[PLDErrorCodes.NoError];
            BtnGraphDataEnableIsChecked = false;
            BtnSetImpulseIsChecked = false;
            GraphData = 0;
            // Raised explicitly because DriverInError raises these only when its value actually
            // changes, and it may already have been false.
            RaisePropertyChanged(() => BtnMoveStartIsEnabled);
            RaisePropertyChanged(() => BtnResetErrorIsEnabled);
            RaisePropertyChanged(() => BtnGraphDataEnableIsEnabled);
            RaisePropertyChanged(() => BtnSetImpulseIsEnabled);
        }

        /// <summary>
        /// Re-reads the PI parameter and status lists through their filters.
        /// </summary>
        internal void RefreshParameters()
        {
            UtilityMethods.RunInDispatcherThread(() =>
                {
                    // Assumes PldControlsOnUpdatedEvent has already created both views; their
                    // filters are evaluated again against the display name sets.
                    PIParametersView.Refresh();
                    PIDriverStatusFlagsView.Refresh();
                }, null);
        }
        #endregion from PId
        #endregion //Command actions

        #region DataSources

        /// <summary>
        /// Items in the variable views are key/value pairs of the shared dictionary; membership is
        /// decided by OriginalName alone.
        /// </summary>
        bool PiDriverAgrParamFilter(object d)
        {
            var itm = (KeyValuePair<DriverVariableKey, DriverVariableData>)d;
            return pidriverAgrDisplayParams.Contains(itm.Value.OriginalName);
        }

        bool PiDriverStatusParamFilter(object d)
        {
            var itm = (KeyValuePair<DriverVariableKey, DriverVariableData>)d;
            return pidriverStatDisplayParams.Contains(itm.Value.OriginalName);
        }

        /// <summary>
        /// Passes every profile except NONE_CUSTOM_SET.
        /// </summary>
        bool PiControllerProfileFilter(object d)
        {
            var itm = (KeyValuePair<PLDPIControllerProfiles, PIControllerProfile>)d;
            return itm.Key != PLDPIControllerProfiles.NONE_CUSTOM_SET;
        }

        #endregion //DataSources

    }

}
