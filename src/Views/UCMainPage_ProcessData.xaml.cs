using System.Windows.Controls;

namespace IxdaTec.Views
{
    /// <summary>
    /// Interaction logic for UCMainPage_ProcessData.xaml
    /// </summary>
    public partial class UCMainPage_ProcessData : UserControl
    {
        /// <summary>
        /// This code-behind holds no logic; the page content comes from XAML.
        /// </summary>
        public UCMainPage_ProcessData()
        {
            InitializeComponent();
        }
    }
}
