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
    /// Interaction logic for NoDataView.xaml
    /// </summary>
    public partial class NoDataView : UserControl, IComponentConnector {
        internal Grid NoDataViewBackground;
        private bool _contentLoaded;
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NoDataView() {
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
            Uri resourceLocater = new Uri("/PldConfigurator;component/views/sharedviews/nodataview.xaml", System.UriKind.Relative);
            LoadComponentFrom(this, resourceLocater);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        [DebuggerNonUserCode()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {
                NoDataViewBackground = ((Grid)(target));
                return;
            }
            _contentLoaded = true;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadComponentFrom(object component, object resourceLocator) {
            Application.LoadComponent(component, (System.Uri)resourceLocator);
        }
    }
}
