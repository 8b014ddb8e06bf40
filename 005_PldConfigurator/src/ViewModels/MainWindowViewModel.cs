namespace PldConfigurator.ViewModels
{
    #region Usings

    using System;
    using System.Windows;
    using System.Windows.Controls;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Ioc;
    using PldConfigurator.Shared.Helpers;
    using PldConfigurator.Shared.Logging;

    #endregion

    /// <summary>
    /// This class contains properties that the main
    /// View can data bind to.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Element that gets the focus by default when the main window gets activated.
        /// </summary>
        private FrameworkElement defaultFocusedElement;

        /// <summary>
        /// Element that had the focus when the main window got deactivated.
        /// </summary>
        private System.Windows.IInputElement lastFocusedElement;

        /// <summary>
        /// view model reference of device page.
        /// </summary>
        private DevicesViewModel devicesViewModel;

        private System.Windows.Input.ICommand mainWindowLoadedCommand;

        private System.Windows.Input.ICommand mainWindowActivatedCommand;

        private System.Windows.Input.ICommand mainWindowDeactivatedCommand;

        private System.Windows.Input.ICommand mainWindowLocationChangedCommand;

        private System.Windows.Input.ICommand mainWindowCloseCommand;

        private System.Windows.Input.ICommand openSettingsCommand;

        private System.Windows.Input.ICommand controlGotFocusCommand;

        private System.Windows.Input.ICommand textBoxTextChangedCommand;

        private System.Windows.Input.ICommand controlLostFocusCommand;

        private System.Windows.Input.ICommand textBoxValueEnteredCommand;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
        /// </summary>
        public MainWindowViewModel()
        {
            // Runs in the constructor, so device events are wired to the device page as soon as
            // this view model is created.
            this.InitializeDevices();
        }

        #region ICommands Implementation

        /// <summary>
        /// Gets the load command.
        /// Handling the main window load command.
        /// </summary>
        public System.Windows.Input.ICommand MainWindowLoadedCommand
        {
            // Each command is created on first access and then cached, so bindings always get the
            // same instance.
            get { return this.mainWindowLoadedCommand ?? (this.mainWindowLoadedCommand = new RelayCommand<RoutedEventArgs>(this.DoMainWindowLoaded)); }
        }

        /// <summary>
        /// This method restores the focused element before main window deactivated.
        /// Gets the Activated command event.
        /// </summary>
        public System.Windows.Input.ICommand MainWindowActivatedCommand
        {
            get { return this.mainWindowActivatedCommand ?? (this.mainWindowActivatedCommand = new RelayCommand(this.DoMainWindowActivated)); }
        }

        /// <summary>
        /// This method stores the focused element in last focused element.
        /// Gets the Deactivated command event.
        /// </summary>
        public System.Windows.Input.ICommand MainWindowDeactivatedCommand
        {
            get { return this.mainWindowDeactivatedCommand ?? (this.mainWindowDeactivatedCommand = new RelayCommand(this.DoMainWindowDeactivated)); }
        }

        /// <summary>
        /// Gets the LocationChanged command event.
        /// </summary>
        public System.Windows.Input.ICommand MainWindowLocationChangedCommand
        {
            get { return this.mainWindowLocationChangedCommand ?? (this.mainWindowLocationChangedCommand = new RelayCommand(this.DoMainWindowLocationChanged)); }
        }

        /// <summary>
        /// This method executes on close button click.
        /// </summary>
        public System.Windows.Input.ICommand MainWindowCloseCommand
        {
            get { return this.mainWindowCloseCommand ?? (this.mainWindowCloseCommand = new RelayCommand(this.DoMainWindowClose)); }
        }

        /// <summary>
        /// Open setting button command.
        /// </summary>
        public System.Windows.Input.ICommand OpenSettingsCommand
        {
            get { return this.openSettingsCommand ?? (this.openSettingsCommand = new RelayCommand(this.DoOpenSettings)); }
        }

        /// <summary>
        /// Gets the GotFocus command event.
        /// </summary>
        public System.Windows.Input.ICommand ControlGotFocusCommand
        {
            get { return this.controlGotFocusCommand ?? (this.controlGotFocusCommand = new RelayCommand(DoControlGotFocus)); }
        }

        /// <summary>
        /// This method handles the textbox text change after textbox value got updated.
        /// Assign it as in initeditbuilder property.
        /// </summary>
        public System.Windows.Input.ICommand TextBoxTextChangedCommand
        {
            get
            {
                return this.textBoxTextChangedCommand ?? (this.textBoxTextChangedCommand = new RelayCommand<RoutedEventArgs>(DoTextBoxTextChanged));
            }
        }

        /// <summary>
        /// This method handles the control lost focus command.
        /// </summary>
        public System.Windows.Input.ICommand ControlLostFocusCommand
        {
            get
            {
                return this.controlLostFocusCommand ?? (this.controlLostFocusCommand = new RelayCommand<RoutedEventArgs>(DoControlLostFocus));
            }
        }

        /// <summary>
        /// This method handles if the value gets entered using enter key or by tab key.
        /// Assign it as in initeditbuilder property.
        /// </summary>
        public System.Windows.Input.ICommand TextBoxValueEnteredCommand
        {
            get
            {
                return this.textBoxValueEnteredCommand ?? (this.textBoxValueEnteredCommand = new RelayCommand<TextBox>(DoTextBoxValueEntered));
            }
        }
        #endregion

        #region private method

        /// <summary>
        /// Gets the devices view model and registers the device handlers.
        /// </summary>
        private void InitializeDevices()
        {
            // get devices visual state property
            this.devicesViewModel = SimpleIoc.Default.GetInstance<DevicesViewModel>();
            this.RegisterDeviceHandlersForMainWindowViewmodel();
        }

        /// <summary>
        /// Method to do when mainwindow loaded.
        /// </summary>
        /// <param name="d">RoutedEventArgs type.</param>
        private void DoMainWindowLoaded(RoutedEventArgs d)
        {
            // Assumes the parameter is not null; null args throw before the Window check below.
            PldExceptionHandler.LogMessage(StringTableConstants.ErrorMessageMainWindowNotFound, PldExceptionHandler.Level.Debug, string.Empty);
            Window window = d.Source as Window;
            // The default element is read from an attached property set on the window; it stays
            // null when the event source is not a Window or the property does not hold a
            // FrameworkElement.
            this.defaultFocusedElement = window != null
                ? window.GetValue(PldConfigurator.Shared.Helpers.AttachedProperties.DefaultFocusedElementProperty) as FrameworkElement
                : null;
            if (window != null)
            {
                window.Activate();
                // Setting Topmost on and then off right away brings the window to the front
                // without leaving it pinned above other windows.
                window.Topmost = true;
                window.Topmost = false;
                window.Focus();
            }
        }

        /// <summary>
        /// Method to do when main window gets activated.
        /// </summary>
        // ReSharper disable once UnusedMember.Local
        private void DoMainWindowActivated()
        {
            PldExceptionHandler.LogMessage(StringTableConstants.InfoMessageMainWindowActivated, PldExceptionHandler.Level.Debug, string.Empty);

            if (this.lastFocusedElement != null)
            {
                // explicitly raising a got focus event for the last focused element, this solves the framework issue for focus.
                this.lastFocusedElement.RaiseEvent(new RoutedEventArgs(UIElement.GotFocusEvent));
                this.lastFocusedElement = null;
            }
            else if (this.defaultFocusedElement != null)
            {
                /* if there is no last focused element then focus the default element */
                this.defaultFocusedElement.Focus();
            }
        }

        /// <summary>
        /// Method to do when main window gets deactivated.
        /// </summary>
        // ReSharper disable once UnusedMember.Local
        private void DoMainWindowDeactivated()
        {
            PldExceptionHandler.LogMessage(StringTableConstants.InfoMessageMainWindowDeactivated, PldExceptionHandler.Level.Debug, string.Empty);

            // Takes the element focused within the main window's focus scope at the moment of
            // deactivation; it is null when nothing inside the window had focus.
            this.lastFocusedElement = System.Windows.Input.FocusManager.GetFocusedElement(Application.Current.MainWindow);
            if (this.lastFocusedElement != null)
            {
                // explicitly raising a lost focus event for the focused child element, this solves the framework issue for focus.
                this.lastFocusedElement.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
            }
        }

        /// <summary>
        /// Method to do when main window location changed.
        /// </summary>
        // ReSharper disable once UnusedMember.Local
        private void DoMainWindowLocationChanged()
        {
            PldExceptionHandler.LogMessage(StringTableConstants.InfoMessageUnknownCommand, PldExceptionHandler.Level.Debug, string.Empty);
        }

        /// <summary>
        /// Method to do when main window is closed.
        /// </summary>
        // ReSharper disable once UnusedMember.Local
        private void DoMainWindowClose()
        {
            PldExceptionHandler.LogMessage(StringTableConstants.InfoMessageMainWindowClosed, PldExceptionHandler.Level.Info, string.Empty);
        }

        /// <summary>
        /// Method to do, when settings button is clicked.
        /// </summary>
        // ReSharper disable once UnusedMember.Local
        private void DoOpenSettings()
        {
            PldExceptionHandler.LogMessage(StringTableConstants.InfoMessageSettingsWindowOpenCommand, PldExceptionHandler.Level.Info, string.Empty);
        }

        /// <summary>
        /// Method to do when control gets focus.
        /// </summary>
        // ReSharper disable once UnusedMember.Local
        private static void DoControlGotFocus()
        {
        }

        /// <summary>
        /// Handling the textbox text change after textbox value got updated.
        /// After textbox enter pressed, textbox lost foocus is not raised.
        /// </summary>
        /// <param name="d">Event param object.</param>
        // ReSharper disable once UnusedMember.Local
        private static void DoTextBoxTextChanged(object d)
        {
            // Assumes the parameter is a RoutedEventArgs; any other object throws
            // InvalidCastException on the cast.
            TextBox sender = ((RoutedEventArgs)d).Source as TextBox;
            if (sender != null)
            {
                // Only text boxes with a binding on Text are validated; unbound boxes are left as
                // they are.
                System.Windows.Data.BindingExpression bindingExpression = sender.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression == null)
                {
                    return;
                }

                // Runs the validation rules against the current text without writing to the
                // source, so errors show while typing and the view model keeps its value.
                bindingExpression.ValidateWithoutUpdate();
            }
        }

        /// <summary>
        /// This method handles the lost focus of control.
        /// </summary>
        /// <param name="d">d event args.</param>
        // ReSharper disable once UnusedMember.Local
        private static void DoControlLostFocus(object d)
        {
            TextBox sender;

            if (((RoutedEventArgs)d).Source is TextBox)
            {
                sender = (TextBox)((RoutedEventArgs)d).Source;

                // A true result ends the handling here, so UpdateTarget is never run on a box
                // whose value was just accepted.
                if (UtilityMethods.UpdateTextBox(sender))
                {
                    return;
                }

                System.Windows.Data.BindingExpression bindingExpression =
                    sender.GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression == null)
                {
                    return;
                }

                // When UpdateTextBox returns false, the text box is reset to the bound source
                // value, so an edit that was not committed is discarded and the box shows the
                // value from the view model again.
                bindingExpression.UpdateTarget();
            }
        }

        /// <summary>
        /// Method to do when textbox value is entered.
        /// </summary>
        /// <param name="d">Event args param object.</param>
        // ReSharper disable once UnusedMember.Local
        private static void DoTextBoxValueEntered(object d)
        {
            bool isMatch;

            // Update textbox value, if the textbox TextProperty is bounded with viewmodel
            // else select all, on enter key press.
            if (!UtilityMethods.UpdateTextBox((TextBox)d))
            {
                // SelectAll is queued on the dispatcher instead of called directly, so it runs
                // after the current key handling has finished and the selection is kept.
                Application.Current.Dispatcher.BeginInvoke(new Action(((TextBox)d).SelectAll), new object[] { });
                return;
            }

            // Focus moves to a parent element first; only when no parent matches is the default
            // element of the enclosing content control tried.
            UtilityMethods.FocusParentElementForEnterKey(d, out isMatch);
            if (isMatch)
            {
                return;
            }

            UtilityMethods.FocusDefaultElementForContentControl(d, out isMatch);
        }
