/*
 * Keeps a dictionary of driver variables that the core's ControlsUpdated event fills and
 * refreshes, and shows it through three filtered views grouped by Key.GroupName, one each for
 * types x, v and r, plus a list of motor profile memory banks. Slider drags, text boxes, plus and
 * minus buttons and XML import change a variable's Value and raise ControlActionDone with a set
 * command. While a value is being edited, update handlers are unsubscribed so device pushes cannot
 * overwrite it, and they are subscribed again when the edit ends. An integer set on the variable
 * named isDenPLM also disconnects the selected device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using OxyPlot;
using PldConfigurator.Core;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Core.Config;
using PldConfigurator.Core.Constants;
using PldConfigurator.Core.Core;
using PldConfigurator.Localization;
using PldConfigurator.Shared.Constants;
using PldConfigurator.Shared.Enums;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;
using PldConfigurator.Shared.Models;
using ZennoRix.Devices;

namespace PldConfigurator.ViewModels
{
    /// <summary>
    /// Publishes user actions through ControlActionDone and takes device updates through
    /// ControlsUpdatedEventHandler, which others attach to the core's ControlsUpdated event.
    /// </summary>
    public class DriverParametersViewModel : ViewModelBase, IControlActionEventPublisher, IControlUpdatedEventSubscriber
    {
        public event EventHandler<TEventArgs<ControlAction>> ControlActionDone;

        public DriverParametersViewModel()
        {
            // Exposed as a property so another view model can attach this handler to the core
            // event or detach it.
            ControlsUpdatedEventHandler = OnControlsUpdated;
            _importParametersCommand = new RelayCommand(importParameters);
            _exportParametersCommand = new RelayCommand(exportParameters);
            // The first call builds the variable dictionary and its three views.
            OnOnlineStateChanged();
            InitMemoryBanks();
        }

        public EventHandler<TEventArgs<HashSet<DriverVariableKey>>> ControlsUpdatedEventHandler { get; private set; }

        /// <summary>
        /// Merges updated keys into _controlData. Known entries are changed in place; unknown ones
        /// get localized names and descriptions and are added on the dispatcher thread. The current
        /// data always comes from _pldControls, not from the event arguments, which only name the
        /// keys.
        /// </summary>
        private void OnControlsUpdated(object sender, TEventArgs<HashSet<DriverVariableKey>> eventArgs)
        {
            foreach (var keyName in eventArgs.Data)
            {
                var actualData = _pldControls.GetVariableData(keyName);

                // Changing Value, StrValue and QSize on the existing object keeps the item that
                // the views and bindings already hold.
                if (_controlData.ContainsKey(keyName))
                {
                    _controlData[keyName].Value = actualData.Value;
                    _controlData[keyName].StrValue = actualData.StrValue;
                    _controlData[keyName].QSize = actualData.QSize;

                    // A view is refreshed only when the read-only flag flips, because a value
                    // change alone needs no rebuild.
                    if (_controlData[keyName].IsReadonly != actualData.IsReadonly)
                    {
                        _controlData[keyName].IsReadonly = actualData.IsReadonly;
                        switch (keyName.Type)
                        {
                            case DriverVariableType.x:
                                //Bindings are not updated on resources change(EnableOnActravation, etc) so we 
                                //recreate the view to update the bindings
                                UtilityMethods.RunInDispatcherThread(IntVariableView.Refresh);
                                break;
                            case DriverVariableType.v:
                                UtilityMethods.RunInDispatcherThread(DoubleVariableView.Refresh);
                                break;
                        }
                    }
                }
                else
                {
                    // The resource key is "Ext_" plus the driver's name, so a variable named abc
                    // looks up "Ext_abc". If it is missing, UserFriendlyName is left as it is and
                    // a warning is logged.
                    var resourceName = Application.Current.TryFindResource($"Ext_{actualData.OriginalName}") as string;
                    if (!string.IsNullOrEmpty(resourceName))
                    {
                        actualData.UserFriendlyName = resourceName;
                    }
                    else
                    {
                        PldExceptionHandler.LogMessage(actualData.OriginalName + @" not found in resources", PldExceptionHandler.Level.Warn);
                    }

                    // The description key uses a lower-case prefix and a suffix, for abc that is
                    // "ext_abc_descr"; without it the localized ControlNoDescription text is used.
                    var resourceDescr = Application.Current.TryFindResource(string.Format(@"ext_{0}_descr", actualData.OriginalName)) as string;
                    if (!string.IsNullOrEmpty(resourceDescr))
                    {
                        actualData.UserFriendlyDescr = resourceDescr;
                    }
                    else
                    {
                        actualData.UserFriendlyDescr = _localizer.CurrentDictionary["ControlNoDescription"] as string;
                        PldExceptionHandler.LogMessage(actualData.OriginalName + @" description not found in resources", PldExceptionHandler.Level.Warn);
                    }

                    // The dictionary backs bound views, so the add is done on the dispatcher
                    // thread.
                    UtilityMethods.RunInDispatcherThread(() => { _controlData[keyName] = actualData; });
                }

                // Only the first key named isDenPLM is kept; DoControlActionWithNotify compares
                // against it, and OnOnlineStateChanged clears it for the next connection.
                if ((null == _plmDriverMode) && (actualData.OriginalName.Equals("isDenPLM")))
                {
                    _plmDriverMode = keyName;
                }
            }
        }

        /// <summary>
        /// Going online clears the variables; going offline keeps them shown. Both cases requery
        /// the two memory bank commands, whose CanExecute reads this flag.
        /// </summary>
        public bool IsDriverOnline
        {
            get
            {
                return _isDriverOnline;
            }
            internal set
            {
                _isDriverOnline = value;
                RaisePropertyChanged(() => IsDriverOnline);
                // A new connection starts from an empty variable list.
                if (value)
                {
                    OnOnlineStateChanged();
                }
                // These commands do not requery on their own.
                ((RelayCommand<object>)SaveToMemoryBankCommand).RaiseCanExecuteChanged();
                ((RelayCommand<object>)LoadFromMemoryBankCommand).RaiseCanExecuteChanged();
            }
        }

        public ICollectionView IntVariableView { get { return _intVarView; } }

        public ICollectionView DoubleVariableView { get { return _doubleVarView; } }

        public ICollectionView MotorProfileView { get { return _motorProfileView; } }

        public ICollectionView MpMemoryBanksView { get { return _mpMemoryBanksCmbView; } }

        /// <summary>
        /// Static step used by IncrementControl for x variables, also reachable from bindings.
        /// </summary>
        public static double XParameterInc { get { return PldConstants.IncrementXtypeVariable; } }

        /// <summary>
        /// Static step used by IncrementControl for v variables.
        /// </summary>
        public static double VParameterInc { get { return PldConstants.IncrementVtypeVariable; } }

        public bool ShowUserFriendlyNames
        {
            get { return _showUserFriendlyNames; }
            set
            {
                // The equality check skips Set when nothing changed, so no PropertyChanged is
                // raised.
                if (value != _showUserFriendlyNames)
                {
                    Set(() => ShowUserFriendlyNames, ref _showUserFriendlyNames, value);
                }
            }
        }

        private ICommand _sliderValueChangedCommand;
        /// <summary>
        /// Handles slider value changes during a drag: the new value is written into the dragged
        /// variable and sent at once, so the device follows the slider step by step.
        /// </summary>
        public ICommand SliderValueChangedCommand
        {
            get
            {
                return _sliderValueChangedCommand
                    ?? (_sliderValueChangedCommand = new RelayCommand<RoutedPropertyChangedEventArgs<double>>(
                                          delegate (RoutedPropertyChangedEventArgs<double> d)
                                          {
                                              // Outside a drag _variableForScroll is the default
                                              // pair with a null Value, and while a text box has
                                              // focus the text box owns the value; in both cases
                                              // the event is marked handled and nothing is sent.
                                              if (null == _variableForScroll.Value || _isTextBoxChanging)
                                              {
                                                  d.Handled = true;
                                                  return;
                                              }
                                              var val = d.NewValue;
                                              PldExceptionHandler.LogMessage("slider value changed: " + val, PldExceptionHandler.Level.Debug, Sender);
                                              _variableForScroll.Value.Value = val;

                                              // x variables go as integer sets and v variables as
                                              // plain sets; type r sends nothing.
                                              switch (_variableForScroll.Key.Type)
                                              {
                                                  case DriverVariableType.x:
                                                      DoControlActionWithNotify(PLDCommands.CMD_SET_VAR_INT, _variableForScroll.Key, _variableForScroll.Value);
                                                      break;
                                                  case DriverVariableType.v:
                                                      DoControlActionWithNotify(PLDCommands.CMD_SET_VAR, _variableForScroll.Key, _variableForScroll.Value);
                                                      break;
                                              }
                                          }

                        ));
            }
        }

        private ICommand _dragStartedCommand;
        public ICommand DragStartedCommand
        {
            get
            {
                return _dragStartedCommand
                    ?? (_dragStartedCommand = new RelayCommand<object>(DragStarted));
            }
        }

        /// <summary>
        /// Detaches this view model's and PiParametersViewModel's update handlers so incoming
        /// device values do not move the slider while it is dragged. The pair passed in becomes the
        /// target of SliderValueChangedCommand.
        /// </summary>
        private void DragStarted(object args)
        {
            PldExceptionHandler.LogMessage("drag started", PldExceptionHandler.Level.Debug, Sender);
            PldMainCore.Instance.ControlsUpdated -= OnControlsUpdated;
            PldMainCore.Instance.ControlsUpdated -= SimpleIoc.Default.GetInstance<PiParametersViewModel>().ControlsUpdatedEventHandler;
            _variableForScroll = (KeyValuePair<DriverVariableKey, DriverVariableData>)args;
        }

        private ICommand _dragCompletedCommand;
        public ICommand DragCompletedCommand { get { return _dragCompletedCommand ?? (_dragCompletedCommand = new RelayCommand<object>(DragCompleted)); } }

        /// <summary>
        /// Removing before adding leaves exactly one subscription of OnControlsUpdated, even if a
        /// drag start was missed. Resetting _variableForScroll makes later slider events be ignored
        /// until the next drag.
        /// </summary>
        private void DragCompleted(object args)
        {
            PldExceptionHandler.LogMessage("drag ended", PldExceptionHandler.Level.Debug, Sender);
            PldMainCore.Instance.ControlsUpdated -= OnControlsUpdated;
            PldMainCore.Instance.ControlsUpdated += OnControlsUpdated;
            PldMainCore.Instance.ControlsUpdated += SimpleIoc.Default.GetInstance<PiParametersViewModel>().ControlsUpdatedEventHandler;
            _variableForScroll = new KeyValuePair<DriverVariableKey, DriverVariableData>();
        }

        /// <summary>
        /// True while a variable text box has focus; the slider command does nothing then.
        /// </summary>
        bool _isTextBoxChanging;
        private ICommand _textBoxVariableGotFocusCommand;
        public ICommand TextBoxVariableGotFocusCommand { get { return _textBoxVariableGotFocusCommand ?? (_textBoxVariableGotFocusCommand = new RelayCommand<object>(TextBoxVariableGotFocus)); } }

        /// <summary>
        /// Stops device updates to this view model while the user types, so the box text is not
        /// replaced under the cursor. Only this view model's handler is detached here, unlike a
        /// drag.
        /// </summary>
        private void TextBoxVariableGotFocus(object d)
        {
            _isTextBoxChanging = true;
            _variableForScroll = (KeyValuePair<DriverVariableKey, DriverVariableData>)d;
            PldMainCore.Instance.ControlsUpdated -= OnControlsUpdated;
        }

        private ICommand _textBoxVariableLostFocusCommand;
        public ICommand TextBoxVariableLostFocusCommand { get { return _textBoxVariableLostFocusCommand ?? (_textBoxVariableLostFocusCommand = new RelayCommand<RoutedEventArgs>(TextBoxVariableLostFocus)); } }

        /// <summary>
        /// When the box loses focus, accepted text is parsed and sent. Rejected text is replaced by
        /// the bound value. In both cases the edit state is reset and updates are subscribed again.
        /// </summary>
        private void TextBoxVariableLostFocus(RoutedEventArgs d)
        {
            var txtBoxSender = d.Source as TextBox;
            if (null != txtBoxSender)
            {
                // On success the pair comes from the box's Tag, not from the one saved at focus.
                // Text that cannot be parsed becomes 0.
                if (UtilityMethods.UpdateTextBox(txtBoxSender))
                {
                    _variableForScroll = (KeyValuePair<DriverVariableKey, DriverVariableData>)txtBoxSender.Tag;
                    _variableForScroll.Value.Value = UtilityMethods.GetDouble(txtBoxSender.Text, 0d);
                    var type = _variableForScroll.Key.Type;
                    switch (type)
                    {
                        case DriverVariableType.x:
                            DoControlActionWithNotify(PLDCommands.CMD_SET_VAR_INT, _variableForScroll.Key, _variableForScroll.Value);
                            break;
                        case DriverVariableType.v:
                            DoControlActionWithNotify(PLDCommands.CMD_SET_VAR, _variableForScroll.Key, _variableForScroll.Value);
                            break;
                    }
                }
                else
                {
                    // UpdateTarget copies the bound source value back into the box, undoing the
                    // rejected text.
                    var bindingExpr = txtBoxSender.GetBindingExpression(TextBox.TextProperty);
                    bindingExpr.UpdateTarget();
                }
            }

            _variableForScroll = new KeyValuePair<DriverVariableKey, DriverVariableData>();
            _isTextBoxChanging = false;
            PldMainCore.Instance.ControlsUpdated -= OnControlsUpdated;
            // Remove then add keeps a single subscription.
            PldMainCore.Instance.ControlsUpdated += OnControlsUpdated;
        }

        private ICommand _restoreDefaultMotorProfileCommand;
        public ICommand RestoreDefaultMotorProfileCommand { get { return _restoreDefaultMotorProfileCommand ?? (_restoreDefaultMotorProfileCommand = new RelayCommand<object>(RestoreDefaultMotorProfile)); } }

        /// <summary>
        /// Sends the restore command with the key only, so the ControlAction is built without
        /// variable data.
        /// </summary>
        private void RestoreDefaultMotorProfile(object d)
        {
            var control = (KeyValuePair<DriverVariableKey, DriverVariableData>)d;
            DoControlActionWithNotify(PLDCommands.CMD_RESTORE_MOTOR_PROFILE, control.Key);
            PldExceptionHandler.LogMessage($"Motor profile loaded counter: {control.Value}", PldExceptionHandler.Level.Info, Sender);
        }

        private ICommand _saveToMemoryBankCommand;
        public ICommand SaveToMemoryBankCommand { get { return _saveToMemoryBankCommand ?? (_saveToMemoryBankCommand = new RelayCommand<object>(SaveToMemoryBank, SaveToMemoryBankCanExecute)); } }

        /// <summary>
        /// The parameter is a bank pair from MpMemoryBanksView: the byte bank number goes into the
        /// command and the name is used for the log. The event is raised directly, so the isDenPLM
        /// disconnect check in DoControlActionWithNotify does not apply.
        /// </summary>
        private void SaveToMemoryBank(object d)
        {
            var kv = (KeyValuePair<byte, string>)d;
            ControlActionDone.Raise(this, new TEventArgs<ControlAction>(new ControlAction(PLDCommands.CMD_SAVE_MOTOR_PROFILE_TO_MEMORY_BANK, kv.Key)));
            PldExceptionHandler.LogMessage($"Saving motor profile to memory bank: {kv.Value}", PldExceptionHandler.Level.Info, Sender);
        }

        /// <summary>
        /// Enabled only while online; the IsDriverOnline setter raises CanExecuteChanged.
        /// </summary>
        private bool SaveToMemoryBankCanExecute(object d)
        {
            return IsDriverOnline;
        }

        private ICommand _loadFromMemoryBankCommand;
        public ICommand LoadFromMemoryBankCommand { get { return _loadFromMemoryBankCommand ?? (_loadFromMemoryBankCommand = new RelayCommand<object>(LoadFromMemoryBank, LoadFromMemoryBankCanExecute)); } }

        /// <summary>
        /// Same as SaveToMemoryBank, with the load command.
        /// </summary>
        private void LoadFromMemoryBank(object d)
        {
            var kv = (KeyValuePair<byte, string>)d;
            ControlActionDone.Raise(this, new TEventArgs<ControlAction>(new ControlAction(PLDCommands.CMD_LOAD_MOTOR_PROFILE_FROM_MEMORY_BANK, kv.Key)));
            PldExceptionHandler.LogMessage($"Loading motor profile from memory bank: {kv.Value}", PldExceptionHandler.Level.Info, Sender);
        }

        private bool LoadFromMemoryBankCanExecute(object d)
        {
            return IsDriverOnline;
        }

        /// <summary>
        /// Steps a variable up or down by its type's increment, clamps it to MinValue and MaxValue,
        /// stores it in the shared entry and sends it. For example, with an increment of 1, a value
        /// of 9.5 and a MaxValue of 10, plus gives 10.5, which is clamped to 10. At the limit the
        /// command is still sent with an unchanged value.
        /// </summary>
        private void IncrementControl(object d, bool increment)
        {
            var data = (KeyValuePair<DriverVariableKey, DriverVariableData>) d;
            double parameterValue;
            switch (data.Key.Type)
            {
                case DriverVariableType.x:
                    if (increment)
                    {
                        parameterValue = data.Value.Value + XParameterInc;
                    }
                    else
                    {
                        parameterValue = data.Value.Value - XParameterInc;
                    }
                    if (parameterValue < data.Value.MinValue)
                    {
                        parameterValue = data.Value.MinValue;
                    }
                    if (parameterValue > data.Value.MaxValue)
                    {
                        parameterValue = data.Value.MaxValue;
                    }
                    data.Value.Value = parameterValue;
                    DoControlActionWithNotify(PLDCommands.CMD_SET_VAR_INT, data.Key, data.Value);
                    break;

                // Same steps for v variables with their own increment and the non-integer set
                // command. Type r is ignored.
                case DriverVariableType.v:
                    if (increment)
                    {
                        parameterValue = data.Value.Value + VParameterInc;
                    }
                    else
                    {
                        parameterValue = data.Value.Value - VParameterInc;
                    }
                    if (parameterValue < data.Value.MinValue)
                    {
                        parameterValue = data.Value.MinValue;
                    }
                    if (parameterValue > data.Value.MaxValue)
                    {
                        parameterValue = data.Value.MaxValue;
                    }
                    data.Value.Value = parameterValue;
                    DoControlActionWithNotify(PLDCommands.CMD_SET_VAR, data.Key, data.Value);
                    break;
            }
        }

        private ICommand _parameterPlusCommand;
        public ICommand ParameterPlusCommand { get { return _parameterPlusCommand ?? (_parameterPlusCommand = new RelayCommand<object>(d => IncrementControl(d, true))); } }

        private ICommand _parameterMinusCommand;
        public ICommand ParameterMinusCommand { get { return _parameterMinusCommand ?? (_parameterMinusCommand = new RelayCommand<object>(d => IncrementControl(d, false))); } }

        private readonly ICommand _importParametersCommand;
        public ICommand ImportParametersCommand { get { return _importParametersCommand; } }

        private readonly ICommand _exportParametersCommand;
        public ICommand ExportParametersCommand { get { return _exportParametersCommand; } }

        /// <summary>
        /// The device display name is read here on the UI thread and passed to the background task;
        /// it becomes the default file name and the Device attribute that import checks.
        /// </summary>
        private void exportParameters()
        {
            var currentDevice = SimpleIoc.Default.GetInstance<DevicesViewModel>().SelectedDevice.DisplayName;

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = string.Format("ParameterExport_{0}", currentDevice);
            saveFileDialog.DefaultExt = ".xml";

            if (saveFileDialog.ShowDialog() == true)
            {
                UtilityMethods.StartNewTask(() => exportToXml(saveFileDialog.FileName, currentDevice.ToString()), null);
            }
        }

        /// <summary>
        /// Writes a Parameters document with a Device element holding the device name and Integer
        /// and Double groups holding one element per variable, named by OriginalName. Any exception
        /// is caught and shown as a failure message.
        /// </summary>
        private void exportToXml(string path, string device)
        {
            PldExceptionHandler.LogMessage($"Exporting of parameters to XML file begin", PldExceptionHandler.Level.Info, Sender);

            try
            {
                // A path whose directory part is empty returns with no message and no file.
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    string directoryName = Path.GetDirectoryName(path);
                    if (string.IsNullOrEmpty(directoryName))
                    {
                        return;
                    }
                    Directory.CreateDirectory(directoryName);
                }

                PldExceptionHandler.LogMessage(@"Export: Creating xml document", PldExceptionHandler.Level.Info, Sender);
                var doc = new XDocument(
                            new XDeclaration("1.0", "utf-8", null)
                            );

                XElement root = new XElement("Parameters");
                XElement rootDevice = new XElement("Device", new XAttribute("Value", device));
                XElement rootInt = new XElement("Integer");
                XElement rootDouble = new XElement("Double");


                // The entries are copied on the dispatcher thread, where updates change them.
                foreach (var item in Application.Current.Dispatcher.Invoke(() => _controlData.ToList()))
                {
                    // Motor profile entries (type r) are not exported.
                    if (item.Key.Type == DriverVariableType.r)
                    {
                        continue;
                    }
                    // The group is chosen by the read-only flag, not by variable type: writable x
                    // and v values go under Integer and read-only ones under Double. Import reads
                    // only Integer, so read-only values are never sent back.
                    if (item.Value.IsReadonly)
                    {
                        rootDouble.Add(new XElement(item.Value.OriginalName, item.Value.Value));
                    }
                    else
                    {
                        rootInt.Add(new XElement(item.Value.OriginalName, item.Value.Value));
                    }
                }
                root.Add(rootDevice);
                root.Add(rootInt);
                root.Add(rootDouble);
                PldExceptionHandler.LogMessage(@"Export: Creating xml document successful", PldExceptionHandler.Level.Info, Sender);
                // FileMode.Create replaces an existing file. XElement throws for a name that is
                // not a valid XML name, which ends in the failure message.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var xmlSettings = new XmlWriterSettings { CheckCharacters = false, Indent = true };
                    using (var xr = XmlWriter.Create(fs, xmlSettings))
                    {
                        doc.Add(root);
                        doc.Save(xr);
                    }
                }
                PldExceptionHandler.LogMessage(@"Export: saved to file", PldExceptionHandler.Level.Info, Sender);
                MessageBox.Show((string)Application.Current.TryFindResource("ControlExportFinished"), "Parameters");
            }
            catch (Exception)
            {
                MessageBox.Show((string)Application.Current.TryFindResource("ControlExportFail"), "Parameters");
            }
        }

        /// <summary>
        /// The chosen path and the selected device's display name are handed to a background task,
        /// so the sends and their pauses in importFromXml do not block the UI.
        /// </summary>
        private void importParameters()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".xml";
            openFileDialog.RestoreDirectory = true;

            var result = openFileDialog.ShowDialog();

            if (result == true)
            {
                UtilityMethods.StartNewTask(() => importFromXml(openFileDialog.FileName,
                    SimpleIoc.Default.GetInstance<DevicesViewModel>().SelectedDevice.DisplayName.ToString()), null);
            }
        }

        /// <summary>
        /// Reads an exported file, checks that its Device value matches the selected device, and
        /// sends each Integer group value that differs from the current one. The lock is held for
        /// the whole import; within this class only imports take it, so two imports run one after
        /// the other.
        /// </summary>
        private void importFromXml(string path, string device)
        {
            PldExceptionHandler.LogMessage($"Importing of parameters from XML file begin", PldExceptionHandler.Level.Info, Sender);

            lock (_controlData)
            {
                try
                {
                    // Create XmlReaderSettings.
                    var settings = new XmlReaderSettings();
                    settings.CheckCharacters = false;

                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (XmlReader xr = XmlReader.Create(fs, settings))
                    {
                        // MoveToContent skips the declaration and any leading nodes before the
                        // document is loaded.
                        xr.MoveToContent();

                        // Get all of the root data.
                        XDocument root = XDocument.Load(xr);
                        PldExceptionHandler.LogMessage(@"Importing: read xml document", PldExceptionHandler.Level.Info, Sender);

                        // The match is exact and case-sensitive. A file without a Device element
                        // fails on the Attribute call and ends in the catch below with the failure
                        // message.
                        var rootDevice = root.Root?.Element("Device");
                        var deviceName = rootDevice.Attribute("Value")?.Value;
                        if (deviceName == null || !deviceName.Equals(device))
                        {
                            PldExceptionHandler.LogMessage(@"Import: wrong device", PldExceptionHandler.Level.Info, Sender);
                            MessageBox.Show((string)Application.Current.TryFindResource("ControlImportFail"), "Wrong device");
                            return;
                        }

                        PldExceptionHandler.LogMessage(@"Import: device matched", PldExceptionHandler.Level.Info, Sender);
                        PldExceptionHandler.LogMessage(@"Import: Searching for Integer elements", PldExceptionHandler.Level.Info, Sender);
                        var parameterGroup = root.Root?.Element("Integer");
                        if ((null != parameterGroup) && parameterGroup.HasElements)
                        {
                            // Only the Integer group is read; a missing or empty group shows the
                            // failure message.
                            IEnumerable<XElement> parameters = parameterGroup.Elements().ToList();
                            PldExceptionHandler.LogMessage(@"Import: ready to set integer parameters values", PldExceptionHandler.Level.Info, Sender);

                            foreach (var parameter in parameters)
                            {
                                // A fresh snapshot is taken on the dispatcher thread for each
                                // parameter, and the first entry whose OriginalName matches the
                                // element name is used. Elements with no match are skipped
                                // silently.
                                foreach (var controlCurrent in Application.Current.Dispatcher.Invoke(() => _controlData.ToList()))
                                {
                                    if (!controlCurrent.Value.OriginalName.Equals(parameter.Name.LocalName))
                                    {
                                        continue;
                                    }
                                    PldExceptionHandler.LogMessage(@"Import: parameter found", PldExceptionHandler.Level.Info, Sender);
                                    // The stored entry is cloned, so the shown value changes only
                                    // when OnControlsUpdated later copies in the device's value.
                                    // Text that cannot be parsed keeps the current value.
                                    var currentControl = (DriverVariableData)controlCurrent.Value.DeepClone();
                                    currentControl.Value = UtilityMethods.GetDoubleFromXml(parameter.Value, currentControl.Value);
                                    PldExceptionHandler.LogMessage(@"Import: parameter value read", PldExceptionHandler.Level.Info, Sender);
                                    // Values closer than DoubleValueDifference are taken as equal
                                    // and not sent. For example, a file value of 5 against a
                                    // current 5 sends nothing.
                                    if (Math.Abs(controlCurrent.Value.Value - currentControl.Value) < SharedConstants.DoubleValueDifference)
                                    {
                                        break;
                                    }
                                    var key = controlCurrent.Key;
                                    switch (key.Type)
                                    {
                                        case DriverVariableType.x:
                                            DoControlActionWithNotify(PLDCommands.CMD_SET_VAR_INT, key, currentControl);
                                            // Waits 100 ms after each send, on this background
                                            // thread, before the next parameter.
                                            Thread.Sleep(100);
                                            break;
                                        case DriverVariableType.v:
                                            DoControlActionWithNotify(PLDCommands.CMD_SET_VAR, key, currentControl);
                                            Thread.Sleep(100);
                                            break;
                                    }
                                    PldExceptionHandler.LogMessage(string.Format(@"Imp {0}", currentControl.OriginalName), PldExceptionHandler.Level.Info, Sender);
                                    break;
                                }
                            }
                            PldExceptionHandler.LogMessage(@"Import: All integer params proccessed", PldExceptionHandler.Level.Info, Sender);
                            // Shown once the group is processed, even if no values differed.
                            MessageBox.Show((string)Application.Current.TryFindResource("ControlImportFinished"), "Parameters");
                        }
                        else
                        {
                            PldExceptionHandler.LogMessage(@"Import: Searching for Integer elements FAILED", PldExceptionHandler.Level.Info, Sender);
                            MessageBox.Show((string)Application.Current.TryFindResource("ControlImportFail"), "Parameters");
                        }
                    }
                }
                catch (Exception)
                {
                    PldExceptionHandler.LogMessage(@"Import: Import FAILED", PldExceptionHandler.Level.Info, Sender);
                    MessageBox.Show((string)Application.Current.TryFindResource("ControlImportFail"), "Parameters");
                }
            }
        }

        void FlushPlotter()
        {

        }

        /// <summary>
        /// Publishes the action, with data when given, and then checks it. An integer set on the
        /// isDenPLM key logs a warning and runs the disconnect command after the action has been
        /// raised. Other commands, or any command while _plmDriverMode is null, end after the
        /// event.
        /// </summary>
        private void DoControlActionWithNotify(PLDCommands controlActionType, DriverVariableKey controlName,
            DriverVariableData controlData = null)
        {
            ControlActionDone.Raise(
                this,
                new TEventArgs<ControlAction>((null != controlData)
                    ? new ControlAction(controlActionType, controlName, controlData)
                    : new ControlAction(controlActionType, controlName)));

            if (!controlActionType.Equals(PLDCommands.CMD_SET_VAR_INT) || !controlName.Equals(_plmDriverMode))
            {
                return;
            }

            PldExceptionHandler.LogMessage(@"Sending CMD_SET_VAR" + ((null != controlData) ? controlData.Value.ToString(CultureInfo.InvariantCulture) : @"null"), PldExceptionHandler.Level.Warn, Sender);
            SimpleIoc.Default.GetInstance<DevicesViewModel>().DisconnectFromDeviceCommand.Execute(null);
        }

        /// <summary>
        /// The first call creates the dictionary and the three views over it. Later calls clear the
        /// dictionary and refresh the views. Each call forgets the isDenPLM key so that it is found
        /// again from new updates.
        /// </summary>
        internal void OnOnlineStateChanged()
        {
            if (null == _controlData)
            {
                _controlData = new ObservableDictionary<DriverVariableKey, DriverVariableData>();

                // Each view gets its own CollectionViewSource, so each can have its own filter and
                // grouping over the one dictionary.
                var tempView = new CollectionViewSource { Source = _controlData };
                _intVarView = tempView.View;

                tempView = new CollectionViewSource { Source = _controlData };
                _doubleVarView = tempView.View;

                tempView = new CollectionViewSource { Source = _controlData };
                _motorProfileView = tempView.View;

                // x entries appear in IntVariableView, v in DoubleVariableView and r in
                // MotorProfileView; other types appear in none.
                _intVarView.Filter = x => ((KeyValuePair<DriverVariableKey, DriverVariableData>)x).Key.Type == DriverVariableType.x;
                _doubleVarView.Filter = x => ((KeyValuePair<DriverVariableKey, DriverVariableData>)x).Key.Type == DriverVariableType.v;
                _motorProfileView.Filter = x => ((KeyValuePair<DriverVariableKey, DriverVariableData>)x).Key.Type == DriverVariableType.r;

                _intVarView.GroupDescriptions.Clear();
                _intVarView.GroupDescriptions.Add(new PropertyGroupDescription("Key.GroupName"));
                _doubleVarView.GroupDescriptions.Clear();
                _doubleVarView.GroupDescriptions.Add(new PropertyGroupDescription("Key.GroupName"));
                _motorProfileView.GroupDescriptions.Clear();
                _motorProfileView.GroupDescriptions.Add(new PropertyGroupDescription("Key.GroupName"));

                _intVarView.Refresh();
                _doubleVarView.Refresh();
                _motorProfileView.Refresh();
            }
            else
            {
                // Detaching first keeps updates from adding entries while the dictionary is
                // cleared.
                PldMainCore.Instance.ControlsUpdated -= OnControlsUpdated;
                _controlData.Clear();
                // The views are bound to UI controls, so they are refreshed on the dispatcher
                // thread.
                UtilityMethods.RunInDispatcherThread(() =>
                {
                    IntVariableView.Refresh();
                    DoubleVariableView.Refresh();
                    MotorProfileView.Refresh();
                });
                PldMainCore.Instance.ControlsUpdated -= OnControlsUpdated;
                // Remove then add leaves one subscription, so updates after the clear rebuild the
                // list.
                PldMainCore.Instance.ControlsUpdated += OnControlsUpdated;
            }

            _plmDriverMode = null;
        }

        private void InitMemoryBanks()
        {
            // The bank list is built once from the localized name with banks 0 to 6; later calls
            // fill it anew.
            var bankName = _localizer.CurrentDictionary["ControlMemoryBank"] as string;
            if (null != _mpMemoryBanks)
            {
                _mpMemoryBanks.Clear();
                for (byte bank = 0; bank <= 6; bank++)
                    _mpMemoryBanks.Add(bank, bankName + bank);
                UtilityMethods.RunInDispatcherThread(_mpMemoryBanksCmbView.Refresh);
                return;
            }

            // On the first call the dictionary and its view are created together; later calls
            // reuse both.
            _mpMemoryBanks = new ObservableDictionary<byte, string>
            {
                { 0, bankName + 0 },
                { 1, bankName + 1 },
                { 2, bankName + 2 },
                { 3, bankName + 3 },
                { 4, bankName + 4 },
                { 5, bankName + 5 },
                { 6, bankName + 6 }
            };
            var tempView = new CollectionViewSource { Source = _mpMemoryBanks };
            _mpMemoryBanksCmbView = tempView.View;
        }

        // ReSharper disable StyleCop.SA1406
        #region Properties
        // ReSharper disable StyleCop.SA1401
        bool _showUserFriendlyNames = ControlNamesProvider.ShowUserFriendlyNames;

        /// <summary>
        /// Shared by the update handler, the editing commands, export and import; its entry objects
        /// are edited in place by the commands.
        /// </summary>
        private ObservableDictionary<DriverVariableKey, DriverVariableData> _controlData;

        ICollectionView _intVarView;
        ICollectionView _doubleVarView;
        ICollectionView _motorProfileView;
        ObservableDictionary<byte, string> _mpMemoryBanks;
        ICollectionView _mpMemoryBanksCmbView;
        bool _isDriverOnline;
        // ReSharper restore StyleCop.SA1401
        KeyValuePair<DriverVariableKey, DriverVariableData> _variableForScroll;

        /// <summary>
        /// Tag passed with each log message from this class.
        /// </summary>
        private const string Sender = nameof(DriverParametersViewModel);

        /// <summary>
        /// Key of the isDenPLM variable, or null until an update reports it.
        /// </summary>
        private DriverVariableKey _plmDriverMode;

        /// <summary>
        /// Read while the object is built, so PldMainCore must have a driver config by then;
        /// OnControlsUpdated reads current values from it.
        /// </summary>
        private readonly PldControls _pldControls = PldMainCore.Instance.DriverConfig.GetPldControls();
        private readonly LocalizationManager _localizer = new LocalizationManager();
        #endregion
        // ReSharper restore StyleCop.SA1406

    }
}
