/*
 * Exposes the application's view models as properties, each resolved from the MvvmLight SimpleIoc
 * default container through CommonServiceLocator. The static constructor points the locator at
 * that container and registers the view models together with LocalizationManager and PldControls.
 * Cleanup removes those same registrations. The static constructor runs before any instance or
 * property is used, so the locator provider is always set before a getter resolves.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using PldConfigurator.Core;
using PldConfigurator.Localization;
using GalaSoft.MvvmLight;

namespace PldConfigurator.ViewModels
{
    public class ViewModelLocator
    {
        public MainWindowViewModel MainWindowViewModel
        {
            // An unkeyed GetInstance returns the container's shared instance, so every binding to
            // this property sees the same view model object.
            get { return ServiceLocator.Current.GetInstance<MainWindowViewModel>(); }
        }

        public VisualStateViewModel VisualStateViewModel
        {
            get { return ServiceLocator.Current.GetInstance<VisualStateViewModel>(); }
        }

        public DevicesViewModel DevicesViewModel
        {
            get { return ServiceLocator.Current.GetInstance<DevicesViewModel>(); }
        }

        public DriverParametersViewModel DriverParametersViewModel
        {
            get { return ServiceLocator.Current.GetInstance<DriverParametersViewModel>(); }
        }

        public PiGraphDataViewModel PiGraphDataViewModel
        {
            get { return ServiceLocator.Current.GetInstance<PiGraphDataViewModel>(); }
        }

        public PiParametersViewModel PiParametersViewModel
        {
            get { return ServiceLocator.Current.GetInstance<PiParametersViewModel>(); }
        }


        /// <summary>
        /// Removes all eight types registered in the static constructor, along with any instances
        /// the container has created for them.
        /// </summary>
        public static void Cleanup()
        {
            SimpleIoc.Default.Unregister<LocalizationManager>();
            SimpleIoc.Default.Unregister<MainWindowViewModel>();
            SimpleIoc.Default.Unregister<VisualStateViewModel>();
            SimpleIoc.Default.Unregister<DevicesViewModel>();
            SimpleIoc.Default.Unregister<DriverParametersViewModel>();
            SimpleIoc.Default.Unregister<PiGraphDataViewModel>();
            SimpleIoc.Default.Unregister<PldControls>();
            SimpleIoc.Default.Unregister<PiParametersViewModel>();
        }

        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // In a designer, setup stops here with the provider set but no types registered.
            if (ViewModelBase.IsInDesignModeStatic)
            {
                return;
            }

            SimpleIoc.Default.Register<LocalizationManager>();
            SimpleIoc.Default.Register<MainWindowViewModel>();
            SimpleIoc.Default.Register<VisualStateViewModel>();
            SimpleIoc.Default.Register<PldControls>();
            SimpleIoc.Default.Register<DevicesViewModel>();
            SimpleIoc.Default.Register<DriverParametersViewModel>();
            SimpleIoc.Default.Register<PiGraphDataViewModel>();
            SimpleIoc.Default.Register<PiParametersViewModel>();
        }

        /// <summary>
        /// Empty, because all setup happens in the static constructor.
        /// </summary>
        public ViewModelLocator()
        {
        }
    }
}
