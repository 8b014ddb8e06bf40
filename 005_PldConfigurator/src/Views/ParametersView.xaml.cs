using System.Windows;
using System.Windows.Controls;

namespace PldConfigurator.Views
{
    /// <summary>
    /// Interaction logic for ParametersView.xaml
    /// </summary>
    public partial class dParametersView : UserControl
    {
        /// <summary>
        /// Named elements such as CmbMemoryBanks and IcMotorProfiles only exist as fields after
        /// InitializeComponent runs; touch them afterwards.
        /// </summary>
        public dParametersView()
        {
            InitializeComponent();
        }
    }
}
