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
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataUpdating() {
            InitializeComponent();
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
