/*
 * Starts the WPF configurator. The constructor hooks the process-wide exception events and sets up
 * logging. The Startup handler then builds the IoC locator, starts the core on a worker thread and
 * blocks until it has started, initializes en-US localization, shows the main window bound to its
 * view model, wires view models into the core's events and launches device discovery. The three
 * exception handlers log each failure and shut the application down only when it is judged
 * critical, killing the process if shutdown itself throws.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using PldConfigurator.Core.Abstract;
using PldConfigurator.Core.Core;
using PldConfigurator.Localization;
using PldConfigurator.Shared.Helpers;
using PldConfigurator.Shared.Logging;
using PldConfigurator.ViewModels;

namespace PldConfigurator
{
  public partial class App : Application
  {
    private App()
    {
      // Hooked in the constructor, so these handlers are already in place before the Startup
      // handler runs.
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
      TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
      PldExceptionHandler.CreateLoggingConfiguration();
    }

    private void Application_Startup(object sender, StartupEventArgs e)
    {
      // MvvmLight's DispatcherHelper captures the dispatcher of the calling thread, so it must be
      // initialized here on the UI thread before anything uses it to marshal calls.
      DispatcherHelper.Initialize();
      // Application resources are built on first use: fetching the locator runs its static
      // constructor (SimpleIoc registrations, ServiceLocator provider) before the core starts.
      FindResource("Locator");
      PldExceptionHandler.LogMessage("Started on thread ", PldExceptionHandler.Level.Info, "");
      PldExceptionHandler.LogMessage("Main initialize --> " + Assembly.GetExecutingAssembly().GetName().Version, PldExceptionHandler.Level.Info, "");
      PldExceptionHandler.LogMessage("Starting core...", PldExceptionHandler.Level.Info, "");
      StartCore();
      PldExceptionHandler.LogMessage("UI thread stopping...", PldExceptionHandler.Level.Info, "");
      CultureInfo culture = new CultureInfo("en-US");
      PldExceptionHandler.LogMessage(string.Format("UI thread starting...", culture), PldExceptionHandler.Level.Info, "");
      SimpleIoc.Default.GetInstance<LocalizationManager>().InitializeLocalization(culture);
      PldExceptionHandler.LogMessage("Entering UI thread...", PldExceptionHandler.Level.Info, "");
      CreateMainWindow();
      PldExceptionHandler.LogMessage("Application created", PldExceptionHandler.Level.Info, "");
      RegisterEventHandlers();
      // Queued last, after the view models are registered with the core, so they are wired in
      // before discovery runs.
      UtilityMethods.StartNewTask(new Action(PldMainCore.Instance.StartDeviceDiscovering), null);
    }

    private static void StartCore()
    {
      // The event makes the UI thread wait until PldMainCore.Instance.Start has returned on the
      // worker thread, so localization, the window and the event registration below all work
      // against a started core.
      ManualResetEvent coreStartedEvent = new ManualResetEvent(false);
      Thread coreThread = new Thread(() =>
      {
        PldMainCore.Instance.Start();
        coreStartedEvent.Set();
      });
      coreThread.Start();
      coreStartedEvent.WaitOne();
    }

    private static void CreateMainWindow()
    {
      Views.MainWindow mainWindow = new Views.MainWindow();
      // Resolved from the SimpleIoc container that the locator resource populated earlier, so this
      // must run after FindResource("Locator").
      MainWindowViewModel viewModel = SimpleIoc.Default.GetInstance<MainWindowViewModel>();
      Application.Current.MainWindow = mainWindow;
      // Discovery is stopped on Closing, which fires before the window is closed.
      Application.Current.MainWindow.Closing += (o, e) => PldMainCore.Instance.StopDeviceDiscovering(true);
      Application.Current.MainWindow.Closed += (sender, args) => PldExceptionHandler.LogMessage("Window closed.", PldExceptionHandler.Level.Info, "");
      mainWindow.DataContext = viewModel;
      Application.Current.MainWindow.Show();
    }

    private static void RegisterEventHandlers()
    {
      // SimpleIoc's default registrations hand back one cached instance per type, so the publisher
      // and subscriber registrations for a view model refer to the same object. The parameter view
      // models both publish and subscribe, while the graph view model only subscribes, to control
      // actions and to graph updates.
      PldMainCore.Instance.RegisterControlActionEventPublisher(SimpleIoc.Default.GetInstance<DriverParametersViewModel>());
      PldMainCore.Instance.RegisterControlActionEventPublisher(SimpleIoc.Default.GetInstance<PiParametersViewModel>());
      PldMainCore.Instance.RegisterControlActionEventSubscriber(SimpleIoc.Default.GetInstance<DriverParametersViewModel>());
      PldMainCore.Instance.RegisterControlActionEventSubscriber(SimpleIoc.Default.GetInstance<PiParametersViewModel>());
      PldMainCore.Instance.RegisterControlActionEventSubscriber(SimpleIoc.Default.GetInstance<PiGraphDataViewModel>());
      PldMainCore.Instance.RegisterGraphsUpdatedEventSubscriber(SimpleIoc.Default.GetInstance<PiGraphDataViewModel>());
    }

    private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      Exception exception = e.Exception;
      // Marking the exception handled keeps WPF from ending the application, so a non-critical UI
      // exception is only logged and the window keeps running.
      e.Handled = true;
      PldExceptionHandler.LogException(exception, PldExceptionHandler.Level.Error, "Unhandled exception in UI thread");
      if (!PldExceptionHandler.IsCritical(exception))
        return;
      try
      {
        PldExceptionHandler.LogMessage("App crashed!", PldExceptionHandler.Level.Error, "");
        Application.Current.Shutdown();
      }
      catch (Exception ex)
      {
        // Reached only if Shutdown throws; killing the process is the last resort.
        PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Fatal, "FATAL ERROR!");
        Process.GetCurrentProcess().Kill();
      }
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      // ExceptionObject need not be an Exception, in which case the cast yields null and null is
      // passed on to the logger and IsCritical.
      Exception exception = e.ExceptionObject as Exception;
      PldExceptionHandler.LogException(exception, PldExceptionHandler.Level.Error, "Unhandled exception in app domain");
      if (!PldExceptionHandler.IsCritical(exception))
        return;
      try
      {
        PldExceptionHandler.LogMessage("App crashed!", PldExceptionHandler.Level.Error, "");
        Application.Current.Shutdown();
      }
      catch (Exception ex)
      {
        PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Fatal, "FATAL ERROR!");
        Process.GetCurrentProcess().Kill();
      }
    }

    private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      Exception exception = e.Exception;
      // Every unobserved task exception is logged at Fatal level, whether or not it turns out to
      // be critical.
      PldExceptionHandler.LogException(exception, PldExceptionHandler.Level.Fatal, "");
      if (!PldExceptionHandler.IsCritical(exception))
      {
        // SetObserved marks the task exception as observed, so the runtime's escalation policy for
        // unobserved exceptions does not apply and the fault is only logged.
        e.SetObserved();
        return;
      }
      string domainName = AppDomain.CurrentDomain.FriendlyName;
      // The message box blocks until the user presses OK, so shutdown starts only after the user
      // has seen why the application is exiting.
      MessageBox.Show(string.Format("FATAL CRITICAL ERROR in appdomain \"{0}\"\r\nExiting...", domainName), domainName + " Critical Error", MessageBoxButton.OK);
      try
      {
        PldExceptionHandler.LogMessage("App crashed!", PldExceptionHandler.Level.Error, "");
        Application.Current.Shutdown();
      }
      catch (Exception ex)
      {
        PldExceptionHandler.LogException(ex, PldExceptionHandler.Level.Fatal, "FATAL ERROR!");
        Process.GetCurrentProcess().Kill();
      }
    }
  }
}
