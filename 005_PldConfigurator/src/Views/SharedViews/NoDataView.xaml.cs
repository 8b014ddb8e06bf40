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
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NoDataView() {
            InitializeComponent();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadComponentFrom(object component, object resourceLocator) {
            Application.LoadComponent(component, (System.Uri)resourceLocator);
        }
    }
}
