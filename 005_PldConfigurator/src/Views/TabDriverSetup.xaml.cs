using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Views
{
    /// <summary>
    /// Interaction logic for TabDriverSetup.xaml
    /// </summary>
    public partial class TabDriverSetup : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the devices group box and the CcParameters content host
        /// declared in TabDriverSetup.xaml.
        /// </summary>
        public TabDriverSetup()
        {
            InitializeComponent();
        }
    }
}
