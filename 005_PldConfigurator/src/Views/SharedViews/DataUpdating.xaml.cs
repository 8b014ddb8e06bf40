using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PldConfigurator.Views.SharedViews {
    /// <summary>
    /// Interaction logic for DataUpdating.xaml
    /// </summary>
    public partial class DataUpdating : UserControl, IComponentConnector {
        internal Grid UcBackground;
        internal ProgressCircle ProgressBarCircle;
        internal ProgressBar ProgressBarFlashing;
        private bool _contentLoaded;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataUpdating() {
            PrepareComponent(this);
            InitializeComponent();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            Uri resourceLocater = new Uri("/PldConfigurator;component/views/sharedviews/dataupdating.xaml", UriKind.Relative);
            LoadComponentFrom(this, resourceLocater);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerNonUserCode()]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(Type delegateType, string handler) {
            return ((System.Delegate)(CreateHandlerDelegate(delegateType, this, handler)));
        }
        
        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [DebuggerNonUserCode()]
        [MethodImpl(MethodImplOptions.NoInlining)]
        void IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId) {
            case 1:
                UcBackground = ((Grid)(target));
                return;
            case 2:
                ProgressBarCircle = ((ProgressCircle)(target));
                return;
            case 3:
                ProgressBarFlashing = ((ProgressBar)(target));
                return;
            default:
                _contentLoaded = true;
                return;
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadComponentFrom(object component, object resourceLocator) {
            Application.LoadComponent(component, (System.Uri)resourceLocator);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static object CreateHandlerDelegate(Type delegateType, object target, object handler) {
            return System.Delegate.CreateDelegate(delegateType, target, ((string)(handler)));
        }

    }


}