#endregion

        /// <summary>
        /// Register to Device Handlers For Main Window Viewmodel.
        /// </summary>
        private void RegisterDeviceHandlersForMainWindowViewmodel()
        {
            // The core singleton keeps references to these handlers, so it keeps the devices view
            // model alive until they are removed again.
            PldConfigurator.Core.Core.PldMainCore.Instance.DeviceDetected += this.devicesViewModel.DeviceDetectedEventHandler;
            PldConfigurator.Core.Core.PldMainCore.Instance.DeviceLost += this.devicesViewModel.DeviceLostEventHandler;
            // The direction is reversed here: the core listens to UI action requests raised by the
            // devices view model.
            this.devicesViewModel.UiActionRequest += PldConfigurator.Core.Core.PldMainCore.Instance.UiRequestEventHandler;
        }

        /// <summary>
        /// Unregister the device Handler for the main window.
        /// </summary>
        private void UnRegisterDeviceHandlersForMainWindowViewmodel()
        {
            PldConfigurator.Core.Core.PldMainCore.Instance.DeviceDetected -= this.devicesViewModel.DeviceDetectedEventHandler;
            PldConfigurator.Core.Core.PldMainCore.Instance.DeviceLost -= this.devicesViewModel.DeviceLostEventHandler;
            this.devicesViewModel.UiActionRequest -= PldConfigurator.Core.Core.PldMainCore.Instance.UiRequestEventHandler;
        }

        /// <summary>
        /// Init.
        /// </summary>
        internal void MainWindowViewModelInit()
        {
            // load the settings
            SimpleIoc.Default.GetInstance<VisualStateViewModel>();
        }
    }
}
