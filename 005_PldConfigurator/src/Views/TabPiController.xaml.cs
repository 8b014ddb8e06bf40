using System.Windows.Controls;

namespace PldConfigurator.Views
{
    /// <summary>
    /// Interaction logic for TabPiController.xaml: the PI controller tab and its graphs.
    /// </summary>
    public partial class TabPiController : UserControl
    {
        public TabPiController()
        {
            InitializeComponent();
        }
    }
}
