using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Views
{
    /// <summary>
    /// Interaction logic for DevicesView.xaml
    /// </summary>
    public partial class dDevicesView : UserControl
    {
        /// <summary>
        /// The class name keeps the leading "d" because DevicesView.xaml declares x:Class as
        /// dDevicesView; renaming one requires renaming the other.
        /// </summary>
        public dDevicesView()
        {
            InitializeComponent();
        }
    }
}
