using System;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using PldConfigurator.ViewModels;

namespace PldConfigurator.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The screen's DPI scale is known once the window has a native handle; the minimum window
        /// size follows it.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var toDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            var visualState = SimpleIoc.Default.GetInstance<VisualStateViewModel>();
            visualState.DPIScaleX = toDevice.M11;
            visualState.DPIScaleY = toDevice.M22;
        }
    }
}
